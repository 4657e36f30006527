/*
 * Shows a YouTube video full screen with its own toolbar, a play/pause button and a seek bar, in
 * place of the player's controls. OnCreate binds the views and starts player initialization; on
 * success the player is stored, the toolbar shown, listeners registered and the video from the
 * intent loaded. While playing, a timer mirrors the position onto the seek bar as a percentage,
 * and user drags seek the player the same way. The activity finishes with Ok when the video ends,
 * and with Canceled on back press or failed initialization.
 */
using System;
using System.Timers;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Views;
using Android.Widget;
using YouTube.Player;
using View = Android.Views.View;

namespace Flow.Forms.Droid
{
    [Activity(WindowSoftInputMode = SoftInput.StateHidden, ScreenOrientation = ScreenOrientation.FullSensor)]
    public class YouTubeActivity : YouTubeBaseActivity, IYouTubePlayerOnInitializedListener, IYouTubePlayerPlayerStateChangeListener, SeekBar.IOnSeekBarChangeListener, IYouTubePlayerPlaybackEventListener, Android.Views.View.IOnClickListener
    {
        private YouTubePlayerView youTubePlayerView;
        private LinearLayout youTubePlayerToolbar;
        private ImageButton playPauseButton;
        private SeekBar videoSeekBar;

        /// <summary>
        /// Null until initialization succeeds; the click, seek and timer handlers all dereference
        /// it.
        /// </summary>
        private IYouTubePlayer youTubePlayer;
        /// <summary>
        /// Position-polling timer, live only between OnPlaying and the next pause, stop or destroy.
        /// </summary>
        private Timer timer;

        #region Activity Lifecycle

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.activity_youtube);
            ActionBar.Hide();

            youTubePlayerView = FindViewById<YouTubePlayerView>(Resource.Id.you_tube_player_view);

            youTubePlayerToolbar = FindViewById<LinearLayout>(Resource.Id.you_tube_player_toolbar);
            // Hidden until the player exists, so its buttons cannot be used while youTubePlayer is
            // still null.
            youTubePlayerToolbar.Visibility = ViewStates.Invisible;

            playPauseButton = FindViewById<ImageButton>(Resource.Id.btn_play_pause);
            playPauseButton.SetImageResource(Resource.Drawable.ic_play_arrow);
            playPauseButton.SetOnClickListener(this);

            videoSeekBar = FindViewById<SeekBar>(Resource.Id.you_tube_player_seek);
            videoSeekBar.SetOnSeekBarChangeListener(this);

            youTubePlayerView.Initialize("YOUR_YOUTUBE_API_KEY", this);
        }

        protected override void OnDestroy()
        {
            // Stops the ticks, which post work that reads the player and seek bar, before the
            // activity goes away.
            timer?.Dispose();
            base.OnDestroy();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                youTubePlayerView.Dispose();
            }
        }

        #endregion Activity Lifecycle

        #region IYouTubePlayerOnInitializedListener

        public void OnInitializationFailure(IYouTubePlayerProvider provider, YouTubeInitializationResult errorReason)
        {
            System.Console.WriteLine("YT OnInitializationFailure " + errorReason);
            // Nothing can play, so the activity ends and the caller gets Canceled, the result
            // unless the video ends.
            Finish();
        }

        public void OnInitializationSuccess(IYouTubePlayerProvider provider, IYouTubePlayer player, bool wasRestored)
        {
            youTubePlayer = player;
            youTubePlayerToolbar.Visibility = ViewStates.Visible;

            player.SetPlayerStateChangeListener(this);
            player.SetPlaybackEventListener(this);

            // A fresh start loads the video named by the extra that NativePages sets; a restored
            // player already holds its video and only resumes.
            if (!wasRestored)
            {
                player.LoadVideo(Intent.Extras.GetString("youTubeVideoId"));
                // Chromeless hides YouTube's own controls, leaving the toolbar as the only
                // controls.
                player.SetPlayerStyle(YouTubePlayerPlayerStyle.Chromeless);
            }
            else
            {
                player.Play();
            }
        }

        #endregion IYouTubePlayerOnInitializedListener

        #region IYouTubePlayerPlayerStateChangeListener

        public void OnAdStarted()
        {
        }

        public void OnError(YouTubePlayerErrorReason reason)
        {
            // Only logs; the activity stays open and sets no result.
            System.Console.WriteLine(reason.ToString());
        }

        public void OnLoaded(string videoId)
        {
        }

        public void OnLoading()
        {
        }

        #endregion IYouTubePlayerPlayerStateChangeListener

        #region IYouTubePlayerPlaybackEventListener

        public void OnBuffering(bool isBuffering)
        {
        }

        public void OnPaused()
        {
            timer?.Dispose();
        }

        public void OnPlaying()
        {
            // Polls every 100 ms. Elapsed fires on a thread-pool thread, so the tick runs on the UI
            // thread. The timer of an earlier play is replaced, and the timer is disposed on pause,
            // on stop and at destroy.
            timer?.Dispose();
            timer = new Timer(100);
            timer.Elapsed += (sender, e) => RunOnUiThread(() => DisplayCurrentTimeOnSeekBar(sender, e));
            timer.Enabled = true;
        }

        void DisplayCurrentTimeOnSeekBar(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            float currentTimeMillis = youTubePlayer.CurrentTimeMillis;
            float durationMillis = youTubePlayer.DurationMillis;

            // Position as a percentage, truncated: 30000 ms of 120000 ms gives 0.25 * 100 = 25.
            int progress = (int)((currentTimeMillis / durationMillis) * 100);
            // The true flag animates the move; this change arrives with fromUser false, so it does
            // not seek.
            videoSeekBar.SetProgress(progress, true);
        }

        public void OnSeekTo(int newPositionMillis)
        {
        }

        public void OnStopped()
        {
            timer?.Dispose();
        }

        public void OnVideoEnded()
        {
            // Ok is set before finishing so the awaiting caller sees the video as watched to the
            // end.
            SetResult(Android.App.Result.Ok);
            Finish();
        }

        public void OnVideoStarted()
        {
            playPauseButton.SetImageResource(Resource.Drawable.ic_pause);
        }

        #endregion IYouTubePlayerPlaybackEventListener

        #region Controls

        #region IOnSeekBarChangeListener

        public void OnProgressChanged(SeekBar seekBar, int progress, bool fromUser)
        {
            // Only drags by the user seek; without this check each timer update would also seek
            // the player.
            if (fromUser)
            {
                // Turns the percentage back into milliseconds with integer math: 25 of a 120000 ms
                // video gives 120000 * 25 / 100 = 30000.
                var seekToMillis = (youTubePlayer.DurationMillis * progress) / 100;
                youTubePlayer.SeekToMillis(seekToMillis);
            }
        }

        public void OnStartTrackingTouch(SeekBar seekBar)
        {
        }

        public void OnStopTrackingTouch(SeekBar seekBar)
        {
        }

        public void OnClick(View v)
        {
            if (v == playPauseButton)
            {
                // Toggles on the player's live state and swaps the icon at once rather than
                // waiting for a playback callback.
                if (youTubePlayer.IsPlaying)
                {
                    youTubePlayer.Pause();
                    playPauseButton.SetImageResource(Resource.Drawable.ic_play_arrow);
                }
                else
                {
                    youTubePlayer.Play();
                    playPauseButton.SetImageResource(Resource.Drawable.ic_pause);
                }
            }
        }

        #endregion IOnSeekBarChangeListener

        public override void OnBackPressed()
        {
            // Canceled makes the caller's awaited result false.
            SetResult(Android.App.Result.Canceled);
            base.OnBackPressed();
        }

        #endregion Controls
    }
}
