/*
 * Reads battery state from mice in a vendor-to-product table using 17-byte checksummed frames over
 * output and input reports. Read sends the frame from BuildRequest up to four times, each time
 * followed by reads until a deadline. ParsePower accepts a reply only if it has the right report
 * ID, command and checksum and a level of at most 100. Building and checking both use Checksum, so
 * changing its base affects both directions.
 */
using System;
using System.Collections.Generic;

namespace DeviceBattery {
    internal sealed class PulsarProtocol : VendorProtocol {
        private const byte ReportId = 0x08;
        private const byte CommandPower = 0x04;
        private const int FrameLength = 17;
        private const byte ChecksumBase = 0x55;
        private const int LevelIndex = 6;
        private const int PowerIndex = 7;

        /// <summary>
        /// The outer key is the vendor ID and the inner key the product ID, so a listed product ID
        /// under a different vendor does not match.
        /// </summary>
        private static readonly Dictionary<ushort, Dictionary<ushort, string>> Models = new Dictionary<ushort, Dictionary<ushort, string>> {
            { 0x3554, new Dictionary<ushort, string> { { 0xF508, "Pulsar X2 V2 Mini（无线）" }, { 0xF507, "Pulsar X2 V2 Mini（有线）" }, { 0xF58F, "ATK VXE R1 SE+（有线）" }, { 0xF58A, "VXE R1 Pro Max（2.4G）" }, { 0xF58C, "VXE R1 Pro Max（有线）" } } },
            { 0x3770, new Dictionary<ushort, string> { { 0x0200, "Hitscan Hyperlight（2.4G）" }, { 0x0100, "Hitscan Hyperlight（有线）" } } },
            { 0x3710, new Dictionary<ushort, string> { { 0x5406, "Pulsar X2 CrazyLight Mini（2.4G）" }, { 0x3414, "Pulsar X2 CrazyLight Mini（有线）" } } }
        };

        public override string Id { get { return "pulsar"; } }
        public override string Label { get { return "Pulsar/VXE HID"; } }

        public override bool Accepts(HidDeviceInfo info) {
            if (info == null) {
                return false;
            }
            Dictionary<ushort, string> products;
            return Models.TryGetValue(info.VendorId, out products) && products.ContainsKey(info.ProductId);
        }

        public override int Rank(HidDeviceInfo info) {
            // Usage page 0xFF02 with usage 2 gets rank 0, other vendor-defined pages get 1, and
            // standard pages get 2.
            if (info.UsagePage == 0xFF02 && info.Usage == 0x02) {
                return 0;
            }
            if (info.UsagePage >= 0xFF00) {
                return 1;
            }
            return 2;
        }

        public override string NameFor(HidDeviceInfo info) {
            Dictionary<ushort, string> products;
            string name;
            if (Models.TryGetValue(info.VendorId, out products) && products.TryGetValue(info.ProductId, out name)) {
                return name;
            }
            return "无线鼠标";
        }

        public override DeviceCategory CategoryFor(HidDeviceInfo info) {
            return DeviceCategory.Mouse;
        }

        public override BatteryReading Read(HidDeviceInfo info, int timeoutMs) {
            using (HidConnection connection = new HidConnection()) {
                if (!connection.Open(info.Path)) {
                    return Failure("无法打开设备（可能被厂商软件占用）");
                }
                byte[] request = BuildRequest();
                for (int attempt = 0; attempt < 4; attempt++) {
                    if (!connection.Write(request)) {
                        return Failure("写入接收器失败");
                    }
                    // Each write gets a fresh window of timeoutMs, at least 250 ms, so a silent
                    // device costs four windows.
                    int deadline = Environment.TickCount + Math.Max(250, timeoutMs);
                    while (Environment.TickCount < deadline) {
                        byte[] reply = new byte[FrameLength];
                        int read;
                        // Reads use a 120 ms timeout into a buffer of exactly 17 bytes, and
                        // anything shorter than a full frame is skipped.
                        if (!connection.Read(reply, 120, out read) || read < FrameLength) {
                            continue;
                        }
                        int level;
                        bool charging;
                        if (ParsePower(reply, out level, out charging)) {
                            return Success(level, charging, Hex(reply, 0, FrameLength));
                        }
                    }
                }
                return Failure("接收器没有给出电量（鼠标可能已关机或休眠）");
            }
        }

        internal static byte[] BuildRequest() {
            byte[] frame = new byte[FrameLength];
            frame[0] = ReportId;
            frame[1] = CommandPower;
            // All bytes between the command and the checksum are zero, so the checksum is 0x55 −
            // (0x08 + 0x04) = 0x49.
            frame[FrameLength - 1] = Checksum(frame, FrameLength - 1);
            return frame;
        }

        // 校验和：0x55 减去前面各字节之和，取低 8 位。
        internal static byte Checksum(byte[] frame, int length) {
            int sum = 0;
            for (int i = 0; i < length; i++) {
                sum += frame[i];
            }
            // The & 0xFF keeps the result in one byte when the sum exceeds the base; a sum of 0x60
            // gives −11, stored as 0xF5.
            return (byte)((ChecksumBase - sum) & 0xFF);
        }

        // 最后一个字节是校验和；第 6 字节电量，第 7 字节充电状态。
        internal static bool ParsePower(byte[] reply, out int level, out bool charging) {
            level = 0;
            charging = false;
            if (reply == null || reply.Length < FrameLength) {
                return false;
            }
            if (reply[0] != ReportId) {
                return false;
            }
            if (reply[1] != CommandPower) {
                return false;
            }
            // The checksum covers bytes 0–15 and is compared against byte 16.
            if (reply[FrameLength - 1] != Checksum(reply, FrameLength - 1)) {
                return false;
            }
            if (reply[LevelIndex] > 100) {
                return false;
            }
            level = reply[LevelIndex];
            charging = reply[PowerIndex] != 0x00;
            return true;
        }
    }
}
