/*
 * Drives the app-wide headset from this page over Bluetooth. On appearing it subscribes six
 * headset event handlers and starts a scan. A discovered peripheral triggers a connect attempt; on
 * success the page stops scanning, reads the current limit and asks the headset to wait for
 * electrodes. Later status changes move it between waiting for electrodes and waiting for the
 * user, and the two buttons ramp current up or down. On disappearing it stops scanning, ramps down
 * any active stimulation, disconnects and removes the same six handlers.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using ValbeVel;
using ValbeVel.Localization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Flow.Forms
{
    [SuppressMessage("ReSharper", "UnusedMember.Local")]
    public partial class StimulationPage : BasePage
    {
        /// <summary>
        /// The headset object outlives this page, so every handler added in OnAppearing must be
        /// removed in OnDisappearing, or it keeps this page alive and keeps updating its labels.
        /// </summary>
        private readonly BaseHeadset headset = App.AppManager.Headset;
        /// <summary>
        /// Stays 0 until a connection succeeds and the setting is read, so the current label shows
        /// a maximum of 0 until then.
        /// </summary>
        private float maxCurrent = 0;

        public StimulationPage()
        {
            InitializeComponent();
        }

        /// <inheritdoc/>
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // Handlers are attached before scanning starts, so a peripheral found straight away is
            // still handled.
            headset.PeripheralDiscovered += Headset_PeripheralDiscovered;
            headset.ResistanceChanged += Headset_ResistanceChanged;
            headset.Disconnected += Headset_Disconnected;
            headset.CurrentChanged += Headset_CurrentChanged;
            headset.BatteryLevelChanged += Headset_BatteryLevelChanged;
            headset.StimulationStatusChanged += Headset_StimulationStatusChanged;

            if (headset.IsBluetoothAvailable())
            {
                StatusLabel.Text = "Scanning...";
                Device.BeginInvokeOnMainThread(async () => await headset.ScanForPeripherals());
            }
        }

        /// <inheritdoc/>
        protected override async void OnDisappearing()
        {
            base.OnDisappearing();

            // Will be ignored if scanning is not currently active
            await headset.StopScanForPeripherals();

            // Disconnect
            if (headset.IsConnected)
            {
                // Prevent a shock during disconnect
                if (headset.StimulationStatus == HeadsetStimulationStatus.CurrentHold ||
                    headset.StimulationStatus == HeadsetStimulationStatus.RampUp)
                {
                    // The ramp-down is awaited so it completes before Disconnect is called.
                    await headset.RampDown();
                }

                headset.Disconnect();
            }

            // Mirrors the six subscriptions in OnAppearing one for one.
            headset.PeripheralDiscovered -= Headset_PeripheralDiscovered;
            headset.ResistanceChanged -= Headset_ResistanceChanged;
            headset.Disconnected -= Headset_Disconnected;
            headset.CurrentChanged -= Headset_CurrentChanged;
            headset.BatteryLevelChanged -= Headset_BatteryLevelChanged;
            headset.StimulationStatusChanged -= Headset_StimulationStatusChanged;
        }

        private void Headset_BatteryLevelChanged(byte batteryLevel)
        {
            BatteryLabel.Text = $"Battery: {batteryLevel}%";
        }

        private void Headset_CurrentChanged(short current)
        {
            // The maximum is multiplied by 1,000,000 before display in uA, e.g. 0.0025 becomes
            // 2500; the current value is shown unchanged.
            CurrentLabel.Text = $"Current: {current}/{Math.Round(maxCurrent * 1000000)} uA";
        }

        private void Headset_Disconnected()
        {
            Console.WriteLine("Baseheadset Disconnected");
        }

        private void Headset_ResistanceChanged(int resistance)
        {
            ResistanceLabel.Text = $"Resistance: {resistance} Ohm";
        }

        private async void Headset_PeripheralDiscovered(BasePeripheral peripheral)
        {
            Console.WriteLine("Headset_PeripheralDiscovered: " + peripheral.Id);
            // Each discovered peripheral gets a connect attempt, and scanning stops only after one
            // succeeds.
            if (await headset.Connect(peripheral))
            {
                Console.WriteLine("Connected");
                await headset.StopScanForPeripherals();
               // Read after connecting, because the setting comes from the connected headset.
               maxCurrent = await headset.ReadSetting(HeadsetSetting.CurrentAbsMax);
               Console.WriteLine("maxCurrent "+maxCurrent.ToString());

                await EnterWaitForElectrodes();
            }
            else
            {
                Console.WriteLine("Failed to connect");
            }
        }

        public async void Headset_StimulationStatusChanged(HeadsetStimulationStatus status)
        {

            StatusLabel.Text = status.ToString();
            // The label shows every status, but transitions are started only while connected.
            if (!headset.IsConnected) return;

            // Statuses without a case here only update the label.
            switch (status)
            {
                    // A fault and idle both send the headset back to waiting for electrodes.
                    case HeadsetStimulationStatus.Fault:
                    Console.WriteLine("FAULT");
                    await EnterWaitForElectrodes( );
                    break;

                    case HeadsetStimulationStatus.Idle:
                    await EnterWaitForElectrodes();
                    break;

                    // Once electrodes are detected the headset waits for the user, from which the
                    // start button can ramp up.
                    case HeadsetStimulationStatus.ElectrodesDetected:
                    await EnterWaitForUser();
                    break;
            }
        }

        private async Task EnterWaitForElectrodes()
        {
           
            try
            {
                await headset.StartWaitingForElectrodes();
            }
            catch (StimulationStatusException s)
            {
                // A refused transition is shown as an alert instead of escaping from the async
                // void caller.
                await Alert.Show(this, Lang.App_Headset_error, s.Message, Lang.Alert_close, null);
            }
        }

        private async Task EnterWaitForUser()
        {
           
            try
            {
                await headset.StartWaitingForUser();
            }
            catch (StimulationStatusException s)
            {
                await Alert.Show(this, Lang.App_Headset_error, s.Message, Lang.Alert_close, null);
            }
        }

#pragma warning disable RECS0165 // Asynchronous methods should return a Task instead of void
        private async void StartButton_Clicked(object sender, EventArgs e)
#pragma warning restore RECS0165 // Asynchronous methods should return a Task instead of void
        {
            // When the headset does not allow a ramp-up, the click does nothing.
            if (headset.IsRampUpAllowed())
            {
                await headset.RampUp(false);
            }
        }
#pragma warning disable RECS0165 // Asynchronous methods should return a Task instead of void
        private async void PauseButton_Clicked(object sender, EventArgs e)
#pragma warning restore RECS0165 // Asynchronous methods should return a Task instead of void
        {
            // Only active stimulation is ramped down, using the same status check as
            // OnDisappearing.
            if (headset.StimulationStatus == HeadsetStimulationStatus.CurrentHold ||
                headset.StimulationStatus == HeadsetStimulationStatus.RampUp)
            {
                await headset.RampDown();
            }
        }
    }
}
