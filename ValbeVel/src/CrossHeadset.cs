/*
 * Drives a real Bluetooth LE headset through Plugin.BLE behind the BaseHeadset contract. The
 * constructor hooks the adapter's discovery, disconnect and connection-lost events and the
 * Bluetooth state change. Scanning is filtered to the headset service UUID, and a discovered
 * device is reported only when no connect is under way and its signal beats RSSI_LIMIT. Connect
 * caches the characteristics of the headset service and the device-info service in a dictionary
 * keyed by UUID string, and reads, writes and notify changes look them up there under one shared
 * semaphore. Either kind of disconnect event unhooks the update handlers, empties the cache and
 * clears the stored device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions.Contracts;
using System.Threading;
using Xamarin.Essentials;
using System.Reactive.Linq;

namespace ValbeVel
{
    /// <summary>
    /// Carries the Plugin.BLE device with the base peripheral data, so Connect can get the device
    /// back from the BasePeripheral the caller passes in.
    /// </summary>
    public class BlePeripheral : BasePeripheral
    {
        public IDevice Device { get; set; }
    }

    public class CrossHeadset : BaseHeadset
    {
        /// <summary>
        /// Stored only once every characteristic has been fetched, and set back to null by
        /// OnDeviceDisconnect; IsPeripheralConnected needs it non-null and in the Connected state.
        /// </summary>
        IDevice connectedDevice = null;
        IAdapter adapter;
        /// <summary>
        /// Filled from the UUID tables in Connect; reads, writes and notify changes find an entry
        /// only when ToFullGuid returns exactly the table's string, otherwise the indexer throws
        /// KeyNotFoundException.
        /// </summary>
        Dictionary<string, ICharacteristic> characteristics = new Dictionary<string, ICharacteristic>();
        /// <summary>
        /// Initial count of one, so only one read, write or notify change runs against the device
        /// at a time.
        /// </summary>
        SemaphoreSlim readWriteSemaphore = new SemaphoreSlim(1);

        public CrossHeadset()
        {
            adapter = Plugin.BLE.CrossBluetoothLE.Current.Adapter;
            adapter.DeviceDiscovered += Adapter_DeviceDiscovered;
            adapter.DeviceDisconnected += Adapter_DeviceDisconnected;
            adapter.DeviceConnectionLost += Adapter_DeviceConnectionLost;
            // State changes are only logged; IsBluetoothAvailable reads the live state each time
            // instead of relying on this event.
            Plugin.BLE.CrossBluetoothLE.Current.StateChanged += Current_StateChanged;
        }

        private void Current_StateChanged(object sender, Plugin.BLE.Abstractions.EventArgs.BluetoothStateChangedArgs e)
        {
            if(e.NewState == Plugin.BLE.Abstractions.Contracts.BluetoothState.On)
            {
                Console.WriteLine("Bluetooth is available");
            }
            else
            {
                Console.WriteLine("Bluetooth is not available");
            }
            Console.WriteLine("Bluetooth state: " + e.NewState.ToString());
        }

        public async override Task ScanForPeripherals()
        {
            // An ongoing scan is stopped first, so the list cleared next is refilled only by the
            // new, filtered scan.
            if(Plugin.BLE.CrossBluetoothLE.Current.Adapter.IsScanning)
            {
                await Plugin.BLE.CrossBluetoothLE.Current.Adapter.StopScanningForDevicesAsync();
            }
            DiscoveredPeripherals.Clear();
            await Plugin.BLE.CrossBluetoothLE.Current.Adapter.StartScanningForDevicesAsync(new Guid[] { new Guid(SERVICE_UUID)});
        }

        private void Adapter_DeviceDiscovered(object sender, Plugin.BLE.Abstractions.EventArgs.DeviceEventArgs e)
        {
            
            // Strictly greater: with a limit of -80, a device at -75 is reported and one at -80 is
            // not.
            if (!IsConnecting && e.Device.Rssi > RSSI_LIMIT)
            {
                BlePeripheral peripheral = new BlePeripheral()
                {
                    Device = e.Device,
                    Rssi = e.Device.Rssi,
                    Id = e.Device.Id.ToString()
                };
                NotifyPeripheralDiscovered(peripheral);
            }
        }

        public async override Task StopScanForPeripherals()
        {
            await adapter.StopScanningForDevicesAsync();
        }

        public async override Task<bool> SetCharacteristicNotify(string characteristicId, bool notify)
        {
            // Short ids are expanded so they match the full-UUID keys stored in the cache.
            characteristicId = ToFullGuid(characteristicId);
            if(IsPeripheralConnected())
            {

                await readWriteSemaphore.WaitAsync();
                try
                {
                    if (notify)
                    {
                        await characteristics[characteristicId].StartUpdatesAsync();
                    }
                    else
                    {
                        await characteristics[characteristicId].StopUpdatesAsync();
                    }
                }
                finally   
                {
                    readWriteSemaphore.Release();
                }
                // True once the start or stop has completed; a missing cache entry or a failing
                // call is thrown to the caller after the permit is released, and false means only
                // that no device is connected.
                return true;
            }
            return false;
        }

        protected async override Task<bool> WriteCharacteristicValue(string characteristic, byte[] value)
        {
            string characteristicId = ToFullGuid(characteristic);
            if (IsPeripheralConnected())
            {
                await readWriteSemaphore.WaitAsync();
                try
                {
                    await characteristics[characteristicId].WriteAsync(value);
                }
                catch(Exception ex) 
                {
                    // Every failure, including a missing cache entry, becomes a ReadWriteException
                    // with the original kept as the inner exception; finally still releases the
                    // permit.
                    throw new ReadWriteException("Write failed to " + characteristic + ". " + ex.Message, ex);
                }
                finally
                {
                    readWriteSemaphore.Release();
                }
                return true;
            }
            // Unlike SetCharacteristicNotify, a missing connection throws here; with no stored
            // device the state part of the message is empty.
            throw new ReadWriteException("Write to characteristic without connection. Device state " + connectedDevice?.State);
        }

        protected async override Task<byte[]> ReadCharacteristicValue(string characteristic)
        {
            string characteristicId = ToFullGuid(characteristic);
            if (IsPeripheralConnected())
            {
                byte[] readResult;
                await readWriteSemaphore.WaitAsync();
                try
                {
                    readResult = await characteristics[characteristicId].ReadAsync();
                }
                catch(Exception ex)
                {
                    throw new ReadWriteException("Read failed from " + characteristic + ". " + ex.Message, ex);
                }
                finally
                {
                    readWriteSemaphore.Release();
                }
                // Reported after the permit is released, so a handler reacting to this value can
                // start another read or write without waiting on the permit this call held.
                OnUpdatedCharacteristicValue(characteristicId, readResult);
                return readResult;
            }
            throw new ReadWriteException("Read characteristic without connection. Device state " + connectedDevice?.State);
        }

        /// <summary>
        /// Plugin.BLE raises this off the main thread, so the update is posted to the main thread;
        /// Guid.ToString gives lowercase hex, hence the upper-casing of the id.
        /// </summary>
        private async void OnCharacteristicValueUpdated(object sender, Plugin.BLE.Abstractions.EventArgs.CharacteristicUpdatedEventArgs e)
        {
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    await OnUpdatedCharacteristicValue(e.Characteristic.Id.ToString().ToUpper(), e.Characteristic.Value);
                });
        }

        public override bool IsBluetoothAvailable()
        {
            return Plugin.BLE.CrossBluetoothLE.Current.State == Plugin.BLE.Abstractions.Contracts.BluetoothState.On;
        }

        protected override bool IsPeripheralConnected()
        {
            return (connectedDevice != null) && (connectedDevice.State == Plugin.BLE.Abstractions.DeviceState.Connected);
        }

        public async override Task<bool> Connect(BasePeripheral basePeripheral)
        {
            // The peripheral must come from this class's discovery, because only BlePeripheral
            // carries the device.
            BlePeripheral peripheral = basePeripheral as BlePeripheral;
            IDevice device = peripheral.Device;
            if (!IsBluetoothAvailable())
            {
                return false;
            }
            // These early returns sit outside the try, so they leave IsConnecting unchanged.
            if(IsConnecting)
            {
                return false;
            }
            IsConnecting = true;
            // The status is reset before connecting so nothing from an earlier session is reported
            // for the new device.
            SetStimulationStatus(HeadsetStimulationStatus.Unknown);
            try 
            {
                await adapter.ConnectToDeviceAsync(device);
                // Cleared before refilling because Dictionary.Add throws on a key already present.
                characteristics.Clear();
                IService service = await device.GetServiceAsync(new Guid(SERVICE_UUID));

                // read all characteristics
                foreach (KeyValuePair <HeadsetCharacteristic, string> entry in ServiceCharacteristicUuids)
                {
                    ICharacteristic chr = await service.GetCharacteristicAsync(new Guid(entry.Value));
                    // Only the headset service's characteristics get the update handler; the
                    // device-info ones are only read on request.
                    chr.ValueUpdated += OnCharacteristicValueUpdated;
                    characteristics.Add(entry.Value, chr);
                }

                IService deviceInfoService = await device.GetServiceAsync(new Guid(DEVICE_INFO_SERVICE_UUID_FULL));
                foreach(KeyValuePair<HeadsetCharacteristic, string> entry in DEVICE_INFO_UUIDS_FULL)
                {
                    
                    ICharacteristic chr = await deviceInfoService.GetCharacteristicAsync(new Guid(entry.Value));
                    characteristics.Add(entry.Value, chr);
                }
                // Stored only after every lookup succeeded, so IsPeripheralConnected stays false
                // and reads and writes are refused while the cache is still partial.
                connectedDevice = device;
                // Awaited inside the try, so a failure in OnConnected also goes through the catch
                // and drops the link.
                await OnConnected();
                return true;
            }
            catch (Exception)
            {
                // A device that connected but failed during discovery is not yet stored here, so
                // its link is dropped through the adapter, whose disconnect event unhooks the
                // characteristics found so far.
                if (connectedDevice != null)
                {
                    // Reached when the failure came from OnConnected, since the device was already
                    // stored at that point.
                    Disconnect();
                }
                else if (device.State == Plugin.BLE.Abstractions.DeviceState.Connected)
                {
                    adapter.DisconnectDeviceAsync(device);
                }
                return false;
            }
            finally
            {
                // Runs on every path through the try, so a later Connect is never blocked by a
                // failed attempt.
                IsConnecting = false;
            }
        }

        public override void CancelConnect()
        {
        }

        /// <summary>
        /// Shared cleanup for a requested disconnect and for a lost link; removing the handlers
        /// keeps old characteristics from reporting into a later session.
        /// </summary>
        private void OnDeviceDisconnect()
        {
            connectedDevice = null;
            foreach (var chr in characteristics)
            {
                chr.Value.ValueUpdated -= OnCharacteristicValueUpdated;
            }
            characteristics.Clear();
            OnDisconnect();
        }

        public override void Disconnect()
        {
            if(IsPeripheralConnected())
            {
                // Only asks the adapter to disconnect; state is cleared later, when the adapter
                // raises DeviceDisconnected. Nothing happens when no device is connected.
                adapter.DisconnectDeviceAsync(connectedDevice);
            }
        }

        private void Adapter_DeviceDisconnected(object sender, Plugin.BLE.Abstractions.EventArgs.DeviceEventArgs e)
        {
            OnDeviceDisconnect();
        }

        private void Adapter_DeviceConnectionLost(object sender, Plugin.BLE.Abstractions.EventArgs.DeviceErrorEventArgs e)
        {
            OnDeviceDisconnect();
        }
    }
}
