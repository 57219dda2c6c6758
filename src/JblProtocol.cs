using System;

namespace DeviceBattery
{
    // JBL Quantum 910: no query is sent. Tracking relies on the headset's own
    // unsolicited input report 0x08, whose byte at index 1 carries the battery level.
    // The stream also carries 0x2f (mute) and 0x09 (power) reports, which are skipped.
    internal sealed class JblProtocol : VendorProtocol
    {
        /// <summary>
        /// Accepts requires this vendor id, the product id below and the usage page together; a
        /// device missing any of the three is left to other protocols.
        /// </summary>
        private const ushort JblVendorId = 0x0ECB;        // VID_0ECB = JBL
        private const ushort Quantum910 = 0x2088;         // PID_2088 = Quantum 910 Wireless
        private const ushort UsagePageWanted = 0xFF13;

        private const byte ReportIdBattery = 0x08;
        private const byte ReportIdMute = 0x2f;
        private const byte ReportIdPower = 0x09;

        /// <summary>
        /// Byte 0 holds the report id, so the level follows it at index 1.
        /// </summary>
        private const int LevelIndex = 1;

        private const int ListenMs = 1200;
        private const int SliceMs = 250;

        public override string Id { get { return "jbl"; } }
        public override string Label { get { return "JBL HID"; } }

        public override bool Accepts(HidDeviceInfo info)
        {
            return info != null && info.VendorId == JblVendorId && info.ProductId == Quantum910 &&
                info.UsagePage == UsagePageWanted;
        }

        public override int Rank(HidDeviceInfo info) { return 0; }

        public override string NameFor(HidDeviceInfo info) { return "JBL Quantum 910 Wireless"; }
        public override DeviceCategory CategoryFor(HidDeviceInfo info) { return DeviceCategory.Headset; }

        public override BatteryReading Read(HidDeviceInfo info, int timeoutMs)
        {
            using (var conn = new HidConnection())
            {
                if (!conn.OpenRead(info.Path))
                {
                    return Failure("无法打开设备（可能被 QuantumENGINE 占用）");
                }

                // Wait for the headset's next broadcast; listening is all there is to do.
                int budget = Math.Max(ListenMs, timeoutMs);
                int deadline = Environment.TickCount + budget;

                // Each read waits at most SliceMs, so the loop overshoots the deadline by up to
                // one slice before giving up.
                while (Environment.TickCount < deadline)
                {
                    // The buffer is at least 64 bytes, so reading bytes 0 through 7 stays in
                    // bounds even when the device reports a shorter input length.
                    var buffer = new byte[Math.Max(64, info.InputReportLength)];
                    int transferred;
                    bool ok = conn.Read(buffer, SliceMs, out transferred);
                    // A failed or empty read starts another slice until the deadline passes.
                    if (!ok || transferred <= 0)
                    {
                        continue;
                    }

                    byte id = buffer[0];
                    if (id == ReportIdMute || id == ReportIdPower)
                    {
                        continue;   // noise from the other two reports
                    }
                    if (id != ReportIdBattery)
                    {
                        continue;   // unknown report id
                    }

                    int level = buffer[LevelIndex];
                    // Values above 100 are dropped; the lower bound never applies to a byte.
                    if (level < 0 || level > 100)
                    {
                        continue;   // out-of-range values are ignored
                    }

                    // The first in-range battery report ends the wait, and its first eight bytes
                    // go along as hex.
                    return Success(level, null, Hex(buffer, 0, 8));
                }

                return Failure("耳机这次没有播报电量（JBL 只在状态变化时推送）");
            }
        }

        internal static bool TryParseLevel(byte[] reply, out int level)
        {
            level = 0;
            // A reply needs at least two bytes, the report id and the level; a null or one-byte
            // reply yields false with level 0.
            if (reply == null || reply.Length <= 1)
            {
                return false;
            }
            if (reply[0] != ReportIdBattery)
            {
                return false;
            }
            int value = reply[LevelIndex];
            if (value < 0 || value > 100)
            {
                return false;
            }
            level = value;
            return true;
        }
    }
}
