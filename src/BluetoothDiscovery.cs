/*
 * Plain data holders for a Bluetooth scan. The result records whether the radio state could be
 * determined, whether the radio is on, an error text and the devices found.
 */
using System.Collections.Generic;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;

namespace DeviceBattery
{
    internal sealed class BluetoothDeviceInfo
    {
        public string DeviceId;
        public string Name;
        public ulong Address;
        public bool Connected;
        public bool AudioDevice;
        public string AddressHash;
        public string StableId
        {
            get
            {
                // A non-zero address becomes a 12-digit upper-case hex id, so 0x001A7DDA7113 gives
                // "bt:001A7DDA7113". Without an address, the id comes from Log.HashAddress of
                // zero.
                if (Address != 0)
                    return "bt:" + Address.ToString("X12", System.Globalization.CultureInfo.InvariantCulture);
                return "bt:" + Log.HashAddress(0UL);
            }
        }
        /// <summary>
        /// Devices default to Bluetooth LE transport and the headset category unless the code that
        /// builds them sets otherwise.
        /// </summary>
        public TransportKind Transport = TransportKind.BluetoothLe;
        public DeviceCategory Category = DeviceCategory.Headset;
    }

    internal sealed class BluetoothDiscoveryResult
    {
        public bool RadioKnown;
        public bool RadioOn;
        public string Error;
        public List<BluetoothDeviceInfo> Devices = new List<BluetoothDeviceInfo>();
    }
}
