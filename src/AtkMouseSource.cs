/*
 * Reads battery state from a mouse behind a wireless HID receiver through one connection, which is
 * opened lazily and reused while the device path stays the same. Identify queries the model
 * identifiers and id bytes, and caches the result both in memory and through AppSettings so that a
 * failed query can still return the last known identity. Read drains stale input, then sends the
 * battery request up to twice. Each reply goes to AtkFrameParser, a pure validator that checks
 * header bytes, payload length, checksum and value ranges.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DeviceBattery
{
    /// <summary>
    /// ATK 无线接收器上的鼠标。向网关报告 0x04 读取电量，
    /// 校验和为 85 - 前 16 字节之和；一帧 17 字节、Report ID 0x08。
    /// </summary>
    internal sealed class AtkMouseSource : IDisposable
    {
        private const int ReportLength = 17;
        private readonly HidConnection _connection = new HidConnection();
        /// <summary>
        /// Path of the open handle. EnsureOpen compares against it to decide whether to reopen, and
        /// CloseConnection resets it to null.
        /// </summary>
        private string _path;
        private AtkMouseIdentity _identity;
        /// <summary>
        /// Path and serial joined with "|" key the cached _identity. It is reused only when this
        /// key matches the device being identified, so another receiver, or the same path with a
        /// different serial, does not reuse it.
        /// </summary>
        private string _identityKey;

        public string Name { get { return "ATK HID"; } }

        public HidDeviceInfo Find()
        {
            return HidEnumerator.FindAtkMouse();
        }

        /// <summary>
        /// 复用同一轮扫描的 HID 结果，不做额外枚举。
        /// </summary>
        public HidDeviceInfo Find(List<HidDeviceInfo> scanned)
        {
            return HidEnumerator.FindAtkMouse(scanned);
        }

        /// <summary>
        /// 用网关的 0x10 回答 CID/MID 识别鼠标型号。
        /// </summary>
        public AtkMouseIdentity Identify(HidDeviceInfo info)
        {
            if (info == null) return null;
            string key = (info.Path ?? string.Empty) + "|" + (info.SerialNumber ?? string.Empty);
            bool hasCached = _identity != null &&
                string.Equals(_identityKey, key, StringComparison.Ordinal);

            if (!EnsureOpen(info))
            {
                return UseCachedIdentity(info, key, hasCached);
            }

            byte[] request = AtkProtocol.CreateRequest(AtkProtocol.GetMouseCidMidCommand);
            if (!_connection.Write(request))
            {
                CloseConnection();
                return UseCachedIdentity(info, key, hasCached);
            }

            byte[] frame = new byte[64];
            int actual;
            // The reply is accepted only if at least 8 bytes arrive within 800 ms and the first
            // three bytes are the report ID, the identity command and a zero status. Any other
            // result closes the handle and falls back to a cached identity.
            if (!_connection.Read(frame, 800, out actual) || actual < 8 ||
                frame[0] != AtkFrameParser.ReportId || frame[1] != AtkProtocol.GetMouseCidMidCommand || frame[2] != AtkFrameParser.ExpectedStatus)
            {
                CloseConnection();
                return UseCachedIdentity(info, key, hasCached);
            }

            // Bytes 6 and 7 are looked up in AtkModelCatalog; an unknown pair keeps a generic name
            // with ModelKnown false. Bytes 12 to 15 become a dotted upper-case hex id, so bytes
            // 0A,1B,2C,3D give "0A.1B.2C.3D".
            int cid = frame[6];
            int mid = frame[7];
            string name;
            bool known = AtkModelCatalog.TryResolve(cid, mid, out name);
            if (!known) name = "ATK 鼠标";
            var identity = new AtkMouseIdentity
            {
                Cid = cid,
                Mid = mid,
                ModelName = name,
                ModelKnown = known,
                UniqueId = string.Format("{0}.{1}.{2}.{3}",
                    frame[12].ToString("X2"), frame[13].ToString("X2"), frame[14].ToString("X2"), frame[15].ToString("X2")),
            };

            // A successful query updates both the in-memory cache and the persisted copy that
            // UseCachedIdentity consults after failures.
            _identity = identity;
            _identityKey = key;
            AppSettings.RememberAtkIdentity(identity, info);
            Log.Info("ATK 鼠标识别：" + identity.IdentityText + "，型号 " + identity.ModelName);
            return identity;
        }

        private AtkMouseIdentity UseCachedIdentity(HidDeviceInfo info, string key, bool hasCached)
        {
            // Prefers the in-memory identity when it belongs to the same key. Otherwise it asks
            // AppSettings and, if a match is found, adopts it under the current key so that later
            // failures hit the in-memory branch. Returns null when neither source has one.
            if (hasCached) return _identity;
            AtkMouseIdentity cached = AppSettings.FindAtkIdentity(info);
            if (cached == null) return null;
            _identity = cached;
            _identityKey = key;
            return cached;
        }

        private bool EnsureOpen(HidDeviceInfo info)
        {
            if (info == null) return false;
            // An open handle is reused only for the same path, compared case-insensitively.
            if (_connection.IsOpen && string.Equals(_path, info.Path, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (!_connection.Open(info.Path)) return false;
            _path = info.Path;
            return true;
        }

        private void CloseConnection()
        {
            _connection.Close();
            _path = null;
        }

        private void DrainPendingFrames()
        {
            // Discards up to four leftover reports, waiting 20 ms for each and stopping at the
            // first read that returns nothing. This ensures the reply read after the next write
            // belongs to that request and not to an earlier one.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                byte[] leftover = new byte[ReportLength];
                int got;
                if (!_connection.Read(leftover, 20, out got)) return;
                Log.Debug("ATK 丢弃输入队列残留帧：" + BitConverter.ToString(leftover, 0, got));
            }
        }

        public BatteryReading Read(HidDeviceInfo info, int timeoutMs)
        {
            var reading = new BatteryReading
            {
                Source = BatterySourceKind.AtkHid,
                Timestamp = DateTime.Now
            };

            if (info == null)
            {
                reading.DeviceFound = false;
                reading.Error = "未检测到无线接收器";
                return reading;
            }

            // DeviceFound stays true unless the handle cannot be opened or written. A reading that
            // ends with only Error set therefore means the receiver was found but the mouse gave
            // no valid answer.
            reading.DeviceFound = true;
            if (!EnsureOpen(info))
            {
                reading.DeviceFound = false;
                reading.Error = "无法打开无线接收器（可能被其它程序占用）";
                return reading;
            }

            byte[] request = AtkProtocol.CreateRequest(AtkFrameParser.BatteryCommand);
            DrainPendingFrames();

            string lastError = "鼠标没有响应";
            // On either attempt, a read timeout or an invalid frame moves on to the next attempt
            // and keeps its reason in lastError. A failed write closes the handle and returns at
            // once.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                if (!_connection.Write(request))
                {
                    CloseConnection();
                    reading.DeviceFound = false;
                    reading.Error = "写入无线接收器失败";
                    return reading;
                }

                byte[] frame = new byte[ReportLength];
                int actual;
                if (!_connection.Read(frame, timeoutMs, out actual))
                {
                    lastError = "鼠标没有响应（可能休眠中）";
                    continue;
                }

                AtkBatteryFrame parsed = AtkFrameParser.ParseBattery(frame, actual);
                if (!parsed.Valid)
                {
                    lastError = parsed.Error;
                    continue;
                }

                reading.Percent = parsed.Percent;
                reading.Charging = parsed.Charging;
                reading.Millivolts = parsed.Millivolts;
                reading.Confidence = ReadingConfidence.High;
                reading.Raw = BitConverter.ToString(frame, 0, actual);
                reading.Error = null;
                reading.Timestamp = DateTime.Now;
                return reading;
            }

            // 两次请求都没有拿到合法帧：关闭句柄，下次重新打开，防止用残留死句柄。
            CloseConnection();
            reading.Error = lastError;
            return reading;
        }

        public void Dispose()
        {
            _connection.Dispose();
        }
    }

    /// <summary>
    /// Result of ParseBattery. When Valid is false only Error is set; when it is true, Error is
    /// null and percent, charging and millivolts are filled.
    /// </summary>
    internal sealed class AtkBatteryFrame
    {
        public bool Valid;
        public int Percent;
        public bool Charging;
        public int Millivolts;
        public string Error;

        public static AtkBatteryFrame Reject(string error)
        {
            return new AtkBatteryFrame { Valid = false, Error = error };
        }
    }

    /// <summary>纯函数：电量响应帧解析。独立于 IO 便于单测。</summary>
    internal static class AtkFrameParser
    {
        public const int FrameLength = 17;
        public const byte ReportId = 0x08;
        public const byte BatteryCommand = 0x04;
        public const byte ExpectedStatus = 0x00;
        public const byte ExpectedPayloadLength = 0x02;
        public const int MinPercent = 0;
        public const int MaxPercent = 100;
        public const int MinMillivolts = 2500;
        public const int MaxMillivolts = 5000;

        /// <summary>
        /// Sums the bytes before the last position of length, takes the low byte, and subtracts it
        /// from 85, wrapping into a byte. A sum of 300 gives 300 &amp; 0xFF = 44, and 85 - 44 = 41
        /// (0x29). A low byte of 200 gives -115, which is stored as 141. Null input or a
        /// non-positive length yields 0.
        /// </summary>
        public static byte Checksum(byte[] frame, int length)
        {
            if (frame == null || length <= 0) return 0;
            int sum = 0;
            for (int i = 0; i < length - 1 && i < frame.Length; i++) sum += frame[i];
            return (byte)(85 - (sum & 0xFF));
        }

        public static bool HasValidChecksum(byte[] frame, int length)
        {
            // Only the first 17 bytes take part, and byte 16 holds the checksum.
            if (frame == null || length < FrameLength || frame.Length < FrameLength) return false;
            return frame[FrameLength - 1] == Checksum(frame, FrameLength);
        }

        public static AtkBatteryFrame ParseBattery(byte[] frame, int length)
        {
            // Checks run in a fixed order: length, report ID, command, status, payload length at
            // byte 5, checksum, then percent and voltage ranges. The first failure becomes the
            // Error text.
            if (frame == null || length < FrameLength || frame.Length < FrameLength)
            {
                return AtkBatteryFrame.Reject("响应长度不足（期望 " + FrameLength.ToString(CultureInfo.InvariantCulture) + " 字节）");
            }
            if (frame[0] != ReportId)
            {
                return AtkBatteryFrame.Reject("响应报告号异常：0x" + frame[0].ToString("X2", CultureInfo.InvariantCulture));
            }
            if (frame[1] != BatteryCommand)
            {
                return AtkBatteryFrame.Reject("响应命令异常：0x" + frame[1].ToString("X2", CultureInfo.InvariantCulture));
            }
            if (frame[2] != ExpectedStatus)
            {
                return AtkBatteryFrame.Reject("响应状态异常：0x" + frame[2].ToString("X2", CultureInfo.InvariantCulture));
            }
            if (frame[5] != ExpectedPayloadLength)
            {
                return AtkBatteryFrame.Reject("响应载荷长度异常：0x" + frame[5].ToString("X2", CultureInfo.InvariantCulture));
            }
            byte expected = Checksum(frame, FrameLength);
            if (frame[FrameLength - 1] != expected)
            {
                return AtkBatteryFrame.Reject("响应校验和错误：帧内 0x" + frame[FrameLength - 1].ToString("X2", CultureInfo.InvariantCulture) +
                    "，应为 0x" + expected.ToString("X2", CultureInfo.InvariantCulture));
            }

            int pct = frame[6];
            if (pct < MinPercent || pct > MaxPercent)
            {
                return AtkBatteryFrame.Reject("电量值 " + pct.ToString(CultureInfo.InvariantCulture) + "% 超出 0–100");
            }

            // Voltage is big-endian across bytes 8 and 9, so 0x0F and 0xA0 give 4000 mV. The value
            // must fall within 2500–5000.
            int voltage = (frame[8] << 8) | frame[9];
            if (voltage < MinMillivolts || voltage > MaxMillivolts)
            {
                return AtkBatteryFrame.Reject("电压 " + voltage.ToString(CultureInfo.InvariantCulture) +
                    " mV 异常");
            }

            // Byte 7 counts as charging whenever it is non-zero.
            return new AtkBatteryFrame
            {
                Valid = true,
                Percent = pct,
                Charging = frame[7] != 0,
                Millivolts = voltage,
                Error = null
            };
        }
    }
}
