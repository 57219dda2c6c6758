/*
 * Identity data and request building for a HID mouse protocol. AtkMouseIdentity holds CID/MID and
 * model fields and derives cache keys and stable ids from a device's serial number or short path
 * id; AtkIdentityRecord has the same data fields without the helpers. AtkProtocol builds request
 * reports that carry a command byte and end in a checksum byte at index 16.
 */
using System.Text;

namespace DeviceBattery
{
    internal sealed class AtkMouseIdentity
    {
        public int Cid;
        public int Mid;
        public string ModelName;
        public string UniqueId;
        public bool ModelKnown;

        /// <summary>
        /// Prefers the normalized serial and falls back to the short path id; the prefixes keep the
        /// two kinds of key apart. Returns null when neither is usable, including a serial with no
        /// letters or digits.
        /// </summary>
        public static string CacheKey(HidDeviceInfo info)
        {
            if (info == null)
            {
                return null;
            }
            string serial = NormalizeSerial(info.SerialNumber);
            if (!string.IsNullOrEmpty(serial))
            {
                return "serial:" + serial;
            }
            if (!string.IsNullOrEmpty(info.ShortId))
            {
                return "path:" + info.ShortId;
            }
            return null;
        }

        /// <summary>
        /// Unlike CacheKey this always produces a string: with no usable serial it uses ShortId, or
        /// "unknown" when info is null. Example: serial "AB-12", CID 3, MID 7 gives "atk:AB12-3.7".
        /// </summary>
        public string BuildStableId(HidDeviceInfo info)
        {
            string serial = NormalizeSerial(info == null ? null : info.SerialNumber);
            if (string.IsNullOrEmpty(serial))
            {
                serial = info == null ? "unknown" : info.ShortId;
            }
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "atk:{0}-{1}.{2}", serial, Cid, Mid);
        }

        public string IdentityText
        {
            get
            {
                return string.Format(System.Globalization.CultureInfo.InvariantCulture, "CID {0} / MID {1}", Cid, Mid);
            }
        }

        /// <summary>
        /// Keeps only ASCII letters and digits, at most 32 of them, in their original case. Null or
        /// empty input gives null, but input with none of those characters gives an empty string.
        /// </summary>
        public static string NormalizeSerial(string serial)
        {
            if (string.IsNullOrEmpty(serial))
            {
                return null;
            }
            var builder = new StringBuilder(serial.Length);
            for (int index = 0; index < serial.Length && builder.Length < 32; index++)
            {
                char value = serial[index];
                if ((value >= '0' && value <= '9') || (value >= 'A' && value <= 'Z') || (value >= 'a' && value <= 'z'))
                {
                    builder.Append(value);
                }
            }
            return builder.ToString();
        }
    }

    internal sealed class AtkIdentityRecord
    {
        public int Cid;
        public int Mid;
        public string ModelName;
        public string UniqueId;
    }

    internal static class AtkProtocol
    {
        public const byte GetBatteryCommand = 0x04;
        public const byte GetMouseCidMidCommand = 0x10;

        public static byte[] CreateRequest(byte command)
        {
            var report = new byte[AtkFrameParser.FrameLength];
            report[0] = AtkFrameParser.ReportId;
            report[1] = command;
            int sum = AtkFrameParser.ReportId;
            for (int index = 1; index <= 15; index++)
            {
                sum += report[index];
            }
            // The checksum is chosen so that the report ID plus bytes 1 to 16 sum to 0x55 modulo
            // 256. unchecked lets the difference wrap into a byte instead of throwing in a checked
            // build.
            report[16] = unchecked((byte)(0x55 - sum));
            return report;
        }
    }
}
