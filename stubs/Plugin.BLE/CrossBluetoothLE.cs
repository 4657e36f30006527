// Stand-in for Plugin.BLE: the phone's Bluetooth is on but no headset is in range, so a scan
// finds no devices and nothing can be connected.
using System;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE
{
    /// <summary>
    /// A scan finishes at once without setting IsScanning or raising DeviceDiscovered, and no event
    /// here is ever raised; Plugin.BLE reports each device it finds while IsScanning is true.
    /// </summary>
    public static class CrossBluetoothLE
    {
        public static IBluetoothLE Current { get; } = new BluetoothLE();

        class BluetoothLE : IBluetoothLE
        {
            public IAdapter Adapter { get; } = new EmptyAdapter();

            public BluetoothState State => BluetoothState.On;

            public event EventHandler<BluetoothStateChangedArgs> StateChanged;
        }

        class EmptyAdapter : IAdapter
        {
            public event EventHandler<DeviceEventArgs> DeviceDiscovered;
            public event EventHandler<DeviceEventArgs> DeviceDisconnected;
            public event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;

            public bool IsScanning { get; private set; }

            public Task StartScanningForDevicesAsync(Guid[] serviceUuids = null, Func<IDevice, bool> deviceFilter = null, bool allowDuplicatesKey = false, CancellationToken cancellationToken = default) => Task.CompletedTask;

            public Task StopScanningForDevicesAsync() => Task.CompletedTask;

            /// <summary>
            /// This method is not async, so it throws InvalidOperationException at the call instead
            /// of returning a faulted task, as Plugin.BLE's asynchronous connect does.
            /// </summary>
            public Task ConnectToDeviceAsync(IDevice device, CancellationToken cancellationToken = default) =>
                throw new InvalidOperationException("No such device in range: " + device?.Id);

            public Task DisconnectDeviceAsync(IDevice device) => Task.CompletedTask;
        }
    }
}

namespace Plugin.BLE.Abstractions
{
    public enum DeviceState
    {
        Disconnected,
        Connecting,
        Connected
    }
}

namespace Plugin.BLE.Abstractions.Contracts
{
    /// <summary>
    /// Plugin.BLE also has Unavailable, Unauthorized, TurningOn and TurningOff.
    /// </summary>
    public enum BluetoothState
    {
        Unknown,
        Off,
        On
    }

    public interface IBluetoothLE
    {
        IAdapter Adapter { get; }
        BluetoothState State { get; }
        event EventHandler<BluetoothStateChangedArgs> StateChanged;
    }

    public interface IAdapter
    {
        event EventHandler<DeviceEventArgs> DeviceDiscovered;
        event EventHandler<DeviceEventArgs> DeviceDisconnected;
        event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;
        bool IsScanning { get; }
        Task StartScanningForDevicesAsync(Guid[] serviceUuids = null, Func<IDevice, bool> deviceFilter = null, bool allowDuplicatesKey = false, CancellationToken cancellationToken = default);
        Task StopScanningForDevicesAsync();
        Task ConnectToDeviceAsync(IDevice device, CancellationToken cancellationToken = default);
        Task DisconnectDeviceAsync(IDevice device);
    }

    public interface IDevice
    {
        Guid Id { get; }
        int Rssi { get; }
        DeviceState State { get; }
        Task<IService> GetServiceAsync(Guid id, CancellationToken cancellationToken = default);
    }

    public interface IService
    {
        Task<ICharacteristic> GetCharacteristicAsync(Guid id);
    }

    public interface ICharacteristic
    {
        event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;
        Guid Id { get; }
        byte[] Value { get; }
        Task<byte[]> ReadAsync(CancellationToken cancellationToken = default);
        Task<bool> WriteAsync(byte[] data, CancellationToken cancellationToken = default);
        Task StartUpdatesAsync();
        Task StopUpdatesAsync();
    }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    using Plugin.BLE.Abstractions.Contracts;

    public class DeviceEventArgs : System.EventArgs
    {
        public IDevice Device { get; set; }
    }

    public class DeviceErrorEventArgs : DeviceEventArgs
    {
    }

    public class BluetoothStateChangedArgs : System.EventArgs
    {
        public BluetoothState NewState { get; set; }
    }

    public class CharacteristicUpdatedEventArgs : System.EventArgs
    {
        public ICharacteristic Characteristic { get; set; }
    }
}
