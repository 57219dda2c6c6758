/*
 * Reads battery state from a single receiver, matched by exact vendor and product ID, through
 * output and input reports. Read writes one fixed request of at least 65 bytes. It then keeps
 * reading input reports until a deadline of timeoutMs (300 ms minimum) and returns the first reply
 * that ParseG7 accepts. An accepted reply starts with AA 30 and has the level in byte 8 and the
 * charging flag in byte 9.
 */
using System;

namespace DeviceBattery {
    internal sealed class MchoseG7Protocol : VendorProtocol {
        private const ushort G7VendorId = 0xA8A5;
        private const ushort G7ProductId = 0x2255;
        private const byte G7LevelByte = 8;
        private const byte G7ChargingByte = 9;

        public override string Id { get { return "mchose-g7"; } }
        public override string Label { get { return "MCHOSE 私有协议"; } }

        public override bool Accepts(HidDeviceInfo info) {
            return info != null && info.VendorId == G7VendorId && info.ProductId == G7ProductId;
        }

        public override int Rank(HidDeviceInfo info) {
            // Usage page 0xFF01 gets rank 0, and other pages get rank 1.
            if (info.UsagePage != 0xFF01) {
                return 1;
            }
            return 0;
        }

        public override string NameFor(HidDeviceInfo info) {
            if (!string.IsNullOrEmpty(info.ProductName)) {
                return "MCHOSE G7（" + info.ProductName + "）";
            }
            return "MCHOSE G7";
        }

        public override DeviceCategory CategoryFor(HidDeviceInfo info) {
            return DeviceCategory.Mouse;
        }

        public override BatteryReading Read(HidDeviceInfo info, int timeoutMs) {
            using (var connection = new HidConnection()) {
                if (!connection.Open(info.Path)) {
                    return Failure("无法打开设备（可能被 M HUB 占用）");
                }
                // Byte 0 is the report number, bytes 1–8 form the request, and the rest stay zero.
                int outputLength = Math.Max(65, info.OutputReportLength);
                byte[] request = new byte[outputLength];
                request[0] = 0x00;
                request[1] = 0x55;
                request[2] = 0x30;
                request[3] = 0xA5;
                request[4] = 0x0B;
                request[5] = 0x2E;
                request[6] = 0x01;
                request[7] = 0x01;
                request[8] = 0x01;
                if (!connection.Write(request)) {
                    return Failure("写入 MCHOSE 接收器失败");
                }
                int deadline = Environment.TickCount + Math.Max(300, timeoutMs);
                while (Environment.TickCount < deadline) {
                    int inputLength;
                    // A reported input length under 12 is replaced by a 64-byte buffer.
                    if (info.InputReportLength < 12) {
                        inputLength = 64;
                    } else {
                        inputLength = info.InputReportLength;
                    }
                    byte[] reply = new byte[inputLength];
                    int read;
                    // Reads time out after 60 ms. An empty result waits another 20 ms before the
                    // deadline is checked again, while replies that fail to parse are skipped with
                    // no pause.
                    if (!connection.Read(reply, 60, out read) || read <= 0) {
                        System.Threading.Thread.Sleep(20);
                        continue;
                    }
                    int level;
                    bool charging;
                    if (!ParseG7(reply, read, out level, out charging)) {
                        continue;
                    }
                    return Success(level, charging, Hex(reply, 0, 12));
                }
                return Failure("接收器没有给出电量（鼠标可能已休眠）");
            }
        }

        // AA 30 …，第 8 字节电量（0～100），第 9 字节充电状态。
        internal static bool ParseG7(byte[] reply, int length, out int level, out bool charging) {
            level = 0;
            charging = false;
            // length is the count of bytes read, not the buffer size, so zero padding after a
            // short read is never taken as data; it must exceed 9.
            if (reply == null || length <= G7ChargingByte) {
                return false;
            }
            if (reply[0] != 0xAA || reply[1] != 0x30) {
                return false;
            }
            int value = reply[G7LevelByte];
            if (value < 0 || value > 100) {
                return false;
            }
            level = value;
            charging = reply[G7ChargingByte] != 0x00;
            return true;
        }
    }
}
