namespace Flow.Forms
{
    using System;
    using System.Threading.Tasks;
    using ValbeVel;
    using Localization = ValbeVel.Localization;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    /// <summary>
    /// Paused stimulation chat sub view.
    /// </summary>
    public partial class PausedStimulationChatSubView : BaseChatSubView
    {
        /// <summary>
        /// The headset.
        /// </summary>
        private readonly BaseHeadset headset;

        /// <summary>
        /// Initializes a new instance of the <see cref="PausedStimulationChatSubView"/> class.
        /// </summary>
        public PausedStimulationChatSubView()
        {
            // Must run first, since the buttons and label are created by InitializeComponent and
            // are used below.
            this.InitializeComponent();

            this.headset = App.AppManager.Headset;

            this.AllowNativeBackButton = false;

            this.EndSessionButton.Text = Localization.Lang.StoppedViewController_End_session;
            // Sets an initial state before OnAppearing, so the screen never shows the placeholder
            // texts from XAML.
            this.UpdateGuiState();
        }

        /// <summary>
        /// Raises the appearing event.
        /// </summary>
        public override async void OnAppearing()
        {
            base.OnAppearing();
            // Subscribed here and removed in OnDisappearing, so only a visible view reacts to
            // status changes and the headset does not keep a hidden view alive.
            this.headset.StimulationStatusChanged += this.OnStimulationStatusChanged;

            if (this.headset.IsConnected)
            {
                // A connected headset is put into the electrode wait as soon as the view shows.
                // This await comes before UpdateGuiState so the status text reflects the resulting
                // state.
                await this.EnterWaitForElectrodes();
            }

            this.UpdateGuiState();
        }

        /// <summary>
        /// Raises the disappearing event.
        /// </summary>
        public override void OnDisappearing()
        {
            base.OnDisappearing();
            this.headset.StimulationStatusChanged -= this.OnStimulationStatusChanged;
        }

        /// <summary>
        /// Raises the resume session button clicked event.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">The event args.</param>
        private async void ResumeSessionButton_Clicked(object sender, EventArgs e)
        {
            // Disabled before anything else so a second tap cannot start stimulation twice or push
            // a second connect modal. It is only re-enabled by UpdateGuiState, which runs on a
            // status change or when the modal is dismissed.
            this.ResumeSessionButton.IsEnabled = false;

            if (this.headset.IsConnected)
            {
                App.AppManager.SessionManager.CurrentSession.StartStimulation();
            }
            else
            {
                // When disconnected, the same button acts as Reconnect. After a successful connect
                // the electrode wait starts, and the GUI is refreshed whether or not the connect
                // succeeded.
                await this.PresentHeadsetConnectModal(
                    new HeadsetConnectModal.HeadsetConnectModalResult(
                        async (connected) =>
                        {
                            if (connected)
                            {
                                await this.EnterWaitForElectrodes();
                            }

                            this.UpdateGuiState();
                        }));
            }
        }

        /// <summary>
        /// Raises the end session button clicked event.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">The event args.</param>
        private async void EndSessionButton_Clicked(object sender, EventArgs e)
        {
            // The session stops only when the user picks the end button. Picking continue leaves
            // the session paused.
            if (await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(
                Localization.Lang.EndSessionAlert_title,
                Localization.Lang.EndSessionAlert_text,
                Localization.Lang.EndSessionAlert_EndButton_title,
                Localization.Lang.EndSessionAlert_ContinueButton_title))
            {
                await App.AppManager.SessionManager.CurrentSession.Stop();
            }
        }

        /// <summary>
        /// Updates the gui state.
        /// </summary>
        private void UpdateGuiState()
        {
            if (this.headset.IsConnected)
            {
                // it's connected, show paused status
                this.ResumeSessionButton.Text = Localization.Lang.StoppedViewController_Resume;
                // Resume stays disabled while the headset does not allow ramp up, so the user
                // cannot restart stimulation before it is ready.
                this.ResumeSessionButton.IsEnabled = this.headset.IsRampUpAllowed();

                // Update status text
                this.StatusLabel.Text = this.headset.StimulationStatus == HeadsetStimulationStatus.WaitForElectrodes ?
                        Localization.Lang.StoppedViewController_Stimulation_paused_wait_for_electrodes :
                        Localization.Lang.StoppedViewController_paused_stimulation;
            }
            else
            {
                // it's disconnected, show reconnect status
                this.StatusLabel.Text = Localization.Lang.PausedStimulation_headset_diconnected_Press_reconnect;

                // offer user reconnect headset
                this.ResumeSessionButton.Text = Localization.Lang.PausedStimulationChatSubView_Reconnect;
                // Reconnect is always allowed when disconnected, regardless of ramp-up state.
                this.ResumeSessionButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Handle changes in stimulation status.
        /// </summary>
        /// <param name="status">The new status.</param>
        private async void OnStimulationStatusChanged(HeadsetStimulationStatus status)
        {
            Console.WriteLine("PausedStimulationChatSubView OnStimulationStatusChanged " + status.ToString());
            // Only these two statuses trigger a headset command. Every status, including unhandled
            // ones, still refreshes the GUI below.
            switch (status)
            {
                case HeadsetStimulationStatus.Idle:
                    await this.EnterWaitForElectrodes();
                    break;
                case HeadsetStimulationStatus.ElectrodesDetected:
                    await this.EnterWaitForUser();
                    break;
            }

            this.UpdateGuiState();
        }

        /// <summary>
        /// Enters the wait for electrodes state.
        /// </summary>
        private async Task EnterWaitForElectrodes()
        {
            // A charger being connected or a status that does not allow the transition is ignored
            // here. The screen then shows whatever state the headset reports.
            try
            {
                await this.headset.StartWaitingForElectrodes();
            }
            catch (ChargerConnectedException)
            {
                // never mind
            }
            catch (StimulationStatusException)
            {
                // never mind
            }
        }

        /// <summary>
        /// Enters the wait for user state.
        /// </summary>
        private async Task EnterWaitForUser()
        {
            // Same rule as EnterWaitForElectrodes: these two exceptions leave the current state
            // unchanged.
            try
            {
                await this.headset.StartWaitingForUser();
            }
            catch (ChargerConnectedException)
            {
                // never mind
            }
            catch (StimulationStatusException)
            {
                // never mind
            }
        }

        /// <summary>
        /// Presents the headset connect modal.
        /// </summary>
        /// <returns>The headset connect modal.</returns>
        /// <param name="modalDismissed">Modal dismissed.</param>
        private async Task PresentHeadsetConnectModal(
            HeadsetConnectModal.HeadsetConnectModalResult modalDismissed)
        {
            var connectModal = new HeadsetConnectModal();
            // The callback is attached before the push, so a dismissal cannot go unnoticed.
            connectModal.Dismissed += modalDismissed;
            await this.Navigation.PushModalAsync(connectModal, true);
        }
    }
}
