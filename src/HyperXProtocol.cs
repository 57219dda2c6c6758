/*
 * Reads the battery level and charging state of headsets that match a vendor ID, a model table and
 * one exact usage page and usage. Read calls QueryLevel and then QueryCharging on the same open
 * connection. Each query writes a four-byte header (report ID, FF BB, command) padded to the
 * output length, waits 100 ms, and accepts a reply only if its first four bytes echo that header.
 * A missing level fails the whole read, while a missing charging state only leaves charging false.
 * TryParseLevel and TryParseCharging apply the same reply checks to a buffer already in hand.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace DeviceBattery {
    // 电量请求是 06 FF BB 02，充电状态请求是 06 FF BB 03；回应的前 4 字节回显请求。
    internal sealed class HyperXProtocol : VendorProtocol {
        private const ushort HyperXVendorId = 0x03F0;
        private const ushort UsagePageWanted = 0xFF90;
        private const ushort UsageWanted = 0x0303;
        private const byte ReportId = 0x06;
        private const byte CommandLevel = 0x02;
        private const byte CommandCharging = 0x03;
        /// <summary>
        /// In a reply, byte 7 carries the level and byte 4 carries the charging state.
        /// </summary>
        private const int LevelIndex = 7;
        private const int ChargingIndex = 4;
        /// <summary>
        /// Minimum buffer sizes; the device's reported output and input lengths are used instead
        /// when they are larger.
        /// </summary>
        private const int RequestLength = 52;
        private const int ReplyLength = 20;

        private static readonly Dictionary<ushort, string> Models =
            new Dictionary<ushort, string> {
                { 0x0696, "HyperX Cloud II Wireless" },
                { 0x018B, "HyperX Cloud II Wireless" }
            };

        public override string Id { get { return "hyperx"; } }
        public override string Label { get { return "HyperX HID"; } }

        public override bool Accepts(HidDeviceInfo info) {
            return info != null && info.VendorId == HyperXVendorId && Models.ContainsKey(info.ProductId) && info.UsagePage == UsagePageWanted && info.Usage == UsageWanted;
        }

        /// <summary>
        /// Every accepted collection gets rank 0, because Accepts already narrows matches to one
        /// usage page and usage.
        /// </summary>
        public override int Rank(HidDeviceInfo info) {
            return 0;
        }

        public override string NameFor(HidDeviceInfo info) {
            string name;
            return info != null && Models.TryGetValue(info.ProductId, out name) ? name : "HyperX 无线耳机";
        }

        public override string GroupKey(HidDeviceInfo info) {
            return NameFor(info);
        }

        public override DeviceCategory CategoryFor(HidDeviceInfo info) {
            return DeviceCategory.Headset;
        }

        public override BatteryReading Read(HidDeviceInfo info, int timeoutMs) {
            using (HidConnection connection = new HidConnection()) {
                if (!connection.Open(info.Path)) {
                    return Failure("无法打开设备（可能被 NGENUITY 占用）");
                }

                int level;
                byte[] reply;
                if (!QueryLevel(connection, info, timeoutMs, out level, out reply)) {
                    return Failure("耳机没有回应电量请求（可能已关机或休眠）");
                }
                bool charging = false;
                byte[] chargingReply;
                int chargingState;
                if (QueryCharging(connection, info, timeoutMs, out chargingState, out chargingReply)) {
                    // Only the state 0x01 counts as charging; any other state byte, or a failed
                    // query, reports not charging.
                    charging = chargingState == 0x01;
                }
                // The detail passes the first 10 bytes of the level reply to Hex.
                return Success(level, charging, Hex(reply, 0, 10));
            }
        }

        private static bool QueryLevel(HidConnection connection, HidDeviceInfo info, int timeoutMs, out int level, out byte[] reply) {
            level = 0;
            reply = null;
            int packetLength = Math.Max(RequestLength, info.OutputReportLength);
            // Three write-and-read rounds are made. A write failure stops at once, while a
            // missing, short, non-echo or over-100 reply moves on to the next round.
            for (int attempt = 0; attempt < 3; attempt++) {
                if (!Write(connection, packetLength, CommandLevel)) {
                    return false;
                }
                Thread.Sleep(100);
                byte[] current = new byte[Math.Max(ReplyLength, info.InputReportLength)];
                int read;
                // The read timeout is timeoutMs clamped to 300–1000 ms, so 5000 gives 1000 and 100
                // gives 300. The read count must exceed 7 so that byte 7 was actually received.
                if (connection.Read(current, Math.Max(300, Math.Min(timeoutMs, 1000)), out read) && read > LevelIndex && Echo(current, CommandLevel)) {
                    int candidateLevel = current[LevelIndex];
                    if (candidateLevel < 0 || candidateLevel > 100) {
                        continue;
                    }
                    level = candidateLevel;
                    reply = current;
                    return true;
                }
            }
            return false;
        }

        private static bool QueryCharging(HidConnection connection, HidDeviceInfo info, int timeoutMs, out int state, out byte[] reply) {
            state = -1;
            reply = null;
            int packetLength = Math.Max(RequestLength, info.OutputReportLength);
            // Only two rounds are made here; the state byte is stored as read and is interpreted
            // by Read.
            for (int attempt = 0; attempt < 2; attempt++) {
                if (!Write(connection, packetLength, CommandCharging)) {
                    return false;
                }
                Thread.Sleep(100);
                byte[] current = new byte[Math.Max(ReplyLength, info.InputReportLength)];
                int read;
                if (connection.Read(current, Math.Max(300, Math.Min(timeoutMs, 1000)), out read) && read > ChargingIndex && Echo(current, CommandCharging)) {
                    state = current[ChargingIndex];
                    reply = current;
                    return true;
                }
            }
            return false;
        }

        private static bool Write(HidConnection connection, int length, byte command) {
            // Bytes after the four-byte header stay zero.
            byte[] request = new byte[length];
            request[0] = ReportId;
            request[1] = 0xFF;
            request[2] = 0xBB;
            request[3] = command;
            return connection.Write(request);
        }

        internal static bool Echo(byte[] reply, byte command) {
            // More than three bytes are required so that all four header bytes can be compared.
            return reply != null && reply.Length > 3 && reply[0] == ReportId && reply[1] == 0xFF && reply[2] == 0xBB && reply[3] == command;
        }

        internal static bool TryParseLevel(byte[] reply, out int level) {
            level = 0;
            if (!Echo(reply, CommandLevel) || reply.Length <= LevelIndex) {
                return false;
            }
            int value = reply[LevelIndex];
            if (value < 0 || value > 100) {
                return false;
            }
            level = value;
            return true;
        }

        internal static bool TryParseCharging(byte[] reply, out bool charging) {
            charging = false;
            if (!Echo(reply, CommandCharging) || reply.Length <= ChargingIndex) {
                return false;
            }
            // Matches Read: only 0x01 means charging.
            charging = reply[ChargingIndex] == 0x01;
            return true;
        }
    }
}
