using System;
using System.Collections.Generic;
using System.Globalization;

namespace DeviceBattery
{
    /// <summary>A mouse or keyboard collection that declares the standard battery-strength value.</summary>
    internal sealed class HidBatteryDevice
    {
        public HidDeviceInfo Info;
        public DeviceCategory Category;
    }

    /// <summary>
    /// Generic HID battery: Battery Strength (Generic Device Controls 0x06, usage 0x20) in an input or
    /// feature report of a mouse or keyboard collection, scaled from its logical range to 0-100.
    /// </summary>
    internal sealed class GenericHidBatterySource
    {
        private const ushort BatteryPage = 0x06;
        private const ushort BatteryUsage = 0x20;

        public List<HidBatteryDevice> Find(List<HidDeviceInfo> all)
        {
            var result = new List<HidBatteryDevice>();
            if (all == null) return result;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (HidDeviceInfo info in all)
            {
                // Generic Desktop (0x01) usages 0x02 and 0x06 are Mouse and Keyboard.
                if (info == null || info.UsagePage != 0x01 || (info.Usage != 0x02 && info.Usage != 0x06)) continue;
                // One entry per physical device: further collections of the same kind are skipped.
                // The key is taken only once a collection has the value, so a first collection
                // without it does not hide a later one.
                string key = info.VendorId + ":" + info.ProductId + ":" + info.SerialNumber + ":" + info.Usage;
                if (seen.Contains(key) || !HasBatteryValue(info.Path)) continue;
                seen.Add(key);
                result.Add(new HidBatteryDevice
                {
                    Info = info,
                    Category = info.Usage == 0x06 ? DeviceCategory.Keyboard : DeviceCategory.Mouse,
                });
            }
            return result;
        }

        public BatteryReading Read(HidBatteryDevice device, int timeoutMs)
        {
            var reading = new BatteryReading { Source = BatterySourceKind.GenericHid, Timestamp = DateTime.Now };
            if (device == null || device.Info == null)
            {
                reading.Error = "HID 设备已移除";
                return reading;
            }
            // A zero-access handle is enough for the caps and for feature reports; input reports
            // need the read handle opened below.
            IntPtr handle = HidEnumerator.OpenQuery(device.Info.Path);
            if (handle == IntPtr.Zero)
            {
                reading.Error = "无法打开 HID 设备";
                return reading;
            }
            reading.DeviceFound = true;
            IntPtr preparsed = IntPtr.Zero;
            try
            {
                Native.HIDP_REPORT_TYPE type;
                Native.HIDP_VALUE_CAPS cap;
                int length;
                if (!Native.HidD_GetPreparsedData(handle, out preparsed) || !FindBatteryValue(preparsed, out type, out cap, out length))
                {
                    reading.Error = "设备未暴露标准 HID 电量值";
                    return reading;
                }
                byte[] report;
                if (type == Native.HIDP_REPORT_TYPE.HidP_Feature)
                {
                    report = new byte[length];
                    // HidD_GetFeature reads the report named in byte 0 into a buffer of the full
                    // feature report length.
                    report[0] = cap.ReportID;
                    if (!Native.HidD_GetFeature(handle, report, report.Length)) report = null;
                }
                else
                {
                    using (var connection = new HidConnection())
                    {
                        // Windows keeps mouse and keyboard collections for its own exclusive use,
                        // so read access to them is often refused; that is reported as the
                        // interface being busy.
                        if (!connection.OpenRead(device.Info.Path))
                        {
                            reading.Error = "无法读取 HID 输入报告（接口被占用）";
                            return reading;
                        }
                        report = ReadInput(connection, cap.ReportID, length, timeoutMs);
                    }
                }
                if (report == null)
                {
                    reading.Error = "设备没有响应电量请求";
                    return reading;
                }
                uint raw;
                // HidP_GetUsageValue parses the whole report, id byte included; the cap's link
                // collection picks the battery value when the usage occurs more than once.
                int status = Native.HidP_GetUsageValue(type, BatteryPage, cap.LinkCollection, BatteryUsage, out raw, preparsed, report, (uint)report.Length);
                long value = raw;
                if (status != Native.HIDP_STATUS_SUCCESS || cap.LogicalMax <= cap.LogicalMin || value < cap.LogicalMin || value > cap.LogicalMax)
                {
                    reading.Error = string.Format(CultureInfo.InvariantCulture, "HID 电量值无效（{0}，范围 {1}..{2}）", value, cap.LogicalMin, cap.LogicalMax);
                    return reading;
                }
                // Scaled from the logical range: 128 in 0..255 gives 50, and 3 in 0..4 gives 75.
                reading.Percent = (int)Math.Round((value - cap.LogicalMin) * 100.0 / ((long)cap.LogicalMax - cap.LogicalMin));
                reading.Confidence = ReadingConfidence.High;
                reading.Raw = string.Format(CultureInfo.InvariantCulture, "{0}/{1}..{2}", value, cap.LogicalMin, cap.LogicalMax);
                return reading;
            }
            catch (Exception ex)
            {
                reading.Error = "通用 HID 读取异常：" + ex.Message;
                return reading;
            }
            finally
            {
                if (preparsed != IntPtr.Zero) Native.HidD_FreePreparsedData(preparsed);
                Native.CloseHandle(handle);
            }
        }

        private static bool HasBatteryValue(string path)
        {
            IntPtr handle = HidEnumerator.OpenQuery(path);
            if (handle == IntPtr.Zero) return false;
            IntPtr preparsed;
            try
            {
                if (!Native.HidD_GetPreparsedData(handle, out preparsed)) return false;
                Native.HIDP_REPORT_TYPE type;
                Native.HIDP_VALUE_CAPS cap;
                int length;
                try { return FindBatteryValue(preparsed, out type, out cap, out length); }
                finally { Native.HidD_FreePreparsedData(preparsed); }
            }
            finally
            {
                Native.CloseHandle(handle);
            }
        }

        /// <summary>
        /// The battery value's capability and its report's byte length; a feature report is preferred,
        /// since it can be asked for instead of waited for.
        /// </summary>
        private static bool FindBatteryValue(IntPtr preparsed, out Native.HIDP_REPORT_TYPE type, out Native.HIDP_VALUE_CAPS cap, out int length)
        {
            type = Native.HIDP_REPORT_TYPE.HidP_Feature;
            cap = new Native.HIDP_VALUE_CAPS();
            length = 0;
            Native.HIDP_CAPS caps;
            if (Native.HidP_GetCaps(preparsed, out caps) != Native.HIDP_STATUS_SUCCESS) return false;
            foreach (Native.HIDP_REPORT_TYPE t in new[] { Native.HIDP_REPORT_TYPE.HidP_Feature, Native.HIDP_REPORT_TYPE.HidP_Input })
            {
                bool feature = t == Native.HIDP_REPORT_TYPE.HidP_Feature;
                ushort count = feature ? caps.NumberFeatureValueCaps : caps.NumberInputValueCaps;
                if (count == 0) continue;
                var valueCaps = new Native.HIDP_VALUE_CAPS[count];
                if (Native.HidP_GetValueCaps(t, valueCaps, ref count, preparsed) != Native.HIDP_STATUS_SUCCESS) continue;
                for (int i = 0; i < count; i++)
                {
                    Native.HIDP_VALUE_CAPS c = valueCaps[i];
                    if (c.UsagePage != BatteryPage) continue;
                    // A range cap covers every usage from UsageMin to UsageMax, so the battery
                    // usage may sit inside one.
                    if (c.IsRange != 0 ? c.UsageMin > BatteryUsage || c.UsageMax < BatteryUsage : c.Usage != BatteryUsage) continue;
                    type = t;
                    cap = c;
                    length = feature ? caps.FeatureReportByteLength : caps.InputReportByteLength;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Waits for the input report with the value's report id; HidConnection drops the leading 0 of
        /// unnumbered reports, so it is put back for HidP_GetUsageValue.
        /// </summary>
        private static byte[] ReadInput(HidConnection connection, byte reportId, int length, int timeoutMs)
        {
            int offset = reportId == 0 ? 1 : 0;
            var data = new byte[length - offset];
            // Input reports come only when the device sends one, so reports with other ids are
            // skipped until the deadline, which is at least 100 ms away.
            int deadline = Environment.TickCount + Math.Max(100, timeoutMs);
            int remaining;
            while ((remaining = deadline - Environment.TickCount) > 0)
            {
                int read;
                if (!connection.Read(data, remaining, out read)) return null;
                if (read <= 0 || (offset == 0 && data[0] != reportId)) continue;
                var report = new byte[length];
                Array.Copy(data, 0, report, offset, read);
                return report;
            }
            return null;
        }
    }
}
