/*
 * Reads the battery level of mice that match a vendor ID and one of two product tables, using an
 * output request and input replies. Accepts and NameFor share the tables: one holds models that
 * report a percentage, the other models that report a 0–4 step. Read opens the device, drains
 * stale input, writes a 12 07 request and scans the replies for its echo. It then decodes the
 * level and charging bytes at fixed offsets after that echo. EchoOffset, IsError and IsAllZero
 * classify a reply, and TryParse repeats the decoding for a buffer already in hand.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DeviceBattery {
    internal sealed class AsusProtocol : VendorProtocol {
        private const ushort AsusVendorId = 0x0B05;
        private const int PacketLength = 65;
        /// <summary>
        /// Offsets of the level and charging bytes, counted from where the 12 07 echo starts. A
        /// reply with a leading report number 00 therefore reads them one byte later.
        /// </summary>
        private const byte LevelByte = 4;
        private const byte ChargingByte = 9;
        private const int StepScale = 25;
        /// <summary>
        /// ReadAttempts caps the replies examined per write and WriteAttempts caps how often the
        /// request is sent, so at most 3 × 8 = 24 replies are looked at.
        /// </summary>
        private const int ReadAttempts = 8;
        private const int WriteAttempts = 3;

        // 这些型号直接给出百分比电量。
        private static readonly Dictionary<ushort, string> PercentModels =
            new Dictionary<ushort, string> {
                { 0x1A72, "ROG Gladius III Aimpoint" },
                { 0x1A70, "ROG Gladius III Aimpoint" },
                { 0x1B0C, "ROG Gladius III EVA 2" },
                { 0x1B0A, "ROG Gladius III EVA 2" },
                { 0x197F, "ROG Gladius III Wireless" },
                { 0x197D, "ROG Gladius III Wireless" },
                { 0x1A1A, "ROG Chakram X" },
                { 0x1A18, "ROG Chakram X" },
                { 0x1A94, "ROG Harpe Ace Aim Lab Edition" },
                { 0x1A92, "ROG Harpe Ace Aim Lab Edition" },
                { 0x1A68, "ROG Keris Wireless Aimpoint" },
                { 0x1A66, "ROG Keris Wireless Aimpoint" },
                { 0x1979, "ROG Spatha X" },
                { 0x1977, "ROG Spatha X" },
                { 0x19F4, "TUF Gaming M4 Wireless" },
                { 0x1A8D, "TX Gaming Mouse" },
                { 0x1AF5, "TX Gaming Mouse Mini" },
                { 0x1AF3, "TX Gaming Mouse Mini" },
                { 0x1C57, "TUF Gaming Mini Miku Edition" },
                { 0x1C56, "TUF Gaming Mini Miku Edition" }
            };

        // 这些型号只给出 0～4 的档位，每档 25%。
        private static readonly Dictionary<ushort, string> StepModels =
            new Dictionary<ushort, string> {
                { 0x18E5, "ROG Chakram" },
                { 0x18E3, "ROG Chakram" },
                { 0x1960, "ROG Keris Wireless" },
                { 0x195E, "ROG Keris Wireless" },
                { 0x1A59, "ROG Keris EVA Edition" },
                { 0x1A57, "ROG Keris EVA Edition" },
                { 0x1949, "ROG Strix Impact II Wireless" },
                { 0x1947, "ROG Strix Impact II Wireless" }
            };

        public override string Id { get { return "asus"; } }
        public override string Label { get { return "ASUS ROG HID"; } }

        public override bool Accepts(HidDeviceInfo info) {
            // Only collections on a vendor-defined usage page (0xFF00 and above in the HID usage
            // tables) are claimed, which skips the device's standard collections.
            if (info == null || info.VendorId != AsusVendorId || info.UsagePage < 0xFF00) {
                return false;
            }
            return PercentModels.ContainsKey(info.ProductId) || StepModels.ContainsKey(info.ProductId);
        }

        public override int Rank(HidDeviceInfo info) {
            // Collections whose feature report is shorter than the 65-byte packet get rank 1, and
            // the rest get rank 0.
            if (info.FeatureReportLength < PacketLength) {
                return 1;
            }
            return 0;
        }

        public override string NameFor(HidDeviceInfo info) {
            string name;
            if (info != null && PercentModels.TryGetValue(info.ProductId, out name)) return name;
            if (info != null && StepModels.TryGetValue(info.ProductId, out name)) return name;
            return "ROG 无线鼠标";
        }

        public override string GroupKey(HidDeviceInfo info) {
            // Grouping by model name puts both product IDs listed under one name into a single
            // group.
            return NameFor(info);
        }

        public override DeviceCategory CategoryFor(HidDeviceInfo info) {
            return DeviceCategory.Mouse;
        }

        public override BatteryReading Read(HidDeviceInfo info, int timeoutMs) {
            using (HidConnection connection = new HidConnection()) {
                if (!connection.Open(info.Path)) {
                    return Failure("无法打开设备（可能被 Armoury Crate 占用）");
                }
                bool isStepModel = StepModels.ContainsKey(info.ProductId);

                // 先把缓冲里残留的输入报告读掉。
                byte[] stale = new byte[PacketLength];
                // Up to four reads with a 20 ms timeout discard leftover reports, stopping at the
                // first read that fails or returns nothing. This keeps an old echo from being
                // taken as the answer to this request.
                for (int drain = 0; drain < 4; drain++) {
                    int discarded;
                    if (!connection.Read(stale, 20, out discarded) || discarded <= 0) {
                        break;
                    }
                }

                // The request is zero-filled after byte 2 and sized to the larger of 65 and the
                // output report length; byte 0 is the report number.
                byte[] request = new byte[Math.Max(PacketLength, info.OutputReportLength)];
                request[0] = 0x00;
                request[1] = 0x12;
                request[2] = 0x07;
                for (int attempt = 0; attempt < WriteAttempts; attempt++) {
                    if (!connection.Write(request)) {
                        return Failure("写入鼠标失败");
                    }
                    for (int pass = 0; pass < ReadAttempts; pass++) {
                        byte[] reply = new byte[Math.Max(PacketLength, info.InputReportLength)];
                        int read;
                        // A failed or empty read ends this pass and sends the request again,
                        // whereas a failed write ends Read at once.
                        if (!connection.Read(reply, 300, out read) || read <= 0) {
                            break;
                        }
                        if (IsError(reply)) {
                            return Failure("鼠标不认这条电量命令");
                        }
                        if (IsAllZero(reply)) {
                            return Failure("鼠标已关机或休眠");
                        }
                        // Replies without the 12 07 echo are skipped, but each one still uses up
                        // one of the eight reads for this write.
                        int offset = EchoOffset(reply);
                        if (offset < 0) {
                            continue;
                        }
                        int raw = reply[offset + LevelByte];
                        bool charging = reply[offset + ChargingByte] != 0x00;
                        // A zero level without the charging flag is treated as a standby reply,
                        // not as an empty battery.
                        if (raw == 0 && !charging) {
                            return Failure("鼠标处于待机，未给出电量");
                        }
                        if (isStepModel) {
                            if (raw > 4) {
                                return Failure("电量档位超出范围");
                            }
                            // Step models multiply the 0–4 step by 25; for example, raw 3 gives 75
                            // and the detail text 约 75%.
                            int level = raw * StepScale;
                            string detail = "约 " + level.ToString(CultureInfo.InvariantCulture) + "%" + (charging ? "，充电中" : "");
                            return Success(level, charging, detail);
                        }
                        if (raw > 100) {
                            return Failure("电量超出 100%，不予采信");
                        }
                        // Percent models use the raw byte as is, and the first 12 reply bytes go
                        // to Hex for the detail.
                        return Success(raw, charging, Hex(reply, 0, 12));
                    }
                }
                return Failure("没有收到回显 12 07 的报文");
            }
        }

        // 回显 12 07 可能从第 0 字节开始，也可能前面多一个报表号 00。
        internal static int EchoOffset(byte[] reply) {
            // Needs at least three bytes. Returns 0 for 12 07 at the start, 1 for 00 12 07, and -1
            // otherwise.
            if (reply == null || reply.Length < 3) {
                return -1;
            }
            if (reply[0] == 0x12 && reply[1] == 0x07) {
                return 0;
            }
            if (reply[0] == 0x00 && reply[1] == 0x12 && reply[2] == 0x07) {
                return 1;
            }
            return -1;
        }

        /// <summary>
        /// Recognizes the FF AA error marker at byte 0, or at byte 1 after a leading 00. Arrays
        /// shorter than three bytes are never errors.
        /// </summary>
        internal static bool IsError(byte[] reply) {
            if (reply == null || reply.Length < 3) {
                return false;
            }
            if (reply[0] == 0xFF && reply[1] == 0xAA) {
                return true;
            }
            return reply[0] == 0x00 && reply[1] == 0xFF && reply[2] == 0xAA;
        }

        internal static bool IsAllZero(byte[] reply) {
            if (reply == null) {
                return true;
            }
            for (int i = 0; i < reply.Length; i++) {
                if (reply[i] != 0x00) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Repeats Read's decoding on a given buffer. It returns false for a missing echo, a buffer
        /// too short, a standby reply, a step above 4 or a percentage above 100.
        /// </summary>
        internal static bool TryParse(byte[] reply, bool isStepModel, out int level, out bool charging) {
            level = 0;
            charging = false;
            int offset = EchoOffset(reply);
            // EchoOffset returns -1 for null, so the length check only runs on a non-null reply;
            // it requires that the charging byte lies inside the array.
            if (offset < 0 || reply.Length <= offset + ChargingByte) {
                return false;
            }
            int raw = reply[offset + LevelByte];
            bool isCharging = reply[offset + ChargingByte] != 0x00;
            if (raw == 0 && !isCharging) {
                return false;
            }
            if (isStepModel) {
                if (raw > 4) {
                    return false;
                }
                level = raw * StepScale;
                charging = isCharging;
                return true;
            }
            if (raw > 100) {
                return false;
            }
            level = raw;
            charging = isCharging;
            return true;
        }
    }
}
