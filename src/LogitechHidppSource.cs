/*
 * Finds vendor HID++ devices on VID 0x046D interfaces with usage page 0xFF00 or 0xFF43 and reads
 * their battery percentage. Find asks the root feature, at each candidate device index, where the
 * battery feature sits, and turns every hit into a HidppDevice with a name and guessed category.
 * Read later reopens the stored path and sends one battery request to the stored device and
 * feature index. Device indices that answered are remembered per interface in a lock-guarded
 * dictionary, and every request goes through Exchange: one write, then one read with a timeout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DeviceBattery
{
    /// <summary>
    /// 罗技 HID++ 2.0 厂商协议读取器。
    /// <para>
    /// 核心流程：
    /// 1. 通过 Feature 0x0000（Root）查询目标 Feature 在当前设备上的索引；
    /// 2. Feature 0x0005 读取可读型号名；
    /// 3. Feature 0x1000 读取电量百分比；
    /// 4. 读取采用短时间超时，未回包则失败，不阻塞主线程。
    /// </para>
    /// </summary>
    internal sealed class LogitechHidppSource
    {
        // 罗技 VID
        public const ushort LogitechVendorId = 0x046D;

        // Feature 0x0000 Root：查询目标 Feature 的索引
        public const ushort FeatureRoot = 0x0000;
        // Feature 0x0005 Device Name：返回可读型号名
        public const ushort FeatureDeviceName = 0x0005;
        // Feature 0x1000 Battery Status：返回电池百分比
        public const ushort FeatureBatteryStatus = 0x1000;

        // 短报告 7 字节（Report ID 0x10）；长报告 20 字节（Report ID 0x11）
        private const byte ReportIdShort = 0x10;
        private const byte ReportIdLong = 0x11;

        // 设备索引：0xFF 直接对应收发器 / 接口
        private const byte DeviceIndexDirect = 0xFF;
        /// <summary>
        /// Per-exchange read timeout for probing calls (feature lookups and the name read); Read
        /// passes its own budget instead.
        /// </summary>
        private const int RequestTimeoutMs = 90;

        // 探测时依次尝试的设备索引：直连 + 前几个配对槽位
        private static readonly byte[] ProbeIndices = new byte[] { DeviceIndexDirect, 0x01, 0x02, 0x03 };

        /// <summary>
        /// Maps an interface key (ShortId, else Path) to the device indices that exposed a battery
        /// feature there; entries only grow and are never removed.
        /// </summary>
        private readonly Dictionary<string, List<byte>> _knownIndices = new Dictionary<string, List<byte>>();
        /// <summary>
        /// Guards _knownIndices, since probing and index lookups may run from different threads on
        /// the same instance.
        /// </summary>
        private readonly object _gate = new object();

        /// <summary>从枚举到的 HID 接口里挑出罗技 HID++ 接口（UsagePage 0xFF00 / 0xFF43）并探测。</summary>
        public List<HidppDevice> Find(List<HidDeviceInfo> all)
        {
            var list = new List<HidppDevice>();
            if (all == null)
            {
                return list;
            }
            for (int i = 0; i < all.Count; i++)
            {
                HidDeviceInfo info = all[i];
                // Only interfaces with the vendor's VID and one of the two vendor usage pages are
                // probed; anything else is skipped without opening it.
                if (info == null || info.VendorId != LogitechVendorId || !IsHidppInterface(info))
                {
                    continue;
                }
                try
                {
                    // One interface can add zero, one or several devices, one per device index
                    // that reports a battery feature.
                    ProbeInterface(info, list);
                }
                catch (Exception ex)
                {
                    // 单个接口异常不影响其他设备，写日志后继续扫描
                    Log.Warn("罗技 HID++ 探测失败（" + (info.ProductName ?? "未知设备") + "）：" + ex.Message);
                }
            }
            return list;
        }

        /// <summary>
        /// Only usage pages 0xFF00 and 0xFF43 count; other pages of the same device are ignored.
        /// </summary>
        private static bool IsHidppInterface(HidDeviceInfo info)
        {
            return info.UsagePage == 0xFF00 || info.UsagePage == 0xFF43;
        }

        /// <summary>对单个 HID 接口做 HID++ Feature 查询：依次尝试候选索引，收集所有带电量 Feature 的设备。</summary>
        private void ProbeInterface(HidDeviceInfo info, List<HidppDevice> result)
        {
            // The connection lives only for this probe and is disposed on every exit, including
            // the early return when Open fails.
            using (var connection = new HidConnection())
            {
                if (!connection.Open(info.Path))
                {
                    return;
                }
                // Each candidate index is tried in turn; an index that does not answer costs up to
                // one RequestTimeoutMs wait.
                foreach (byte deviceIndex in ResolveIndices(info))
                {
                    byte batteryFeature = QueryFeatureIndex(connection, deviceIndex, FeatureBatteryStatus);
                    // Zero covers no reply, a mismatched reply and a device that lacks the battery
                    // feature, so all three skip this index.
                    if (batteryFeature == 0)
                    {
                        continue;
                    }
                    // Recorded before the name query, so the index is remembered even if the name
                    // read later fails.
                    RememberIndex(info, deviceIndex);
                    var device = new HidppDevice
                    {
                        Info = info,
                        DeviceIndex = deviceIndex,
                        FeatureIndex = batteryFeature,
                        Name = QueryDeviceName(connection, deviceIndex),
                    };
                    // A null name (no name feature or no usable characters) falls through to Mouse
                    // in GuessCategory.
                    device.Category = GuessCategory(device.Name);
                    result.Add(device);
                }
            }
        }

        /// <summary>已命中过的索引会记忆下来，之后优先使用；否则使用默认候选名单。</summary>
        private byte[] ResolveIndices(HidDeviceInfo info)
        {
            // ShortId is preferred so the key matches the one RememberIndex builds; with both null
            // the lookup is skipped and the defaults are used.
            string key = info.ShortId ?? info.Path;
            lock (_gate)
            {
                List<byte> learnt;
                if (key != null && _knownIndices.TryGetValue(key, out learnt) && learnt.Count > 0)
                {
                    // Returns a copy, so the caller can iterate outside the lock while
                    // RememberIndex adds to the live list. Once any index is known for a key, only
                    // known indices are probed.
                    return learnt.ToArray();
                }
            }
            // Default order: direct index 0xFF first, then pairing slots 1 to 3.
            return ProbeIndices;
        }

        private void RememberIndex(HidDeviceInfo info, byte index)
        {
            if (info == null) return;
            string key = info.ShortId ?? info.Path;
            if (key == null) return;
            lock (_gate)
            {
                List<byte> known;
                if (!_knownIndices.TryGetValue(key, out known))
                {
                    known = new List<byte>();
                    _knownIndices[key] = known;
                }
                // Duplicates are dropped, so repeated probes of the same index keep the list
                // unchanged.
                if (!known.Contains(index))
                {
                    known.Add(index);
                }
            }
        }

        /// <summary>Root.getFeature(featureId) → feature index（无设备时返回 0）。</summary>
        private byte QueryFeatureIndex(HidConnection connection, byte deviceIndex, ushort featureId)
        {
            // For the battery feature 0x1000 at index 0xFF this is the short report 10 FF 00 00 10
            // 00 00.
            byte[] request = BuildGetFeature(deviceIndex, featureId);
            byte[] response = Exchange(connection, request);
            if (response == null)
            {
                return 0;
            }
            // Feature index 0 disables the byte-2 check, so root replies are matched on report ID
            // and device index alone.
            if (!IsResponseFor(response, deviceIndex, 0))
            {
                return 0;
            }
            // payload[0]=索引；索引 == 0 表示没有此 Feature
            if (response.Length < 5)
            {
                return 0;
            }
            // Byte 4 is the first payload byte; 0 here means the device does not have the feature.
            return response[4];
        }

        /// <summary>读取 Feature 0x0005 的可读型号名，并剔除不可打印符号。</summary>
        private string QueryDeviceName(HidConnection connection, byte deviceIndex)
        {
            byte nameFeature = QueryFeatureIndex(connection, deviceIndex, FeatureDeviceName);
            if (nameFeature == 0)
            {
                return null;
            }
            // Function 1 (characters from the index in the first parameter, here 0) is sent as a
            // long report, so Exchange expects up to 20 reply bytes for the name.
            byte[] request = BuildRequest(deviceIndex, nameFeature, 0x01, 0x00, new byte[] { 0x00 }, true);
            byte[] response = Exchange(connection, request);
            if (response == null || !IsResponseFor(response, deviceIndex, nameFeature))
            {
                return null;
            }
            // payload[4] 开始是一段 ASCII 字符串，以 0x00 结束
            var sb = new StringBuilder(16);
            // Starts at byte 4, the first payload byte; a 20-byte long reply gives at most 16
            // characters, and the 32-character cap also bounds longer buffers.
            for (int i = 4; i < response.Length && sb.Length < 32; i++)
            {
                byte b = response[i];
                if (b == 0x00)
                {
                    break;
                }
                // Only printable ASCII 0x20–0x7E is kept; other bytes are dropped but do not end
                // the name.
                if (b >= 0x20 && b < 0x7F)
                {
                    sb.Append((char)b);
                }
            }
            string name = sb.ToString().Trim();
            // An all-space or empty result becomes null rather than an empty name.
            return name.Length == 0 ? null : name;
        }

        /// <summary>读取设备电量。</summary>
        public BatteryReading Read(HidppDevice device, int timeoutMs)
        {
            // The timestamp is set up front so every error return also carries the time of the
            // attempt.
            var reading = new BatteryReading { Source = BatterySourceKind.Vendor, Timestamp = DateTime.Now };
            if (device == null || device.Info == null)
            {
                reading.Error = "罗技设备为空";
                return reading;
            }

            // Caps the caller's timeout at 600 ms and uses 300 ms when none is given: 1000 gives
            // 600, 200 gives 200, 0 or -1 gives 300.
            int budget = timeoutMs > 0 ? Math.Min(timeoutMs, 600) : 300;

            try
            {
                using (var connection = new HidConnection())
                {
                    if (!connection.Open(device.Info.Path))
                    {
                        reading.Error = "无法打开罗技 HID++ 接口（可能被 G HUB 占用）";
                        return reading;
                    }
                    // Set once the interface opens, so later failures still report that the device
                    // exists.
                    reading.DeviceFound = true;

                    // Function 0 with no parameters as a short report asks the battery feature for
                    // its status.
                    byte[] request = BuildRequest(device.DeviceIndex, device.FeatureIndex, 0x00, 0x00, new byte[0], false);
                    byte[] response = Exchange(connection, request, budget);
                    if (response == null)
                    {
                        reading.Error = "罗技 HID++ 电量查询无响应";
                        return reading;
                    }
                    if (!IsResponseFor(response, device.DeviceIndex, device.FeatureIndex))
                    {
                        reading.Error = "罗技 HID++ 响应与请求不匹配";
                        return reading;
                    }
                    int level = ParseLevel(response);
                    if (level < 0)
                    {
                        reading.Error = "罗技 HID++ 电量字段无效";
                        return reading;
                    }
                    reading.Percent = level;
                    // Charging stays unknown; only the percentage byte is decoded from the reply.
                    reading.Charging = null;
                    reading.Confidence = ReadingConfidence.High;
                    reading.Raw = HexPreview(response);
                    return reading;
                }
            }
            catch (Exception ex)
            {
                reading.Error = "罗技 HID++ 读取异常：" + ex.Message;
                return reading;
            }
        }

        private static byte[] Exchange(HidConnection connection, byte[] request)
        {
            return Exchange(connection, request, RequestTimeoutMs);
        }

        /// <summary>写一次请求并读一次回包；回包比预期短时截断到实际长度。</summary>
        private static byte[] Exchange(HidConnection connection, byte[] request, int timeoutMs)
        {
            if (!connection.Write(request))
            {
                return null;
            }
            // Long requests (20 bytes) expect a 20-byte reply, short ones (7 bytes) a 7-byte
            // reply.
            int expectedLen = request.Length > 8 ? 20 : 7;
            var response = new byte[expectedLen];
            int got;
            if (!connection.Read(response, timeoutMs, out got))
            {
                return null;
            }
            // A read that succeeds with zero bytes keeps the full zero-filled buffer, which
            // IsResponseFor rejects because byte 0 is not a report ID.
            if (got > 0 && got < response.Length)
            {
                Array.Resize(ref response, got);
            }
            return response;
        }

        /// <summary>判定响应是否匹配请求的设备索引与 Feature 索引（Feature 索引为 0 时不比较）。</summary>
        internal static bool IsResponseFor(byte[] response, byte deviceIndex, byte featureIndex)
        {
            if (response == null || response.Length < 5)
            {
                return false;
            }
            // Either report size is accepted, so a short request answered with a long report still
            // matches.
            if (response[0] != ReportIdShort && response[0] != ReportIdLong)
            {
                return false;
            }
            if (response[1] != deviceIndex)
            {
                return false;
            }
            // Byte 2 echoes the feature index; root queries pass 0 so this comparison is skipped
            // for them.
            return featureIndex == 0 || response[2] == featureIndex;
        }

        /// <summary>从响应 payload[0] 取电量百分比；超出 0-100 返回 -1。</summary>
        internal static int ParseLevel(byte[] response)
        {
            if (response == null || response.Length < 5)
            {
                return -1;
            }
            // The battery percentage is read from byte 4; a byte of 0x65 (101) or higher yields
            // -1.
            int level = response[4];
            if (level < 0 || level > 100)
            {
                return -1;
            }
            return level;
        }

        /// <summary>Root.getFeature(featureId) 的请求：参数 = [Feature 高位, Feature 低位]。</summary>
        internal static byte[] BuildGetFeature(byte deviceIndex, ushort featureId)
        {
            // The feature ID is split big-endian: 0x0005 becomes the bytes 00 05.
            var parameters = new byte[] { (byte)(featureId >> 8), (byte)(featureId & 0xFF) };
            return BuildRequest(deviceIndex, 0x00, 0x00, 0x00, parameters, false);
        }

        /// <summary>组装 HID++ 2.0 报告：短报告 7 字节，长报告 20 字节。</summary>
        internal static byte[] BuildRequest(byte deviceIndex, byte featureIndex, byte function, byte softwareId, byte[] parameters, bool longReport)
        {
            int length = longReport ? 20 : 7;
            byte[] report = new byte[length];
            report[0] = longReport ? ReportIdLong : ReportIdShort;
            report[1] = deviceIndex;
            report[2] = featureIndex;
            // Function goes in the high nibble and the software ID in the low nibble: function 1
            // with software ID 0 gives 0x10.
            report[3] = (byte)((function << 4) | (softwareId & 0x0F));
            if (parameters != null)
            {
                // Parameters past the report end are dropped, so a short report carries at most
                // three and a long report sixteen.
                for (int i = 0; i < parameters.Length && 4 + i < length; i++)
                {
                    report[4 + i] = parameters[i];
                }
            }
            return report;
        }

        private static string HexPreview(byte[] buffer)
        {
            if (buffer == null || buffer.Length == 0)
            {
                return null;
            }
            var sb = new StringBuilder(buffer.Length * 3);
            // At most the first 32 bytes are shown, as uppercase hex pairs separated by single
            // spaces.
            for (int i = 0; i < buffer.Length && i < 32; i++)
            {
                sb.Append(buffer[i].ToString("X2", CultureInfo.InvariantCulture));
                sb.Append(' ');
            }
            return sb.ToString().Trim();
        }

        /// <summary>按设备名猜测类别：命中键盘或耳机返回对应 Category，否则默认鼠标。</summary>
        internal static DeviceCategory GuessCategory(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return DeviceCategory.Mouse;
            }
            var lower = name.ToLowerInvariant();
            // Matching is ordinal on the lowercased name, and keyboard words are checked before
            // headset words, so a name containing both becomes Keyboard.
            if (lower.IndexOf("keyboard", StringComparison.Ordinal) >= 0 ||
                lower.IndexOf("kbd", StringComparison.Ordinal) >= 0 ||
                lower.IndexOf("keys", StringComparison.Ordinal) >= 0)
            {
                return DeviceCategory.Keyboard;
            }
            if (lower.IndexOf("headset", StringComparison.Ordinal) >= 0 ||
                lower.IndexOf("headphone", StringComparison.Ordinal) >= 0 ||
                lower.IndexOf("earbud", StringComparison.Ordinal) >= 0 ||
                lower.IndexOf("earphone", StringComparison.Ordinal) >= 0)
            {
                return DeviceCategory.Headset;
            }
            return DeviceCategory.Mouse;
        }
    }
}
