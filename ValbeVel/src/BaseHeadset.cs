using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace ValbeVel
{
    public abstract class BaseHeadset
    {
        public const int CONNECTION_TIMEOUT = 20000; // milliseconds
        public const int WRITE_TIMEOUT = 5000; // milliseconds
        public const int READ_TIMEOUT = 7000; // milliseconds
        public const int RSSI_LIMIT = -90;

        public const float MAX_CURRENT = 0.002f; // amps
        public const float MAX_CURRENT_LIMIT = 0.002f; // amps

        public const float MAX_STIMULATION_TIME = 30 * 60 + 5; // secs
        public const int RAMP_UP_TIME = 2 * 60; // secs
        
        public const int RAMP_UP_TIME_TINGLE = 30; // secs tingle mode

        public const int RAMP_DOWN_TIME = 12; // secs
        public const int QUICK_RAMP_DOWN_TIME = 6; // secs

        public const float MAX_CURRENT_LOW_ACTIVE = 0.00005f;
        public const int MIN_TICKET_TIME = 1;


        public const int MIN_BATTERY_RUN_LIMIT = 25;

        public const int MIN_BATTERY_START_LIMIT = 25;

        /// <summary>
        /// CHARACTERISTIC_ID_FORMAT is declared further down, but it is a const, so this
        /// initializer can still use it. Static readonly fields that are not const get their values
        /// in textual order.
        /// </summary>
        public static readonly string SERVICE_UUID = string.Format(CHARACTERISTIC_ID_FORMAT, 1);
        public static string DEVICE_INFO_SERVICE_UUID_FULL = String.Format(FULL_UUID_ID_FORMAT, DEVICE_INFO_SERVICE_UUID);

        /// <summary>
        /// Expected payload lengths in bytes for each characteristic. The Settings entry of 5
        /// matches the one-byte setting id plus the four-byte float that WriteSetting builds.
        /// </summary>
        public static Dictionary<HeadsetCharacteristic, int> CHARATERISTIC_SIZES = new Dictionary<HeadsetCharacteristic, int>
        {
            { HeadsetCharacteristic.Resistance, 4 },

            { HeadsetCharacteristic.TargetCurrent, 2 },

            { HeadsetCharacteristic.MeasuredCurrent, 2 },

            { HeadsetCharacteristic.StimulationStatus, 1 },

            { HeadsetCharacteristic.BatteryLevel, 1 },

            { HeadsetCharacteristic.Ticket, 16 },

            { HeadsetCharacteristic.ErrorCode, 1 },

            { HeadsetCharacteristic.Sound, 4 },

            { HeadsetCharacteristic.Settings, 5 }
        };

        /// <summary>
        /// These are short 16-bit ids, not full UUIDs. The constructor keeps them short in
        /// CharacteristicUuids, so they are never added to ServiceCharacteristicUuids.
        /// </summary>
        public static Dictionary<HeadsetCharacteristic, string> DEVICE_INFO_UUIDS = new Dictionary<HeadsetCharacteristic,string>()
        {
            { HeadsetCharacteristic.ManufacturerName, "2A29" },

            { HeadsetCharacteristic.SerialNumber, "2A25" },

            { HeadsetCharacteristic.HarwardRevision, "2A27" },

            { HeadsetCharacteristic.FirmwareRevision, "2A26" }
        };

        /// <summary>
        /// Static initializers run in textual order. This dictionary must stay below
        /// DEVICE_INFO_UUIDS, or the lookups here would run against a null field and throw when the
        /// type initializes.
        /// </summary>
        public static Dictionary<HeadsetCharacteristic, string> DEVICE_INFO_UUIDS_FULL = new Dictionary<HeadsetCharacteristic, string>
        {
            { HeadsetCharacteristic.ManufacturerName, ToFullGuid(BaseHeadset.DEVICE_INFO_UUIDS[HeadsetCharacteristic.ManufacturerName]) },

            { HeadsetCharacteristic.SerialNumber, ToFullGuid(BaseHeadset.DEVICE_INFO_UUIDS[HeadsetCharacteristic.SerialNumber]) },

            { HeadsetCharacteristic.HarwardRevision, ToFullGuid(BaseHeadset.DEVICE_INFO_UUIDS[HeadsetCharacteristic.HarwardRevision]) },

            { HeadsetCharacteristic.FirmwareRevision, ToFullGuid(BaseHeadset.DEVICE_INFO_UUIDS[HeadsetCharacteristic.FirmwareRevision]) }
        };

        /// <summary>
        /// The enum value is inserted as hex with no padding. For example, 3 gives "4C5B0003-..."
        /// and 10 gives "4C5B000A-...". A value of 16 or more would make the first group one digit
        /// longer.
        /// </summary>
        public const string CHARACTERISTIC_ID_FORMAT = "4C5B000{0:X}-C40B-49EE-9427-6E7CC8C388F3";
        public const string FULL_UUID_ID_FORMAT = "0000{0}-0000-1000-8000-00805F9B34FB";
        public const string DEVICE_INFO_SERVICE_UUID = "180A";

        /// <summary>
        /// Short alias for CharacteristicUuids. It is the same dictionary instance, not a copy.
        /// </summary>
        public readonly Dictionary<HeadsetCharacteristic, string> C;

        public readonly Dictionary<HeadsetCharacteristic, string> CharacteristicUuids  = new Dictionary<HeadsetCharacteristic, string>();
        public readonly Dictionary<HeadsetCharacteristic, string> ServiceCharacteristicUuids = new Dictionary<HeadsetCharacteristic, string>();

        /// <summary>
        /// Keyed by setting id. ReadSetting stores a completion here, and a Settings notification
        /// with the same id completes it.
        /// </summary>
        protected Dictionary<HeadsetSetting, TaskCompletionSource<float>> waitForSettingReadCompletions = new Dictionary<HeadsetSetting, TaskCompletionSource<float>>();
        /// <summary>
        /// Completed by SetStimulationStatus on the next status change. WaitForStatusChange
        /// replaces it, so only the most recent waiter is signalled.
        /// </summary>
        protected TaskCompletionSource<HeadsetStimulationStatus> waitForStatusChangeCompletion;

        private bool isConnecting;
        private bool isConnectedAndInited;

        private int currentSimulationTimerCount;
        private Timer currentSimulationTimer;

        public abstract bool IsBluetoothAvailable();
        protected abstract bool IsPeripheralConnected();

        public abstract Task<bool> Connect(BasePeripheral peripheral);
        public abstract void CancelConnect();
        public abstract void Disconnect();

        public abstract Task ScanForPeripherals();
        public abstract Task StopScanForPeripherals();

        protected abstract Task<byte[]> ReadCharacteristicValue(string characteristic);
        protected abstract Task<bool> WriteCharacteristicValue(string characteristic, byte[] value);
        public abstract Task<bool> SetCharacteristicNotify(string characteristic, bool notify);

        //// Expands a 4 character short id to a full UUID, otherwise returns the id in upper case
        public static string ToFullGuid(string stringId)
        {
            // Only four-character ids are expanded. Any other string is treated as a full id and
            // only upper-cased, so comparisons ignore case.
            if (stringId.Length == 4)
            {
                return string.Format(FULL_UUID_ID_FORMAT, stringId);
            }
            return stringId.ToUpper();
        }

        //// Instantiate the BaseHeadset
        protected BaseHeadset()
        {
            // Builds the UUID for every enum value. If two enum names shared one value,
            // Enum.GetValues would list it twice and Add would throw ArgumentException.
            foreach (HeadsetCharacteristic characteristic in Enum.GetValues(typeof(HeadsetCharacteristic)))
            {
                string guid;
                // Device info characteristics keep their short ids. All others get an id from
                // CHARACTERISTIC_ID_FORMAT and are also recorded as belonging to the headset's own
                // service.
                if (DEVICE_INFO_UUIDS.ContainsKey(characteristic))
                {
                    guid = DEVICE_INFO_UUIDS[characteristic];
                }
                else
                {
                    guid = string.Format(CHARACTERISTIC_ID_FORMAT, (int)characteristic);
                    ServiceCharacteristicUuids.Add(characteristic, guid);
                }
                CharacteristicUuids.Add(characteristic, guid);
            }

            C = CharacteristicUuids;

            DiscoveredPeripherals = new List<BasePeripheral>();
        }

        public HeadsetStimulationStatus StimulationStatus { get; private set; }
        public byte BatteryLevel { get; private set; }
        public int Resistance { get; private set; }
        public short MeasuredCurrent { get; protected set; }
        public string DeviceSerialNumber { get; private set; }
        public DateTime StimulationStartedDateTime { get; private set; }
        public HeadsetErrorCode LastError { get; private set; }
        public bool IsStartingWaitingForElectrodes { get; private set; }
        public bool IsStartingWaitingForUser { get; private set; }
        public bool IsTingling { get; private set; }

        public bool IsConnecting { get { return isConnecting; } protected set { isConnecting = value; } }

        public bool IsConnected 
        {
            // True only after OnConnected has finished and the platform still reports the link.
            // The flag alone can outlive a dropped connection.
            get { return isConnectedAndInited && IsPeripheralConnected(); }
            private set
            {
                isConnectedAndInited = value;

                if (value)
                {
                    // A finished init ends the connecting phase. Clearing the flag does not reset
                    // IsConnecting.
                    IsConnecting = false;
                }
            }
        }

        public List<BasePeripheral> DiscoveredPeripherals { get; private set; }

        public HeadsetStimulationModes StimulationMode { get; set; }

        //// Sets the stimulation status and notifies listeners of the change
        protected async Task SetStimulationStatus(HeadsetStimulationStatus newStatus)
        {
            await SetStimulationStatus(newStatus, true);
        }

        //// Sets the stimulation status and notifies listeners of change in state
        protected async Task SetStimulationStatus(HeadsetStimulationStatus newStatus, bool notify)
        {
            // Setting the same status again does nothing: no events, no completion, and no fault
            // read.
            if (StimulationStatus != newStatus)
            {
                HeadsetStimulationStatus lastStatus = StimulationStatus;
                StimulationStatus = newStatus;

                // TrySetResult is used because the source stays referenced after it completes.
                // Later status changes then try to complete it again without throwing.
                if (waitForStatusChangeCompletion != null)
                {
                    waitForStatusChangeCompletion.TrySetResult(newStatus);
                }

                if (newStatus == HeadsetStimulationStatus.RampUp)
                {
                    // In Zero mode, measured-current notifications from the device are ignored, so
                    // a one-second timer drives MeasuredCurrent instead.
                    if (StimulationMode == HeadsetStimulationModes.Zero)
                    {
                        await InitCurrentSimulationTimer();
                    }

                    StimulationStartedDateTime = DateTime.Now;

                    NotifyStimulationStarted();
                }
                else if (newStatus == HeadsetStimulationStatus.WaitForElectrodes  ||
                            newStatus == HeadsetStimulationStatus.WaitForUser     ||
                            newStatus == HeadsetStimulationStatus.Fault       ||
                            newStatus == HeadsetStimulationStatus.Idle)
                {
                    // The stopped event fires only when a ramp down finishes. Leaving RampUp or
                    // CurrentHold straight into Fault or Idle does not raise it.
                    if (lastStatus == HeadsetStimulationStatus.RampDown || 
                            lastStatus == HeadsetStimulationStatus.QuickRampDown)
                    {
                        if (StimulationMode == HeadsetStimulationModes.Zero)
                        {
                            currentSimulationTimer?.Stop();
                            currentSimulationTimerCount = 0;
                        }

                        IsTingling = false;

                        NotifyStimulationStopped();
                    }
                }

                switch (newStatus)
                {
                    // The error code and battery level are read before NotifyError, so listeners
                    // see an up-to-date LastError and BatteryLevel.
                    case HeadsetStimulationStatus.Fault:
                        {
                            LastError = await ReadErrorCode();
                            if (LastError == HeadsetErrorCode.BatteryLow)
                            {
                                BatteryLevel = await ReadBatteryLevel();
                            }
                            NotifyError(LastError);
                        }
                        break;

                    case HeadsetStimulationStatus.RampDown:
                    case HeadsetStimulationStatus.QuickRampDown:
                        {
                            if (StimulationMode == HeadsetStimulationModes.Zero)
                            {
                                currentSimulationTimerCount = 0;
                            }
                            NotifyStimulationRampDown();
                        }
                        break;

                    case HeadsetStimulationStatus.CurrentHold:
                        {
                            // Tingle mode never holds current. Reaching CurrentHold immediately
                            // starts a ramp down.
                            if (IsTingling)
                            {
                                await RampDown();
                            }
                        }
                        break;
                }

                // Listeners are notified last, after timers, LastError and the other events have
                // been updated for this status.
                if(notify)
                {
                    NotifyStimulationStatusChanged(newStatus);
                }
            }
        }

        
        //// Calculates the target current based on the stimulation mode with a max current of 2.0 mA
        public float GetTargetCurrent()
        {
            // Returned in amps: 0.002 A by default, or 0.00005 A in LowActive.
            float targetCurrent = MAX_CURRENT;
            if (StimulationMode == HeadsetStimulationModes.LowActive)
            {
                targetCurrent = MAX_CURRENT_LOW_ACTIVE;
            }
            return targetCurrent;
        }

        //// Calculates the ramp time left (or time elapsed within the current ramping state
        public double GetRampTimeLeft()
        {
            // MeasuredCurrent is treated as microamps. For example, 1000 µA against a 0.002 A
            // target gives a ratio of 0.5. During RampUp that leaves (1 - 0.5) * 120 = 60 s, and
            // during RampDown 0.5 * 12 = 6 s.
            double currentRatio = GetMeasuredCurrentRatio();

            switch (StimulationStatus)
            {
                case HeadsetStimulationStatus.RampUp:
                    return (1.0 - currentRatio) * GetRampUpTime();
                case HeadsetStimulationStatus.RampDown:
                    return currentRatio * RAMP_DOWN_TIME;
                case HeadsetStimulationStatus.QuickRampDown:
                    return currentRatio * QUICK_RAMP_DOWN_TIME;
                default:
                    return 0;
            }
        }

        //// Gets the ramp time based on if the headset is tingling or not
        public int GetRampUpTime()
        {
            if (IsTingling)
            {
                return RAMP_UP_TIME_TINGLE;
            }
            else
            {
                return RAMP_UP_TIME;
            }
        }

        //// Gets the ratio of the current to the target current
        public double GetMeasuredCurrentRatio()
        {
            // The target is scaled to microamps: 0.002 A * 1,000,000 = 2000. Because the target is
            // a float, the division is done in floating point rather than as integer division.
            return MeasuredCurrent / (GetTargetCurrent() * 1000000);
        }


        private async Task InitCurrentSimulationTimer()
        {
            // A timer left running by a stimulation that ended without a ramp down is stopped
            // first. The count restarts at each RampUp, so the simulated ramp always runs for up
            // to RAMP_UP_TIME ticks.
            currentSimulationTimer?.Stop();
            currentSimulationTimerCount = 0;
            currentSimulationTimer = new Timer(CurrentSimulationTimerTick, 1000);
            // Not awaited: the timer's loop runs until Stop, and the ramp up must go on meanwhile.
            currentSimulationTimer.Start();
        }

        private void CurrentSimulationTimerTick(object sender, EventArgs e)
        {
            currentSimulationTimerCount++;

            if (StimulationStatus == HeadsetStimulationStatus.RampUp)
            {
                if (currentSimulationTimerCount <= RAMP_UP_TIME)
                {
                    // Simulated ramp up adds 16 µA per one-second tick. Over 120 ticks that
                    // reaches 1920, just below the 2000 µA target.
                    MeasuredCurrent += 16;
                }
            }
            else if (IsRampingDown)
            {
                int rampDownTime = StimulationStatus == HeadsetStimulationStatus.QuickRampDown ? QUICK_RAMP_DOWN_TIME : RAMP_DOWN_TIME;
                if (currentSimulationTimerCount <= rampDownTime)
                {
                    if (MeasuredCurrent > 0)
                    {
                        // Simulated ramp down removes 166 µA per tick, 332 in a quick one. Twelve
                        // or six ticks remove 1992, and the clamp below stops the value going
                        // negative.
                        MeasuredCurrent -= (short)(1992 / rampDownTime);
                    }
                }
                if (MeasuredCurrent < 0)
                {
                    MeasuredCurrent = 0;
                }
            }

            NotifyCurrentChanged(MeasuredCurrent);
        }

        //// Checks if the state is set to allow the ramping up of current
        public bool IsRampUpAllowed()
        {
            // All three conditions are required: an initialized link, status UserDetected, and
            // enough battery.
            if(IsConnected && StimulationStatus == HeadsetStimulationStatus.UserDetected && IsBatteryEnoughToStart())
            {
                return true;
            }

            return false;
        }

        //// Checks the battery level to determine if the stimulation can start
        public bool IsBatteryEnoughToStart()
        {
            // The limit is strict, so a battery level of exactly 25 does not allow a start.
            return BatteryLevel > MIN_BATTERY_START_LIMIT;
        }

        //// Checks if the electrodes are detected by checking the stimulation status
        public bool AreElectrodesDetected()
        {
            return IsConnected && (StimulationStatus == HeadsetStimulationStatus.WaitForUser ||
                                    StimulationStatus == HeadsetStimulationStatus.UserDetected);
        }

        //// Writes the default stimulation status settings to its set location
        private async Task WriteDefaultSettings()
        {
            // On device connect, stimulation status is flagged as unknown until the
            // actual status is read and notified. Then the status is updated.
            await WriteStimulationStatus(HeadsetStimulationStatus.Idle);

            float targetCurrent = GetTargetCurrent();

            if (StimulationMode == HeadsetStimulationModes.Zero)
            {
                await WriteSetting(HeadsetSetting.TargetCurrent, 0.0f);
            }
            else
            {
                await WriteSetting(HeadsetSetting.TargetCurrent, targetCurrent);
            }
            // The rates are amps per second. With 0.002 A this gives about 1.67e-5 for ramp up
            // (120 s), 1.67e-4 for ramp down (12 s) and 3.33e-4 for quick ramp down (6 s). They
            // use the mode's target current even in Zero mode, where the target itself is written
            // as 0.
            await WriteSetting(HeadsetSetting.CurrentRampUpRate, targetCurrent / RAMP_UP_TIME);
            await WriteSetting(HeadsetSetting.CurrentRampDownRate, targetCurrent / RAMP_DOWN_TIME);
            await WriteSetting(HeadsetSetting.CurrentQuickRampDown, targetCurrent / QUICK_RAMP_DOWN_TIME);
            // Every setting is sent as a float, so this threshold goes over the link as
            // 4,000,000.0.
            await WriteSetting(HeadsetSetting.UserDetectedThresholdResistance, 2 * 2000000);
            await WriteSetting(HeadsetSetting.BatteryLowerProtectionLimit, 0.25f);
            await WriteSetting(HeadsetSetting.SkipElectrodeDetection, 0);
            // Note: to turn tickets on or off, change the "DisableTickets"
            //       setting to 0(on) or 1(off)
            await WriteSetting(HeadsetSetting.DisableTickets, 1);
            // The int is converted to a float because all settings share the float layout.
            await WriteSetting(HeadsetSetting.MinTicketTime, MIN_TICKET_TIME);

            await WriteSetting(HeadsetSetting.MaxStimulationTime, MAX_STIMULATION_TIME);
        }

        //// Calls the base function to set the notification state
        private async Task SetNotifications()
        {
            // Only these characteristics push updates. ErrorCode, TargetCurrent, Sound and the
            // device info characteristics are only ever read on demand.
            await SetCharacteristicNotify(C[HeadsetCharacteristic.BatteryLevel], true);
            await SetCharacteristicNotify(C[HeadsetCharacteristic.StimulationStatus], true);
            await SetCharacteristicNotify(C[HeadsetCharacteristic.MeasuredCurrent], true);
            await SetCharacteristicNotify(C[HeadsetCharacteristic.Resistance], true);
            await SetCharacteristicNotify(C[HeadsetCharacteristic.Ticket], true);
            // The Settings notification must be on before ReadSetting is used, because read
            // results arrive only through that notification.
            await SetCharacteristicNotify(C[HeadsetCharacteristic.Settings], true);
        }

        //// Handles the onConnected, calling the setup functions for the notifications, default settings
        //// and getting the current battery level and device serial number
        protected async Task OnConnected()
        {
            // Step order matters. The status is read before notifications are turned on, defaults
            // are written next, and IsConnected is set only at the end. Until then IsConnected and
            // IsRampUpAllowed stay false.
            LastError = HeadsetErrorCode.NoError;
            await ReadStimulationStatus();
            await SetNotifications();
            await WriteDefaultSettings();
            DeviceSerialNumber = await ReadDeviceSerialNumber();
            BatteryLevel = await ReadBatteryLevel();
            IsConnected = true;
        }

        //// Handles the disconnect, setting isConnected state, stimulation status and notifying listeners
        protected void OnDisconnect()
        {
            IsConnecting = false;
            // Both flags are cleared before the events fire, so listeners already see the headset
            // as disconnected.
            IsConnected = false;
            if (IsStimulating())
            {
                NotifyStimulationStopped();
            }
            // Setting Unknown also completes any pending WaitForStatusChange with Unknown.
            SetStimulationStatus(HeadsetStimulationStatus.Unknown);
            NotifyDiconnected();
        }

        //// Handles the values incoming from the headset characteristic, going down
        //// if/else statements notifying listeners of changes to certain data
        protected async Task OnUpdatedCharacteristicValue(string characteristic, byte[] bytes)
        {
            if (characteristic == C[HeadsetCharacteristic.BatteryLevel])
            {
                // Only the first byte is used as the level.
                BatteryLevel = bytes[0];
                NotifyBatteryLevelChanged(BatteryLevel);
            }
            else if (characteristic == C[HeadsetCharacteristic.Ticket])
            {
                HeadsetTicket ticket = new HeadsetTicket(bytes);
            }
            else if (characteristic == C[HeadsetCharacteristic.StimulationStatus])
            {
                // The raw byte is cast directly to the enum. Values outside the enum still pass
                // through as numbers.
                HeadsetStimulationStatus status = (HeadsetStimulationStatus)bytes[0];

                await SetStimulationStatus(status);
            }
            else if (characteristic == C[HeadsetCharacteristic.Resistance])
            {
                Resistance = BitConverter.ToInt32(bytes, 0);
                NotifyResistanceChanged(Resistance);
            }
            else if (characteristic == C[HeadsetCharacteristic.MeasuredCurrent])
            {
                // In Zero mode the simulation timer owns MeasuredCurrent, so device values are
                // dropped.
                if (StimulationMode != HeadsetStimulationModes.Zero)
                {
                    MeasuredCurrent = BitConverter.ToInt16(bytes, 0);
                    NotifyCurrentChanged(MeasuredCurrent);
                }
            }
            else if (characteristic == C[HeadsetCharacteristic.Settings])
            {
                // A settings reply is one id byte followed by a four-byte float. Any other length
                // is ignored.
                if (bytes.Length == 5)
                {
                    HeadsetSetting setting = (HeadsetSetting)bytes[0];
                    // BitConverter uses the platform's byte order here, the same order
                    // WriteSetting uses to encode.
                    float value = BitConverter.ToSingle(bytes, 1);

                    if (waitForSettingReadCompletions.ContainsKey(setting) && waitForSettingReadCompletions[setting] != null)
                    {
                        waitForSettingReadCompletions[setting].TrySetResult(value);
                    }
                }
            }
        }

        //// Checks the current stimulation status, returning true if the current stimulation status is
        //// RampUp, CurrentHold, RampDown, or QuickRampDown
        public bool IsStimulating()
        {
            return 
                StimulationStatus == HeadsetStimulationStatus.RampUp ||
                StimulationStatus == HeadsetStimulationStatus.CurrentHold ||
                StimulationStatus == HeadsetStimulationStatus.RampDown ||
                StimulationStatus == HeadsetStimulationStatus.QuickRampDown;
        }

        //// Checks if the current stimulation status, returning true if the current stimulation status is
        //// RampUp, RampDown, or QuickRampDown
        public bool IsRamping
        {
            get
            {
                return
                    StimulationStatus == HeadsetStimulationStatus.RampUp ||
                    StimulationStatus == HeadsetStimulationStatus.RampDown ||
                    StimulationStatus == HeadsetStimulationStatus.QuickRampDown;
            }
        }

        //// Checks if the current stimulation status is ramping down, returning true
        //// if the current stimulation status is RampDown or QuickRampDown
        public bool IsRampingDown
        {
            get
            {
                return
                    StimulationStatus == HeadsetStimulationStatus.RampDown ||
                    StimulationStatus == HeadsetStimulationStatus.QuickRampDown;
            }
        }

        //// Checks if the current stimulation status is WaitForUser
        public bool IsWaitingForUser()
        {
            return StimulationStatus == HeadsetStimulationStatus.WaitForUser;
        }

        //// Read a byte from the characteristic specified by it's UUID string
        protected async Task<byte> ReadByteCharacteristicValue(string characteristic)
        {
            // Returns 0 when the read yields null or fails. A caller cannot tell that apart from a
            // real zero.
            byte value = 0;
            try
            {
                byte[] bytes = await ReadCharacteristicValue(characteristic);
                if (bytes != null)
                {
                    value = bytes[0];
                }
            }
            catch (ReadWriteException readWriteException)
            {
                HandleReadWriteException(readWriteException);
            }
            return value;
        }

        //// Read a short from the characteristic specified by its UUID string
        protected async Task<short> ReadShortCharacteristicValue(string characteristic)
        {
            // short.MinValue marks a failed read, since it is unlikely as a real current.
            short value = short.MinValue;
            try
            {
                byte[] bytes = await ReadCharacteristicValue(characteristic);
                if (bytes != null)
                {
                    value = BitConverter.ToInt16(bytes, 0);
                }
            }
            catch (ReadWriteException readWriteException)
            {
                HandleReadWriteException(readWriteException);
            }
            return value;
        }

        //// Read an int from the characteristic specified by its UUID string
        protected async Task<int> ReadIntCharacteristicValue(string characteristic)
        {
            // int.MinValue marks a failed read.
            int value = int.MinValue;
            try
            {
                byte[] bytes = await ReadCharacteristicValue(characteristic);
                if (bytes != null)
                {
                    value = BitConverter.ToInt32(bytes, 0);
                }
            }
            catch (ReadWriteException readWriteException)
            {
                HandleReadWriteException(readWriteException);
            }
            return value;
        }

        //// Write a setting to the settings characteristic by casting to a single
        public async Task<bool> WriteSetting(HeadsetSetting setting, float value)
        {
            // Layout: byte 0 is the setting id, bytes 1 to 4 are the float in platform byte order.
            // ReadSetting sends only byte 0.
            byte[] bytes = new byte[5];
            bytes[0] = (byte)setting;
            byte[] valueBytes = BitConverter.GetBytes(value);
            for (int i = 0; i < 4; i++)
            {
                bytes[1 + i] = valueBytes[i];
            }

            bool written = false;
            try
            {
                written = await WriteCharacteristicValue(C[HeadsetCharacteristic.Settings], bytes);
            }
            catch (ReadWriteException readWriteException)
            {
                HandleReadWriteException(readWriteException);
            }

            return written;
        }

        //// Read the setting from the headset, returning a float
        public async Task<float> ReadSetting(HeadsetSetting setting)
        {
            float value = 0.0f;
            // A one-byte write is a read request. The device answers with a Settings notification
            // carrying the value.
            byte[] bytes = new byte[1] { (byte)setting };
            bool written = false;
            // The completion is registered before the request is written, since the reply may
            // arrive during the write. This code applies no timeout while it waits for it.
            waitForSettingReadCompletions[setting] = new TaskCompletionSource<float>();
            try
            {
                written = await WriteCharacteristicValue(C[HeadsetCharacteristic.Settings], bytes);
            }
            catch(ReadWriteException readWriteException)
            {
                HandleReadWriteException(readWriteException);
            }

            if (written)
            {
                value = await waitForSettingReadCompletions[setting].Task;
            }
            else
            {
                // On a failed request this reports the failure and returns 0.
                HandleReadWriteException(new ReadWriteException("Failed to read setting: " + setting));
            }

            return value;
        }

        //// Write the stimulation status, casting the enum to a byte
        public async Task<bool> WriteStimulationStatus(HeadsetStimulationStatus newStatus)
        {
            byte[] bytes = new byte[1] { (byte)newStatus };
            bool written = false;
            try
            {
                written = await WriteCharacteristicValue(C[HeadsetCharacteristic.StimulationStatus], bytes);
            }
            catch (ReadWriteException readWriteException)
            {
                HandleReadWriteException(readWriteException);
            }
            return written;
        }

        //// Read the stimulation status from the headset, returning Unknown if it could not be read
        public async Task<HeadsetStimulationStatus> ReadStimulationStatus()
        {
            // Unknown is returned whenever the read fails, including when null bytes are turned
            // into an exception below.
            HeadsetStimulationStatus status = HeadsetStimulationStatus.Unknown;
            try
            {
                byte[] bytes = await ReadCharacteristicValue(C[HeadsetCharacteristic.StimulationStatus]);
                if (bytes != null)
                {
                    status = (HeadsetStimulationStatus)bytes[0];
                }
                else
                {
                    throw new ReadWriteException("Failed to read stimulation status");
                }
            }
            catch (ReadWriteException readWriteException)
            {
                HandleReadWriteException(readWriteException);
            }
            return status;
        }


        //// Read the ticket from the device and return it as a ticket object
        public async Task<HeadsetTicket> ReadTicket()
        {
            HeadsetTicket ticket = null;
            try
            {
                byte[] bytes = await ReadCharacteristicValue(C[HeadsetCharacteristic.Ticket]);
                // A ticket must be exactly 16 bytes, matching CHARATERISTIC_SIZES. Any other
                // length counts as a read failure and returns null.
                if (bytes != null && bytes.Length == 16)
                {
                    ticket = new HeadsetTicket(bytes);
                }
                else
                {
                    throw new ReadWriteException("Invalid ticket length");
                }
            }
            catch (ReadWriteException readWriteException)
            {
                HandleReadWriteException(readWriteException);
            }
            return ticket;
        }

        //// Write the ticket from the ticket object as an array of bytes using GetBytes function
        public async Task<bool> WriteTicket(HeadsetTicket ticket)
        {
            bool written = false;
            try
            {
                written = await WriteCharacteristicValue(C[HeadsetCharacteristic.Ticket], ticket.GetBytes());
            }
            catch (ReadWriteException readWriteException)
            {
                HandleReadWriteException(readWriteException);
            }

            return written;
        }

        //// Creates a new TaskCompletionSource for handling headset status and once that completes
        //// sets the result newStatus to the current headset stimulation status

        // wait for a change to the headset status.
        // returns the new status value when that happens
        public async Task< HeadsetStimulationStatus> WaitForStatusChange()
        {
            // Each call replaces the previous completion, so an earlier waiter that has not
            // finished is no longer signalled.
            waitForStatusChangeCompletion = new TaskCompletionSource<HeadsetStimulationStatus>();
            return await waitForStatusChangeCompletion.Task;
        }

        //// Reads the stimulation status, clears a fault, runs the self-diagnostic when idle
        //// and verifies the headset is waiting for or has detected electrodes
        public async Task StartWaitingForElectrodes()
        {
            // Re-entry guard. A second call while one is running returns at once, and the finally
            // block always clears the flag.
            if (IsStartingWaitingForElectrodes)
            {
                return;
            }

            IsStartingWaitingForElectrodes = true;

            try
            {
                HeadsetStimulationStatus headsetStimulationStatus = await ReadStimulationStatus();

                // Statuses at or past waiting for electrodes need no action.
                if (headsetStimulationStatus == HeadsetStimulationStatus.WaitForElectrodes ||
                    headsetStimulationStatus == HeadsetStimulationStatus.ElectrodesDetected ||
                    headsetStimulationStatus == HeadsetStimulationStatus.WaitForUser ||
                    headsetStimulationStatus == HeadsetStimulationStatus.UserDetected)
                {
                    // Already waiting for electrods, just return
                    return;
                }

                if (headsetStimulationStatus == HeadsetStimulationStatus.Fault)
                {
                    // Writing Idle clears a fault before the status is read again.
                    await WriteStimulationStatus(HeadsetStimulationStatus.Idle);
                }

                headsetStimulationStatus = await ReadStimulationStatus();
                if (headsetStimulationStatus == HeadsetStimulationStatus.Idle)
                {
                    // The wait starts before the write, since the device may report the written
                    // status during the write.
                    Task<HeadsetStimulationStatus> statusChange = WaitForStatusChange();
                    await WriteStimulationStatus(HeadsetStimulationStatus.SelfDiagnostic);

                    // The first change seen may be SelfDiagnostic itself, so one more change is
                    // awaited to get the diagnostic's result.
                    headsetStimulationStatus = await statusChange;

                    if (headsetStimulationStatus == HeadsetStimulationStatus.SelfDiagnostic)
                    {
                        headsetStimulationStatus = await WaitForStatusChange();
                        if (headsetStimulationStatus == HeadsetStimulationStatus.Fault)
                        {
                            throw new StimulationStatusException("Fault from self-diagnostic");
                        }
                    }
                }
                else if(headsetStimulationStatus == HeadsetStimulationStatus.Fault && LastError == HeadsetErrorCode.ChargerConnected)
                {
                    throw new ChargerConnectedException("Charger connected while trying to wait for electrodes.");
                }

                // The status is read back to confirm the result. Anything other than
                // WaitForElectrodes or ElectrodesDetected is treated as a failure.
                headsetStimulationStatus = await ReadStimulationStatus();
                if (headsetStimulationStatus != HeadsetStimulationStatus.WaitForElectrodes &&
                    headsetStimulationStatus != HeadsetStimulationStatus.ElectrodesDetected)
                {
                    throw new StimulationStatusException("Failed to wait for electrodes. Status is " + headsetStimulationStatus.ToString());
                }
            }
            finally
            {
                IsStartingWaitingForElectrodes = false;
            }
        }

        //// Reads the stimulation status, clears a fault, sets the status to WaitForUser when
        //// electrodes are detected and verifies the headset is waiting for or has detected the user
        public async Task StartWaitingForUser()
        {
            // Same re-entry guard as StartWaitingForElectrodes.
            if (IsStartingWaitingForUser)
            {
                // Already starting, just return.
                return;
            }

            IsStartingWaitingForUser = true;
            try
            {
                HeadsetStimulationStatus headsetStimulationStatus = await ReadStimulationStatus();

                if (headsetStimulationStatus == HeadsetStimulationStatus.UserDetected ||
                    headsetStimulationStatus == HeadsetStimulationStatus.WaitForUser)
                {
                    // Already waiting for user, just return
                    return;
                }

                if (headsetStimulationStatus == HeadsetStimulationStatus.Fault)
                {
                    await WriteStimulationStatus(HeadsetStimulationStatus.Idle);
                }

                headsetStimulationStatus = await ReadStimulationStatus();
                if (headsetStimulationStatus == HeadsetStimulationStatus.ElectrodesDetected)
                {
                    // Started before the write, as in StartWaitingForElectrodes.
                    Task<HeadsetStimulationStatus> statusChange = WaitForStatusChange();
                    await WriteStimulationStatus(HeadsetStimulationStatus.WaitForUser);
                    // The returned status is overwritten by the read below. This wait only paces
                    // the flow until the device reacts.
                    headsetStimulationStatus = await statusChange;
                }
                else if (headsetStimulationStatus == HeadsetStimulationStatus.Fault && LastError == HeadsetErrorCode.ChargerConnected)
                {
                    throw new ChargerConnectedException("Charger connected while trying to wait for user.");
                }

                headsetStimulationStatus = await ReadStimulationStatus();
                if (headsetStimulationStatus != HeadsetStimulationStatus.WaitForUser &&
                         headsetStimulationStatus != HeadsetStimulationStatus.UserDetected)
                {
                    throw new StimulationStatusException("Failed to wait for user. Status is " + headsetStimulationStatus.ToString());
                }
            }
            finally
            {
                IsStartingWaitingForUser = false;
            }
        }

        //// Verifies the stimulation status is UserDetected, changes the current change rate depending
        //// if the headset is currently tingling or not, then sets the stimulation status to RampUp
        public async Task RampUp(bool isTingling = false)
        {
            // Set before the status check because GetRampUpTime depends on it. It is reset if the
            // ramp is refused.
            IsTingling = isTingling;

            HeadsetStimulationStatus headsetStimulationStatus = await ReadStimulationStatus();

            if (headsetStimulationStatus == HeadsetStimulationStatus.UserDetected)
            {
                // The ramp up rate is recomputed on each start. For example, tingle mode gives
                // 0.002 / 30 ≈ 6.67e-5 A/s, versus 1.67e-5 for a normal start.
                float currentIncreaseRate = GetTargetCurrent() / GetRampUpTime();
                await WriteSetting(HeadsetSetting.CurrentRampUpRate, currentIncreaseRate);
                await WriteStimulationStatus(HeadsetStimulationStatus.RampUp);
            }
            else
            {
                IsTingling = false;
                throw new NoUserDetectedException("No user detected when ramping up. Status is " + headsetStimulationStatus.ToString());
            }
        }

        //// Sets the stimulation status to RampDown
        public async Task RampDown()
        {
            await WriteStimulationStatus(HeadsetStimulationStatus.RampDown);
        }

        //// Reads the first byte from error code characteristic returning it as an error code
        public async Task<HeadsetErrorCode> ReadErrorCode()
        {
            // A failed read yields 0, which is cast like any other byte.
            byte errorCodeByte = await ReadByteCharacteristicValue(C[HeadsetCharacteristic.ErrorCode]);
            HeadsetErrorCode error = HeadsetErrorCode.UnknownError;
            try
            {
                error = (HeadsetErrorCode)errorCodeByte;
                Console.WriteLine("Error code read: " + error);
            }
            catch (Exception)
            {
            }

            return error;
        }

        //// Read the electrode resistance from the resistance characteristic
        public async Task<int> ReadElectrodeResistance()
        {
            return await ReadIntCharacteristicValue(C[HeadsetCharacteristic.Resistance]);
        }

        //// Read the first byte from the battery level characteristic as an call, returning it as a byte
        public async Task<byte> ReadBatteryLevel()
        {
            return await ReadByteCharacteristicValue(C[HeadsetCharacteristic.BatteryLevel]);
        }

        //// Read a short from the measured current characteristic
        public async Task<short> ReadMeasuredCurrent()
        {
            return await ReadShortCharacteristicValue(C[HeadsetCharacteristic.MeasuredCurrent]);
        }

        //// Read a short from the target current characteristic
        public async Task<short> ReadTargetCurrent()
        {
            return await ReadShortCharacteristicValue(C[HeadsetCharacteristic.TargetCurrent]);
        }


        //// Write the sound from BitConvert to a byte array using the duration & pitch
        //// writing to the Sound characteristic, waiting if the wait param is true
        public async Task<bool> PlaySound(HeadsetSound sound, bool wait)
        {
            // The payload is pitch then duration, using the low two bytes of each in platform byte
            // order.
            byte[] durationBytes = BitConverter.GetBytes(sound.Duration);
            byte[] pitchBytes = BitConverter.GetBytes(sound.Pitch);
            byte[] bytes = new byte[4];
            bytes[0] = pitchBytes[0];
            bytes[1] = pitchBytes[1];
            bytes[2] = durationBytes[0];
            bytes[3] = durationBytes[1];

            bool written = await WriteCharacteristicValue(C[HeadsetCharacteristic.Sound], bytes);

            if (written && wait)
            {
                // Duration is taken as milliseconds, so the next sound starts after this one ends.
                await Task.Delay(sound.Duration);
            }

            return written;
        }

        //// Takes a list of sounds as an array, for each sound request it to play and wait
        //// until they are all completed
        public async Task PlaySoundSequence(HeadsetSound[] sequence)
        {
            // Sounds play one after another. Each waits for its duration before the next is
            // written.
            foreach (HeadsetSound sound in sequence)
            {
                await PlaySound(sound, true);
            }
        }

        //// Reads the device info characteristics, converting the byte array to an ASCII encoded string
        //// which is the serial number
        public async Task<string> ReadDeviceSerialNumber()
        {
            string serialNumber = "";
            try
            {
                byte[] bytes = await ReadCharacteristicValue(C[HeadsetCharacteristic.SerialNumber]);
                if (bytes != null)
                {
                    serialNumber = Encoding.ASCII.GetString(bytes);
                }
            }
            catch (ReadWriteException readWriteException)
            {
                HandleReadWriteException(readWriteException);
            }
            return serialNumber;
        }

        //// Increments the target current by 0.1 mA, handling the rounding of float, and returns
        //// the incremented value so it can be used in the UI
        public async Task<float> IncreaseTargetCurrent()
        {
            float targetCurrent = await ReadSetting(HeadsetSetting.TargetCurrent);

            targetCurrent += 0.0001f;
            // The 1e-6 tolerance absorbs float error. For example, 0.0019 + 0.0001 can land
            // slightly above 0.002 and still be written. The incremented value is returned even
            // when it was not written.
            if (targetCurrent <= MAX_CURRENT_LIMIT + 0.000001f)
            {
                await WriteSetting(HeadsetSetting.TargetCurrent, targetCurrent);
            }

            return targetCurrent;
        }

        //// Decrements the target current by 0.1 mA, handling the rounding of float, and returns
        //// the decremented value so it can be used in the UI
        public async Task<float> DecreaseTargetCurrent()
        {
            float targetCurrent = await ReadSetting(HeadsetSetting.TargetCurrent);

            targetCurrent -= 0.0001f;
            // The same tolerance applies at zero. The decremented value is returned even when it
            // is below zero and was not written.
            if (targetCurrent >= 0.0f - 0.000001f)
            {
                await WriteSetting(HeadsetSetting.TargetCurrent, targetCurrent);
            }

            return targetCurrent;
        }

        //// Logs the stack to the console and calls the disconnect and error notification
        protected void HandleReadWriteException(ReadWriteException readWriteException)
        {
            Console.WriteLine(readWriteException.Message);
            Console.WriteLine(readWriteException.StackTrace);
            // Any read or write failure drops the connection before the error is reported.
            Disconnect();
            NotifyError(HeadsetErrorCode.ReadWriteFailure);
        }

        //// Adds a discovered peripheral to the list of discovered peripherals and notifies listeners
        protected void NotifyPeripheralDiscovered(BasePeripheral peripheral)
        {
            DiscoveredPeripherals.Add(peripheral);
            PeripheralDiscovered?.Invoke(peripheral);
        }

        //// Delegates & Event Handlers for various handled events
        public delegate void StimulationStartedEventHandler();
        public event StimulationStartedEventHandler StimulationStarted;

        protected void NotifyStimulationStarted()
        {
           StimulationStarted?.Invoke();
        }

        public event StimulationStartedEventHandler StimulationRampDown;
        protected void NotifyStimulationRampDown()
        {
            StimulationRampDown?.Invoke();
        }

        public delegate void StimulationStoppedEventHandler();
        public event StimulationStoppedEventHandler StimulationStopped;
        protected void NotifyStimulationStopped()
        {
           StimulationStopped?.Invoke();
        }

        public delegate void StimulationStatusChangedEventHandler(HeadsetStimulationStatus status);
        public event StimulationStatusChangedEventHandler StimulationStatusChanged;
        protected void NotifyStimulationStatusChanged(HeadsetStimulationStatus status)
        {
            // Only status changes and disconnects are marshalled to the main thread. Other events
            // run on the thread that raised them.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                StimulationStatusChanged?.Invoke(status);
            });
        }

        public delegate void DisconnectedEventHandler();
        public event DisconnectedEventHandler Disconnected;
        protected void NotifyDiconnected()
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                Disconnected?.Invoke();
            });
        }

        public delegate void ErrorEventHandler(HeadsetErrorCode error);
        public event ErrorEventHandler OnError;
        protected void NotifyError(HeadsetErrorCode error)
        {
           OnError?.Invoke(error);
        }

        public delegate void BatteryLevelChangedEventHandler(byte batteryLevel);
        public event BatteryLevelChangedEventHandler BatteryLevelChanged;
        protected void NotifyBatteryLevelChanged(byte batteryLevel)
        {
            BatteryLevelChanged?.Invoke(batteryLevel);
        }

        public delegate void ResistanceChangedEventHandler(int resistance);
        public event ResistanceChangedEventHandler ResistanceChanged;
        protected void NotifyResistanceChanged(int resistance)
        {
            // Resistance is updated here as well, so callers of this method keep the property in
            // sync.
            this.Resistance = resistance;
            ResistanceChanged?.Invoke(resistance);
        }

        public delegate void CurrentChangedEventHandler(short current);
        public event CurrentChangedEventHandler CurrentChanged;
        protected void NotifyCurrentChanged(short current)
        {
           CurrentChanged?.Invoke(current);
        }

        public delegate void SelfDiagnosticFailedEventHandler();
        public event SelfDiagnosticFailedEventHandler SelfDiagnosticFailed;
        protected void NotifySelfDiagnosticFailed()
        {
           SelfDiagnosticFailed?.Invoke();
        }

        public delegate void PeripheralDiscoveredEventHandler(BasePeripheral peripheral);
        public event PeripheralDiscoveredEventHandler PeripheralDiscovered;
    }
}
