/*
 * Reads battery state from mice of three vendor IDs over feature reports, with a second request
 * format as fallback. Read first sets a request carrying 02 02 00 83 and polls get-feature every
 * 50 ms until a deadline, trying ParseFeature and then ParseOld on each reply. If the set fails or
 * nothing parses in time, it sets a 02 8F 01 request and polls again, this time accepting only
 * ParseOld. Names holds model names for the first vendor ID only, and NameFor falls back to the
 * product string and then to a label per vendor.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace DeviceBattery {
    internal sealed class Query83Protocol : VendorProtocol {
        private static readonly ushort[] VendorIds = { 0x36A7, 0x373E, 0x33E4 };

        private static readonly Dictionary<ushort, Dictionary<ushort, string>> Names =
            new Dictionary<ushort, Dictionary<ushort, string>> {
                { 0x36A7, new Dictionary<ushort, string> {
                    { 0xA887, "WLmouse Beast X" },
                    { 0xA868, "WLmouse Beast X Mini Pro" },
                    { 0xA880, "WLmouse Beast X Max" }
                } }
            };

        public override string Id { get { return "query83"; } }
        public override string Label { get { return "2.4G 私有协议"; } }

        public override bool Accepts(HidDeviceInfo info) {
            if (info == null) {
                return false;
            }
            bool known = false;
            for (int i = 0; i < VendorIds.Length; i++) {
                if (VendorIds[i] == info.VendorId) {
                    known = true;
                    break;
                }
            }
            if (!known) {
                return false;
            }
            // A listed vendor is accepted on a vendor-defined usage page, or on any page when its
            // feature report is at least 65 bytes.
            return info.UsagePage >= 0xFF00 || info.FeatureReportLength >= 65;
        }

        public override int Rank(HidDeviceInfo info) {
            // Usage page 0xFFFF gets rank 0, other vendor-defined pages get 1, and any other page
            // gets 2.
            if (info.UsagePage == 0xFFFF) {
                return 0;
            }
            if (info.UsagePage >= 0xFF00) {
                return 1;
            }
            return 2;
        }

        public override string NameFor(HidDeviceInfo info) {
            Dictionary<ushort, string> models;
            string name;
            if (Names.TryGetValue(info.VendorId, out models) && models.TryGetValue(info.ProductId, out name)) {
                return name;
            }
            if (!string.IsNullOrEmpty(info.ProductName)) {
                return info.ProductName;
            }
            if (info.VendorId == 0x36A7) {
                return "WLmouse 无线鼠标";
            }
            if (info.VendorId == 0x373E) {
                return "LAMZU 无线鼠标";
            }
            // Reached for 0x33E4, the one listed vendor without its own branch above.
            return "G-Wolves 无线鼠标";
        }

        public override DeviceCategory CategoryFor(HidDeviceInfo info) {
            return DeviceCategory.Mouse;
        }

        public override BatteryReading Read(HidDeviceInfo info, int timeoutMs) {
            using (HidConnection connection = new HidConnection()) {
                if (!connection.Open(info.Path)) {
                    return Failure("无法打开设备（可能被厂商软件占用）");
                }
                // Both requests and all replies use buffers of at least 65 bytes, or the feature
                // report length when larger, with report ID 0 in byte 0.
                int length = Math.Max(65, info.FeatureReportLength);

                byte[] setReport = new byte[length];
                setReport[0] = 0x00;
                setReport[1] = 0x00;
                setReport[2] = 0x00;
                setReport[3] = 0x02;
                setReport[4] = 0x02;
                setReport[5] = 0x00;
                setReport[6] = 0x83;
                if (Native.HidD_SetFeature(connection.Handle, setReport, setReport.Length)) {
                    // Each phase has its own window of timeoutMs, at least 300 ms, so a mouse that
                    // answers neither request holds Read for about twice that long.
                    int deadline = Environment.TickCount + Math.Max(300, timeoutMs);
                    while (Environment.TickCount < deadline) {
                        // The 50 ms sleep comes before each get-feature, so even the first poll is
                        // delayed after the set.
                        Thread.Sleep(50);
                        byte[] reply = new byte[length];
                        reply[0] = 0x00;
                        if (!Native.HidD_GetFeature(connection.Handle, reply, reply.Length)) {
                            continue;
                        }
                        int level;
                        bool charging;
                        if (ParseFeature(reply, out level, out charging)) {
                            return Success(level, charging, Hex(reply, 0, 12));
                        }
                        // ParseOld is tried here too, so an old-format reply to the new request is
                        // still accepted.
                        if (ParseOld(reply, out level, out charging)) {
                            return Success(level, charging, Hex(reply, 0, 12));
                        }
                    }
                }

                // 旧协议兜底。
                byte[] legacy = new byte[length];
                legacy[0] = 0x00;
                legacy[1] = 0x00;
                legacy[2] = 0x02;
                legacy[3] = 0x8F;
                legacy[4] = 0x01;
                if (Native.HidD_SetFeature(connection.Handle, legacy, legacy.Length)) {
                    int deadline = Environment.TickCount + Math.Max(300, timeoutMs);
                    while (Environment.TickCount < deadline) {
                        Thread.Sleep(50);
                        byte[] reply = new byte[length];
                        reply[0] = 0x00;
                        if (!Native.HidD_GetFeature(connection.Handle, reply, reply.Length)) {
                            continue;
                        }
                        int level;
                        bool charging;
                        if (ParseOld(reply, out level, out charging)) {
                            return Success(level, charging, Hex(reply, 0, 12));
                        }
                    }
                }

                return Failure("鼠标没有响应电量请求（可能已关机或休眠）");
            }
        }

        // 应答形如 0xA1/0xA2 … 0x02 0x00 0x83 <状态> <电量>，逐字节向后找 02 00 83 这个命令字。
        internal static bool ParseFeature(byte[] reply, out int level, out bool charging) {
            level = 0;
            charging = false;
            if (reply == null) {
                return false;
            }
            // The scan starts at 5 so that i − 5 stays in range, and stops two bytes early so the
            // state and level bytes after 83 exist.
            for (int i = 5; i < reply.Length - 2; i++) {
                if (reply[i] != 0x83 || reply[i - 1] != 0x00 || reply[i - 2] != 0x02) {
                    continue;
                }
                if (reply[i - 5] != 0xA1 && reply[i - 5] != 0xA2) {
                    continue;
                }
                // Example: A1 ?? ?? 02 00 83 00 4B at bytes 0–7 matches at i = 5 and gives level
                // 75, not charging.
                int value = reply[i + 2];
                if (value < 0 || value > 100) {
                    // An out-of-range level ends the search with false instead of looking for a
                    // later match.
                    return false;
                }
                level = value;
                charging = reply[i + 1] != 0x00;
                return true;
            }
            return false;
        }

        internal static bool ParseOld(byte[] reply, out int level, out bool charging) {
            level = 0;
            charging = false;
            if (reply == null) {
                return false;
            }
            // The 8F reply may start at byte 0 or byte 1. From that start, byte 4 is the charging
            // flag and byte 5 the level.
            for (int offset = 0; offset <= 1; offset++) {
                if (reply.Length <= offset + 5) {
                    continue;
                }
                if (reply[offset] != 0xA1 || reply[offset + 1] != 0x02 || reply[offset + 2] != 0x8F) {
                    continue;
                }
                int value = reply[offset + 5];
                if (value < 0 || value > 100) {
                    return false;
                }
                level = value;
                charging = reply[offset + 4] != 0x00;
                return true;
            }
            return false;
        }
    }
}
