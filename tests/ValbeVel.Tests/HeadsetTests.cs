/*
 * Tests the headset layer against the mock headset and against a small in-memory subclass of the
 * headset base class, awaiting its events through task completion sources bounded by a timeout.
 * Most tests go through ConnectedUntilUserDetected, which scans, connects to the first discovered
 * peripheral, starts waiting for electrodes and returns once a UserDetected status arrives; tests
 * that ramp up disconnect at the end. HoldingHeadset keeps characteristic values in a dictionary
 * and reports each write back as an update before the write returns. The last test checks the
 * ticket's byte form on its own.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;

namespace ValbeVel.Tests
{
    public class HeadsetTests
    {
        /// <summary>
        /// WhenAny returns whichever task finishes first, so if the delay wins after the given
        /// seconds (5 by default) the Same assertion fails instead of the test hanging; otherwise
        /// the finished task is awaited again to get its result or rethrow its exception.
        /// </summary>
        static async Task<T> Within<T>(Task<T> task, int seconds = 5)
        {
            Assert.Same(task, await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(seconds))));
            return await task;
        }

        static async Task<MockHeadset> ConnectedUntilUserDetected(HeadsetStimulationModes mode = HeadsetStimulationModes.Active)
        {
            var headset = new MockHeadset { StimulationMode = mode };
            var userDetected = new TaskCompletionSource<bool>();
            // The handler is attached before scanning and connecting, so a UserDetected raised
            // during any of those steps is not missed; TrySetResult lets later repeats of the
            // status pass without throwing.
            headset.StimulationStatusChanged += status =>
            {
                if (status == HeadsetStimulationStatus.UserDetected)
                    userDetected.TrySetResult(true);
            };

            await headset.ScanForPeripherals();
            // Takes the first peripheral found, so the scan must have discovered at least one or
            // the index throws.
            Assert.True(await headset.Connect(headset.DiscoveredPeripherals[0]));
            await headset.StartWaitingForElectrodes();
            await Within(userDetected.Task);
            return headset;
        }

        /// <summary>
        /// Completes with the next CurrentChanged value after the call; the handler is never
        /// removed, so each call adds one more subscriber, and TrySetResult keeps later values from
        /// failing on the completed task.
        /// </summary>
        static Task<short> NextCurrent(BaseHeadset headset)
        {
            var current = new TaskCompletionSource<short>();
            headset.CurrentChanged += value => current.TrySetResult(value);
            return current.Task;
        }

        [Fact]
        public async Task MockHeadsetConnectsAndDetectsTheUser()
        {
            var headset = await ConnectedUntilUserDetected();

            Assert.True(headset.IsConnected);
            Assert.Equal(MockHeadset.DEVICE_SERIAL_NUMBER, headset.DeviceSerialNumber);
            Assert.Equal(50, headset.BatteryLevel);
            Assert.True(headset.AreElectrodesDetected());
            Assert.True(headset.IsRampUpAllowed());
            Assert.Equal("4C5B0005-C40B-49EE-9427-6E7CC8C388F3", headset.C[HeadsetCharacteristic.StimulationStatus]);
        }

        [Fact]
        public async Task SettingsAreReadBackAndStepped()
        {
            var headset = await ConnectedUntilUserDetected();

            // The target current reads back as the maximum at first; one decrease gives 0.0019,
            // the read-back confirms that value was stored, and one increase gives 0.002, each
            // compared to six decimal places.
            Assert.Equal(BaseHeadset.MAX_CURRENT, await Within(headset.ReadSetting(HeadsetSetting.TargetCurrent)));
            Assert.Equal(0.0019f, await Within(headset.DecreaseTargetCurrent()), 6);
            Assert.Equal(0.0019f, await Within(headset.ReadSetting(HeadsetSetting.TargetCurrent)), 6);
            Assert.Equal(0.002f, await Within(headset.IncreaseTargetCurrent()), 6);
            Assert.True(await headset.PlaySound(new HeadsetSound(50, 440), true));
        }

        [Fact]
        public async Task ZeroModeRampUpStartsStimulation()
        {
            var headset = await ConnectedUntilUserDetected(HeadsetStimulationModes.Zero);
            var started = new TaskCompletionSource<bool>();
            headset.StimulationStarted += () => started.TrySetResult(true);

            // RampUp returning does not mean StimulationStarted has been raised yet, so the
            // started task is still awaited with the timeout.
            await headset.RampUp();

            Assert.True(await Within(started.Task));
            Assert.Equal(HeadsetStimulationStatus.RampUp, headset.StimulationStatus);
            headset.Disconnect();
        }

        /// <summary>A headset that reports a written status during the write, as a quick one does, and holds it.</summary>
        class HoldingHeadset : BaseHeadset
        {
            /// <summary>
            /// Values by characteristic identifier; reading an identifier that was never seeded or
            /// written throws KeyNotFoundException from the dictionary indexer.
            /// </summary>
            readonly Dictionary<string, byte[]> values = new Dictionary<string, byte[]>();
            /// <summary>
            /// Seeds the stimulation status characteristic with one status byte, so the first
            /// status read has a value.
            /// </summary>
            public HoldingHeadset(HeadsetStimulationStatus status) => values[C[HeadsetCharacteristic.StimulationStatus]] = new[] { (byte)status };
            public override bool IsBluetoothAvailable() => true;
            protected override bool IsPeripheralConnected() => true;
            public override Task<bool> Connect(BasePeripheral peripheral) => Task.FromResult(true);
            public override void CancelConnect() { }
            public override void Disconnect() { }
            public override Task ScanForPeripherals() => Task.CompletedTask;
            public override Task StopScanForPeripherals() => Task.CompletedTask;
            public override Task<bool> SetCharacteristicNotify(string characteristic, bool notify) => Task.FromResult(true);
            protected override Task<byte[]> ReadCharacteristicValue(string characteristic) => Task.FromResult(values[characteristic]);
            /// <summary>
            /// The value is stored and the update notification is awaited before the write
            /// completes, so the base class receives the new status while its own write call is
            /// still pending.
            /// </summary>
            protected override async Task<bool> WriteCharacteristicValue(string characteristic, byte[] value)
            {
                values[characteristic] = value;
                await OnUpdatedCharacteristicValue(characteristic, value);
                return true;
            }
        }

        [Fact]
        public async Task WaitingForUserEndsWhenTheHeadsetReportsItDuringTheWrite()
        {
            var headset = new HoldingHeadset(HeadsetStimulationStatus.ElectrodesDetected);
            // The wait is started from ElectrodesDetected and must finish within five seconds with
            // WaitForUser as the status, which here can only come from the update raised inside
            // the write.
            var waiting = headset.StartWaitingForUser();
            Assert.Same(waiting, await Task.WhenAny(waiting, Task.Delay(TimeSpan.FromSeconds(5))));
            Assert.Equal(HeadsetStimulationStatus.WaitForUser, headset.StimulationStatus);
        }

        [Fact]
        public async Task ZeroModeQuickRampDownLowersTheSimulatedCurrent()
        {
            var headset = await ConnectedUntilUserDetected(HeadsetStimulationModes.Zero);
            await headset.RampUp();
            // In Zero mode the first current reported after RampUp returns is 16.
            Assert.Equal(16, await Within(NextCurrent(headset)));

            // The headset reports a quick ramp down of its own.
            await headset.WriteStimulationStatus(HeadsetStimulationStatus.QuickRampDown);
            // Once the headset reports QuickRampDown, the next current reported is 0 and no ramp
            // time is left.
            Assert.Equal(0, await Within(NextCurrent(headset)));
            Assert.Equal(0, headset.GetRampTimeLeft());
            headset.Disconnect();
        }

        [Fact]
        public void TicketsRoundTripThroughBytes()
        {
            var ticket = new HeadsetTicket { UserId = 1, SequenceNumber = 2, Time = 3, Checksum = 4 };
            // Writing a ticket to bytes and parsing them back must give the same text form.
            var copy = new HeadsetTicket(ticket.GetBytes());
            Assert.Equal(ticket.ToString(), copy.ToString());

            // A 12-byte input, four bytes short of the written form, parses with a checksum of 0
            // and is written back as 16 bytes.
            var unsigned = new HeadsetTicket(new byte[12] { 1, 0, 0, 0, 2, 0, 0, 0, 3, 0, 0, 0 });
            Assert.Equal(0u, unsigned.Checksum);
            Assert.Equal(16, unsigned.GetBytes().Length);
        }
    }
}
