/*
 * Shared enumerations for battery-reporting devices: category, transport, reading confidence,
 * status, data source, history sampling decision and vendor read outcome.
 */
namespace DeviceBattery
{
    internal enum DeviceCategory
    {
        Unknown,
        Mouse,
        Headset,
        Keyboard
    }

    internal enum TransportKind
    {
        Unknown,
        Atk24G,
        Usb24G,
        BluetoothLe,
        BluetoothClassic,
        Usb
    }

    internal enum ReadingConfidence
    {
        /// <summary>
        /// Values rise from None to High, so numeric comparison orders confidence.
        /// </summary>
        None,
        Low,
        Medium,
        High
    }

    internal enum DeviceStatus
    {
        Unknown,
        Online,
        Charging,
        Sleeping,
        Stale,
        Offline,
        Unsupported,
        BluetoothOff,
        Error
    }

    internal enum HistorySampleDecision
    {
        /// <summary>
        /// As the zero value, Record is what an unassigned decision defaults to.
        /// </summary>
        Record,
        SkipDuplicate
    }

    internal enum BatterySourceKind
    {
        Unknown,
        AtkHid,
        GenericHid,
        BleGatt,
        Hfp,
        Vendor
    }

    internal enum AirohaReadOutcome
    {
        /// <summary>
        /// Success is zero, so a default-initialised outcome reads as success.
        /// </summary>
        Success,
        NotSupported,
        Failed
    }
}
