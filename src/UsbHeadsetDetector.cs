/*
 * Looks up one USB audio device with the fixed VID/PID in KnownVidPid through WMI's
 * Win32_PnPEntity class, so it can be listed even without battery reporting. Find returns a result
 * cached for 20 seconds, otherwise runs Query and stores its result and time under CacheGate.
 * Query prefers a node whose name looks like the audio endpoint, else keeps the first node that is
 * neither a composite nor an input device, and yields null when nothing matches or WMI fails
 * before any candidate is seen.
 */
using System;
using System.Management;

namespace DeviceBattery
{
    /// <summary>检测到的 USB 音频设备。</summary>
    internal sealed class UsbHeadsetInfo
    {
        public string Name;
        /// <summary>
        /// InstanceId and PnpDeviceId are both filled with the same PNPDeviceID string.
        /// </summary>
        public string InstanceId;
        public string PnpDeviceId;
        public ushort VendorId;
        public ushort ProductId;
        /// <summary>
        /// True only when the WMI Status property equals "OK", ignoring case.
        /// </summary>
        public bool Connected;
    }

    /// <summary>USB 有线 / 2.4G 无线音频设备检测器。</summary>
    /// <remarks>
    /// 这类设备不走蓝牙，也没有厂商私有 HID 电量协议，
    /// 但需要被识别出来并标记"无电池上报能力"。
    /// </remarks>
    internal static class UsbHeadsetDetector
    {
        /// <summary>已知 USB 无线耳机的 VID / PID。</summary>
        const string KnownVidPid = "VID_3654&PID_1332";

        /// <summary>缓存，避免每轮轮询都查 WMI（20 秒内只查一次）。</summary>
        private static readonly object CacheGate = new object();
        /// <summary>
        /// MinValue marks the cache as never filled, which forces the first Find to query.
        /// </summary>
        private static DateTime _cachedAt = DateTime.MinValue;
        private static UsbHeadsetInfo _cached;

        /// <summary>查找已连接的 USB / 2.4G 无线音频设备。无则返回 null。</summary>
        public static UsbHeadsetInfo Find()
        {
            lock (CacheGate)
            {
                // A cached null is served too, so an absent device is not searched for again until
                // 20 seconds have passed.
                if (_cachedAt != DateTime.MinValue && (DateTime.Now - _cachedAt).TotalSeconds < 20)
                {
                    return _cached;
                }
            }
            // The WMI query runs outside the lock; two callers arriving together may both query,
            // and whichever stores last sets the cache.
            var fresh = Query();
            lock (CacheGate)
            {
                _cached = fresh;
                _cachedAt = DateTime.Now;
            }
            return fresh;
        }

        private static UsbHeadsetInfo Query()
        {
            UsbHeadsetInfo fallback = null;
            try
            {
                const string wmiQuery =
                    "SELECT Name,PNPDeviceID,Status FROM Win32_PnPEntity WHERE PNPDeviceID LIKE '%VID_3654&PID_1332%'";
                using (var searcher = new ManagementObjectSearcher(wmiQuery))
                using (var results = searcher.Get())
                {
                    foreach (ManagementObject mo in results)
                    {
                        try
                        {
                            string pnp = Convert.ToString(mo["PNPDeviceID"]);
                            // WMI's LIKE match is re-checked here case-insensitively, and entries
                            // without a PNPDeviceID are skipped.
                            if (string.IsNullOrEmpty(pnp) || pnp.IndexOf(KnownVidPid, StringComparison.OrdinalIgnoreCase) < 0)
                            {
                                continue;
                            }
                            string name = Convert.ToString(mo["Name"]);
                            string status = Convert.ToString(mo["Status"]);
                            var info = new UsbHeadsetInfo
                            {
                                Name = string.IsNullOrEmpty(name) ? "USB 无线耳机" : name,
                                PnpDeviceId = pnp,
                                InstanceId = pnp,
                                VendorId = 0x3654,
                                ProductId = 0x1332,
                                Connected = string.Equals(status, "OK", StringComparison.OrdinalIgnoreCase),
                            };
                            // 音频节点和 HID 节点各有一个，优先保留音频节点
                            bool isAudioNode = info.Name.IndexOf("ZhuAudio", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                               info.Name.IndexOf("ZG2", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                               info.Name.IndexOf("耳机", StringComparison.OrdinalIgnoreCase) >= 0;
                            // The first audio-looking node ends the search at once, even if a
                            // fallback was already found.
                            if (isAudioNode)
                            {
                                return info;
                            }
                            // Only the first node that is not a composite or input-device node is
                            // kept; later ones never replace it.
                            if (fallback == null &&
                                info.Name.IndexOf("Composite", StringComparison.OrdinalIgnoreCase) < 0 &&
                                info.Name.IndexOf("Input Device", StringComparison.OrdinalIgnoreCase) < 0)
                            {
                                fallback = info;
                            }
                        }
                        finally
                        {
                            // Each WMI object is disposed in finally, which also runs on the
                            // continue and return paths above.
                            mo.Dispose();
                        }
                    }
                    return fallback;
                }
            }
            catch (Exception ex)
            {
                Log.Warn("USB 耳机检测失败：" + ex.Message);
                // A failure midway still returns any fallback found before it, which then gets
                // cached by Find.
                return fallback;
            }
        }
    }
}
