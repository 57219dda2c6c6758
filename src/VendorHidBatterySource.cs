/*
 * Defines the base shape of vendor HID battery protocols and the source that matches enumerated
 * HID interfaces to them. VendorHidBatterySource.Find gives each interface to the first protocol
 * in All that accepts it, groups interfaces by protocol Id and GroupKey, and keeps one
 * VendorDevice per group using the lowest-Rank interface. Read then delegates to that device's
 * protocol and turns thrown exceptions into failed readings. VendorProtocol also supplies shared
 * helpers for readings, report framing, hex previews and feature-report polling.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace DeviceBattery
{
    /// <summary>
    /// HID 厂商协议抽象。一个 VendorProtocol 代表一条独立的厂商报文格式
    /// （雷蛇 / 赛睿 / …），自己决定怎样挑选目标接口、
    /// 怎样构造报文、怎样解析回包，调用方不需要关心具体格式。
    ///
    /// 添加/修改一个协议时，只改这里和对应的 protocol 类即可。
    /// </summary>
    internal abstract class VendorProtocol
    {
        /// <summary>给协议一个稳定的身份标识，用来合并同一设备的多个候选接口。</summary>
        public abstract string Id { get; }

        /// <summary>协议的显示名，用于错误信息。</summary>
        public abstract string Label { get; }

        /// <summary>该接口能否被本协议读取。返回 true 才会被列为候选。</summary>
        public abstract bool Accepts(HidDeviceInfo info);

        /// <summary>设备列表中的友好名称。</summary>
        public abstract string NameFor(HidDeviceInfo info);

        /// <summary>设备类别。</summary>
        public abstract DeviceCategory CategoryFor(HidDeviceInfo info);

        /// <summary>向设备索要一次电量。</summary>
        public abstract BatteryReading Read(HidDeviceInfo info, int timeoutMs);

        /// <summary>候选接口排序权重。值越小越优先。</summary>
        public virtual int Rank(HidDeviceInfo info)
        {
            // With the default, every interface ranks equal, so which grouped interface is used
            // depends on the sort alone.
            return 0;
        }

        /// <summary>跨多个候选接口归并设备时使用的分组键；默认为 VendorId:ProductId 组合。</summary>
        public virtual string GroupKey(HidDeviceInfo info)
        {
            // Four-digit uppercase hex per part: VID 0x1234 with PID 0x00AB gives "1234:00AB"; a
            // null info gives an empty key.
            return info == null ? "" : info.VendorId.ToString("X4") + ":" + info.ProductId.ToString("X4");
        }

        /// <summary>
        /// The level is clamped into 0–100: -5 becomes 0 and 130 becomes 100.
        /// </summary>
        protected static BatteryReading Success(int level, bool? charging, string raw)
        {
            return new BatteryReading
            {
                DeviceFound = true,
                Percent = level < 0 ? 0 : (level > 100 ? 100 : level),
                Charging = charging,
                Confidence = ReadingConfidence.High,
                Source = BatterySourceKind.Vendor,
                Raw = raw,
                Timestamp = DateTime.Now,
            };
        }

        /// <summary>
        /// Unlike the source's own Failure, this keeps DeviceFound true, since the protocol reached
        /// the device before failing.
        /// </summary>
        protected static BatteryReading Failure(string error)
        {
            return new BatteryReading
            {
                DeviceFound = true,
                Confidence = ReadingConfidence.None,
                Source = BatterySourceKind.Vendor,
                Error = error,
                Timestamp = DateTime.Now,
            };
        }

        /// <summary>构造一条报文；长度不足时以报文头长度为准，其余补 0。</summary>
        protected static byte[] Frame(int length, params byte[] head)
        {
            // The buffer is never shorter than the header: Frame(8, 1, 2) gives 01 02 plus six
            // zeros, Frame(1, 1, 2, 3) gives three bytes.
            var buffer = new byte[length < head.Length ? head.Length : length];
            Array.Copy(head, buffer, head.Length);
            return buffer;
        }

        /// <summary>十六进制预览，传输日志用。</summary>
        protected static string Hex(byte[] buffer, int offset, int length)
        {
            if (buffer == null)
            {
                return "";
            }
            // An over-long range is cut at the buffer end: buffer length 10, offset 8, length 5
            // prints two bytes.
            if (offset + length > buffer.Length)
            {
                length = buffer.Length - offset;
            }
            if (length <= 0)
            {
                return "";
            }
            var sb = new System.Text.StringBuilder(length * 3);
            for (int i = 0; i < length; i++)
            {
                if (i > 0)
                {
                    sb.Append(' ');
                }
                sb.Append(buffer[offset + i].ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// 反复 HidD_GetFeature 轮询，直到回包被 accept 接受或超时（最少 120ms）。
        /// </summary>
        protected static bool PollFeature(HidConnection connection, byte reportId, int length, int timeoutMs, Func<byte[], bool> accept, out byte[] reply)
        {
            reply = null;
            // The wait is never below 120 ms: a 50 ms timeout still polls for 120 ms, a 500 ms one
            // for 500 ms.
            int deadline = Environment.TickCount + Math.Max(120, timeoutMs);
            while (Environment.TickCount < deadline)
            {
                // A fresh buffer each attempt, with the report ID in byte 0 as the feature-report
                // call expects.
                var buffer = new byte[length];
                buffer[0] = reportId;
                if (Native.HidD_GetFeature(connection.Handle, buffer, buffer.Length))
                {
                    // Reply is set before the accept check, so on a false return it may still hold
                    // the last rejected report.
                    reply = buffer;
                    if (accept == null || accept(buffer))
                    {
                        return true;
                    }
                }
                // Waits 25 ms between attempts, both after failed reads and after rejected
                // replies.
                Thread.Sleep(25);
            }
            return false;
        }
    }

    /// <summary>一个被识别到、已经选定读取接口的厂商设备。</summary>
    internal sealed class VendorDevice
    {
        public VendorProtocol Protocol;
        public HidDeviceInfo Info;
        public string Name;
        public DeviceCategory Category;

        public string StableId
        {
            // Combines the protocol Id and the interface ShortId, with "?" when Info is missing,
            // for example "abc|xyz".
            get { return Protocol.Id + "|" + (Info == null ? "?" : Info.ShortId); }
        }
    }

    /// <summary>厂商协议电量源。具体协议全部在各自的 protocol 类中。</summary>
    internal sealed class VendorHidBatterySource
    {
        /// <summary>可用的协议。新增电量读取方式时只在这里登记。</summary>
        private static readonly VendorProtocol[] All = new VendorProtocol[]
        {
            new RazerProtocol(),
            new SteelSeriesProtocol(),
            new Query83Protocol(),
            new MchoseConfigProtocol(),
            new MchoseA5Protocol(),
            new MchoseG7Protocol(),
            new PulsarProtocol(),
            new HyperXProtocol(),
            new AsusProtocol(),
            new JblProtocol(),
        };

        public static VendorProtocol[] Protocols
        {
            get { return All; }
        }

        /// <summary>从枚举到的 HID 接口中识别出支持的设备，同一设备只列一次。</summary>
        public List<VendorDevice> Find(List<HidDeviceInfo> interfaces)
        {
            var result = new List<VendorDevice>();
            if (interfaces == null || interfaces.Count == 0)
            {
                return result;
            }

            // 按协议分组，避免同一设备的多个接口被重复列出。
            var groups = new Dictionary<string, List<HidDeviceInfo>>();
            for (int i = 0; i < interfaces.Count; i++)
            {
                HidDeviceInfo info = interfaces[i];
                if (info == null)
                {
                    continue;
                }
                for (int p = 0; p < All.Length; p++)
                {
                    // Protocols are tried in the order of All and the first that accepts wins, so
                    // that order decides priority when several accept the same interface.
                    if (All[p].Accepts(info))
                    {
                        // Key is protocol Id, a pipe, then the group key; interfaces of one device
                        // sharing VID and PID fall into one group.
                        string key = All[p].Id + "|" + All[p].GroupKey(info);
                        List<HidDeviceInfo> list;
                        if (!groups.TryGetValue(key, out list))
                        {
                            list = new List<HidDeviceInfo>();
                            groups[key] = list;
                        }
                        list.Add(info);
                        break;
                    }
                }
            }

            foreach (var pair in groups)
            {
                // Recovering the protocol from the key's first segment only works if protocol Ids
                // contain no '|'.
                string[] split = pair.Key.Split('|');
                VendorProtocol protocol = FindProtocol(split[0]);
                if (protocol == null || pair.Value.Count == 0)
                {
                    continue;
                }

                // Sorted by ascending Rank so index 0 is the preferred interface; List.Sort is not
                // stable, so among equal ranks the winner is not fixed by the sort.
                pair.Value.Sort((a, b) => protocol.Rank(a).CompareTo(protocol.Rank(b)));
                result.Add(new VendorDevice
                {
                    Protocol = protocol,
                    Info = pair.Value[0],
                    Name = protocol.NameFor(pair.Value[0]),
                    Category = protocol.CategoryFor(pair.Value[0]),
                });
            }
            return result;
        }

        public BatteryReading Read(VendorDevice device, int timeoutMs)
        {
            if (device == null || device.Info == null)
            {
                // A null device or missing interface counts as removed and is reported with
                // DeviceFound false.
                return Failure("设备已移除");
            }
            try
            {
                return device.Protocol.Read(device.Info, timeoutMs);
            }
            catch (Exception ex)
            {
                // Exceptions thrown inside a protocol become a failed reading prefixed with that
                // protocol's Label instead of propagating.
                return Failure(device.Protocol.Label + " 读取失败：" + ex.Message);
            }
        }

        private static BatteryReading Failure(string error)
        {
            return new BatteryReading
            {
                DeviceFound = false,
                Source = BatterySourceKind.Vendor,
                Confidence = ReadingConfidence.None,
                Error = error,
                Timestamp = DateTime.Now,
            };
        }

        private static VendorProtocol FindProtocol(string id)
        {
            for (int i = 0; i < All.Length; i++)
            {
                // Ids are compared with exact, case-sensitive string equality.
                if (All[i].Id == id)
                {
                    return All[i];
                }
            }
            return null;
        }
    }
}
