using System;
using System.Globalization;

namespace DeviceBattery
{
    /// <summary>One HID top-level collection (interface); report lengths include the report-id byte.</summary>
    internal sealed class HidDeviceInfo
    {
        public string Path;
        public string InstanceId;
        public string ProductName;
        public string SerialNumber;
        public ushort VendorId;
        public ushort ProductId;
        public ushort UsagePage;
        public ushort Usage;
        public int InputReportLength;
        public int OutputReportLength;
        public int FeatureReportLength;

        /// <summary>
        /// VID, PID, interface and collection plus a hash of the serial (or of the instance id when
        /// there is none), e.g. "046DC547i02c01h1A2B3C4D": stable across runs, with no '-' or '|'
        /// and never 12 bare hex digits.
        /// </summary>
        public string ShortId
        {
            get
            {
                string where = ((InstanceId ?? Path) ?? string.Empty).ToUpperInvariant();
                string key = string.IsNullOrEmpty(SerialNumber) ? where : SerialNumber;
                // 32-bit FNV-1a: 2166136261 is the offset basis and 16777619 the prime.
                uint hash = 2166136261;
                foreach (char c in key) hash = unchecked((hash ^ c) * 16777619);
                return string.Format(CultureInfo.InvariantCulture, "{0:X4}{1:X4}i{2}c{3}h{4:X8}",
                    VendorId, ProductId, Segment(where, "&MI_"), Segment(where, "&COL"), hash);
            }
        }

        private static string Segment(string source, string tag)
        {
            int at = source.IndexOf(tag, StringComparison.Ordinal);
            if (at < 0 || at + tag.Length + 2 > source.Length) return "00";
            string value = source.Substring(at + tag.Length, 2);
            return char.IsLetterOrDigit(value[0]) && char.IsLetterOrDigit(value[1]) ? value : "00";
        }
    }

    /// <summary>A HID++ device behind a Logitech receiver.</summary>
    internal sealed class HidppDevice
    {
        public HidDeviceInfo Info;
        // 0xFF addresses the receiver or a direct device; other values are receiver pairing slots.
        public byte DeviceIndex;
        public byte FeatureIndex;
        public string Name;
        public DeviceCategory Category;

        public string StableId
        {
            get { return (Info == null ? "?" : Info.ShortId) + "." + DeviceIndex.ToString("X2", CultureInfo.InvariantCulture); }
        }
    }
}
