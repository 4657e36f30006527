/*
 * A video view that holds no playback logic itself. Its methods only raise events, so start, pause
 * and seek requests go to whatever subscribes, and duration, playback time and finish are reported
 * back through the On methods. A call with no subscriber does nothing.
 */
using System;
using Xamarin.Forms;

namespace Flow.Forms
{
	public class YouTubePlayerFormsView : View
	{
		public event EventHandler<int> VideoDurationChanged;
		public event EventHandler<int> VideoSliderValueChanged;
		public event EventHandler StartVideo;
		public event EventHandler PauseVideo;
		public event EventHandler VideoFinished;
		public event EventHandler VideoCurrentPlaybackTimeChanged;

		public object Language => Forms.App.AppManager.Language;

		public int CurrentVideoPlaybackTimeInSeconds { get; set; }

		public string VideoId { get; set; }

		public void OnVideoDurationChanged(double duration)
		{
			// The duration is truncated rather than rounded, so 125.9 seconds is reported as 125.
			VideoDurationChanged?.Invoke(this, (int)duration);
		}

		public void StartPlaying() => StartVideo?.Invoke(this, EventArgs.Empty);

		public void PausePlaying() => PauseVideo?.Invoke(this, EventArgs.Empty);

		public void PlayVideoAt(in int videoSeconds) => VideoSliderValueChanged?.Invoke(this, videoSeconds);

		public virtual void OnVideoCurrentPlaybackTimeChanged() => VideoCurrentPlaybackTimeChanged?.Invoke(this, EventArgs.Empty);

		public virtual void OnStartVideo() => this.StartPlaying();

		public virtual void OnVideoFinished() => VideoFinished?.Invoke(this, EventArgs.Empty);
	}
}
