// Stands in for the Windows Runtime Bluetooth API the program calls: Windows.Devices.Bluetooth,
// Windows.Devices.Bluetooth.GenericAttributeProfile, Windows.Devices.Enumeration (DeviceInformation,
// DeviceWatcher) and Windows.Devices.Radios. It serves the "adapter" and "bt" lines of the machine file
// (format at the top of stubs/machine.txt) and hands on their bytes; it computes no battery value.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using HostStubs;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Devices.Radios;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace HostStubs
{
    /// <summary>The Bluetooth part of the machine file.</summary>
    internal static class BtMachine
    {
        public static MachineItem Adapter()
        {
            List<MachineItem> adapters = Machine.Items("adapter");
            return adapters.Count > 0 ? adapters[0] : null;
        }

        public static bool RadioOn()
        {
            MachineItem adapter = Adapter();
            return adapter != null && !adapter.Is("radio", "off");
        }

        /// <summary>Paired devices; none without an adapter.</summary>
        public static List<MachineItem> Devices()
        {
            return Adapter() == null ? new List<MachineItem>() : Machine.Items("bt");
        }

        public static bool IsLe(MachineItem device)
        {
            return device.Is("transport", "le");
        }

        public static bool Connected(MachineItem device)
        {
            return device.Is("connected", "yes") && RadioOn();
        }

        public static ulong Address(MachineItem device)
        {
            return ulong.Parse((device.Get("address") ?? "0").Replace(":", ""), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        public static string Id(MachineItem device)
        {
            string hex = Address(device).ToString("x12", CultureInfo.InvariantCulture);
            return IsLe(device) ? "BluetoothLE#BluetoothLE-" + hex : "Bluetooth#Bluetooth-" + hex;
        }

        /// <summary>A device id, or a GATT service id, names its device by the address at its end.</summary>
        public static MachineItem FindById(string id, bool le)
        {
            if (id == null || id.Length < 12) return null;
            ulong address;
            if (!ulong.TryParse(id.Substring(id.Length - 12), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out address)) return null;
            return Find(address, le);
        }

        public static MachineItem Find(ulong address, bool le)
        {
            foreach (MachineItem device in Devices())
                if (Address(device) == address && IsLe(device) == le) return device;
            return null;
        }

        /// <summary>"180F" is a 16-bit uuid on the Bluetooth base; anything else a full uuid.</summary>
        public static Guid Uuid(string text)
        {
            if (text != null && text.Length == 4) text = "0000" + text + "-0000-1000-8000-00805F9B34FB";
            return new Guid(text);
        }

        public static GattCommunicationStatus Status(MachineItem item)
        {
            string status = item.Get("status");
            return status == null ? GattCommunicationStatus.Success
                : (GattCommunicationStatus)Enum.Parse(typeof(GattCommunicationStatus), status, true);
        }

        /// <summary>A selector is "bt" and key=value words: transport=le|classic, connected=yes|no, service=uuid.</summary>
        public static List<DeviceInformation> Select(string selector)
        {
            string[] words = (selector ?? "").Split(' ');
            if (words[0] != "bt") throw new ArgumentException("Unknown device selector: " + selector);
            Dictionary<string, string> filter = new Dictionary<string, string>();
            for (int i = 1; i < words.Length; i++)
            {
                int eq = words[i].IndexOf('=');
                filter[words[i].Substring(0, eq)] = words[i].Substring(eq + 1);
            }
            List<DeviceInformation> found = new List<DeviceInformation>();
            foreach (MachineItem device in Devices())
            {
                string value;
                if (filter.TryGetValue("transport", out value) && (value == "le") != IsLe(device)) continue;
                if (filter.TryGetValue("connected", out value) && (value == "yes") != Connected(device)) continue;
                string id = Id(device);
                if (filter.TryGetValue("service", out value))
                {
                    Guid service = new Guid(value);
                    if (!device.Children.Exists(delegate(MachineItem c) { return c.Kind == "service" && Uuid(c.Get("uuid")) == service; })) continue;
                    id = "BTHLEDevice#{" + value + "}_" + Address(device).ToString("x12", CultureInfo.InvariantCulture);
                }
                found.Add(new DeviceInformation(id, device));
            }
            return found;
        }
    }
}

namespace Windows.Devices.Radios
{
    public enum RadioState
    {
        /// <summary>
        /// Windows also defines Unknown (0) and Disabled (3), but this stub reports only On or Off.
        /// </summary>
        On = 1,
        Off = 2,
    }

    public sealed class Radio
    {
        internal Radio()
        {
        }

        public RadioState State
        {
            get { return BtMachine.RadioOn() ? RadioState.On : RadioState.Off; }
        }
    }
}

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothCacheMode
    {
        /// <summary>
        /// Only Uncached exists here, while Windows also defines Cached (0); every method of this
        /// stub ignores the cache mode it is given.
        /// </summary>
        Uncached = 1,
    }

    public enum BluetoothConnectionStatus
    {
        Disconnected = 0,
        Connected = 1,
    }

    public enum BluetoothMajorClass
    {
        /// <summary>
        /// Windows defines further major classes, such as Computer, Phone and Wearable. A "major"
        /// value that names one of them makes Enum.Parse throw in this stub.
        /// </summary>
        Miscellaneous = 0,
        AudioVideo = 4,
        Peripheral = 5,
    }

    public sealed class BluetoothClassOfDevice
    {
        internal BluetoothClassOfDevice(BluetoothMajorClass majorClass)
        {
            MajorClass = majorClass;
        }

        public BluetoothMajorClass MajorClass { get; private set; }
    }

    public sealed class BluetoothAdapter
    {
        private BluetoothAdapter()
        {
        }

        public static IAsyncOperation<BluetoothAdapter> GetDefaultAsync()
        {
            return Async.Run(() => BtMachine.Adapter() == null ? null : new BluetoothAdapter());
        }

        public IAsyncOperation<Radio> GetRadioAsync()
        {
            return Async.Run(() => new Radio());
        }
    }

    public sealed class BluetoothDevice : IDisposable
    {
        private readonly MachineItem _device;

        private BluetoothDevice(MachineItem device)
        {
            _device = device;
        }

        public string Name { get { return _device.Get("name"); } }
        public ulong BluetoothAddress { get { return BtMachine.Address(_device); } }

        public BluetoothConnectionStatus ConnectionStatus
        {
            get { return BtMachine.Connected(_device) ? BluetoothConnectionStatus.Connected : BluetoothConnectionStatus.Disconnected; }
        }

        public BluetoothClassOfDevice ClassOfDevice
        {
            get
            {
                string major = _device.Get("major");
                return new BluetoothClassOfDevice(major == null ? BluetoothMajorClass.Miscellaneous
                    : (BluetoothMajorClass)Enum.Parse(typeof(BluetoothMajorClass), major, true));
            }
        }

        public static string GetDeviceSelectorFromConnectionStatus(BluetoothConnectionStatus connectionStatus)
        {
            // Returns a "bt" selector that only BtMachine.Select understands, unlike Windows,
            // which returns an AQS filter string. The other selector methods of this stub do the
            // same.
            return "bt transport=classic connected=" + (connectionStatus == BluetoothConnectionStatus.Connected ? "yes" : "no");
        }

        public static IAsyncOperation<BluetoothDevice> FromIdAsync(string deviceId)
        {
            return Async.Run(() =>
            {
                MachineItem device = BtMachine.FindById(deviceId, false);
                return device == null ? null : new BluetoothDevice(device);
            });
        }

        /// <summary>
        /// The body is empty here, while on Windows Dispose releases the device object. The same
        /// holds for BluetoothLEDevice and GattDeviceService.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public sealed class BluetoothLEDevice : IDisposable
    {
        private readonly MachineItem _device;

        private BluetoothLEDevice(MachineItem device)
        {
            _device = device;
        }

        public string Name { get { return _device.Get("name"); } }
        public ulong BluetoothAddress { get { return BtMachine.Address(_device); } }

        public BluetoothConnectionStatus ConnectionStatus
        {
            get { return BtMachine.Connected(_device) ? BluetoothConnectionStatus.Connected : BluetoothConnectionStatus.Disconnected; }
        }

        public static string GetDeviceSelector()
        {
            return "bt transport=le";
        }

        public static IAsyncOperation<BluetoothLEDevice> FromIdAsync(string deviceId)
        {
            return Async.Run(() =>
            {
                MachineItem device = BtMachine.FindById(deviceId, true);
                return device == null ? null : new BluetoothLEDevice(device);
            });
        }

        public static IAsyncOperation<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
        {
            return Async.Run(() =>
            {
                MachineItem device = BtMachine.Find(bluetoothAddress, true);
                return device == null ? null : new BluetoothLEDevice(device);
            });
        }

        /// <summary>A device that is not connected (or whose radio is off) answers Unreachable.</summary>
        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid, BluetoothCacheMode cacheMode)
        {
            return Async.Run(() =>
            {
                List<GattDeviceService> services = new List<GattDeviceService>();
                if (!BtMachine.Connected(_device))
                    return new GattDeviceServicesResult { Status = GattCommunicationStatus.Unreachable, Services = services.AsReadOnly() };
                GattDeviceService service = null;
                GattCharacteristic characteristic = null;
                // A char line belongs to the service line above it, a reply line to the char line above it.
                foreach (MachineItem child in _device.Children)
                {
                    if (child.Kind == "service")
                    {
                        service = BtMachine.Uuid(child.Get("uuid")) == serviceUuid ? new GattDeviceService() : null;
                        if (service != null) services.Add(service);
                        characteristic = null;
                    }
                    else if (child.Kind == "char" && service != null)
                    {
                        characteristic = new GattCharacteristic(service, child);
                        service.Characteristics.Add(characteristic);
                    }
                    else if (child.Kind == "reply" && characteristic != null)
                    {
                        characteristic.Replies.Add(child);
                    }
                }
                return new GattDeviceServicesResult { Status = GattCommunicationStatus.Success, Services = services.AsReadOnly() };
            });
        }

        public void Dispose()
        {
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus
    {
        Success = 0,
        Unreachable = 1,
        ProtocolError = 2,
        AccessDenied = 3,
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        /// <summary>
        /// Windows also defines Indicate (2). In this stub any value other than None turns
        /// notifications on.
        /// </summary>
        None = 0,
        Notify = 1,
    }

    public sealed class GattDeviceServicesResult
    {
        public GattCommunicationStatus Status { get; internal set; }
        public IReadOnlyList<GattDeviceService> Services { get; internal set; }
    }

    public sealed class GattCharacteristicsResult
    {
        public GattCommunicationStatus Status { get; internal set; }
        public IReadOnlyList<GattCharacteristic> Characteristics { get; internal set; }
    }

    public sealed class GattDescriptorsResult
    {
        public GattCommunicationStatus Status { get; internal set; }
        public IReadOnlyList<GattDescriptor> Descriptors { get; internal set; }
    }

    public sealed class GattReadResult
    {
        public GattCommunicationStatus Status { get; internal set; }
        public IBuffer Value { get; internal set; }
    }

    public sealed class GattWriteResult
    {
        public GattCommunicationStatus Status { get; internal set; }
    }

    public sealed class GattValueChangedEventArgs
    {
        public IBuffer CharacteristicValue { get; internal set; }
    }

    public sealed class GattDeviceService : IDisposable
    {
        internal readonly List<GattCharacteristic> Characteristics = new List<GattCharacteristic>();

        internal GattDeviceService()
        {
        }

        public static string GetDeviceSelectorFromUuid(Guid serviceUuid)
        {
            return "bt transport=le service=" + serviceUuid.ToString("D");
        }

        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsAsync(BluetoothCacheMode cacheMode)
        {
            return Async.Run(() => new GattCharacteristicsResult { Status = GattCommunicationStatus.Success, Characteristics = Characteristics.AsReadOnly() });
        }

        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid, BluetoothCacheMode cacheMode)
        {
            return Async.Run(() => new GattCharacteristicsResult
            {
                Status = GattCommunicationStatus.Success,
                Characteristics = Characteristics.FindAll(c => c.Uuid == characteristicUuid).AsReadOnly(),
            });
        }

        public void Dispose()
        {
        }
    }

    public sealed class GattCharacteristic
    {
        private static readonly Guid UserDescriptionUuid = BtMachine.Uuid("2901");
        private readonly GattDeviceService _service;
        private readonly MachineItem _item;
        private volatile bool _notify;
        internal readonly List<MachineItem> Replies = new List<MachineItem>();

        internal GattCharacteristic(GattDeviceService service, MachineItem item)
        {
            _service = service;
            _item = item;
        }

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        public Guid Uuid { get { return BtMachine.Uuid(_item.Get("uuid")); } }

        /// <summary>Answers with the line's status, else its value bytes (ProtocolError when it has none).</summary>
        public IAsyncOperation<GattReadResult> ReadValueAsync(BluetoothCacheMode cacheMode)
        {
            return Async.Run(() =>
            {
                // The read does not check the connection, so a disconnected device still answers
                // from its line, unlike Windows, where a read goes to the device.
                GattCommunicationStatus status = BtMachine.Status(_item);
                string value = _item.Get("value");
                if (status == GattCommunicationStatus.Success && value == null) status = GattCommunicationStatus.ProtocolError;
                return new GattReadResult { Status = status, Value = status == GattCommunicationStatus.Success ? new ByteBuffer(Machine.Hex(value)) : null };
            });
        }

        /// <summary>Only the user description (0x2901) exists, from the line's desc.</summary>
        public IAsyncOperation<GattDescriptorsResult> GetDescriptorsForUuidAsync(Guid descriptorUuid, BluetoothCacheMode cacheMode)
        {
            return Async.Run(() =>
            {
                List<GattDescriptor> descriptors = new List<GattDescriptor>();
                string description = _item.Get("desc");
                if (description != null && descriptorUuid == UserDescriptionUuid)
                    descriptors.Add(new GattDescriptor(Encoding.UTF8.GetBytes(description), !_item.Is("descread", "silent")));
                return new GattDescriptorsResult { Status = GattCommunicationStatus.Success, Descriptors = descriptors.AsReadOnly() };
            });
        }

        public IAsyncOperation<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            return Async.Run(() =>
            {
                // Only a local flag is set and Success is returned, even for a disconnected
                // device, while Windows writes the descriptor to the device.
                _notify = clientCharacteristicConfigurationDescriptorValue != GattClientCharacteristicConfigurationDescriptorValue.None;
                return GattCommunicationStatus.Success;
            });
        }

        /// <summary>
        /// A write equal to a reply line's write bytes makes the characteristic named by its notify
        /// send the reply's frames, one notification each, after the write has completed.
        /// </summary>
        public IAsyncOperation<GattWriteResult> WriteValueWithResultAsync(IBuffer value)
        {
            // The cast throws for any IBuffer other than this stub's ByteBuffer, while Windows
            // accepts any IBuffer.
            byte[] written = ((ByteBuffer)value).Bytes;
            return Async.Run(() =>
            {
                foreach (MachineItem reply in Replies)
                {
                    if (Convert.ToBase64String(Machine.Hex(reply.Get("write"))) != Convert.ToBase64String(written)) continue;
                    GattCharacteristic target = _service.Characteristics.Find(c => c.Uuid == BtMachine.Uuid(reply.Get("notify")));
                    string[] frames = (reply.Get("frames") ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    if (target != null) Task.Run(() => { foreach (string frame in frames) target.Notify(Machine.Hex(frame)); });
                }
                return new GattWriteResult { Status = BtMachine.Status(_item) };
            });
        }

        private void Notify(byte[] frame)
        {
            TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> handler = ValueChanged;
            if (_notify && handler != null) handler(this, new GattValueChangedEventArgs { CharacteristicValue = new ByteBuffer(frame) });
        }
    }

    public sealed class GattDescriptor
    {
        private readonly byte[] _value;
        private readonly bool _answers;

        internal GattDescriptor(byte[] value, bool answers)
        {
            _value = value;
            _answers = answers;
        }

        /// <summary>A descriptor that does not answer never completes its read, so the caller's wait times out.</summary>
        public IAsyncOperation<GattReadResult> ReadValueAsync(BluetoothCacheMode cacheMode)
        {
            if (!_answers) return new AsyncOperation<GattReadResult>(new TaskCompletionSource<GattReadResult>().Task);
            return Async.Run(() => new GattReadResult { Status = GattCommunicationStatus.Success, Value = new ByteBuffer(_value) });
        }
    }
}

namespace Windows.Devices.Enumeration
{
    public sealed class DeviceInformation
    {
        internal readonly MachineItem Item;

        internal DeviceInformation(string id, MachineItem item)
        {
            Id = id;
            Name = item.Get("name");
            Item = item;
        }

        public string Id { get; private set; }
        public string Name { get; private set; }

        public static IAsyncOperation<DeviceInformationCollection> FindAllAsync(string aqsFilter)
        {
            return Async.Run(() => new DeviceInformationCollection(BtMachine.Select(aqsFilter)));
        }

        public static DeviceWatcher CreateWatcher(string aqsFilter)
        {
            return new DeviceWatcher(aqsFilter);
        }
    }

    public sealed class DeviceInformationCollection : ReadOnlyCollection<DeviceInformation>
    {
        internal DeviceInformationCollection(IList<DeviceInformation> list) : base(list)
        {
        }
    }

    /// <summary>
    /// The class is empty in this stub, while on Windows an update carries the Id of the changed
    /// device. Handlers here cannot tell which device was Updated or Removed.
    /// </summary>
    public sealed class DeviceInformationUpdate
    {
    }

    /// <summary>
    /// Checks the machine file every second: first every device selected at Start is Added and the
    /// enumeration completes, then a device that appears is Added, one that goes is Removed, one whose
    /// name or connection changes is Updated. A change made after Start is reported even when the
    /// first check comes late.
    /// </summary>
    public sealed class DeviceWatcher
    {
        private readonly string _selector;
        private readonly object _gate = new object();
        private Dictionary<string, string> _known = new Dictionary<string, string>();
        private List<DeviceInformation> _atStart;
        private Dictionary<string, string> _stateAtStart;
        private Timer _timer;

        internal DeviceWatcher(string selector)
        {
            _selector = selector;
        }

        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Updated;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;
        public event TypedEventHandler<DeviceWatcher, object> EnumerationCompleted;

        /// <summary>
        /// No state is checked, so a second Start begins a fresh enumeration, where Windows throws
        /// unless the watcher is created, stopped or aborted.
        /// </summary>
        public void Start()
        {
            lock (_gate)
            {
                _known = null;
                try { _atStart = BtMachine.Select(_selector); }
                catch (Exception) { _atStart = new List<DeviceInformation>(); }
                _stateAtStart = State(_atStart);
                _timer = new Timer(Check, null, 0, 1000);
            }
        }

        public void Stop()
        {
            // Stop raises no Stopped event, unlike Windows; this stub defines no such event.
            lock (_gate)
            {
                if (_timer != null) _timer.Dispose();
                _timer = null;
            }
        }

        private void Check(object state)
        {
            if (!Monitor.TryEnter(_gate)) return;
            try
            {
                if (_timer == null) return;
                List<DeviceInformation> devices;
                try { devices = BtMachine.Select(_selector); }
                catch (Exception) { return; }
                if (_known == null)
                {
                    _known = _stateAtStart;
                    foreach (DeviceInformation info in _atStart) Raise(Added, info);
                    Raise(EnumerationCompleted, null);
                }
                Dictionary<string, string> now = State(devices);
                foreach (DeviceInformation info in devices)
                {
                    string before;
                    if (!_known.TryGetValue(info.Id, out before)) Raise(Added, info);
                    else if (before != now[info.Id]) Raise(Updated, new DeviceInformationUpdate());
                }
                foreach (string id in _known.Keys)
                    if (!now.ContainsKey(id)) Raise(Removed, new DeviceInformationUpdate());
                _known = now;
            }
            finally
            {
                Monitor.Exit(_gate);
            }
        }

        private static Dictionary<string, string> State(List<DeviceInformation> devices)
        {
            Dictionary<string, string> state = new Dictionary<string, string>();
            foreach (DeviceInformation info in devices) state[info.Id] = info.Name + "|" + BtMachine.Connected(info.Item);
            return state;
        }

        private void Raise<T>(TypedEventHandler<DeviceWatcher, T> handler, T args)
        {
            if (handler != null) handler(this, args);
        }
    }
}
