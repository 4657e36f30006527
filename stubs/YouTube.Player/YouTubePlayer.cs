// Stand-in for the YouTube Android player binding: a player view in a YouTubeBaseActivity
// initialises at once, and its player plays a loaded video in simulated time (every video lasts a
// minute and plays at twenty times real speed, so in three seconds), calling its listeners on the
// main thread as the player does. Nothing is fetched or shown; the activity's end releases it.
using System;
using System.Collections.Generic;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;

namespace YouTube.Player
{
    public enum YouTubePlayerPlayerStyle
    {
        Default,
        Minimal,
        Chromeless
    }

    public enum YouTubePlayerErrorReason
    {
        NotPlayable,
        InternalError
    }

    public enum YouTubeInitializationResult
    {
        Success,
        InternalError
    }

    public interface IYouTubePlayerProvider
    {
        void Initialize(string developerKey, IYouTubePlayerOnInitializedListener listener);
    }

    public interface IYouTubePlayerOnInitializedListener
    {
        void OnInitializationFailure(IYouTubePlayerProvider p0, YouTubeInitializationResult p1);

        void OnInitializationSuccess(IYouTubePlayerProvider provider, IYouTubePlayer player, bool wasRestored);
    }

    public interface IYouTubePlayerPlayerStateChangeListener
    {
        void OnAdStarted();

        void OnError(YouTubePlayerErrorReason p0);

        void OnLoaded(string p0);

        void OnLoading();

        void OnVideoEnded();

        void OnVideoStarted();
    }

    public interface IYouTubePlayerPlaybackEventListener
    {
        void OnBuffering(bool p0);

        void OnPaused();

        void OnPlaying();

        void OnSeekTo(int p0);

        void OnStopped();
    }

    public interface IYouTubePlayer
    {
        bool IsPlaying { get; }

        int CurrentTimeMillis { get; }

        int DurationMillis { get; }

        void SetPlayerStateChangeListener(IYouTubePlayerPlayerStateChangeListener listener);

        void SetPlaybackEventListener(IYouTubePlayerPlaybackEventListener listener);

        void SetPlayerStyle(YouTubePlayerPlayerStyle style);

        void LoadVideo(string videoId);

        void Play();

        void Pause();

        void SeekToMillis(int milliSeconds);
    }

    public class YouTubeBaseActivity : Activity
    {
        internal List<Player> Players { get; } = new List<Player>();

        protected override void OnDestroy()
        {
            base.OnDestroy();
            Players.ForEach(player => player.Release());
        }
    }

    public class YouTubePlayerView : FrameLayout, IYouTubePlayerProvider
    {
        public YouTubePlayerView(Context context) : base(context)
        {
        }

        /// <summary>
        /// The developer key is ignored and initialization always succeeds on a later main-loop
        /// turn with wasRestored false; the real player checks the key with the service and can
        /// report OnInitializationFailure.
        /// </summary>
        public void Initialize(string developerKey, IYouTubePlayerOnInitializedListener listener)
        {
            var player = new Player();
            ((YouTubeBaseActivity)Context).Players.Add(player);
            new Handler(Looper.MainLooper).Post(() => listener.OnInitializationSuccess(this, player, false));
        }
    }

    internal sealed class Player : Java.Lang.Object, IYouTubePlayer
    {
        const int VideoMillis = 60000;
        const int Speed = 20;

        readonly Handler main = new Handler(Looper.MainLooper);
        readonly System.Diagnostics.Stopwatch clock = new System.Diagnostics.Stopwatch();
        IYouTubePlayerPlayerStateChangeListener stateListener;
        IYouTubePlayerPlaybackEventListener playbackListener;
        string videoId;
        int startMillis;
        Timer ticker;
        bool released;

        public bool IsPlaying => clock.IsRunning;

        public int CurrentTimeMillis => (int)Math.Min(VideoMillis, startMillis + clock.ElapsedMilliseconds * Speed);

        public int DurationMillis => videoId == null ? 0 : VideoMillis;

        public void SetPlayerStateChangeListener(IYouTubePlayerPlayerStateChangeListener listener) => stateListener = listener;

        public void SetPlaybackEventListener(IYouTubePlayerPlaybackEventListener listener) => playbackListener = listener;

        /// <summary>
        /// The style is ignored here; the real player uses it to choose which playback controls it
        /// shows.
        /// </summary>
        public void SetPlayerStyle(YouTubePlayerPlayerStyle style)
        {
        }

        /// <summary>Loads the video and plays it from its start.</summary>
        public void LoadVideo(string videoId)
        {
            this.videoId = videoId;
            startMillis = 0;
            clock.Reset();
            stateListener?.OnLoading();
            main.Post(() =>
            {
                if (released)
                    return;
                stateListener?.OnLoaded(videoId);
                Start();
                stateListener?.OnVideoStarted();
                playbackListener?.OnPlaying();
            });
        }

        public void Play()
        {
            if (videoId == null || released || IsPlaying)
                return;
            if (CurrentTimeMillis >= VideoMillis)
                startMillis = 0;
            Start();
            playbackListener?.OnPlaying();
        }

        public void Pause()
        {
            if (!IsPlaying)
                return;
            startMillis = CurrentTimeMillis;
            clock.Reset();
            playbackListener?.OnPaused();
        }

        public void SeekToMillis(int milliSeconds)
        {
            startMillis = Math.Clamp(milliSeconds, 0, VideoMillis);
            if (IsPlaying)
                clock.Restart();
            playbackListener?.OnSeekTo(milliSeconds);
        }

        internal void Release()
        {
            released = true;
            clock.Reset();
            ticker?.Dispose();
        }

        void Start()
        {
            clock.Start();
            ticker ??= new Timer(_ => main.Post(EndIfOver), null, 100, 100);
        }

        void EndIfOver()
        {
            if (released || !IsPlaying || CurrentTimeMillis < VideoMillis)
                return;
            startMillis = VideoMillis;
            clock.Reset();
            playbackListener?.OnStopped();
            stateListener?.OnVideoEnded();
        }
    }
}
