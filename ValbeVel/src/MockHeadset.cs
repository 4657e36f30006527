/*
 * Simulates a headset in memory so the app runs without hardware. Every characteristic outside the
 * device-info table gets a zeroed buffer sized from CHARATERISTIC_SIZES, a few get starting
 * values, and settings are kept as floats. Connect only sets a flag after a delay; reads and
 * writes work on the buffers after random delays and report through OnUpdatedCharacteristicValue.
 * Writing the stimulation status starts a timer chain that steps the status through its sequence,
 * and a one-second timer pushes the buffers of characteristics whose notify flag is set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Reactive.Linq;
using Xamarin.Essentials;

namespace ValbeVel
{
    public class MockHeadset : BaseHeadset
    {
        public const string DEVICE_SERIAL_NUMBER = "000000";
        bool isPeripheralConnected = false;
        /// <summary>
        /// Keyed by UUID string; writes other than Settings replace the whole array instead of
        /// copying into it.
        /// </summary>
        Dictionary<string, byte[]> characteristicBuffers = new Dictionary<string, byte[]>();
        // Set by callers while the notification timer reads it on its own thread.
        ConcurrentDictionary<string, bool> notifyCharacteristics = new ConcurrentDictionary<string, bool>();
        Dictionary<HeadsetSetting, float> settingsValues = new Dictionary<HeadsetSetting, float>();

        public MockHeadset()
        {
            foreach(HeadsetCharacteristic chr in Enum.GetValues(typeof(HeadsetCharacteristic)))
            {
                // Device-info characteristics are skipped here; only the serial number is added
                // below, and Add throws if its key already exists.
                if (!DEVICE_INFO_UUIDS.ContainsKey(chr))
                {
                    string uuid = string.Format(CHARACTERISTIC_ID_FORMAT, (int)chr);
                    int chrSize = CHARATERISTIC_SIZES[chr];
                    characteristicBuffers.Add(uuid, new byte[chrSize]);
                    notifyCharacteristics.TryAdd(uuid, false);
                }
            }
            characteristicBuffers[C[HeadsetCharacteristic.StimulationStatus]] = new byte[1];
            characteristicBuffers[C[HeadsetCharacteristic.BatteryLevel]] = new byte[] { 50 };
            // Four bytes of an int in machine byte order; on little-endian platforms 4000 is
            // stored as A0 0F 00 00.
            characteristicBuffers[C[HeadsetCharacteristic.Resistance]] = BitConverter.GetBytes(4000);
            characteristicBuffers.Add(C[HeadsetCharacteristic.SerialNumber], Encoding.UTF8.GetBytes(DEVICE_SERIAL_NUMBER));

            foreach (HeadsetSetting setting in Enum.GetValues(typeof(HeadsetSetting)))
            {
                if (!settingsValues.ContainsKey(setting))
                {
                    settingsValues.Add(setting, 0);
                }
            }
            // Started once in the constructor and never stopped; it sends only while connected.
            SendNotifications();
        }

        protected override bool IsPeripheralConnected()
        {
            return isPeripheralConnected;
        }

        public override bool IsBluetoothAvailable()
        {
            return true;
        }

        public async override Task ScanForPeripherals()
        {
            DiscoveredPeripherals.Clear();
            NotifyPeripheralDiscovered(new BasePeripheral() { Rssi = -50, Id = "ABC"});
        }

        public async override Task StopScanForPeripherals()
        {
        }

        public async override Task<bool> Connect(BasePeripheral peripheral)
        {
            // The delay mimics connect time; the peripheral argument is not used.
            await Task.Delay(1000);
            isPeripheralConnected = true;
            await OnConnected();
            return true;
        }

        public override void CancelConnect()
        {
        }

        public override void Disconnect()
        {
            DiscoveredPeripherals.Clear();
            // Zeroes the measured current and the status so a new connection does not report the
            // old values; the new status buffer also ends a pending status step.
            MeasuredCurrentBuffer = 0;
            characteristicBuffers[C[HeadsetCharacteristic.StimulationStatus]] = new byte[1];
            isPeripheralConnected = false;
            OnDisconnect();
        }

        private void DelayAction(Action action, int time)
        {
            // Fires once after the delay on an Rx scheduler thread, so the action runs off the
            // main thread.
            Observable.Timer(TimeSpan.FromMilliseconds(time)).Subscribe(v =>
            {
                action.Invoke();
            });
        }

        /// <summary>
        /// Write-only; stores the value as two bytes, for example 2000 as D0 07 on little-endian
        /// platforms.
        /// </summary>
        private Int16 MeasuredCurrentBuffer
        {
            set
            {
                characteristicBuffers[C[HeadsetCharacteristic.MeasuredCurrent]] = BitConverter.GetBytes(value);
            }
        }

        /// <summary>
        /// Reports the current status, then schedules the next one: WaitForElectrodes,
        /// ElectrodesDetected and WaitForUser each advance after 100 to 299 ms, since Random.Next
        /// excludes its upper bound. UserDetected, CurrentHold, Idle and any other status end the
        /// chain until a new status is written.
        /// </summary>
        private void ProgressAndNotifyStimulationStatus()
        {
            HeadsetStimulationStatus status = (HeadsetStimulationStatus)characteristicBuffers[C[HeadsetCharacteristic.StimulationStatus]][0];
            OnUpdatedCharacteristicValue(C[HeadsetCharacteristic.StimulationStatus],
                    characteristicBuffers[C[HeadsetCharacteristic.StimulationStatus]]);
            switch(status)
            {
                case HeadsetStimulationStatus.WaitForElectrodes:
                    MeasuredCurrentBuffer = 0;
                    UpdateStimulationStatus(HeadsetStimulationStatus.ElectrodesDetected, new Random().Next(100, 300));
                    break;
                case HeadsetStimulationStatus.ElectrodesDetected:
                    UpdateStimulationStatus(HeadsetStimulationStatus.WaitForUser, new Random().Next(100, 300));
                    break;
                case HeadsetStimulationStatus.WaitForUser:
                    MeasuredCurrentBuffer = 0;
                    UpdateStimulationStatus(HeadsetStimulationStatus.UserDetected, new Random().Next(100, 300));
                    break;
                case HeadsetStimulationStatus.RampUp:
                    // The ramp-up time is in seconds; a value of 5 holds RampUp for 5000 ms before
                    // CurrentHold.
                    UpdateStimulationStatus(HeadsetStimulationStatus.CurrentHold, GetRampUpTime() * 1000);
                    break;
                case HeadsetStimulationStatus.RampDown:
                    UpdateStimulationStatus(HeadsetStimulationStatus.WaitForUser, 12000);
                    break;
                case HeadsetStimulationStatus.SelfDiagnostic:
                    // Self-diagnostic lasts 500 to 1499 ms before waiting for electrodes.
                    UpdateStimulationStatus(HeadsetStimulationStatus.WaitForElectrodes, new Random().Next(500, 1500));
                    break;
                case HeadsetStimulationStatus.CurrentHold:
                    MeasuredCurrentBuffer = 2000;
                    break;
                case HeadsetStimulationStatus.Idle:
                    MeasuredCurrentBuffer = 0;
                    break;
                default:
                    break;
            }
        }

        private void UpdateStimulationStatus(HeadsetStimulationStatus status, int delay)
        {
            // A status written in the meantime replaces the buffer and ends this chain.
            byte[] statusBuffer = characteristicBuffers[C[HeadsetCharacteristic.StimulationStatus]];
            DelayAction(() =>
            {
                if (statusBuffer != characteristicBuffers[C[HeadsetCharacteristic.StimulationStatus]])
                    return;
                // Written in place so the array keeps its identity and the next step of this chain
                // still passes the check above.
                characteristicBuffers[C[HeadsetCharacteristic.StimulationStatus]][0] = (byte)status;
                ProgressAndNotifyStimulationStatus();
            }, delay);
        }

        protected async override Task<bool> WriteCharacteristicValue(string characteristic, byte[] value)
        {
            if (IsPeripheralConnected())
            {
                if (!characteristicBuffers.ContainsKey(characteristic))
                {
                    throw new ReadWriteException("Unknown char " + characteristic);
                }

                await Task.Delay(new Random().Next(10, 100));
                // A one-byte Settings write is a read request, answered with five bytes: the
                // setting id, then its float; a longer write stores the float found at offset 1.
                // An empty array fails at value[0].
                if (characteristic == C[HeadsetCharacteristic.Settings])
                {
                    HeadsetSetting setting = (HeadsetSetting)value[0];
                    if (value.Length == 1)
                    {
                        byte[] valueBytes = BitConverter.GetBytes(settingsValues[setting]);
                        byte[] bytes = new byte[5];
                        bytes[0] = value[0];
                        Array.Copy(valueBytes, 0, bytes, 1, 4);
                        
                        await Task.Delay(new Random().Next(10, 200));
                        OnUpdatedCharacteristicValue(characteristic, bytes);
                    }
                    else
                    {
                        float realValue = BitConverter.ToSingle(value, 1);
                        settingsValues[setting] = realValue;
                    }
                }
                else
                {
                    characteristicBuffers[characteristic] = value;
                    if (characteristic == C[HeadsetCharacteristic.StimulationStatus])
                    {
                        // The write above put in a new array, so any pending chain stops and a new
                        // one starts from the written status.
                        ProgressAndNotifyStimulationStatus();
                    }
                }
                return true;
            }
            return false;
        }

        protected async override Task<byte[]> ReadCharacteristicValue(string characteristic)
        {
            if (IsPeripheralConnected())
            {
                await Task.Delay(new Random().Next(10, 200));
                OnUpdatedCharacteristicValue(characteristic, characteristicBuffers[characteristic]);
                // Returns the stored array itself; an unknown key throws KeyNotFoundException, and
                // while disconnected the result is null instead of an exception.
                return characteristicBuffers[characteristic];
            }
            else
            {
                return null;
            }
        }

        private void SendNotifications()
        {
            Observable.Interval(TimeSpan.FromMilliseconds(1000)).Subscribe(e =>
            {
                if(isPeripheralConnected)
                {
                    foreach (var entry in notifyCharacteristics)
                    {
                        // Settings is skipped because its value travels only as a reply to a
                        // request.
                        if ((entry.Key != C[HeadsetCharacteristic.Settings]) && (entry.Value))
                        {
                            // Posted to the main thread because the interval callback runs on a
                            // scheduler thread.
                            MainThread.BeginInvokeOnMainThread(() =>
                            {
                                OnUpdatedCharacteristicValue(entry.Key, characteristicBuffers[entry.Key]);
                            });

                        }
                    }
                }
            });
        }

        public async override Task<bool> SetCharacteristicNotify(string characteristic, bool notify)
        {
            // Works whether or not a device is connected, and the indexer adds any key not yet
            // present.
            notifyCharacteristics[characteristic] = notify;
            return true;
        }
    }
}
