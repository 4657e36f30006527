/*
 * Shows a modal that scans for a headset, connects to a discovered peripheral, then closes and
 * reports whether a connection was made. OnAppearing subscribes to the shared headset's discovery
 * and disconnect events and starts scanning if Bluetooth is available and, on Android, location
 * permission is granted; otherwise a timer keeps re-checking. A discovery triggers Connect, and a
 * success or Cancel goes through Dismiss, which closes the modal once and raises Dismissed.
 * OnDisappearing removes the subscriptions, stops the timer and stops scanning.
 */
using System;
using System.Threading.Tasks;
using ValbeVel;
using ValbeVel.Localization;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Flow.Forms
{
	public partial class HeadsetConnectModal : BasePage
	{
		private Timer checkBluetoothTimer;
		/// <summary>
		/// Set by the first Dismiss call and never cleared, so later calls return early.
		/// </summary>
		private bool isDismissed;

		/// <summary>
		/// Shared headset from the app manager; all scanning and connecting on this page go through
		/// it.
		/// </summary>
		ValbeVel.BaseHeadset headset = App.AppManager.Headset;

		public delegate void HeadsetConnectModalResult(bool connected);
		public event HeadsetConnectModalResult Dismissed;

		public HeadsetConnectModal()
		{
			InitializeComponent();
		}

		protected async override void OnAppearing()
		{
			base.OnAppearing();

			headset.PeripheralDiscovered += Headset_PeripheralDiscovered;
			headset.Disconnected += Headset_Disconnected;

			if(await IsScanningAllowed())
			{
				await OnScanningAllowed();
			}
			else
			{
				await StartCheckingIfScanningAllowed();
			}
		}

		private async Task StartCheckingIfScanningAllowed()
		{
			// Stopping the timer before OnScanningAllowed keeps later ticks from starting the scan
			// again.
			checkBluetoothTimer = new Timer(async (s, e) =>
			{
				if(await IsScanningAllowed())
				{
					checkBluetoothTimer.Stop();
					await OnScanningAllowed();
				}
			}, 2000);

			await checkBluetoothTimer.Start();
		}

		private async Task OnScanningAllowed()
		{
			await headset.ScanForPeripherals();
		}

		/// <summary>
		/// Also sets StatusLabel, so each poll refreshes the message that tells the user what is
		/// missing.
		/// </summary>
		private async Task<bool> IsScanningAllowed()
		{
			var canScan = true;

			if(headset.IsBluetoothAvailable())
			{
				// Location permission is checked only on Android; other platforms can scan once
				// Bluetooth is available.
				if(Device.RuntimePlatform == Device.Android && await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.LocationWhenInUse) != PermissionStatus.Granted)
				{
					canScan = false;
				}

				if(canScan)
				{
					StatusLabel.Text = Lang.HeadsetConnectModal_CanStartScanning_Scanning_for_headsets;
				}
				else
				{
					StatusLabel.Text = Lang.HeadsetConnectModal_CanStartScanning_The_app_needs_location_permissions;
				}
			}
			else
			{
				canScan = false;
				StatusLabel.Text = Lang.HeadsetConnectModal_CanStartScanning_Please_enable_Bluetooth;
			}

			return canScan;
		}

		protected async override void OnDisappearing()
		{
			base.OnDisappearing();

			headset.PeripheralDiscovered -= Headset_PeripheralDiscovered;
			headset.Disconnected -= Headset_Disconnected;

			// Null when scanning was allowed on the first check, because the timer is created only
			// when polling is needed.
			if(checkBluetoothTimer != null)
			{
				checkBluetoothTimer.Stop();
			}

			await headset.StopScanForPeripherals();
		}

		async void Headset_Disconnected()
		{
			StatusLabel.Text = Lang.HeadsetConnectModal_Headset_Disconnected;

			await headset.StopScanForPeripherals();
			await headset.ScanForPeripherals();
		}

		async void Headset_PeripheralDiscovered(BasePeripheral peripheral)
		{
			Console.WriteLine("Headset_PeripheralDiscovered: " + peripheral.Id);
			StatusLabel.Text = Lang.HeadsetConnectModal_Headset_PeripheralDiscovered_Connecting;

			if(await headset.Connect(peripheral))
			{
				StatusLabel.Text = Lang.HeadsetConnectModal_Headset_PeripheralDiscovered_Connected;

				await Dismiss(true);
			}
			else
			{
				Console.WriteLine("Failed to connect");
				StatusLabel.Text = Lang.HeadsetConnectModal_Headset_PeripheralDiscovered_Connection_failed;

				// Restarting the scan lets a later discovery retry the connection.
				await headset.StopScanForPeripherals();
				await headset.ScanForPeripherals();

				StatusLabel.Text = Lang.HeadsetConnectModal_Headset_PeripheralDiscovered_Retrying;
			}
		}

		/// <summary>
		/// Scanning stops before the pop so that no discovery fires while the modal closes.
		/// Dismissed throws if nobody subscribed. Only the first call closes the modal, so a
		/// connect that ends after Cancel neither pops again nor reports a second result.
		/// </summary>
		private async Task Dismiss(bool connected)
		{
			if(isDismissed)
			{
				return;
			}
			isDismissed = true;
			await headset.StopScanForPeripherals();
			await Navigation.PopModalAsync(true);
			Dismissed(connected);
		}

		async void CancelButton_Clicked(object sender, EventArgs e)
		{
			await Dismiss(false);
		}
	}
}
