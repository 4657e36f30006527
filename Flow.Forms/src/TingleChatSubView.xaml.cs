using System;
using System.Threading.Tasks;
using ValbeVel;
using ValbeVel.Localization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Flow.Forms
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TingleChatSubView : HeadsetChatSubView
    {
        public TingleChatSubView() : base()
        {
            InitializeComponent();
            TingleButton.NormalBackgroundColor = (Color)Xamarin.Forms.Application.Current.Resources["FlowYellowLightColor"];
        }

        public override void OnAppearing()
        {
            base.OnAppearing();
            DescriptionLabel.Text = OnlyTingle ? Lang.StartStimulation_OnlyTingle_Description_text : Lang.StartStimulation_Description_text;
            StartButton.Text = OnlyTingle ? Lang.StartStimulation_OnlyTingle_StartStimulationButton_title : Lang.StartStimulation_StartStimulationButton_title;
        }

        private async void StartButton_Clicked(object sender, EventArgs e)
        {
            var response = new ConnectHeadsetResponseValueModel();
            // Device id and battery are sent only when connected; otherwise only the last error
            // code is sent.
            if (Headset.IsConnected)
            {
                response.Connected = true;
                response.DeviceId = Headset.DeviceSerialNumber;
                response.BatteryLevel = Headset.BatteryLevel;
            }
            else
            {
                response.Connected = false;
                response.ErrorCode = (int)Headset.LastError;
            }

            // In tingle-only mode no status updates follow, so the headset is disconnected and
            // this click is the final answer; otherwise the step keeps listening via the callback.
            // The disconnect comes after the answer, once this view has stopped listening for it.
            if (OnlyTingle)
            {
                // When only tingle is used, we will not get updates on the current state and will simply respond here
                await Respond(response);
                Headset.Disconnect();
            }
            else
            {
                // Return to tingle:ing
                RespondCallback(response);
            }
        }

        protected override async void OnStimulationStatusChanged(HeadsetStimulationStatus status)
        {
            // Button state is refreshed before the switch, on every status, including ones the
            // switch ignores.
            UpdateStartAndTingleButtonState();

            switch (status)
            {
                case HeadsetStimulationStatus.Idle:
                    await EnterWaitForElectrodes();
                    break;
                case HeadsetStimulationStatus.RampUp:
                    // Ramp direction comes from the status: true animates up while active, false
                    // animates down while ramping down, both starting from the measured current
                    // ratio.
                    await CurrentRampAnimation.StartAnimation(Headset.GetRampTimeLeft(), true, (float)Headset.GetMeasuredCurrentRatio());
                    break;
                case HeadsetStimulationStatus.RampDown:
                    await CurrentRampAnimation.StartAnimation(Headset.GetRampTimeLeft(), false, (float)Headset.GetMeasuredCurrentRatio());
                    break;
                case HeadsetStimulationStatus.ElectrodesDetected:
                    await EnterWaitForUser();
                    break;
                case HeadsetStimulationStatus.WaitForUser:
                    // An inactive status while tingling means the ramp ended elsewhere, so the
                    // tingle is stopped here too.
                    if (Headset.IsTingling) // Stop tingle if active
                        await StopTingle();
                    break;
                case HeadsetStimulationStatus.Fault:
                    await RespondWithHeadsetError(Headset.LastError);
                    break;
            }
        }

        async Task StartTingle()
        {
            // Pressing does nothing unless ramp-up is currently allowed; no error is reported in
            // that case.
            if (Headset.IsRampUpAllowed())
            {
                try
                {
                    await Headset.RampUp(true);
                }
                catch (NoUserDetectedException)
                {
                    await RespondWithHeadsetError(HeadsetErrorCode.NoUser);
                }
            }
        }

        async Task StopTingle()
        {
            // Disabled before the delay so a quick second release or press cannot queue another
            // ramp-down; the status handler enables it again.
            TingleButton.IsEnabled = false; // Disable tingle button so that it can't be pressed repeatedly
            await Task.Delay(200); // Minor delay since tingle needs a short time to work
            await Headset.RampDown();
        }

        private async void TingleButton_Pressed(object sender, EventArgs e)
        {
            await StartTingle();
        }

        private async void TingleButton_Released(object sender, EventArgs e)
        {
            await StopTingle();
        }

        private void UpdateStartAndTingleButtonState()
        {
            StartButton.IsEnabled = Headset.IsRampUpAllowed();
            // Tingle stays enabled during an active tingle so the release can still stop it, even
            // though ramp-up is then disallowed.
            TingleButton.IsEnabled = Headset.IsRampUpAllowed() || (Headset.IsTingling && Headset.StimulationStatus == HeadsetStimulationStatus.RampUp);
        }
    }
}
