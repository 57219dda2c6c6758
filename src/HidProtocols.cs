/*
 * Reads battery level and charging state from wireless HID peripherals of two vendors, each
 * through its own protocol class. Each class decides from vendor and product ids whether it
 * handles a device, ranks that device's interfaces, names and categorises it, and performs a read.
 * RazerProtocol sends a 90-byte feature report carrying a transaction id and polls the feature
 * report until a reply echoes the command, trying further transaction ids when one gets no usable
 * answer. SteelSeriesProtocol writes an output report and reads input reports, choosing a parser
 * by the Kind looked up from the product id. Both keep their model tables in static dictionaries
 * built once, and both open a HidConnection for each read and dispose it before returning.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace DeviceBattery
{
    /// <summary>
    /// 雷蛇无线外设（经接收器）。协议与 openrazer razermouse_driver.c 同构。
    ///
    /// 要点：
    ///  * 不同型号使用的 transaction id 不同。BlackWidow V4 Mini 用 0x9f，
    ///    通用无线雷蛇设备用 0x1f。打错 tid 设备会安静地不回应，而不是返回错误。
    ///  * 应答是异步的：应答报文里会回显 command_class / command_id，可据此确认。
    ///  * 应答状态 TIMEOUT 表示"接收器在，但基站没有设备醒着"——这是判断设备离线的唯一可靠方式。
    /// </summary>
    sealed class RazerProtocol : VendorProtocol
    {
        /// <summary>
        /// Accepts rejects any device with a different vendor id before it looks at the model table
        /// or the product name.
        /// </summary>
        private const ushort RazerVendorId = 0x1532;

        /// <summary>
        /// Class and command bytes for the power queries. Read sends CmdBattery first and asks
        /// CmdCharging only after a battery query succeeded, using the same transaction id.
        /// </summary>
        private const byte ClassPower = 0x07;
        private const byte CmdBattery = 0x80;
        private const byte CmdCharging = 0x84;

        /// <summary>
        /// Status values read from the first payload byte of a reply. Query keeps polling on
        /// StatusBusy and otherwise returns the code as it is. Read stops cycling transaction ids
        /// on StatusTimeout or StatusUnsupported.
        /// </summary>
        private const byte StatusOk = 0x02;
        private const byte StatusBusy = 0x01;
        private const byte StatusTimeout = 0x04;
        private const byte StatusUnsupported = 0x05;

        /// <summary>
        /// The frame adds a leading report-id byte to the 90-byte payload, so FrameLength is 91.
        /// Read never uses a smaller feature buffer, even when the device reports a shorter length.
        /// </summary>
        private const int PayloadLength = 90;
        private const int FrameLength = PayloadLength + 1;

        /// <summary>
        /// Transaction ids tried, in this order, after the model's preferred one. Read skips the
        /// entry equal to the preferred id, so no id is sent twice.
        /// </summary>
        private static readonly byte[] TransactionIds = { 0x1F, 0x3F, 0xFF, 0x9F, 0x08 };

        /// <summary>
        /// Maps each product id to a display name and the transaction id Read tries first. The same
        /// name can appear under several product ids with different transaction ids, and each id
        /// gets its own entry.
        /// </summary>
        private static Dictionary<ushort, RazerModel> BuildKnown()
        {
            var map = new Dictionary<ushort, RazerModel>();
            Add(map, 0x0528, "Razer BlackShark V2 Pro (2020)", 0x3F);
            Add(map, 0x0555, "Razer BlackShark V2 Pro (2023)", 0x3F);
            Add(map, 0x0556, "Razer BlackShark V2 Pro (2023)", 0x3F);
            Add(map, 0x0557, "Razer BlackShark V2 Pro (2023)", 0x3F);
            Add(map, 0x00A4, "Razer Mouse Dock Pro", 0x1F);
            Add(map, 0x0290, "Razer DeathStalker V2 Pro", 0x9F);
            Add(map, 0x0292, "Razer DeathStalker V2 Pro", 0x1F);
            Add(map, 0x0296, "Razer DeathStalker V2 Pro TKL", 0x9F);
            Add(map, 0x0298, "Razer DeathStalker V2 Pro TKL", 0x1F);
            Add(map, 0x0271, "Razer BlackWidow V3 Mini HyperSpeed", 0x9F);
            Add(map, 0x0258, "Razer BlackWidow V3 Mini HyperSpeed", 0x1F);
            Add(map, 0x02BA, "Razer BlackWidow V4 Mini HyperSpeed", 0x9F);
            Add(map, 0x02B9, "Razer BlackWidow V4 Mini HyperSpeed", 0x1F);
            Add(map, 0x02D5, "Razer BlackWidow V4 Tenkeyless HyperSpeed", 0x9F);
            Add(map, 0x02D7, "Razer BlackWidow V4 Tenkeyless HyperSpeed", 0x1F);
            Add(map, 0x025A, "Razer BlackWidow V3 Pro", 0x3F);
            Add(map, 0x025C, "Razer BlackWidow V3 Pro", 0x9F);
            Add(map, 0x001F, "Razer Naga Epic", 0xFF);
            Add(map, 0x0024, "Razer Mamba (2012)", 0xFF);
            Add(map, 0x0025, "Razer Mamba (2012)", 0xFF);
            Add(map, 0x0032, "Razer Ouroboros", 0xFF);
            Add(map, 0x003E, "Razer Naga Epic Chroma", 0xFF);
            Add(map, 0x003F, "Razer Naga Epic Chroma", 0xFF);
            Add(map, 0x0044, "Razer Mamba", 0xFF);
            Add(map, 0x0045, "Razer Mamba", 0xFF);
            Add(map, 0x0059, "Razer Lancehead", 0x3F);
            Add(map, 0x005A, "Razer Lancehead", 0x3F);
            Add(map, 0x0062, "Razer Atheris", 0x1F);
            Add(map, 0x006F, "Razer Lancehead Wireless", 0x1F);
            Add(map, 0x0070, "Razer Lancehead Wireless", 0x1F);
            Add(map, 0x0072, "Razer Mamba Wireless", 0x3F);
            Add(map, 0x0073, "Razer Mamba Wireless", 0x3F);
            Add(map, 0x0077, "Razer Pro Click", 0x1F);
            Add(map, 0x0080, "Razer Pro Click", 0x1F);
            Add(map, 0x007A, "Razer Viper Ultimate", 0xFF);
            Add(map, 0x007B, "Razer Viper Ultimate", 0xFF);
            Add(map, 0x007C, "Razer DeathAdder V2 Pro", 0x3F);
            Add(map, 0x007D, "Razer DeathAdder V2 Pro", 0x3F);
            Add(map, 0x0083, "Razer Basilisk X HyperSpeed", 0xFF);
            Add(map, 0x0086, "Razer Basilisk Ultimate", 0x1F);
            Add(map, 0x0088, "Razer Basilisk Ultimate", 0x1F);
            Add(map, 0x008F, "Razer Naga Pro", 0x1F);
            Add(map, 0x0090, "Razer Naga Pro", 0x1F);
            Add(map, 0x0094, "Razer Orochi V2", 0x1F);
            Add(map, 0x009A, "Razer Pro Click Mini", 0x1F);
            Add(map, 0x009C, "Razer DeathAdder V2 X HyperSpeed", 0x1F);
            Add(map, 0x009E, "Razer Viper Mini SE", 0x1F);
            Add(map, 0x009F, "Razer Viper Mini SE", 0x1F);
            Add(map, 0x00A5, "Razer Viper V2 Pro", 0x1F);
            Add(map, 0x00A6, "Razer Viper V2 Pro", 0x1F);
            Add(map, 0x00A7, "Razer Naga V2 Pro", 0x1F);
            Add(map, 0x00A8, "Razer Naga V2 Pro", 0x1F);
            Add(map, 0x00AA, "Razer Basilisk V3 Pro", 0x1F);
            Add(map, 0x00AB, "Razer Basilisk V3 Pro", 0x1F);
            Add(map, 0x00AF, "Razer Cobra Pro", 0x1F);
            Add(map, 0x00B0, "Razer Cobra Pro", 0x1F);
            Add(map, 0x00B3, "Razer HyperPolling Dongle", 0x1F);
            Add(map, 0x00B4, "Razer Naga V2 HyperSpeed", 0x1F);
            Add(map, 0x00B6, "Razer DeathAdder V3 Pro", 0x1F);
            Add(map, 0x00B7, "Razer DeathAdder V3 Pro", 0x1F);
            Add(map, 0x00B8, "Razer Viper V3 HyperSpeed", 0x1F);
            Add(map, 0x00B9, "Razer Basilisk V3 X HyperSpeed", 0x1F);
            Add(map, 0x00BE, "Razer DeathAdder V4 Pro", 0x1F);
            Add(map, 0x00BF, "Razer DeathAdder V4 Pro", 0x1F);
            Add(map, 0x00C0, "Razer Viper V3 Pro", 0x1F);
            Add(map, 0x00C1, "Razer Viper V3 Pro", 0x1F);
            Add(map, 0x00C2, "Razer DeathAdder V3 Pro", 0x1F);
            Add(map, 0x00C3, "Razer DeathAdder V3 Pro", 0x1F);
            Add(map, 0x00C4, "Razer DeathAdder V3 HyperSpeed", 0x1F);
            Add(map, 0x00C5, "Razer DeathAdder V3 HyperSpeed", 0x1F);
            Add(map, 0x00C7, "Razer Pro Click V2 Vertical Edition", 0x1F);
            Add(map, 0x00C8, "Razer Pro Click V2 Vertical Edition", 0x1F);
            Add(map, 0x00CC, "Razer Basilisk V3 Pro 35K", 0x1F);
            Add(map, 0x00CD, "Razer Basilisk V3 Pro 35K", 0x1F);
            Add(map, 0x00D0, "Razer Pro Click V2", 0x1F);
            Add(map, 0x00D1, "Razer Pro Click V2", 0x1F);
            Add(map, 0x00D3, "Razer Basilisk Mobile", 0x1F);
            Add(map, 0x00D4, "Razer Basilisk Mobile", 0x1F);
            return map;
        }

        /// <summary>
        /// Assigns through the indexer, so a repeated product id replaces the earlier entry instead
        /// of throwing as Dictionary.Add would.
        /// </summary>
        private static void Add(Dictionary<ushort, RazerModel> map, ushort pid, string name, byte transaction)
        {
            map[pid] = new RazerModel(name, transaction);
        }

        /// <summary>
        /// Holds the name that NameFor returns and the transaction id that Read tries first for one
        /// product id.
        /// </summary>
        private sealed class RazerModel
        {
            public RazerModel(string name, byte transaction)
            {
                Name = name;
                Transaction = transaction;
            }

            public string Name;
            public byte Transaction;
        }

        /// <summary>
        /// Shared by Accepts, NameFor and Read. An entry here is enough for Accepts to take a
        /// device, and it supplies the preferred transaction id.
        /// </summary>
        private static readonly Dictionary<ushort, RazerModel> Known = BuildKnown();

        /// <summary>
        /// Product ids that CategoryFor reports as keyboards without looking at the name. Each of
        /// them also has an entry in Known.
        /// </summary>
        private static readonly HashSet<ushort> Keyboards = new HashSet<ushort>
        {
            0x0290, 0x0292, 0x0296, 0x0298, 0x0271, 0x0258, 0x02BA, 0x02B9,
            0x02D5, 0x02D7, 0x025A, 0x025C,
        };

        /// <summary>
        /// Product ids that CategoryFor reports as headsets directly. All of them are also in
        /// Known.
        /// </summary>
        private static readonly HashSet<ushort> Headsets = new HashSet<ushort>
        {
            0x0528, 0x0555, 0x0556, 0x0557,
        };

        /// <summary>
        /// Substrings searched in the lower-cased product name of devices missing from Known. For
        /// example, a product name of "Wireless Mouse" contains "wireless", so Accepts takes the
        /// device.
        /// </summary>
        private static readonly string[] WirelessWords =
        {
            "hyperspeed", "wireless", "receiver", "dongle", "dock",
            "blackshark", "barracuda", "nari",
        };

        public override string Id { get { return "razer"; } }
        public override string Label { get { return "雷蛇 HID"; } }

        /// <summary>
        /// Takes a device when the vendor id matches and either its product id is in Known or its
        /// product name contains one of WirelessWords. A null product name becomes an empty string
        /// and matches no word.
        /// </summary>
        public override bool Accepts(HidDeviceInfo info)
        {
            if (info == null || info.VendorId != RazerVendorId)
            {
                return false;
            }
            if (Known.ContainsKey(info.ProductId))
            {
                return true;
            }

            // 没在表里的无线雷蛇产品，只要名字看着像无线外设就尝试一次。
            var lower = info.ProductName == null ? "" : info.ProductName.ToLowerInvariant();
            for (int i = 0; i < WirelessWords.Length; i++)
            {
                if (lower.IndexOf(WirelessWords[i], StringComparison.Ordinal) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only the usage page decides the value: 0 for the vendor-defined 0xFF00 page, 1 for
        /// 0x0001, and 2 for every other page, so those other interfaces tie.
        /// </summary>
        public override int Rank(HidDeviceInfo info)
        {
            // 厂商接口 0xFF00 优先，其次是 0x0001。
            if (info.UsagePage == 0xFF00)
            {
                return 0;
            }
            if (info.UsagePage == 0x0001)
            {
                return 1;
            }
            return 2;
        }

        /// <summary>
        /// The table name comes first, then the device's own product name, then a generated label.
        /// The label shows the product id as four uppercase hex digits; for example, product id
        /// 0x2A ends in "0x002A".
        /// </summary>
        public override string NameFor(HidDeviceInfo info)
        {
            RazerModel model;
            if (Known.TryGetValue(info.ProductId, out model))
            {
                return model.Name;
            }
            if (!string.IsNullOrEmpty(info.ProductName))
            {
                return info.ProductName;
            }
            return "雷蛇无线设备 0x" + info.ProductId.ToString("X4");
        }

        /// <summary>
        /// The explicit id sets win. Otherwise the resolved name is searched for headset words,
        /// then for "keyboard", and anything else defaults to Mouse. Because NameFor prefers the
        /// table name, a known product id is classified by its table name rather than by the
        /// device's own string.
        /// </summary>
        public override DeviceCategory CategoryFor(HidDeviceInfo info)
        {
            if (Keyboards.Contains(info.ProductId))
            {
                return DeviceCategory.Keyboard;
            }
            if (Headsets.Contains(info.ProductId))
            {
                return DeviceCategory.Headset;
            }
            // A null name falls back to an empty string, which matches no word and so yields
            // Mouse.
            var name = (NameFor(info) ?? "").ToLowerInvariant();
            if (name.IndexOf("blackshark", StringComparison.Ordinal) >= 0
                || name.IndexOf("barracuda", StringComparison.Ordinal) >= 0
                || name.IndexOf("nari", StringComparison.Ordinal) >= 0)
            {
                return DeviceCategory.Headset;
            }
            if (name.IndexOf("keyboard", StringComparison.Ordinal) >= 0)
            {
                return DeviceCategory.Keyboard;
            }
            return DeviceCategory.Mouse;
        }

        /// <summary>
        /// Tries the battery command with each transaction id in turn. The first OK reply yields
        /// the percentage plus a charging query whose failure is tolerated, and the detail string
        /// records the working tid and the raw byte.
        /// </summary>
        public override BatteryReading Read(HidDeviceInfo info, int timeoutMs)
        {
            RazerModel model;
            // Products missing from the table start with 0x1F as their first transaction id.
            byte preferred = Known.TryGetValue(info.ProductId, out model) ? model.Transaction : (byte)0x1F;

            // The using block disposes the connection on every return path, including the early
            // failure when Open fails.
            using (var connection = new HidConnection())
            {
                if (!connection.Open(info.Path))
                {
                    return Failure("无法打开雷蛇设备（可能被雷蛇软件独占）");
                }

                // A device reporting a longer feature report gets buffers of that size. Shorter or
                // zero lengths are raised to FrameLength, so the report id plus the 90-byte
                // payload always fits.
                int frameLength = Math.Max(FrameLength, info.FeatureReportLength);
                // Builds the try order with the preferred id first and the rest of TransactionIds
                // after it. For example, preferred 0x9F gives 9F, 1F, 3F, FF, 08.
                var order = new List<byte> { preferred };
                for (int i = 0; i < TransactionIds.Length; i++)
                {
                    if (TransactionIds[i] != preferred)
                    {
                        order.Add(TransactionIds[i]);
                    }
                }

                int raw;
                int chargingRaw;
                // The loop always runs at least once, because order always holds the preferred id.
                // This initial value only satisfies definite assignment.
                int status = StatusTimeout;
                for (int i = 0; i < order.Count; i++)
                {
                    // A negative result (a failed feature transfer), Busy, 0x03 or any other code
                    // moves on to the next transaction id. Only Unsupported and Timeout end the
                    // loop early.
                    status = Query(connection, order[i], ClassPower, CmdBattery, timeoutMs, frameLength, out raw);
                    if (status == StatusOk)
                    {
                        // Scales the raw byte from 0..255 to a percentage. For example, raw 128
                        // gives round(50.196) = 50 and raw 255 gives 100.
                        int percent = (int)Math.Round(raw * 100.0 / 255.0);
                        // Reuses the transaction id that just worked and caps the wait at 600 ms.
                        // A failed charging query does not fail the reading; it only leaves
                        // charging unknown.
                        int chargingStatus = Query(connection, order[i], ClassPower, CmdCharging, Math.Min(timeoutMs, 600), frameLength, out chargingRaw);
                        // Any nonzero charging byte counts as charging.
                        bool? isCharging = chargingStatus == StatusOk ? (chargingRaw != 0) : (bool?)null;
                        return Success(percent, isCharging, "tid=" + order[i].ToString("X2") + " raw=" + raw);
                    }

                    // 设备不支持电量指令或设备离线时，换 tid 也无济于事。
                    if (status == StatusUnsupported || status == StatusTimeout)
                    {
                        break;
                    }
                }

                // status holds the code from the last id tried. For example, a -1 from the final
                // transaction id maps to the generic no-reply message.
                return Failure(ReasonFor(status));
            }
        }

        /// <summary>
        /// Maps a status to a user message. 0x03 gets its own refusal text, while negative values,
        /// Busy and any other code share the last message.
        /// </summary>
        private static string ReasonFor(int status)
        {
            if (status == StatusTimeout)
            {
                return "接收器在，但设备没有响应（已关机或休眠）";
            }
            if (status == StatusUnsupported)
            {
                return "这台设备不支持电量查询";
            }
            if (status == 0x03)
            {
                return "设备拒绝了电量查询";
            }
            return "没有收到电量应答（可能被雷蛇软件占用）";
        }

        /// <summary>发送一次查询并取回电量。返回状态码，<0 表示失败。</summary>
        private static int Query(HidConnection connection, byte transaction, byte commandClass, byte commandId, int timeoutMs, int featureLength, out int value)
        {
            // value stays -1 unless a matching OK reply arrives. Read only uses it when StatusOk
            // is returned.
            value = -1;
            // The payload is copied into a buffer of the feature length starting at index 1, so
            // any bytes past the payload stay zero.
            byte[] request = BuildRequest(transaction, commandClass, commandId);
            byte[] buffer = new byte[featureLength];
            Array.Copy(request, 0, buffer, 1, request.Length); // 报文 ID 0x00 在 buffer[0]

            // A failed SetFeature returns -1 at once, without polling.
            if (!Native.HidD_SetFeature(connection.Handle, buffer, buffer.Length))
            {
                return -1;
            }

            // The deadline is at least 200 ms even for smaller timeouts. The 60 ms sleep before
            // the first GetFeature gives the device time to prepare its answer.
            int deadline = Environment.TickCount + Math.Max(200, timeoutMs);
            Thread.Sleep(60);

            int status = -1;
            while (Environment.TickCount < deadline)
            {
                // Each poll uses a fresh zeroed buffer with report id 0 in its first byte, so
                // bytes from an earlier poll cannot be read as part of this reply.
                var reply = new byte[buffer.Length];
                reply[0] = 0x00;
                if (!Native.HidD_GetFeature(connection.Handle, reply, reply.Length))
                {
                    return -1;
                }

                // 足够长的应答以报文 ID 开头，这里统一剥掉前导字节。
                int offset = reply.Length >= FrameLength ? 1 : 0;
                // When called from Read the buffer is at least FrameLength long, so the offset is
                // 1 and this check passes. A shorter buffer that cannot hold a full payload gives
                // -1.
                if (reply.Length - offset < PayloadLength)
                {
                    return -1;
                }

                // Reply layout after the offset: byte 0 is the status, bytes 6 and 7 echo the
                // command class and id, and byte 9 is the returned value.
                status = reply[offset + 0];
                bool matches = reply[offset + 6] == commandClass && reply[offset + 7] == commandId;
                // A reply for another command is skipped and polled again only while its status is
                // OK. A non-OK status is returned at once, even when the reply did not echo this
                // command.
                if (!matches)
                {
                    if (status != StatusOk)
                    {
                        return status; // 应答不对应本次指令且未成功，交给调用方判断。
                    }
                    Thread.Sleep(60);
                    continue;
                }

                if (status == StatusOk)
                {
                    value = reply[offset + 9];
                    return StatusOk;
                }
                // Busy means the command is still being processed, so polling resumes after 60 ms
                // until the deadline.
                if (status == StatusBusy)
                {
                    Thread.Sleep(60);
                    continue;
                }
                return status;
            }

            // At the deadline, an OK left over from a mismatched reply is reported as Busy, so the
            // caller never gets StatusOk without a value. Otherwise the last status is returned,
            // or -1 if no poll ran.
            return status == StatusOk ? StatusBusy : status;
        }

        /// <summary>构建雷蛇请求报文（90 字节，校验和为下标 2..87 的字节逐字节异或）。</summary>
        internal static byte[] BuildRequest(byte transaction, byte commandClass, byte commandId)
        {
            // Payload layout: byte 1 holds the transaction id, byte 5 is set to 0x02, and bytes 6
            // and 7 hold the command class and id. Every other byte stays zero.
            var data = new byte[PayloadLength];
            data[1] = transaction;
            data[5] = 0x02;
            data[6] = commandClass;
            data[7] = commandId;

            // XORs bytes 2 through 87, so the checksum covers byte 5 and the command bytes but not
            // the transaction id. For example, class 0x07 with id 0x80 gives 0x02 ^ 0x07 ^ 0x80 =
            // 0x85 for any tid.
            byte checksum = 0;
            for (int i = 2; i < 88; i++)
            {
                checksum ^= data[i];
            }
            data[88] = checksum;
            return data;
        }

        /// <summary>解析雷蛇应答报文，返回状态码；无法解析返回 -1。</summary>
        internal static int ParseReply(byte[] data, byte commandClass, byte commandId)
        {
            // Expects a payload without the report-id prefix, with the status at index 0. A short
            // buffer, a mismatched command echo and any non-OK status, Busy included, all give -1;
            // success returns the value byte, 0..255.
            if (data == null || data.Length < PayloadLength)
            {
                return -1;
            }
            if (data[6] != commandClass || data[7] != commandId)
            {
                return -1;
            }
            if (data[0] != StatusOk)
            {
                return -1;
            }
            return data[9];
        }
    }

    /// <summary>
    /// 赛睿无线设备。两类走法：
    ///
    ///   Arctis 耳机系列（Nova 7、Arctis Nova 5、Arctis 7+ 等）经接收器用 0xB0 报文询问。
    ///
    ///   Rival 3 Wireless / Aerox 3 Wireless 等鼠标直连询问，
    ///   Rival 3 的指令字为 0xAA，Aerox 系列为 0xD2。
    /// </summary>
    sealed class SteelSeriesProtocol : VendorProtocol
    {
        /// <summary>
        /// Accepts takes only this vendor id with a product id in Known; there is no fallback based
        /// on the name.
        /// </summary>
        private const ushort SteelSeriesVendorId = 0x1038;
        /// <summary>
        /// Rank gives interfaces on this usage page 0 and every other interface 1.
        /// </summary>
        private const ushort ConfigUsagePage = 0xFFC0;

        /// <summary>
        /// Query byte written at index 1 of a headset request. It is also the first byte WaitReport
        /// waits for in replies to every headset kind except NovaPro.
        /// </summary>
        private const byte ReportHeadsets = 0xB0;
        /// <summary>
        /// Report id the NovaPro kind uses both in its request and as the first byte of the reply
        /// WaitReport waits for.
        /// </summary>
        private const byte ReportNovaPro = 0x06;

        /// <summary>
        /// Picks both the read path, where Rival3 and Aerox3 go to ReadMouse and every other kind
        /// to ReadHeadset, and the parsing branch that reads the reply.
        /// </summary>
        internal enum Kind
        {
            Nova7,
            Nova7Discrete, // 电量只分档：0/25/50/75/100
            Nova5,
            Arctis7Plus,
            GameBuds,
            NovaPro,
            Rival3,
            Aerox3,
        }

        private sealed class Model
        {
            public Model(string name, Kind kind, DeviceCategory category)
            {
                Name = name;
                Kind = kind;
                Category = category;
            }

            public string Name;
            public Kind Kind;
            public DeviceCategory Category;
        }

        /// <summary>
        /// Maps product id to a display name and Kind. Several products share one Kind and
        /// therefore one parser, and one name can appear under several ids with different kinds.
        /// </summary>
        private static Dictionary<ushort, Model> BuildKnown()
        {
            var map = new Dictionary<ushort, Model>();
            Add(map, 0x22A1, "Arctis Nova 7", Kind.Nova7);
            Add(map, 0x2202, "Arctis Nova 7", Kind.Nova7Discrete);
            Add(map, 0x227E, "Arctis Nova 7 Gen 2", Kind.Nova7);
            Add(map, 0x2206, "Arctis Nova 7x", Kind.Nova7Discrete);
            Add(map, 0x2258, "Arctis Nova 7x", Kind.Nova7);
            Add(map, 0x229E, "Arctis Nova 7x", Kind.Nova7);
            Add(map, 0x22AD, "Arctis Nova 7x", Kind.Nova7);
            Add(map, 0x22A4, "Arctis Nova 7X", Kind.Nova7Discrete);
            Add(map, 0x22A5, "Arctis Nova 7X", Kind.Nova7);
            Add(map, 0x223A, "Arctis Nova 7 Diablo IV", Kind.Nova7Discrete);
            Add(map, 0x22A9, "Arctis Nova 7 Diablo IV", Kind.Nova7);
            Add(map, 0x227A, "Arctis Nova 7 WoW Edition", Kind.Nova7Discrete);
            Add(map, 0x2232, "Arctis Nova 5", Kind.Nova5);
            Add(map, 0x2253, "Arctis Nova 5X", Kind.Nova5);
            Add(map, 0x220A, "Arctis Nova 7P", Kind.Nova7Discrete);
            Add(map, 0x22A7, "Arctis Nova 7P", Kind.Nova7);
            Add(map, 0x2298, "Arctis Nova 7P", Kind.Nova7);
            Add(map, 0x2269, "Arctis Nova 3P Wireless", Kind.Nova5);
            Add(map, 0x226D, "Arctis Nova 3X Wireless", Kind.Nova5);
            Add(map, 0x220E, "Arctis 7+", Kind.Arctis7Plus);
            Add(map, 0x2212, "Arctis 7+ PS5", Kind.Arctis7Plus);
            Add(map, 0x2216, "Arctis 7+ Xbox", Kind.Arctis7Plus);
            Add(map, 0x2236, "Arctis 7+ Destiny", Kind.Arctis7Plus);
            Add(map, 0x230A, "Arctis GameBuds", Kind.GameBuds);
            Add(map, 0x2317, "Arctis GameBuds X", Kind.GameBuds);
            Add(map, 0x12E0, "Arctis Nova Pro Wireless", Kind.NovaPro);
            Add(map, 0x12E5, "Arctis Nova Pro Wireless X", Kind.NovaPro);
            Add(map, 0x1830, "SteelSeries Rival 3 Wireless", Kind.Rival3);
            Add(map, 0x1872, "SteelSeries Rival 3 Wireless Gen 2", Kind.Rival3);
            Add(map, 0x1838, "SteelSeries Aerox 3 Wireless", Kind.Aerox3);
            Add(map, 0x1878, "SteelSeries Aerox 3 Wireless CS2", Kind.Aerox3);
            Add(map, 0x1852, "SteelSeries Aerox 5 Wireless", Kind.Aerox3);
            Add(map, 0x185C, "SteelSeries Aerox 5 Wireless Destiny 2", Kind.Aerox3);
            Add(map, 0x1860, "SteelSeries Aerox 5 Wireless Diablo IV", Kind.Aerox3);
            Add(map, 0x1858, "SteelSeries Aerox 9 Wireless", Kind.Aerox3);
            Add(map, 0x1874, "SteelSeries Aerox 9 Wireless WoW", Kind.Aerox3);
            return map;
        }

        /// <summary>
        /// The category follows the kind: the two mouse kinds become Mouse and every other kind
        /// becomes Headset. Indexer assignment lets a later duplicate id overwrite an earlier one.
        /// </summary>
        private static void Add(Dictionary<ushort, Model> map, ushort pid, string name, Kind kind)
        {
            var category = DeviceCategory.Headset;
            if (kind == Kind.Rival3 || kind == Kind.Aerox3)
            {
                category = DeviceCategory.Mouse;
            }
            map[pid] = new Model(name, kind, category);
        }

        private static readonly Dictionary<ushort, Model> Known = BuildKnown();

        public override string Id { get { return "steelseries"; } }
        public override string Label { get { return "赛睿 HID"; } }

        public override bool Accepts(HidDeviceInfo info)
        {
            return info != null && info.VendorId == SteelSeriesVendorId && Known.ContainsKey(info.ProductId);
        }

        public override int Rank(HidDeviceInfo info)
        {
            return info.UsagePage == ConfigUsagePage ? 0 : 1;
        }

        public override string NameFor(HidDeviceInfo info)
        {
            Model model;
            if (Known.TryGetValue(info.ProductId, out model))
            {
                return model.Name;
            }
            return string.IsNullOrEmpty(info.ProductName) ? "赛睿无线设备" : info.ProductName;
        }

        /// <summary>
        /// Unknown ids fall back to Headset.
        /// </summary>
        public override DeviceCategory CategoryFor(HidDeviceInfo info)
        {
            Model model;
            return Known.TryGetValue(info.ProductId, out model) ? model.Category : DeviceCategory.Headset;
        }

        /// <summary>
        /// Unknown products fail before the device is opened. Otherwise the connection serves
        /// exactly one read path, chosen by kind, and is disposed afterwards.
        /// </summary>
        public override BatteryReading Read(HidDeviceInfo info, int timeoutMs)
        {
            Model model;
            if (!Known.TryGetValue(info.ProductId, out model))
            {
                return Failure("未知的赛睿设备");
            }

            using (var connection = new HidConnection())
            {
                if (!connection.Open(info.Path))
                {
                    return Failure("无法打开赛睿设备（可能被赛睿 GG 独占）");
                }

                if (model.Kind == Kind.Rival3 || model.Kind == Kind.Aerox3)
                {
                    return ReadMouse(connection, info, model, timeoutMs);
                }
                return ReadHeadset(connection, info, model, timeoutMs);
            }
        }

        private BatteryReading ReadHeadset(HidConnection connection, HidDeviceInfo info, Model model, int timeoutMs)
        {
            // The Nova Pro kind sends and answers with report id 0x06. All other headsets use
            // report id 0x00, byte 1 carries the 0xB0 query, and their replies start with 0xB0.
            byte reportId = model.Kind == Kind.NovaPro ? ReportNovaPro : (byte)0x00;
            // An output report length below 3, including 0, falls back to 64 bytes. Everything
            // after the query byte stays zero.
            int size = info.OutputReportLength >= 3 ? info.OutputReportLength : 64;
            var request = new byte[size];
            request[0] = reportId;
            request[1] = ReportHeadsets;

            if (!connection.Write(request))
            {
                return Failure("写入赛睿接收器失败");
            }

            // Waits for a reply starting with 0x06 for NovaPro and 0xB0 otherwise. WaitReport can
            // still return some other report, so Parse repeats the header checks.
            byte[] reply = WaitReport(connection, info, model.Kind == Kind.NovaPro ? ReportNovaPro : ReportHeadsets, timeoutMs);
            if (reply == null)
            {
                return Failure("赛睿接收器没有应答（耳机可能已关机）");
            }

            int level;
            bool charging, online;
            // On a parse failure the message shows the first 8 reply bytes through Hex.
            if (!Parse(model.Kind, reply, out level, out charging, out online))
            {
                return Failure("赛睿电量应答格式不符（原始：" + Hex(reply, 0, 8) + "）");
            }

            // Only the NovaPro kind can parse successfully with online false, for status 0x01.
            // Every other kind sets online whenever it parses.
            if (!online)
            {
                return Failure("耳机已关机或不在范围内");
            }
            return Success(level, charging, Hex(reply, 0, 8));
        }

        private BatteryReading ReadMouse(HidConnection connection, HidDeviceInfo info, Model model, int timeoutMs)
        {
            // The Aerox3 kind sends 0xD2 alone, while the Rival3 kind sends 0xAA followed by 0x01.
            bool aerox = model.Kind == Kind.Aerox3;
            int size = info.OutputReportLength >= 3 ? info.OutputReportLength : 64;

            var request = new byte[size];
            request[0] = 0x00; // report id
            request[1] = aerox ? (byte)0xD2 : (byte)0xAA;
            if (!aerox)
            {
                request[2] = 0x01;
            }

            string noReplyError = "鼠标没有应答（可能已关机或休眠）";
            // Makes up to three writes, each with its own window of at least 150 ms, and each read
            // waits max(80, timeoutMs/2) ms. For example, timeoutMs 1000 gives 1000 ms windows
            // with 500 ms reads.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                if (!connection.Write(request))
                {
                    return Failure("写入赛睿鼠标失败");
                }

                int deadline = Environment.TickCount + Math.Max(150, timeoutMs);
                while (Environment.TickCount < deadline)
                {
                    int inputSize = info.InputReportLength >= 3 ? info.InputReportLength : 64;
                    var reply = new byte[inputSize];
                    int read;
                    // Failed or empty reads retry until the deadline. Replies that fail to parse
                    // are dropped the same way, so other input reports are skipped.
                    if (!connection.Read(reply, Math.Max(80, timeoutMs / 2), out read) || read <= 0)
                    {
                        continue;
                    }

                    int level;
                    bool charging;
                    bool parsed = aerox ? ParseAerox3(reply, read, out level, out charging) : ParseRival3(reply, read, out level, out charging);
                    if (parsed)
                    {
                        return Success(level, charging, Hex(reply, 0, 8));
                    }
                }
            }

            return Failure(noReplyError);
        }

        /// <summary>
        /// Polls input reports for at least 300 ms in 120 ms reads. A report whose first byte
        /// equals reportId returns at once. Otherwise the first non-empty report seen is returned
        /// at the deadline, and null only if nothing was read.
        /// </summary>
        private static byte[] WaitReport(HidConnection connection, HidDeviceInfo info, byte reportId, int timeoutMs)
        {
            int deadline = Environment.TickCount + Math.Max(300, timeoutMs);
            byte[] fallback = null;
            while (Environment.TickCount < deadline)
            {
                int size = info.InputReportLength >= 3 ? info.InputReportLength : 64;
                var reply = new byte[size];
                int read;
                if (!connection.Read(reply, 120, out read) || read <= 0)
                {
                    continue;
                }
                if (reply[0] == reportId)
                {
                    return reply;
                }
                if (fallback == null)
                {
                    fallback = reply;
                }
            }
            return fallback;
        }

        /// <summary>按不同型号解析耳机输入报。</summary>
        internal static bool Parse(Kind kind, byte[] reply, out int level, out bool charging, out bool online)
        {
            // Every output is reset first, so a false return leaves level 0, not charging and
            // offline.
            level = 0;
            charging = false;
            online = false;
            if (reply == null)
            {
                return false;
            }

            switch (kind)
            {
                case Kind.Nova7:
                    // Needs B0 03 as the first two bytes. Byte 2 is the level, capped at 100, and
                    // byte 3 is a state where 0 rejects the reply and 1 or 2 mean charging. For
                    // example, B0 03 55 02 gives 85 percent, charging.
                    if (reply.Length < 4 || reply[0] != 0xB0 || reply[1] != 0x03 || reply[3] == 0)
                    {
                        return false;
                    }
                    level = Math.Min((int)reply[2], 100);
                    charging = reply[3] == 0x01 || reply[3] == 0x02;
                    online = true;
                    return true;

                case Kind.Nova7Discrete:
                    // Applies the Nova7 checks, then treats the level as a step from 0 to 4. For
                    // example, 3 becomes 75, and any value above 4 becomes 100.
                    if (!Parse(Kind.Nova7, reply, out level, out charging, out online))
                    {
                        return false;
                    }
                    level = Math.Min(level, 4) * 25;
                    return true;

                case Kind.Nova5:
                    // Rejected when byte 1 is 0x02. Otherwise byte 3 is the level, capped at 100,
                    // and byte 4 equal to 1 means charging.
                    if (reply.Length < 5 || reply[0] != 0xB0 || reply[1] == 0x02)
                    {
                        return false;
                    }
                    level = Math.Min((int)reply[3], 100);
                    charging = reply[4] == 0x01;
                    online = true;
                    return true;

                case Kind.Arctis7Plus:
                    // Rejected when byte 1 is 0x01. Byte 2 is a step capped at 4 and multiplied by
                    // 25, and byte 3 equal to 1 means charging.
                    if (reply.Length < 4 || reply[0] != 0xB0 || reply[1] == 0x01)
                    {
                        return false;
                    }
                    level = Math.Min((int)reply[2], 4) * 25;
                    charging = reply[3] == 0x01;
                    online = true;
                    return true;

                case Kind.GameBuds:
                    if (reply.Length < 7 || reply[0] != 0xB0)
                    {
                        return false;
                    }
                    // Keeps the lower level of two entries, counting an entry only when its state
                    // byte at index 3 or 4 is 0x03; its level is at index 5 or 6. States 03 03
                    // with levels 80 and 60 give 60, and 101 stays when neither counts, rejecting
                    // the reply.
                    int worst = 101;
                    for (int i = 0; i < 2; i++)
                    {
                        if (reply[3 + i] == 0x03 && reply[5 + i] < worst)
                        {
                            worst = Math.Min((int)reply[5 + i], 100);
                        }
                    }
                    if (worst > 100)
                    {
                        return false;
                    }
                    level = worst;
                    charging = false;
                    online = true;
                    return true;

                case Kind.NovaPro:
                    if (reply.Length < 16)
                    {
                        return false;
                    }
                    // Byte 6 is a step from 0 to 8, and byte 15 a status that must be 1, 2 or 8.
                    // The level uses integer division, so step 5 gives 62. Status 2 means charging
                    // and status 1 means offline.
                    int step = reply[6];
                    int status = reply[15];
                    if (step > 8 || (status != 0x01 && status != 0x02 && status != 0x08))
                    {
                        return false;
                    }
                    level = step * 100 / 8;
                    charging = status == 0x02;
                    online = status != 0x01;
                    return true;
            }
            // The mouse kinds have no case above, so Parse always fails for them.
            return false;
        }

        /// <summary>
        /// Rival 3 Wireless 的电量应答（可带前导报文 ID 0x00）。
        ///
        /// 形态一：0xAA 回显指令，其后为电量 0..100，再后第二字节非 0 表示正在充电。
        /// 形态二：首字节为电量 0..100，第三字节为充电标志（0 或 1）。
        /// </summary>
        internal static bool ParseRival3(byte[] reply, int length, out int level, out bool charging)
        {
            level = 0;
            charging = false;
            if (reply == null || length <= 0)
            {
                return false;
            }

            // A leading 0x00 is taken as the report id and skipped when at least one more byte
            // follows.
            int offset = reply[0] == 0x00 && length > 1 ? 1 : 0;

            // 形态一：0xAA 回显了指令
            if (length >= offset + 4 && reply[offset] == 0xAA)
            {
                // The first shape needs four bytes after the offset: the echo, the level, a byte
                // that is not read, and the charging flag. A level above 100 rejects the reply
                // without trying the second shape.
                int value = reply[offset + 1];
                if (value < 0 || value > 100)
                {
                    return false;
                }
                level = value;
                charging = reply[offset + 3] != 0x00;
                return true;
            }

            // 形态二：电量在首字节
            if (length >= offset + 3)
            {
                // The level byte must be 0..100 and the flag byte exactly 0 or 1. For example, 64
                // 00 01 gives 100 percent, charging.
                int pct = reply[offset];
                int stateFlag = reply[offset + 2];
                if (pct >= 0 && pct <= 100 && (stateFlag == 0x00 || stateFlag == 0x01))
                {
                    level = pct;
                    charging = stateFlag == 0x01;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Aerox 3 Wireless 的电量应答（可带前导报文 ID 0x00）。
        ///   应答回显指令 0xD2，其后一字节为电量：bit7 表示正在充电，低 7 位是电量码；
        ///   电量码不大于 21 时百分比为 (码 − 1) × 5，否则即码本身（最多 100）。
        /// </summary>
        internal static bool ParseAerox3(byte[] reply, int length, out int level, out bool charging)
        {
            level = 0;
            charging = false;
            if (reply == null || length <= 0)
            {
                return false;
            }

            // The same report-id skip as in ParseRival3. After it, the echo byte 0xD2 and one
            // value byte must follow.
            int offset = reply[0] == 0x00 && length > 1 ? 1 : 0;
            if (length < offset + 2 || reply[offset] != 0xD2)
            {
                return false;
            }

            int value = reply[offset + 1];
            // The low 7 bits are the code and bit 7 is the charging flag; code 0 is rejected. For
            // example, value 0x8B gives code 11, so (11 − 1) × 5 = 50 percent, charging. Code 21
            // gives 100, and codes from 22 up are used directly, capped at 100.
            int code = value & 0x7F;
            if (code == 0)
            {
                return false;
            }
            level = code > 21 ? Math.Min(code, 100) : (code - 1) * 5;
            charging = (value & 0x80) != 0;
            return true;
        }
    }
}
