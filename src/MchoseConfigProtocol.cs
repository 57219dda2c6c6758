/*
 * Reads battery state from receivers with either of two vendor IDs through a feature-report query
 * whose answer is bit-inverted. Read tries the short report (ID 11, 20 data bytes) and then the
 * long one (ID 12, 64 data bytes). Each request is F9 followed by FF filler, and it is set, given
 * 120 ms, and read back up to four times. ParseStatus checks the report ID and F9, inverts the
 * remaining bytes, and accepts them only if they begin with one of the two vendor IDs.
 */
using System.Threading;

namespace DeviceBattery {
    // 接收器的配置页是 0xFF01；查询先用短报表发送，再用长报表发送。
    internal sealed class MchoseConfigProtocol : VendorProtocol {
        private const ushort ConfigPage = 0xFF01;
        private const byte CommandStatus = 0x06;
        private const byte ShortReport = 0x11;
        private const byte LongReport = 0x12;
        private const int ShortLength = 20;
        private const int LongLength = 64;

        public override string Id { get { return "mchose"; } }
        public override string Label { get { return "MCHOSE 私有协议"; } }

        public override bool Accepts(HidDeviceInfo info) {
            if (info == null) {
                return false;
            }
            if (info.VendorId != 0x5253 && info.VendorId != 0x3837) {
                return false;
            }
            // 只要是厂商自定义用途页就认领。
            return info.UsagePage >= 0xFF00;
        }

        public override int Rank(HidDeviceInfo info) {
            // The 0xFF01 configuration page gets rank 0, and other pages get rank 1.
            if (info.UsagePage == ConfigPage) {
                return 0;
            }
            return 1;
        }

        public override string NameFor(HidDeviceInfo info) {
            if (!string.IsNullOrEmpty(info.ProductName)) {
                return info.ProductName;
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
                byte[] reportIds = { ShortReport, LongReport };
                int[] lengths = { ShortLength, LongLength };
                for (int c = 0; c < reportIds.Length; c++) {
                    int length = lengths[c];
                    // Buffers are one byte longer than the data so that byte 0 can hold the report
                    // ID.
                    byte[] request = new byte[length + 1];
                    request[0] = reportIds[c];
                    for (int i = 1; i < request.Length; i++) {
                        request[i] = 0xFF;
                    }
                    request[1] = 0xF9;
                    for (int attempt = 0; attempt < 4; attempt++) {
                        // A failed set-feature abandons this report size and moves to the next. A
                        // failed get-feature instead retries with a fresh set.
                        if (!Native.HidD_SetFeature(connection.Handle, request, request.Length)) {
                            break;
                        }
                        Thread.Sleep(120);
                        byte[] reply = new byte[length + 1];
                        reply[0] = reportIds[c];
                        if (!Native.HidD_GetFeature(connection.Handle, reply, reply.Length)) {
                            continue;
                        }
                        int level;
                        bool charging;
                        if (ParseStatus(reply, out level, out charging)) {
                            return Success(level, charging, Hex(reply, 0, 16));
                        }
                    }
                }
                return Failure("接收器没有给出电量（鼠标可能已休眠）");
            }
        }

        // <报表号> 0xF9 之后的数据按位取反：<VID 低> <VID 高> …，第 9 字节电量，第 10 字节充电状态。
        internal static bool ParseStatus(byte[] reply, out int level, out bool charging) {
            level = 0;
            charging = false;
            if (reply == null || reply.Length < 13) {
                return false;
            }
            if (reply[0] != ShortReport && reply[0] != LongReport) {
                return false;
            }
            if (reply[1] != 0xF9) {
                return false;
            }
            // Every byte after F9 is XORed with FF, so the request's FF filler becomes 00. For
            // example, a reply byte 9B at position 11 becomes a level of 0x64 = 100.
            byte[] payload = new byte[reply.Length - 2];
            for (int i = 0; i < payload.Length; i++) {
                payload[i] = (byte)(reply[i + 2] ^ 0xFF);
            }
            if (payload.Length < 11) {
                return false;
            }
            // The vendor ID is little-endian in payload bytes 0 and 1.
            int vendorId = payload[0] | (payload[1] << 8);
            if (vendorId != 0x5253 && vendorId != 0x3837) {
                // 取反后换了厂商号，这条回显不是给本协议看的。
                return false;
            }
            // payload[9] and payload[10] are reply bytes 11 and 12, which the 13-byte minimum
            // guarantees exist.
            int value = payload[9];
            if (value < 0 || value > 100) {
                return false;
            }
            level = value;
            charging = payload[10] != 0x00;
            return true;
        }
    }
}
