/*
 * Plays a YouTube video by id inside a chat sub-view, with a play/pause button and a seek slider.
 * A timer runs only while playing and not dragging, and on each tick it refreshes the player's
 * playback time and copies it to the slider. When the duration first arrives, the slider's maximum
 * is set and playback starts by simulating a play click. When the video finishes, the view
 * responds with null if a response callback is set, and otherwise slides away.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ValbeVel;
using Xamarin.Essentials;

namespace Flow.Forms
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class VideoChatSubView : BaseChatSubView
    {
        private bool isVideoPlaying;
        /// <summary>
        /// Each view has its own timer, so one view's play, pause and drag never start or stop
        /// another's.
        /// </summary>
        private ValbeVel.Timer VideoTimer { get; set; }

        public VideoChatSubView(string mediaProviderId)
        {
            InitializeComponent();
            SetTimer();
            YouTubePlayer.VideoId = mediaProviderId;
            YouTubePlayer.VideoDurationChanged += YouTubePlayerOnVideoDurationChanged;
            YouTubePlayer.VideoFinished += YouTubePlayerOnVideoFinished;
            ShowToolbarBackButton = true;
        }

        private async void YouTubePlayerOnVideoFinished(object sender, EventArgs e)
        {
            if (RespondCallback != null)
            {
                await Respond(null);
            }
            else
            {
                await Dismiss(SubViewTransition.Slide);
            }
        }

        private void SetTimer()
        {
            VideoTimer = new ValbeVel.Timer(1000);
            VideoTimer.Elapsed += SetCurrentVideoPlaybackTime;
        }

        private void SetCurrentVideoPlaybackTime(object sender, EventArgs e)
        {
            YouTubePlayer.OnVideoCurrentPlaybackTimeChanged();

            // The slider is a UI control, so its update is posted to the main thread. The
            // playback-time refresh above runs on whichever thread raised Elapsed.
            MainThread.BeginInvokeOnMainThread(()=>
            {
                VideoSlider.Value = YouTubePlayer.CurrentVideoPlaybackTimeInSeconds;
            });
        }

        private void YouTubePlayerOnVideoDurationChanged(object sender, int videoDurationInSeconds)
        {
            VideoSlider.Maximum = videoDurationInSeconds;
            // Unsubscribing makes the auto-start happen at most once, so a later duration report
            // cannot toggle playback again.
            YouTubePlayer.VideoDurationChanged -= YouTubePlayerOnVideoDurationChanged;
            OnPlayButtonClicked(null, EventArgs.Empty);
        }

        private void OnPlayButtonClicked(object sender, EventArgs e)
        {
            // The flag flips on every call. The first call, from the duration handler, starts
            // playback, and the next tap pauses it.
            isVideoPlaying = !isVideoPlaying;
            if(isVideoPlaying)
            {
                //play
                PlayButtonImage.Source = "resource://Flow.Forms.Resources.pause_white.svg";
                YouTubePlayer.StartPlaying();
                VideoTimer.Start();
            }
            else
            {
                PlayButtonImage.Source = "resource://Flow.Forms.Resources.play_white.svg";
                //pause
                YouTubePlayer.PausePlaying();
                VideoTimer.Stop();
            }
        }

        private void VideoSlider_OnDragCompleted(object sender, EventArgs eventArgs)
        {
            // Seeks to the whole second under the thumb, so 42.7 becomes 42, then resumes slider
            // updates.
            YouTubePlayer.PlayVideoAt((int)VideoSlider.Value);
            VideoTimer.Start();
        }

        private void VideoSlider_OnDragStarted(object sender, EventArgs e)
        {
            // Stopping ticks keeps the timer from moving the slider while the user drags it.
            VideoTimer.Stop();
        }

        public override void OnRemoved()
        {
            // Stops ticks once the view is gone (dismissed, or after the video finished), so none
            // touches its player or slider.
            VideoTimer.Stop();
        }
    }
}
