// Stands in for WinRT Windows.Devices.Enumeration/Bluetooth (no WinRT off Windows): the Bluetooth selector and a device watcher that enumerates and finds no devices.
using Windows.Foundation;

namespace Windows.Devices.Bluetooth
{
    public static class BluetoothDevice
    {
        /// <summary>The AQS filter for Bluetooth association endpoints by pairing state.</summary>
        public static string GetDeviceSelectorFromPairingState(bool pairingState) =>
            "System.Devices.Aep.ProtocolId:=\"{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}\" AND System.Devices.Aep.IsPaired:=System.StructuredQueryType.Boolean#"
            + (pairingState ? "True" : "False");
    }
}

namespace Windows.Devices.Enumeration
{
    public enum DeviceInformationKind { Unknown, DeviceInterface, DeviceContainer, Device, DeviceInterfaceClass, AssociationEndpoint, AssociationEndpointContainer, AssociationEndpointService, DevicePanel }

    public enum DeviceWatcherStatus { Created, Started, EnumerationCompleted, Stopping, Stopped, Aborted }

    public sealed class DeviceInformation
    {
        private DeviceInformation() { }

        public string Id { get; } = "";
        public string Name { get; } = "";
        public IReadOnlyDictionary<string, object> Properties { get; } = new Dictionary<string, object>();

        public static DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind) => new();
    }

    public sealed class DeviceInformationUpdate
    {
        private DeviceInformationUpdate() { }

        public string Id { get; } = "";
        public IReadOnlyDictionary<string, object> Properties { get; } = new Dictionary<string, object>();
    }

    /// <summary>Finds no devices: Start enumerates nothing and reports EnumerationCompleted; Stop works only while started, as the real one.</summary>
    public sealed class DeviceWatcher
    {
        internal DeviceWatcher() { }

        public DeviceWatcherStatus Status { get; private set; } = DeviceWatcherStatus.Created;

        public event TypedEventHandler<DeviceWatcher, DeviceInformation>? Added;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate>? Updated;
        public event TypedEventHandler<DeviceWatcher, object>? EnumerationCompleted;
        public event TypedEventHandler<DeviceWatcher, object>? Stopped;

        public void Start()
        {
            if (Status is not (DeviceWatcherStatus.Created or DeviceWatcherStatus.Stopped or DeviceWatcherStatus.Aborted))
                throw new InvalidOperationException("A method was called at an unexpected time.");
            Status = DeviceWatcherStatus.Started;
            // Events come on a background thread, as the real watcher's do.
            Task.Run(() =>
            {
                if (Status != DeviceWatcherStatus.Started) return;
                Status = DeviceWatcherStatus.EnumerationCompleted;
                EnumerationCompleted?.Invoke(this, null!);
            });
        }

        public void Stop()
        {
            if (Status is not (DeviceWatcherStatus.Started or DeviceWatcherStatus.EnumerationCompleted))
                throw new InvalidOperationException("A method was called at an unexpected time.");
            Status = DeviceWatcherStatus.Stopped;
            Stopped?.Invoke(this, null!);
        }
    }
}
