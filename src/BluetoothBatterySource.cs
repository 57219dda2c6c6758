/*
 * Finds Bluetooth audio and input devices and reads their battery percentage through the Windows
 * Runtime Bluetooth APIs. Discover runs three enumerations: connected classic devices, LE devices,
 * and GATT HID services. It filters each by class of device or name keywords, merges the results
 * by Bluetooth address through AddCandidate, and sorts them by name. Read opens an LE device by
 * address or id and tries the vendor reader first for headsets. It then reads the standard battery
 * service, mapping one, two or three levels to overall, left/right and case values. Every async
 * call goes through Wait with its own timeout, and Read's calls also share one overall deadline
 * through Remaining, so a slow step shortens the later ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace DeviceBattery
{
    /// <summary>
    /// An instance holds the vendor reader and its capability cache, so cached try-or-skip
    /// decisions last only as long as the same instance is reused across reads.
    /// </summary>
    internal sealed class BluetoothBatterySource
    {
        /// <summary>
        /// Standard 16-bit Bluetooth UUIDs expanded on the Bluetooth base UUID: battery service,
        /// battery level characteristic, user description descriptor and HID service. Read uses the
        /// first three, and Discover uses the HID one.
        /// </summary>
        private static readonly Guid BatteryServiceUuid = new Guid("0000180F-0000-1000-8000-00805F9B34FB");
        private static readonly Guid BatteryLevelUuid = new Guid("00002A19-0000-1000-8000-00805F9B34FB");
        private static readonly Guid UserDescriptionUuid = new Guid("00002901-0000-1000-8000-00805F9B34FB");
        private static readonly Guid HidServiceUuid = new Guid("00001812-0000-1000-8000-00805F9B34FB");
        /// <summary>
        /// Lowercase substrings that LooksLikeHeadset searches for in the lowered device name.
        /// Matching is plain substring search, so short entries such as "wh-" or "ch-" can match
        /// anywhere inside a longer name.
        /// </summary>
        private static readonly string[] HeadsetKeywords = new string[] {
"zg2","zhu","玄武","竹林鸟",
"headset", "headphone", "earbud", "earphone", "airpods", "buds", "freebuds",
"wh-", "wf-", "ch-", "soundcore", "jbl", "bose", "sony", "edifier",
"漫步者", "耳机", "耳麦", "arctis", "hyperx", "steelseries", "g435", "g733", "razer" };

        /// <summary>
        /// These are checked before HeadsetKeywords, so a name containing both an input-device word
        /// and a headset word is not treated as a headset.
        /// </summary>
        private static readonly string[] NotHeadsetKeywords = new string[] {
                "mouse", "keyboard", "鼠标", "键盘", "trackpad", "触摸板" };

        /// <summary>
        /// In the LE pass this list is consulted only when the name is neither headset-like nor
        /// keyboard-like. In the HID pass it alone decides mouse versus keyboard, with keyboard as
        /// the default.
        /// </summary>
        private static readonly string[] MouseKeywords = new string[] {
                "mouse", "鼠标", "mx master", "mx anywhere", "g304", "g502", "g pro", "viper",
                "deathadder", "basilisk", "orochi", "m720", "m590", "lift" };

        /// <summary>
        /// In the LE pass keyboard is tested before mouse, so a name matching both this list and
        /// MouseKeywords becomes a keyboard.
        /// </summary>
        private static readonly string[] KeyboardKeywords = new string[] {
                "keyboard", "键盘", "kbd", "keychron", "wooting", "nuphy", "mx keys", "k380", "k580",
                "k850", "60he", "68he", "75he", "win60", "win68", "aula", "狼蛛", "akko", "ducky",
                "leopold", "hhkb", "realforce", "filco", "varmilo", "iqunix", "royal kludge" };

        /// <summary>
        /// This state is shared across Read calls. TryAiroha reads its ServiceMissing flag right
        /// after TryRead, which relies on no other read running on this instance in between.
        /// </summary>
        private readonly AirohaBatterySource _airoha = new AirohaBatterySource();
        /// <summary>
        /// Keyed by device id or by a hex address string. It decides whether the vendor read is
        /// attempted and receives each outcome afterwards.
        /// </summary>
        private readonly AirohaCapabilityCache _airohaCache = new AirohaCapabilityCache();

        /// <summary>
        /// Never throws: failures end up in result.Error or in a log line. Each enumeration pass
        /// has its own catch, so one failing pass still lets the others contribute devices.
        /// </summary>
        public BluetoothDiscoveryResult Discover()
        {
            BluetoothDiscoveryResult result = new BluetoothDiscoveryResult();
            try
            {
                // Capped at 3.5 s. A null adapter means no Bluetooth hardware and is reported as a
                // known radio that is off.
                Windows.Devices.Bluetooth.BluetoothAdapter adapter = Wait(
                    Windows.Devices.Bluetooth.BluetoothAdapter.GetDefaultAsync(),
                    3500, "获取蓝牙适配器");
                if (adapter == null)
                {
                    result.RadioKnown = true;
                    result.RadioOn = false;
                    result.Error = "未找到蓝牙适配器";
                    return result;
                }
                try
                {
                    // A null radio leaves RadioOn false but does not stop discovery, because only
                    // a radio reported in a non-On state returns early.
                    Windows.Devices.Radios.Radio radio = Wait(adapter.GetRadioAsync(), 2500,
                        "读取蓝牙无线电状态");
                    result.RadioKnown = true;
                    result.RadioOn = radio != null &&
                        radio.State == Windows.Devices.Radios.RadioState.On;
                    if (radio != null && radio.State != Windows.Devices.Radios.RadioState.On)
                    {
                        result.Error = "蓝牙已关闭";
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    // If the radio state cannot be read, the radio is assumed on so that
                    // enumeration still proceeds.
                    Log.Warn("读取蓝牙无线电状态失败：" + ShortError(ex));
                    result.RadioKnown = true;
                    result.RadioOn = true;
                }

                // Keyed by Bluetooth address, so the same device found by several passes collapses
                // to one entry. Entries with address 0 are dropped by AddCandidate.
                Dictionary<ulong, BluetoothDeviceInfo> map = new Dictionary<ulong, BluetoothDeviceInfo>();

                // Connected classic Bluetooth devices (HFP headsets may report no battery).
                try
                {
                    // The selector limits the query to devices that are currently connected, so
                    // paired but disconnected classic devices are not listed by this pass.
                    string selector = Windows.Devices.Bluetooth.BluetoothDevice
                        .GetDeviceSelectorFromConnectionStatus(Windows.Devices.Bluetooth.BluetoothConnectionStatus.Connected);
                    Windows.Devices.Enumeration.DeviceInformationCollection entries = Wait(
                        Windows.Devices.Enumeration.DeviceInformation.FindAllAsync(selector),
                        4500, "枚举经典蓝牙设备");
                    foreach (Windows.Devices.Enumeration.DeviceInformation entry in entries)
                    {
                        try
                        {
                            Windows.Devices.Bluetooth.BluetoothDevice bt = Wait(
                                Windows.Devices.Bluetooth.BluetoothDevice.FromIdAsync(entry.Id),
                                2500, "打开经典蓝牙设备");
                            // FromIdAsync can yield null for an entry that is no longer available;
                            // that entry is skipped.
                            if (bt == null) continue;
                            try
                            {
                                string name = FirstNonEmpty(bt.Name, entry.Name);
                                bool audioClass = IsAudioClass(bt);
                                // Classic devices are kept only as headsets. An audio/video class
                                // of device or a headset-like name is required, so classic
                                // keyboards and mice are excluded here.
                                if (!audioClass && !LooksLikeHeadset(name)) continue;
                                BluetoothDeviceInfo info = new BluetoothDeviceInfo();
                                info.DeviceId = entry.Id;
                                // The name falls back from the device to the enumeration entry,
                                // and then to a fixed default label.
                                info.Name = string.IsNullOrEmpty(name) ? "蓝牙耳机" : name;
                                info.Address = bt.BluetoothAddress;
                                info.Connected = bt.ConnectionStatus ==
                                    Windows.Devices.Bluetooth.BluetoothConnectionStatus.Connected;
                                info.Transport = TransportKind.BluetoothClassic;
                                info.AudioDevice = audioClass;
                                info.AddressHash = Log.HashAddress(info.Address);
                                // prefer is false, so a classic entry never replaces one already
                                // stored for the same address.
                                AddCandidate(map, info, false);
                            }
                            finally
                            {
                                // Disposal sits in finally so that the early continue for
                                // non-audio devices still releases the device.
                                bt.Dispose();
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Debug("经典蓝牙设备枚举跳过：" + ShortError(ex));
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn("经典蓝牙枚举失败：" + ShortError(ex));
                }

                // Paired or connected BLE devices. Enumeration of paired devices may be
                // possible even when the device is closed; GATT reading still needs it on.
                try
                {
                    // Name filtering happens before FromIdAsync, so devices with unmatched or
                    // empty names are skipped without ever being opened.
                    string selector = Windows.Devices.Bluetooth.BluetoothLEDevice.GetDeviceSelector();
                    Windows.Devices.Enumeration.DeviceInformationCollection entries = Wait(
                        Windows.Devices.Enumeration.DeviceInformation.FindAllAsync(selector),
                        4500, "枚举蓝牙 LE 设备");
                    foreach (Windows.Devices.Enumeration.DeviceInformation entry in entries)
                    {
                        try
                        {
                            string name = entry.Name;
                            bool likelyHeadset = LooksLikeHeadset(name);
                            // The three flags are mutually exclusive, with precedence headset,
                            // then keyboard, then mouse. For example, a name containing both
                            // "keyboard" and "mouse" hits NotHeadsetKeywords, fails the headset
                            // test, and becomes a keyboard.
                            bool likelyKeyboard = !likelyHeadset && LooksLikeKeyboard(name);
                            bool likelyMouse = !likelyHeadset && !likelyKeyboard && LooksLikeMouse(name);
                            if (!likelyHeadset && !likelyKeyboard && !likelyMouse) continue;
                            Windows.Devices.Bluetooth.BluetoothLEDevice ble = Wait(
                                Windows.Devices.Bluetooth.BluetoothLEDevice.FromIdAsync(entry.Id),
                                2500, "打开蓝牙 LE 设备");
                            if (ble == null) continue;
                            try
                            {
                                BluetoothDeviceInfo info = new BluetoothDeviceInfo();
                                info.DeviceId = entry.Id;
                                info.Name = string.IsNullOrEmpty(name) ? (likelyKeyboard ? "蓝牙键盘" : (likelyMouse ? "蓝牙鼠标" : "蓝牙耳机")) : name;
                                info.Address = ble.BluetoothAddress;
                                info.Connected = ble.ConnectionStatus ==
                                    Windows.Devices.Bluetooth.BluetoothConnectionStatus.Connected;
                                info.Transport = TransportKind.BluetoothLe;
                                info.Category = likelyKeyboard ? DeviceCategory.Keyboard
                                    : (likelyMouse ? DeviceCategory.Mouse : DeviceCategory.Headset);
                                // Here AudioDevice comes from the name heuristic, not from the
                                // class of device as in the classic pass.
                                info.AudioDevice = likelyHeadset;
                                info.AddressHash = Log.HashAddress(info.Address);
                                // prefer is true, so this LE entry can replace a stored classic
                                // entry for the same address when AddCandidate's connection rule
                                // allows it.
                                AddCandidate(map, info, true);
                            }
                            finally
                            {
                                ble.Dispose();
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Debug("蓝牙 LE 设备枚举跳过：" + ShortError(ex));
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn("蓝牙 LE 枚举失败：" + ShortError(ex));
                }

                // Connected BLE HID devices are only accepted as mouse/keyboard. Do not
                // add arbitrary HID devices that cause Windows notification false positives.
                try
                {
                    // Each matching entry is opened as an LE device and is kept only while
                    // connected.
                    string hidSelector = Windows.Devices.Bluetooth.GenericAttributeProfile.GattDeviceService
                        .GetDeviceSelectorFromUuid(HidServiceUuid);
                    Windows.Devices.Enumeration.DeviceInformationCollection entries = Wait(
                        Windows.Devices.Enumeration.DeviceInformation.FindAllAsync(hidSelector),
                        3500, "枚举蓝牙 HID 设备");
                    foreach (Windows.Devices.Enumeration.DeviceInformation entry in entries)
                    {
                        try
                        {
                            Windows.Devices.Bluetooth.BluetoothLEDevice ble = Wait(
                                Windows.Devices.Bluetooth.BluetoothLEDevice.FromIdAsync(entry.Id),
                                2000, "打开蓝牙 HID 设备");
                            if (ble == null) continue;
                            try
                            {
                                // The continue here, like the ones below, still disposes ble
                                // through finally.
                                if (ble.ConnectionStatus != Windows.Devices.Bluetooth.BluetoothConnectionStatus.Connected) continue;
                                string name = FirstNonEmpty(ble.Name, entry.Name);
                                // Headset-named HID devices are skipped; only the classic and LE
                                // passes can list them.
                                if (LooksLikeHeadset(name)) continue;
                                bool likelyMouse = LooksLikeMouse(name);
                                BluetoothDeviceInfo info = new BluetoothDeviceInfo();
                                info.DeviceId = entry.Id;
                                // Anything that is not mouse-like is treated as a keyboard,
                                // including names that match neither list. For example, an unnamed
                                // HID device becomes a keyboard with the default keyboard label.
                                info.Name = string.IsNullOrEmpty(name) ? (likelyMouse ? "蓝牙鼠标" : "蓝牙键盘") : name;
                                info.Address = ble.BluetoothAddress;
                                // Fixed to true because the connection status was already checked
                                // above.
                                info.Connected = true;
                                info.Transport = TransportKind.BluetoothLe;
                                info.Category = likelyMouse ? DeviceCategory.Mouse : DeviceCategory.Keyboard;
                                info.AddressHash = Log.HashAddress(info.Address);
                                AddCandidate(map, info, true);
                            }
                            finally { ble.Dispose(); }
                        }
                        catch (Exception ex)
                        {
                            Log.Debug("蓝牙 HID 设备枚举跳过：" + ShortError(ex));
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn("蓝牙 HID 枚举失败：" + ShortError(ex));
                }

                // Dictionary order has no meaning here, so the list is sorted afterwards by name,
                // case-insensitively in the current culture.
                foreach (KeyValuePair<ulong, BluetoothDeviceInfo> kv in map)
                {
                    result.Devices.Add(kv.Value);
                }
                result.Devices.Sort(delegate(BluetoothDeviceInfo a, BluetoothDeviceInfo b)
                {
                    return string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
                });
            }
            catch (Exception ex)
            {
                // This outer catch covers the adapter lookup and anything that falls outside the
                // per-pass handlers.
                result.Error = ShortError(ex);
                Log.Warn("蓝牙设备发现失败：" + result.Error);
            }
            return result;
        }

        /// <summary>
        /// Always returns a BatteryReading, with Error set when no level is obtained. timeoutMs
        /// bounds the whole call through one deadline, and a TimeoutException reaching the outer
        /// handler ends the read with a timeout message.
        /// </summary>
        public BatteryReading Read(DeviceState device, int timeoutMs)
        {
            BatteryReading reading = new BatteryReading();
            reading.Source = BatterySourceKind.BleGatt;
            reading.Timestamp = DateTime.Now;
            bool airohaAttempted = false;
            if (device == null)
            {
                reading.Error = "设备为空";
                return reading;
            }
            // Classic devices return without anything being opened: DeviceFound is true, but no
            // percentage is set.
            if (device.Transport == TransportKind.BluetoothClassic)
            {
                reading.DeviceFound = true;
                reading.Error = "经典蓝牙（HFP）电量暂不可读，请改用蓝牙 LE 或厂商驱动";
                return reading;
            }

            Windows.Devices.Bluetooth.BluetoothLEDevice ble = null;
            // This deadline is shared: each later Wait gets min(time left, timeoutMs), and
            // Remaining throws TimeoutException once the deadline has passed.
            DateTime deadline = DateTime.Now.AddMilliseconds(timeoutMs);
            try
            {
                // The address lookup is tried first, and 0 means no address is known. The id
                // lookup runs only when the address path yields null.
                if (device.BluetoothAddress != 0UL)
                {
                    ble = Wait(Windows.Devices.Bluetooth.BluetoothLEDevice
                        .FromBluetoothAddressAsync(device.BluetoothAddress),
                        Remaining(deadline, timeoutMs), "按地址连接蓝牙设备");
                }
                if (ble == null && !string.IsNullOrEmpty(device.BluetoothDeviceId))
                {
                    ble = Wait(Windows.Devices.Bluetooth.BluetoothLEDevice.FromIdAsync(device.BluetoothDeviceId),
                        Remaining(deadline, timeoutMs), "连接蓝牙设备");
                }
                if (ble == null)
                {
                    reading.Error = "蓝牙设备当前不可用";
                    return reading;
                }
                reading.DeviceFound = true;

                // Headsets try the vendor reader before the standard service. Any filled value
                // (overall, left, right or case) ends the read right there.
                if (device.Category == DeviceCategory.Headset)
                {
                    airohaAttempted = true;
                    TryAiroha(ble, device, deadline, timeoutMs, reading);
                    if (reading.HasPercent || reading.LeftPercent.HasValue
                        || reading.RightPercent.HasValue || reading.CasePercent.HasValue)
                    {
                        return reading;
                    }
                }

                // Uncached mode queries the device itself rather than the system's cached GATT
                // data, so the result reflects the device's current state.
                Windows.Devices.Bluetooth.GenericAttributeProfile.GattDeviceServicesResult servicesResult = Wait(
                    ble.GetGattServicesForUuidAsync(BatteryServiceUuid,
                        Windows.Devices.Bluetooth.BluetoothCacheMode.Uncached),
                    Remaining(deadline, timeoutMs), "读取电量服务");
                if (servicesResult == null
                    || servicesResult.Status != Windows.Devices.Bluetooth.GenericAttributeProfile.GattCommunicationStatus.Success
                    || servicesResult.Services == null || servicesResult.Services.Count == 0)
                {
                    if (!airohaAttempted)
                    {
                        airohaAttempted = true;
                        TryAiroha(ble, device, deadline, timeoutMs, reading);
                    }
                    if (reading.HasPercent || reading.LeftPercent.HasValue || reading.RightPercent.HasValue || reading.CasePercent.HasValue)
                    {
                        return reading;
                    }
                    // The message separates a failed or absent response (status text, or a
                    // no-response text for null) from a successful query that found no battery
                    // service.
                    reading.Error = servicesResult == null || servicesResult.Status !=
                        Windows.Devices.Bluetooth.GenericAttributeProfile.GattCommunicationStatus.Success
                        ? "无法读取电量服务：" + (servicesResult == null
                            ? "无响应" : servicesResult.Status.ToString())
                        : "设备未暴露标准电量服务（0x180F）";
                    return reading;
                }

                // Both lists are filled in the same order, with one entry per accepted
                // characteristic across all battery service instances, so index i in each refers
                // to the same level.
                List<int> values = new List<int>();
                List<string> labels = new List<string>();
                foreach (Windows.Devices.Bluetooth.GenericAttributeProfile.GattDeviceService service in servicesResult.Services)
                {
                    try
                    {
                        Windows.Devices.Bluetooth.GenericAttributeProfile.GattCharacteristicsResult charsResult = Wait(
                            service.GetCharacteristicsForUuidAsync(BatteryLevelUuid,
                                Windows.Devices.Bluetooth.BluetoothCacheMode.Uncached),
                            Remaining(deadline, timeoutMs), "读取电量特征");
                        // A service whose characteristic query fails is skipped but still disposed
                        // through finally.
                        if (charsResult == null
                            || charsResult.Status != Windows.Devices.Bluetooth.GenericAttributeProfile.GattCommunicationStatus.Success
                            || charsResult.Characteristics == null) continue;
                        foreach (Windows.Devices.Bluetooth.GenericAttributeProfile.GattCharacteristic characteristic in
                            charsResult.Characteristics)
                        {
                            try
                            {
                                Windows.Devices.Bluetooth.GenericAttributeProfile.GattReadResult readResult = Wait(
                                    characteristic.ReadValueAsync(Windows.Devices.Bluetooth.BluetoothCacheMode.Uncached),
                                    Remaining(deadline, timeoutMs), "读取电量值");
                                if (readResult == null
                                    || readResult.Status != Windows.Devices.Bluetooth.GenericAttributeProfile.GattCommunicationStatus.Success
                                    || readResult.Value == null || readResult.Value.Length < 1) continue;
                                Windows.Storage.Streams.DataReader reader = Windows.Storage.Streams.DataReader
                                    .FromBuffer(readResult.Value);
                                // Only the first byte is used, because the standard battery level
                                // characteristic is a single unsigned byte holding a percentage.
                                byte value = reader.ReadByte();
                                // Only bytes 0 through 100 are kept as percentages. Out-of-range
                                // values are ignored, and a label is read only for accepted
                                // values; a label whose read times out is added as null, so
                                // values and labels stay index-aligned.
                                if (value <= 100)
                                {
                                    values.Add(value);
                                    string label = null;
                                    try { label = ReadUserDescription(characteristic, deadline); }
                                    finally { labels.Add(label); }
                                }
                            }
                            catch (Exception ex)
                            {
                                // A TimeoutException from this read or from ReadUserDescription is
                                // also caught here, so an expired deadline skips the remaining
                                // characteristics one by one. The next service's characteristic
                                // query lies outside this catch and throws to the outer timeout
                                // handler. After the last service, any values already collected
                                // are still used.
                                Log.Debug("读取电量特征失败：" + ShortError(ex));
                            }
                        }
                    }
                    finally
                    {
                        // Each service object is disposed whether or not its characteristics could
                        // be read.
                        service.Dispose();
                    }
                }

                if (values.Count == 0)
                {
                    if (!airohaAttempted)
                    {
                        airohaAttempted = true;
                        TryAiroha(ble, device, deadline, timeoutMs, reading);
                    }
                    if (reading.HasPercent || reading.LeftPercent.HasValue || reading.RightPercent.HasValue || reading.CasePercent.HasValue)
                    {
                        return reading;
                    }
                    // Reached when battery characteristics exist but every read failed or returned
                    // a byte above 100.
                    reading.Error = "电量特征存在，但没有读到有效值";
                    return reading;
                }

                // By default the first value is the overall percentage. The branches below
                // reinterpret it when there is a case label or more than one value.
                reading.Percent = values[0];
                reading.Confidence = ReadingConfidence.High;
                reading.Source = BatterySourceKind.BleGatt;
                // Set to null because the standard battery level characteristic carries no
                // charging flag.
                reading.Charging = null;
                // Raw keeps every accepted value in read order, for example "80,75,40" for three
                // characteristics.
                reading.Raw = string.Join(",", values.ConvertAll(
                    delegate(int v) { return v.ToString(CultureInfo.InvariantCulture); }).ToArray());
                reading.Timestamp = DateTime.Now;

                if (values.Count == 1)
                {
                    // A single value labelled as the case moves to CasePercent and Percent is
                    // cleared, so the reading carries both the case value and an Error.
                    if (LooksLikeCase(labels[0]))
                    {
                        reading.CasePercent = values[0];
                        reading.Percent = null;
                        reading.Error = "只读到充电盒电量，未读到耳机本机电量";
                    }
                }
                else
                {
                    // With two or more values, position decides first: value 0 is left, value 1 is
                    // right, value 2 is the case, and Percent is the lower earbud. For example,
                    // values 80, 75, 40 give left 80, right 75, case 40 and Percent 75.
                    reading.LeftPercent = values[0];
                    reading.RightPercent = values[1];
                    reading.Percent = Math.Min(values[0], values[1]);
                    if (values.Count >= 3)
                    {
                        reading.CasePercent = values[2];
                    }
                    // Labels can override position. With labels null, "Right", "Left" and values
                    // 80, 75, 40, left becomes 40 and right 75, so Percent is 40. CasePercent
                    // still stays at values[2].
                    int leftIndex = IndexOfLabel(labels, "left", "左");
                    int rightIndex = IndexOfLabel(labels, "right", "右");
                    // Both indices must be found and distinct. IndexOfLabel returns the first
                    // match, so a label containing both words counts for whichever search finds
                    // it.
                    if (leftIndex >= 0 && rightIndex >= 0 && leftIndex != rightIndex
                        && leftIndex < values.Count && rightIndex < values.Count)
                    {
                        reading.LeftPercent = values[leftIndex];
                        reading.RightPercent = values[rightIndex];
                        reading.Percent = Math.Min(reading.LeftPercent.Value, reading.RightPercent.Value);
                    }
                }
                if (!airohaAttempted)
                {
                    bool dualMissing = !reading.LeftPercent.HasValue || !reading.RightPercent.HasValue;
                    if (dualMissing)
                    {
                        airohaAttempted = true;
                        TryAiroha(ble, device, deadline, timeoutMs, reading);
                    }
                }
                return reading;
            }
            catch (TimeoutException)
            {
                // Raised by Wait or Remaining anywhere outside the per-characteristic catch. The
                // reading keeps any fields that were set before the timeout.
                reading.Error = "蓝牙读取超时（设备可能被其它连接占用）";
                return reading;
            }
            catch (Exception ex)
            {
                reading.Error = "蓝牙读取失败：" + ShortError(ex);
                return reading;
            }
            finally
            {
                if (ble != null)
                {
                    // Dispose errors are swallowed so that they cannot replace the reading being
                    // returned.
                    try { ble.Dispose(); } catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Runs the vendor reader only for headsets, only with at least 300 ms left, capped at 5 s,
        /// and only when the capability cache allows it for this key. The outcome is recorded in
        /// the cache, and true means the reader filled the reading.
        /// </summary>
        private bool TryAiroha(Windows.Devices.Bluetooth.BluetoothLEDevice ble,
            DeviceState device, DateTime deadline, int timeoutMs, BatteryReading reading)
        {
            if (ble == null || device == null || reading == null) return false;
            if (device.Category != DeviceCategory.Headset) return false;
            int budget = Remaining(deadline, timeoutMs);
            if (budget < 300) return false;
            budget = Math.Min(budget, 5000);
            // The cache key prefers the device id. Otherwise it uses the address as 12 uppercase
            // hex digits; for example, address 0x1A2B3C4D5E6F gives "bt:1A2B3C4D5E6F".
            string cacheKey = !string.IsNullOrEmpty(device.Id) ? device.Id : "bt:" + device.BluetoothAddress.ToString("X12", CultureInfo.InvariantCulture);
            DateTime now = DateTime.Now;
            if (!_airohaCache.ShouldTry(cacheKey, now))
            {
                Log.Debug("Airoha 能力缓存：暂时跳过 " + cacheKey);
                return false;
            }
            bool ok = _airoha.TryRead(ble, budget, reading);
            // A missing vendor service is recorded as NotSupported, separately from other failures,
            // so the cache can treat the two outcomes differently.
            AirohaReadOutcome outcome = ok ? AirohaReadOutcome.Success
                : (_airoha.ServiceMissing ? AirohaReadOutcome.NotSupported : AirohaReadOutcome.Failed);
            _airohaCache.Record(cacheKey, outcome, DateTime.Now);
            if (ok)
            {
                reading.DeviceFound = true;
                Log.Debug("Airoha 厂商电量读取成功：" + reading.Raw);
                return true;
            }
            Log.Debug("Airoha 厂商电量读取跳过/失败：" + outcome + " " + cacheKey);
            return false;
        }

        /// <summary>
        /// Returns the first user description descriptor as UTF-8 text trimmed of NUL and space
        /// characters, or null on any failure except a timeout. Each call is capped at 1.5 s but
        /// never runs past the shared deadline, and TimeoutException is rethrown so the caller
        /// still sees it.
        /// </summary>
        private static string ReadUserDescription(Windows.Devices.Bluetooth.GenericAttributeProfile.GattCharacteristic characteristic, DateTime deadline)
        {
            try
            {
                Windows.Devices.Bluetooth.GenericAttributeProfile.GattDescriptorsResult result = Wait(
                    characteristic.GetDescriptorsForUuidAsync(UserDescriptionUuid,
                        Windows.Devices.Bluetooth.BluetoothCacheMode.Uncached),
                    Remaining(deadline, 1500), "读取电量描述");
                if (result == null
                    || result.Status != Windows.Devices.Bluetooth.GenericAttributeProfile.GattCommunicationStatus.Success
                    || result.Descriptors == null || result.Descriptors.Count == 0) return null;
                Windows.Devices.Bluetooth.GenericAttributeProfile.GattDescriptor descriptor = result.Descriptors[0];
                Windows.Devices.Bluetooth.GenericAttributeProfile.GattReadResult readResult = Wait(
                    descriptor.ReadValueAsync(Windows.Devices.Bluetooth.BluetoothCacheMode.Uncached),
                    Remaining(deadline, 1500), "读取电量描述值");
                if (readResult == null
                    || readResult.Status != Windows.Devices.Bluetooth.GenericAttributeProfile.GattCommunicationStatus.Success
                    || readResult.Value == null || readResult.Value.Length == 0) return null;
                Windows.Storage.Streams.DataReader reader = Windows.Storage.Streams.DataReader.FromBuffer(readResult.Value);
                byte[] bytes = new byte[readResult.Value.Length];
                reader.ReadBytes(bytes);
                string text = System.Text.Encoding.UTF8.GetString(bytes);
                return text.Trim('\0', ' ');
            }
            catch (TimeoutException)
            {
                throw;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the index of the first non-empty label that contains the English word (ignoring
        /// case) or the given Chinese character (ordinal), or -1. Null labels are skipped, which is
        /// how failed descriptor reads drop out.
        /// </summary>
        private static int IndexOfLabel(List<string> labels, string english, string chinese)
        {
            for (int i = 0; i < labels.Count; i++)
            {
                string label = labels[i];
                if (string.IsNullOrEmpty(label)) continue;
                if (label.IndexOf(english, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    label.IndexOf(chinese, StringComparison.Ordinal) >= 0) return i;
            }
            return -1;
        }

        /// <summary>
        /// Uses the same substring style as IndexOfLabel; a null or empty label never counts as the
        /// case.
        /// </summary>
        private static bool LooksLikeCase(string label)
        {
            if (string.IsNullOrEmpty(label)) return false;
            return label.IndexOf("case", StringComparison.OrdinalIgnoreCase) >= 0 ||
                label.IndexOf("盒", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Stores the first candidate for each nonzero address. A later candidate replaces it only
        /// when prefer is true, the stored entry is not LE, and the swap does not trade a connected
        /// entry for a disconnected one. For example, stored classic connected plus new LE
        /// disconnected keeps the classic entry, while stored classic disconnected plus new LE
        /// disconnected replaces it. A stored LE entry is never replaced, so the LE pass wins over
        /// the HID pass.
        /// </summary>
        private static void AddCandidate(Dictionary<ulong, BluetoothDeviceInfo> map,
            BluetoothDeviceInfo candidate, bool prefer)
        {
            if (candidate.Address == 0UL) return;
            BluetoothDeviceInfo existing;
            if (!map.TryGetValue(candidate.Address, out existing))
            {
                map[candidate.Address] = candidate;
                return;
            }
            // One physical device can expose both classic and LE entries. Showing one is
            // less confusing. Prefer LE when its GATT battery service may be readable.
            if (prefer && existing.Transport != TransportKind.BluetoothLe)
            {
                if (candidate.Connected || !existing.Connected)
                {
                    map[candidate.Address] = candidate;
                }
            }
        }

        /// <summary>
        /// Any exception while reading the class of device yields false, so that device falls back
        /// to the name test in Discover.
        /// </summary>
        private static bool IsAudioClass(Windows.Devices.Bluetooth.BluetoothDevice device)
        {
            try
            {
                // Windows.Devices.Bluetooth.BluetoothMajorClass.AudioVideo. The CLR
                // projection may be a plain enum, so avoid referencing that type directly.
                return Convert.ToInt32(device.ClassOfDevice.MajorClass,
                    CultureInfo.InvariantCulture) == 4;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Lowers the name with invariant rules, rejects it on any NotHeadsetKeywords substring,
        /// and then accepts it on any HeadsetKeywords substring. For example, a name containing
        /// both "headset" and "keyboard" returns false.
        /// </summary>
        private static bool LooksLikeHeadset(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string lower = name.ToLowerInvariant();
            foreach (string reject in NotHeadsetKeywords)
            {
                if (lower.IndexOf(reject, StringComparison.Ordinal) >= 0) return false;
            }
            foreach (string keyword in HeadsetKeywords)
            {
                if (lower.IndexOf(keyword, StringComparison.Ordinal) >= 0) return true;
            }
            return false;
        }


        /// <summary>
        /// A plain substring match against KeyboardKeywords with no rejection list, so an entry
        /// like "kbd" matches anywhere in the lowered name.
        /// </summary>
        private static bool LooksLikeKeyboard(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string lower = name.ToLowerInvariant();
            foreach (string keyword in KeyboardKeywords)
            {
                if (lower.IndexOf(keyword, StringComparison.Ordinal) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the same substring scheme as LooksLikeKeyboard, over MouseKeywords; a null or empty
        /// name is never a mouse.
        /// </summary>
        private static bool LooksLikeMouse(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string lower = name.ToLowerInvariant();
            foreach (string keyword in MouseKeywords)
            {
                if (lower.IndexOf(keyword, StringComparison.Ordinal) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Only null and empty strings count as missing, so a whitespace-only first name is
        /// returned as it is.
        /// </summary>
        private static string FirstNonEmpty(string first, string second)
        {
            if (!string.IsNullOrEmpty(first)) return first;
            return second;
        }

        /// <summary>
        /// Unwraps one level of AggregateException, which Task.Result throws in Wait, so logs show
        /// the inner exception's type and message rather than the wrapper's.
        /// </summary>
        private static string ShortError(Exception ex)
        {
            if (ex == null) return "未知错误";
            AggregateException aggregate = ex as AggregateException;
            if (aggregate != null && aggregate.InnerException != null)
            {
                return aggregate.InnerException.GetType().Name + ": " + aggregate.InnerException.Message;
            }
            return ex.GetType().Name + ": " + ex.Message;
        }

        /// <summary>
        /// Returns the milliseconds left until the deadline, capped at max, and throws
        /// TimeoutException once the deadline is reached. For example, 2,000 ms left with max 1500
        /// gives 1500, and 400 ms left gives 400.
        /// </summary>
        private static int Remaining(DateTime deadline, int max)
        {
            int left = (int)(deadline - DateTime.Now).TotalMilliseconds;
            if (left <= 0) throw new TimeoutException("蓝牙读取总超时");
            return Math.Min(left, max);
        }

        /// <summary>
        /// Blocks the calling thread on a WinRT operation converted to a Task. On timeout it throws
        /// TimeoutException without cancelling the operation, and a failed operation surfaces as an
        /// AggregateException from Result.
        /// </summary>
        private static T Wait<T>(Windows.Foundation.IAsyncOperation<T> operation, int timeoutMs,
            string what)
        {
            if (operation == null)
            {
                throw new InvalidOperationException(what + "：操作为空");
            }
            Task<T> task = operation.AsTask();
            if (!task.Wait(timeoutMs))
            {
                throw new TimeoutException(what + " 超时");
            }
            return task.Result;
        }
    }
}
