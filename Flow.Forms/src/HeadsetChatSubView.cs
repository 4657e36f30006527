/*
 * Base for chat steps that drive a headset. It listens to the headset's disconnect and
 * stimulation-status events only while the view is shown, and leaves status handling to
 * subclasses. If the connection drops, it answers the chat with an error response.
 */
using System;
using System.Threading.Tasks;
using ValbeVel;
using Xamarin.Forms;

namespace Flow.Forms
{
    public abstract class HeadsetChatSubView : BaseChatSubView
    {
        public bool OnlyTingle { get; set; }

        protected ValbeVel.BaseHeadset Headset 
        {
            // Read from the app manager on each access rather than stored.
            get { return App.AppManager.Headset; }
        }

        protected HeadsetChatSubView() : base()
        {
        }

        public override async void OnAppearing()
        {
            base.OnAppearing();
            // Each subscription here is matched by a removal in OnDisappearing, so repeated
            // appearances do not stack handlers.
            Headset.Disconnected += OnHeadsetDisconnected;
            Headset.StimulationStatusChanged += OnStimulationStatusChanged;
        }

        public override void OnDisappearing()
        {
            base.OnDisappearing();
            Headset.Disconnected -= OnHeadsetDisconnected;
            Headset.StimulationStatusChanged -= OnStimulationStatusChanged;
        }

        protected async Task EnterWaitForElectrodes()
        {
            // Charger and status exceptions are swallowed, so the step simply waits for the next
            // status change.
            try
            {
                await Headset.StartWaitingForElectrodes();
            }
            catch (ChargerConnectedException) { }
            catch (StimulationStatusException) { } // Another status change is probably pending for this headset
        }

        protected async Task EnterWaitForUser()
        {
            try
            {
                await Headset.StartWaitingForUser();
            }
            catch (ChargerConnectedException) { }
            catch (StimulationStatusException) { } // Another status change is probably pending for this headset
        }

        protected abstract void OnStimulationStatusChanged(HeadsetStimulationStatus status);

        protected async Task PresentHeadsetConnectModal(HeadsetConnectModal.HeadsetConnectModalResult modalDissmissed)
        {
            var modal = new HeadsetConnectModal();
            modal.Dismissed += modalDissmissed;
            await Navigation.PushModalAsync(modal);
        }

        protected async Task RespondWithHeadsetError(HeadsetErrorCode errorCode)
        {
            // Errors always report Connected as false, with the enum converted to its int code.
            ConnectHeadsetResponseValueModel response = new ConnectHeadsetResponseValueModel { Connected = false, ErrorCode = (int)errorCode };
            await Respond(response);
        }

        async void OnHeadsetDisconnected()
        {
            // This handler only responds; it does not unsubscribe or reconnect.
            await RespondWithHeadsetError(HeadsetErrorCode.LostConnection);
        }
    }
}
