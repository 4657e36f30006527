/*
 * Shows a chat sub-view while the headset ramps stimulation up or pauses. It picks the status text
 * from StimulationStatus and starts a ramp animation from the headset's remaining ramp time and
 * measured current ratio. When ramping up with more than ten seconds left, it dismisses all
 * sub-views after ten seconds if the view is still displayed.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ValbeVel;

namespace Flow.Forms
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class RampingChatSubView : BaseChatSubView
	{
		/// <summary>
		/// True only once StimulationStatus is set to RampUp; the default below makes it false,
		/// so an unset view shows the pausing text and never auto-dismisses.
		/// </summary>
		public bool IsRampingUp => StimulationStatus == HeadsetStimulationStatus.RampUp;
		public HeadsetStimulationStatus StimulationStatus { get; set; } = (HeadsetStimulationStatus)0xff;

		public RampingChatSubView ()
		{
			InitializeComponent ();
			AllowNativeBackButton = false;
		}

		public override async void OnAppearing()
		{
			base.OnAppearing();
			UpdateStatusLabel();
			CurrentRampAnimation.StartAnimation(App.AppManager.Headset.GetRampTimeLeft(), IsRampingUp, (float)App.AppManager.Headset.GetMeasuredCurrentRatio());
			await DismissAfterTime();
		}

		async Task DismissAfterTime()
		{
			var timeLeft = App.AppManager.Headset.GetRampTimeLeft();
			// With exactly 10 seconds left, or while pausing, nothing is scheduled. With 25
			// seconds left, it waits 10 seconds and then fades out.
			if (IsRampingUp && timeLeft > 10)
			{
				await Task.Delay(TimeSpan.FromSeconds(10));
				// The view may already be gone after the delay, so dismissal only happens if it is
				// still displayed.
				if (Displayed)
				{
					await DismissAll(SubViewTransition.Fade);
				}
			}
		}

		void UpdateStatusLabel()
		{
			if (IsRampingUp)
			{
				StatusLabel.Text = ValbeVel.Localization.Lang.Ramping_Status_text;
			}
			else
			{
				StatusLabel.Text = ValbeVel.Localization.Lang.Pausing_Status_text;
			}
		}
	}
}
