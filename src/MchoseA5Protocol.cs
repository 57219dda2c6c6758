/*
 * Reads battery state from receivers in a three-entry product table through feature reports. Read
 * sends one set-feature request carrying page 00 and command 83, waits 34 ms, then polls
 * get-feature every 30 ms until a deadline. Each reply goes to ParseA5, which checks that the page
 * and command come back and extracts the charging flag and level.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace DeviceBattery {
    internal sealed class MchoseA5Protocol : VendorProtocol {
        private const ushort A5VendorId = 0x2023;
        private const byte A5Page = 0x00;
        private const byte A5Command = 0x83;

        private static readonly Dictionary<ushort, string> Models = new Dictionary<ushort, string> {
            { 0xF013, "MCHOSE A5 Pro Max（1K 接收器）" },
            { 0xF015, "MCHOSE A5 Pro Max（4K 接收器）" },
            { 0xF019, "MCHOSE A5 Pro Max（有线）" }
        };

        public override string Id { get { return "mchose-a5"; } }
        public override string Label { get { return "MCHOSE 私有协议"; } }

        public override bool Accepts(HidDeviceInfo info) {
            return info != null && info.VendorId == A5VendorId && Models.ContainsKey(info.ProductId);
        }

        public override int Rank(HidDeviceInfo info) {
            // Collections on usage page 0xFFFF get rank 0, and all others get rank 1.
            if (info.UsagePage != 0xFFFF) {
                return 1;
            }
            return 0;
        }

        public override string NameFor(HidDeviceInfo info) {
            string name;
            if (Models.TryGetValue(info.ProductId, out name)) {
                return name;
            }
            return "MCHOSE 无线鼠标";
        }

        public override DeviceCategory CategoryFor(HidDeviceInfo info) {
            return DeviceCategory.Mouse;
        }

        public override BatteryReading Read(HidDeviceInfo info, int timeoutMs) {
            using (HidConnection connection = new HidConnection()) {
                if (!connection.Open(info.Path)) {
                    return Failure("无法打开设备（可能被 M HUB 占用）");
                }
                // Request and reply buffers are at least 65 bytes, or the feature report length
                // when larger. Request bytes 3–6 are 02 02 00 83 and the rest stay zero.
                int length = Math.Max(65, info.FeatureReportLength);
                byte[] request = new byte[length];
                request[0] = 0x00;
                request[1] = 0x00;
                request[2] = 0x00;
                request[3] = 0x02;
                request[4] = 0x02;
                request[5] = A5Page;
                request[6] = A5Command;
                if (!Native.HidD_SetFeature(connection.Handle, request, request.Length)) {
                    return Failure("写入 MCHOSE 接收器失败");
                }
                Thread.Sleep(34);
                // The polling window is timeoutMs but never under 300 ms. A failed get-feature or
                // an unparsed reply just waits 30 ms and polls again.
                int deadline = Environment.TickCount + Math.Max(300, timeoutMs);
                while (Environment.TickCount < deadline) {
                    byte[] reply = new byte[length];
                    // Byte 0 holds the report ID for the get-feature call, here zero.
                    reply[0] = 0x00;
                    if (Native.HidD_GetFeature(connection.Handle, reply, reply.Length)) {
                        int level;
                        bool charging;
                        if (ParseA5(reply, out level, out charging)) {
                            return Success(level, charging, Hex(reply, 0, 12));
                        }
                    }
                    Thread.Sleep(30);
                }
                return Failure("接收器没有给出电量（鼠标可能已休眠）");
            }
        }

        // 0xA1 位于第 0 或第 1 字节；其后第 4、5 字节为 00 83，第 6 字节充电状态，第 7 字节电量（超过 100 按 100 算）。
        internal static bool ParseA5(byte[] reply, out int level, out bool charging) {
            level = 0;
            charging = false;
            if (reply == null || reply.Length < 9) {
                return false;
            }
            // start is 0 when byte 0 is A1, 1 when only byte 1 is A1, and -1 otherwise.
            int start = reply[0] == 0xA1 ? 0 : (reply.Length > 1 && reply[1] == 0xA1 ? 1 : -1);
            if (start < 0 || reply.Length < start + 8) {
                return false;
            }
            if (reply[start + 4] != A5Page || reply[start + 5] != A5Command) {
                return false;
            }
            int raw = reply[start + 7];
            // Levels above 100 are clamped rather than rejected: a reply of A1 ?? ?? ?? 00 83 01
            // C8 gives level 100 (0xC8 is 200) with charging true.
            level = raw > 100 ? 100 : raw;
            charging = reply[start + 6] != 0x00;
            return true;
        }
    }
}
