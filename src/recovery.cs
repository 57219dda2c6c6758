/*
 * Decides which battery-tracked devices are shown and which one the tray displays, picks
 * low-battery warning thresholds, and keeps a redacted, rotating, duplicate-suppressed log file.
 * DeviceState and BatteryReading hold per-device data, and BatterySnapshot groups devices with the
 * Bluetooth radio status. DeviceVisibility filters a snapshot, and TrayDeviceSelector builds on
 * that filter to choose one device. LowBatteryPolicy.ChooseLevel and MarkWarned share one
 * warnedLevels set, so a level chosen once is not chosen again while it stays in that set. Log
 * serializes all writes behind one lock, and RunSession leaves a marker file during a run so the
 * next start can tell that the previous run never reached MarkCleanExit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DeviceBattery
{
    internal static class DeviceVisibility
    {
        /// <summary>
        /// Error and Unsupported statuses still count as connected here; Unsupported devices are
        /// filtered out later by IsDisplayable. A null device gives false.
        /// </summary>
        public static bool IsConnected(DeviceState device)
        {
            if (device == null || !device.Connected) return false;
            return device.Status != DeviceStatus.Offline
                && device.Status != DeviceStatus.BluetoothOff
                && device.Status != DeviceStatus.Sleeping
                && device.Status != DeviceStatus.Stale;
        }

        /// <summary>
        /// Connection is checked first, so ForceVisible can show a device without battery support
        /// or with Unsupported status, but never a disconnected one.
        /// </summary>
        public static bool IsDisplayable(DeviceState device)
        {
            if (!IsConnected(device)) return false;
            if (device.ForceVisible) return true;
            if (!device.BatterySupported) return false;
            if (device.Status == DeviceStatus.Unsupported) return false;
            return true;
        }

        /// <summary>
        /// Returns a new list holding the same DeviceState instances in snapshot order; a null
        /// snapshot gives an empty list rather than null.
        /// </summary>
        public static List<DeviceState> ConnectedDevices(BatterySnapshot snapshot)
        {
            List<DeviceState> result = new List<DeviceState>();
            if (snapshot == null) return result;
            for (int i = 0; i < snapshot.Devices.Count; i++)
            {
                if (IsDisplayable(snapshot.Devices[i])) result.Add(snapshot.Devices[i]);
            }
            return result;
        }

        /// <summary>
        /// Builds a filtered copy that keeps the capture time and radio fields and counts each
        /// non-displayable device in HiddenDeviceCount, so the number left out survives the
        /// filtering. The device objects are shared with the source, not cloned, so edits through
        /// either snapshot affect both. A null source yields an empty snapshot whose CapturedAt is
        /// the current time.
        /// </summary>
        public static BatterySnapshot ConnectedSnapshot(BatterySnapshot source)
        {
            BatterySnapshot result = new BatterySnapshot();
            if (source == null) return result;
            result.CapturedAt = source.CapturedAt;
            result.BluetoothRadioOn = source.BluetoothRadioOn;
            result.BluetoothRadioKnown = source.BluetoothRadioKnown;
            result.BluetoothError = source.BluetoothError;
            for (int i = 0; i < source.Devices.Count; i++)
            {
                DeviceState device = source.Devices[i];
                if (IsDisplayable(device)) result.Devices.Add(device);
                else result.HiddenDeviceCount++;
            }
            return result;
        }
    }

    internal static class Log
    {
        /// <summary>
        /// Size limit of 1 MiB, checked before each append; only a file already larger than this is
        /// rotated, so the live file can exceed it by one line.
        /// </summary>
        private const long MaxBytes = 1024L * 1024L;
        /// <summary>
        /// Window in seconds during which repeats of the last line are counted instead of written.
        /// </summary>
        internal const int DuplicateSuppressSeconds = 600;
        /// <summary>
        /// Guards all the mutable static state below; Write, Clear and ResetForTests all take it.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Set once the week-old file cleanup has run or after Clear, and never reset, so cleanup
        /// runs at most once per process.
        /// </summary>
        private static bool _cleaned;
        /// <summary>
        /// Level plus redacted text of the last written line, used as the comparison key for
        /// duplicate suppression.
        /// </summary>
        private static string _lastKey;
        /// <summary>
        /// Time the last line or repeat summary was written; the suppression window is measured
        /// from here.
        /// </summary>
        private static DateTime _lastKeyTime = DateTime.MinValue;
        private static int _duplicateCount;
        /// <summary>
        /// Matches six hex pairs joined by colons or hyphens, the usual written form of a Bluetooth
        /// or network address.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex MacPattern = new System.Text.RegularExpressions.Regex(
            @"\b(?:[0-9A-Fa-f]{2}[:-]){5}[0-9A-Fa-f]{2}\b",
            System.Text.RegularExpressions.RegexOptions.Compiled);
        /// <summary>
        /// Matches a run of exactly 12 hex digits containing at least one letter A–F; the letter
        /// lookahead keeps all-digit runs, such as 12-digit numbers, unredacted.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex BareMacPattern = new System.Text.RegularExpressions.Regex(
            @"\b(?=[0-9A-Fa-f]{12}\b)(?=[0-9A-Fa-f]*[A-Fa-f])[0-9A-Fa-f]{12}\b",
            System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// When set, replaces the default per-user log folder; null or empty means the default is
        /// used.
        /// </summary>
        internal static string DirectoryOverride { get; set; }

        public static string DirectoryPath
        {
            // Each read creates the folder; if that fails, logging falls back to the application's
            // base directory instead of throwing.
            get
            {
                string dir = DirectoryOverride;
                if (string.IsNullOrEmpty(dir))
                {
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DeviceBatteryTray", "logs");
                }
                try { Directory.CreateDirectory(dir); return dir; }
                catch (Exception) { return AppDomain.CurrentDomain.BaseDirectory; }
            }
        }

        /// <summary>
        /// Backups and deletions are all derived from this name with a suffix and matched with the
        /// pattern tray.log*.
        /// </summary>
        public static string FilePath
        {
            get { return Path.Combine(DirectoryPath, "tray.log"); }
        }

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Warn(string message)
        {
            Write("WARN", message);
        }

        public static void Error(string message)
        {
            Write("ERROR", message);
        }

        /// <summary>
        /// Debug lines are written only when settings are loaded and DetailedDiagnostics is on;
        /// otherwise the message is dropped before any locking or redaction.
        /// </summary>
        public static void Debug(string message)
        {
            if (AppSettings.Current != null && AppSettings.Current.DetailedDiagnostics) Write("DEBUG", message);
        }

        /// <summary>
        /// Gives a short stable identifier for a Bluetooth address so logs can tell devices apart
        /// without printing the address: it is formatted as 12 uppercase hex digits, hashed with
        /// SHA-1, and the first 4 hash bytes become 8 lowercase hex characters. The same address
        /// always yields the same 8 characters; any failure yields "unknown".
        /// </summary>
        public static string HashAddress(ulong address)
        {
            try
            {
                byte[] raw = Encoding.UTF8.GetBytes(address.ToString("X12", CultureInfo.InvariantCulture));
                using (SHA1 sha = SHA1.Create())
                {
                    byte[] hash = sha.ComputeHash(raw);
                    StringBuilder sb = new StringBuilder(10);
                    for (int i = 0; i < 4; i++) sb.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
                    return sb.ToString();
                }
            }
            catch (Exception) { return "unknown"; }
        }

        /// <summary>
        /// Separator-style addresses are replaced first, then bare 12-digit ones, so both
        /// "AA:BB:CC:DD:EE:FF" and "AABBCCDDEEFF" become [MAC]. Null or empty input comes back as
        /// is, and a regex failure returns the text unredacted rather than dropping the message.
        /// </summary>
        public static string Redact(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            try
            {
                string withSeparators = MacPattern.Replace(text, "[MAC]");
                return BareMacPattern.Replace(withSeparators, "[MAC]");
            }
            catch (Exception) { return text; }
        }

        /// <summary>
        /// Clears duplicate tracking only; log files and the cleanup flag are left untouched.
        /// </summary>
        internal static void ResetForTests()
        {
            lock (Gate) { _lastKey = null; _lastKeyTime = DateTime.MinValue; _duplicateCount = 0; }
        }

        /// <summary>
        /// Deletes the live log and every backup under the same lock as Write, then resets
        /// duplicate tracking so the next message is written even if it repeats the last one.
        /// _cleaned is set so the startup cleanup does not run afterwards. On failure the exception
        /// message is returned, and files deleted before the failure stay deleted.
        /// </summary>
        public static bool Clear(out string error)
        {
            lock (Gate)
            {
                error = null;
                try
                {
                    string dir = DirectoryPath;
                    foreach (string path in Directory.GetFiles(dir, "tray.log*")) File.Delete(path);
                    _cleaned = true;
                    _lastKey = null;
                    _lastKeyTime = DateTime.MinValue;
                    _duplicateCount = 0;
                    return true;
                }
                catch (Exception ex) { error = ex.Message; return false; }
            }
        }

        /// <summary>
        /// All writing happens inside one lock, and every exception is swallowed so a logging
        /// problem never reaches the caller.
        /// </summary>
        private static void Write(string level, string message)
        {
            try
            {
                lock (Gate)
                {
                    // The first write of the process removes week-old log files; the flag is set
                    // before the call, so a failing cleanup is not retried.
                    if (!_cleaned)
                    {
                        _cleaned = true;
                        CleanupOldFiles();
                    }
                    string path = FilePath;
                    string parent = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                    DateTime now = DateTime.Now;
                    // Redaction happens before the key is built, so two messages that differ only
                    // in an address count as duplicates.
                    string redacted = Redact(message);
                    string key = level + "\x01" + redacted;
                    // A repeat of the last line is counted, and while repeats continue at most one
                    // summary line is written per 600-second window. Example: a message written at
                    // 12:00:00 and repeated every 10 seconds stays silent until the repeat at
                    // 12:10:00, which writes a summary with count 60, resets the count and
                    // restarts the window.
                    if (string.Equals(_lastKey, key, StringComparison.Ordinal))
                    {
                        _duplicateCount++;
                        if ((now - _lastKeyTime).TotalSeconds < DuplicateSuppressSeconds) return;
                        Append(path, now, "INFO", "（上一行相同内容已重复 " + _duplicateCount + " 次，仍在重复）");
                        _duplicateCount = 0;
                        _lastKeyTime = now;
                        return;
                    }
                    // A different message ends a run of repeats: the pending count is flushed as a
                    // summary line before the new line, so the log shows how many copies were left
                    // out.
                    if (_duplicateCount > 0)
                    {
                        Append(path, now, "INFO", "（上一行相同内容重复 " + _duplicateCount + " 次，已省略）");
                        _duplicateCount = 0;
                    }
                    // Key and time change only when a line is actually written, never on a
                    // suppressed repeat.
                    _lastKey = key;
                    _lastKeyTime = now;
                    Append(path, now, level, redacted);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Lines are UTF-8 without a byte order mark, starting with a millisecond timestamp and the
        /// level, each separated by two spaces.
        /// </summary>
        private static void Append(string path, DateTime now, string level, string message)
        {
            FileInfo info = new FileInfo(path);
            if (info.Exists && info.Length > MaxBytes) Rotate(path);
            string line = now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "  " + level + "  " + message + Environment.NewLine;
            File.AppendAllText(path, line, new UTF8Encoding(false));
        }

        /// <summary>
        /// Shifts backups up one slot: .3 is deleted, .2 becomes .3, .1 becomes .2 and the live
        /// file becomes .1, so rotation keeps at most three backups. The order matters because
        /// moving onto an existing name throws. Any failure stops the shift, and Append then writes
        /// to whatever file is at the live path.
        /// </summary>
        private static void Rotate(string path)
        {
            try
            {
                string backup3 = path + ".3";
                string backup2 = path + ".2";
                string backup1 = path + ".1";
                if (File.Exists(backup3)) File.Delete(backup3);
                if (File.Exists(backup2)) File.Move(backup2, backup3);
                if (File.Exists(backup1)) File.Move(backup1, backup2);
                File.Move(path, backup1);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Deletes each tray.log* file last written more than 7 days ago; a file that cannot be
        /// checked or deleted is skipped so the rest are still processed.
        /// </summary>
        private static void CleanupOldFiles()
        {
            try
            {
                DateTime cutoff = DateTime.Now.AddDays(-7);
                string dir = DirectoryPath;
                if (!Directory.Exists(dir)) return;
                string[] files = Directory.GetFiles(dir, "tray.log*");
                for (int i = 0; i < files.Length; i++)
                {
                    try
                    {
                        if (File.GetLastWriteTime(files[i]) < cutoff) File.Delete(files[i]);
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
        }
    }

    internal static class LowBatteryPolicy
    {
        /// <summary>
        /// Returns the threshold to warn at now, or -1 for no warning, and a percent outside 0–100
        /// never warns. A positive customThreshold replaces the global levels and fires once, when
        /// percent is at or below it and it is not yet in warnedLevels. Otherwise the smallest
        /// unwarned global level that percent is at or below is chosen. Example: levels {20, 10,
        /// 5}, percent 8, warned {20}: 20 is skipped as warned, 10 qualifies, and 5 is below 8, so
        /// 10 is returned.
        /// </summary>
        public static int ChooseLevel(int percent, int customThreshold, IList<int> globalLevels, ICollection<int> warnedLevels)
        {
            if (percent < 0 || percent > 100) return -1;
            if (customThreshold > 0)
            {
                // 自定义阈值：直接对比，不走多级升级
                if (percent > customThreshold) return -1;
                if (warnedLevels != null && warnedLevels.Contains(customThreshold)) return -1;
                return customThreshold;
            }
            int chosen = -1;
            if (globalLevels == null) return chosen;
            for (int i = 0; i < globalLevels.Count; i++)
            {
                int level = globalLevels[i];
                if (percent <= level)
                {
                    // Levels are compared one by one, so globalLevels need not be sorted; a warned
                    // level is skipped without blocking a larger unwarned one.
                    if (chosen < 0 || level < chosen)
                    {
                        if (warnedLevels == null || !warnedLevels.Contains(level)) chosen = level;
                    }
                }
            }
            return chosen;
        }

        /// <summary>
        /// Records what ChooseLevel will treat as already announced: the custom threshold alone, or
        /// every global level at or above the current percent. Example: levels {20, 10, 5} at 8
        /// percent adds 20 and 10, so a later drop to 4 can still choose 5. A null warnedLevels
        /// makes this a no-op.
        /// </summary>
        public static void MarkWarned(int percent, int customThreshold, IList<int> globalLevels, ICollection<int> warnedLevels)
        {
            if (warnedLevels == null) return;
            if (customThreshold > 0)
            {
                warnedLevels.Add(customThreshold);
                return;
            }
            if (globalLevels == null) return;
            for (int i = 0; i < globalLevels.Count; i++)
            {
                if (percent <= globalLevels[i]) warnedLevels.Add(globalLevels[i]);
            }
        }
    }

    /// <summary>
    /// One battery read result; Percent is null when no value was obtained, and Timestamp stays at
    /// DateTime.MinValue until set.
    /// </summary>
    internal sealed class BatteryReading
    {
        public bool DeviceFound;
        public int? Percent;
        public DateTime Timestamp = DateTime.MinValue;
        public BatterySourceKind Source;
        public ReadingConfidence Confidence;
        public bool? Charging;
        public int? Millivolts;
        public int? LeftPercent;
        public int? RightPercent;
        public int? CasePercent;
        public string Raw;
        public string Error;
        public bool HasPercent { get { return Percent.HasValue; } }

        /// <summary>
        /// Factory for a failed read: no percent, DeviceFound false and Confidence None, with the
        /// error and source recorded.
        /// </summary>
        public static BatteryReading Unknown(string error, BatterySourceKind source)
        {
            return new BatteryReading { Source = source, Error = error, Confidence = ReadingConfidence.None };
        }

        /// <summary>
        /// Field-by-field copy; every field is a value, a nullable value or a string, so the copy
        /// shares no mutable state with the original.
        /// </summary>
        public BatteryReading Clone()
        {
            return new BatteryReading
            {
                DeviceFound = DeviceFound,
                Percent = Percent,
                Timestamp = Timestamp,
                Source = Source,
                Confidence = Confidence,
                Charging = Charging,
                Millivolts = Millivolts,
                LeftPercent = LeftPercent,
                RightPercent = RightPercent,
                CasePercent = CasePercent,
                Raw = Raw,
                Error = Error
            };
        }
    }

    /// <summary>
    /// Per-device state combining identity, the latest reading, polling bookkeeping, status and
    /// low-battery warning history.
    /// </summary>
    internal sealed class DeviceState
    {
        public string Id;
        public DeviceCategory Category;
        public string DisplayName;
        public string Model;
        public TransportKind Transport;
        public ushort VendorId;
        public ushort ProductId;
        public string HardwareId;
        public ulong BluetoothAddress;
        public string BluetoothDeviceId;
        public string AddressHash;
        public bool Connected;
        public int Order;
        /// <summary>
        /// Set by the constructor, so it is non-null unless replaced; the properties below still
        /// check for null.
        /// </summary>
        public BatteryReading LastReading;
        public DateTime LastSeen = DateTime.MinValue;
        public DateTime LastAttempt = DateTime.MinValue;
        public DateTime NextDue = DateTime.MinValue;
        public DeviceStatus Status;
        public string StatusDetail;
        public string LastError;
        public string UnsupportedReason;
        public string SourceDescription;
        public bool BatterySupported = true;
        public int QueryCount;
        public int SuccessCount;
        public int FailCount;
        /// <summary>
        /// Holds levels in the form LowBatteryPolicy reads and fills as warnedLevels; Clone gives
        /// each copy its own set.
        /// </summary>
        public HashSet<int> WarnedLevels = new HashSet<int>();
        public int LastWarnPercent = -1;
        public DateTime LastWarnTime = DateTime.MinValue;
        public int CurrentIntervalSeconds = 600;
        public int PendingPercent = -1;
        public int ConfirmCount;
        public bool ForceVisible;

        public DeviceState()
        {
            LastReading = new BatteryReading();
        }

        public bool HasValue
        {
            get { return LastReading != null && LastReading.Percent.HasValue; }
        }

        /// <summary>
        /// Returns 0 both for a missing reading and for a real 0 percent; check HasValue to tell
        /// them apart.
        /// </summary>
        public int PercentOrZero
        {
            get { return LastReading == null || !LastReading.Percent.HasValue ? 0 : LastReading.Percent.Value; }
        }

        public string CategoryText
        {
            get
            {
                if (Category == DeviceCategory.Mouse) return "鼠标";
                if (Category == DeviceCategory.Keyboard) return "键盘";
                if (Category == DeviceCategory.Headset) return "耳机";
                return "设备";
            }
        }

        public string TransportText
        {
            get
            {
                switch (Transport)
                {
                    // Atk24G and Usb24G transports show the same label.
                    case TransportKind.Atk24G: return "2.4G";
                    case TransportKind.Usb24G: return "2.4G";
                    case TransportKind.BluetoothLe: return "蓝牙 LE";
                    case TransportKind.BluetoothClassic: return "经典蓝牙";
                    case TransportKind.Usb: return "USB";
                    default: return "未知连接";
                }
            }
        }

        public string SourceText
        {
            get
            {
                if (LastReading == null) return "未知来源";
                switch (LastReading.Source)
                {
                    case BatterySourceKind.AtkHid: return "厂商 HID";
                    case BatterySourceKind.GenericHid: return "通用 HID";
                    case BatterySourceKind.BleGatt: return "蓝牙 GATT";
                    case BatterySourceKind.Hfp: return "HFP";
                    case BatterySourceKind.Vendor: return "厂商协议";
                    default: return "未知来源";
                }
            }
        }

        public string StatusText
        {
            get
            {
                switch (Status)
                {
                    case DeviceStatus.Online: return "在线";
                    case DeviceStatus.Charging: return "充电中";
                    case DeviceStatus.Sleeping: return "等待响应";
                    case DeviceStatus.Stale: return "数据过期";
                    case DeviceStatus.Offline: return "未连接";
                    case DeviceStatus.Unsupported: return "不支持读取";
                    case DeviceStatus.BluetoothOff: return "蓝牙已关闭";
                    case DeviceStatus.Error: return "读取异常";
                    default: return "未知";
                }
            }
        }

        /// <summary>
        /// Copies every field, but LastReading and WarnedLevels get new objects, so changes to the
        /// copy's reading or warning marks do not reach the original; a null LastReading becomes an
        /// empty reading.
        /// </summary>
        public DeviceState Clone()
        {
            return new DeviceState
            {
                Id = Id,
                Category = Category,
                DisplayName = DisplayName,
                Model = Model,
                Transport = Transport,
                VendorId = VendorId,
                ProductId = ProductId,
                HardwareId = HardwareId,
                BluetoothAddress = BluetoothAddress,
                BluetoothDeviceId = BluetoothDeviceId,
                AddressHash = AddressHash,
                Connected = Connected,
                Order = Order,
                LastReading = LastReading == null ? new BatteryReading() : LastReading.Clone(),
                LastSeen = LastSeen,
                LastAttempt = LastAttempt,
                NextDue = NextDue,
                Status = Status,
                StatusDetail = StatusDetail,
                LastError = LastError,
                UnsupportedReason = UnsupportedReason,
                SourceDescription = SourceDescription,
                BatterySupported = BatterySupported,
                QueryCount = QueryCount,
                SuccessCount = SuccessCount,
                FailCount = FailCount,
                WarnedLevels = new HashSet<int>(WarnedLevels),
                LastWarnPercent = LastWarnPercent,
                LastWarnTime = LastWarnTime,
                CurrentIntervalSeconds = CurrentIntervalSeconds,
                PendingPercent = PendingPercent,
                ConfirmCount = ConfirmCount,
                ForceVisible = ForceVisible
            };
        }
    }

    internal sealed class BatterySnapshot
    {
        /// <summary>
        /// Defaults to construction time, so a snapshot built without setting it carries the time
        /// it was created.
        /// </summary>
        public DateTime CapturedAt = DateTime.Now;
        public List<DeviceState> Devices = new List<DeviceState>();
        public int HiddenDeviceCount;
        public bool BluetoothRadioOn;
        public bool BluetoothRadioKnown;
        public string BluetoothError;
        /// <summary>
        /// Ordinal, case-sensitive match on Id; returns the first matching device, or null when
        /// none matches.
        /// </summary>
        public DeviceState Find(string id)
        {
            for (int i = 0; i < Devices.Count; i++)
            {
                if (string.Equals(Devices[i].Id, id, StringComparison.Ordinal)) return Devices[i];
            }
            return null;
        }
        public bool HasAnyDevice { get { return Devices.Count > 0; } }
    }

    internal sealed class LowBatteryEventArgs : EventArgs
    {
        public DeviceState Device;
        public int Percent;
        public int Level;
    }
    /// <summary>
    /// Builds a readable OS label and build number from the registry values under Windows
    /// NT\CurrentVersion.
    /// </summary>
    internal static class OsInfo
    {
        private const string VersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

        /// <summary>
        /// Example: ProductName "Windows 10 Pro", build 22631, DisplayVersion "23H2" and UBR 3007
        /// give "Windows 11 Pro 23H2 (build 22631.3007)". If the key is missing, the product name
        /// ends up empty, or reading fails, the runtime's OSVersion string is returned.
        /// </summary>
        public static string DisplayName
        {
            get
            {
                try
                {
                    using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(VersionKey))
                    {
                        if (key != null)
                        {
                            object productValue = key.GetValue("ProductName");
                            object displayVersionValue = key.GetValue("DisplayVersion");
                            object buildValue = key.GetValue("CurrentBuildNumber");
                            object ubrValue = key.GetValue("UBR");
                            // The build is parsed here only to decide the product rename; an
                            // unparsable build counts as 0 and leaves the name unchanged.
                            string product = NormalizeProductName(productValue == null ? null : productValue.ToString(), buildValue == null ? 0 : ParseInt(buildValue.ToString()));
                            string displayVersion = displayVersionValue == null ? "" : displayVersionValue.ToString();
                            string build = buildValue == null ? "" : buildValue.ToString();
                            // UBR is appended only when a build number exists, so a label never
                            // shows a bare revision.
                            if (ubrValue != null && build.Length > 0) build = build + "." + ubrValue;
                            if (product.Length > 0)
                            {
                                string label = product;
                                if (displayVersion.Length > 0) label = label + " " + displayVersion;
                                if (build.Length > 0) label = label + " (build " + build + ")";
                                return label;
                            }
                        }
                    }
                }
                catch (Exception) { }
                return Environment.OSVersion.VersionString;
            }
        }

        /// <summary>
        /// For builds 22000 and above, "Windows 10" in the product name is rewritten to "Windows
        /// 11", and a missing name becomes "Windows 11". Older builds with no name get an empty
        /// string, which sends DisplayName to its fallback.
        /// </summary>
        private static string NormalizeProductName(string productName, int build)
        {
            if (string.IsNullOrEmpty(productName))
            {
                return build >= 22000 ? "Windows 11" : "";
            }
            if (build >= 22000 && productName.IndexOf("Windows 10", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return productName.Replace("Windows 10", "Windows 11");
            }
            return productName;
        }

        private static int ParseInt(string text)
        {
            int value;
            return int.TryParse(text, out value) ? value : 0;
        }

        /// <summary>
        /// Returns 0 when the value is missing, unparsable or unreadable.
        /// </summary>
        public static int BuildNumber
        {
            get
            {
                try
                {
                    using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(VersionKey))
                    {
                        if (key != null)
                        {
                            object build = key.GetValue("CurrentBuildNumber");
                            if (build != null) return ParseInt(build.ToString());
                        }
                    }
                }
                catch (Exception) { }
                return 0;
            }
        }
    }

    /// <summary>
    /// MarkRunning writes a marker in the config directory and MarkCleanExit deletes it, so a
    /// marker present at the next start means the last run ended without deleting it.
    /// DetectPreviousAbnormalExit must run before MarkRunning, or it will always find the new
    /// marker.
    /// </summary>
    internal static class RunSession
    {
        public static string MarkerPath
        {
            get { return Path.Combine(AppSettings.ConfigDirectory, "running.marker"); }
        }

        public static bool DetectPreviousAbnormalExit(out string detail)
        {
            return DetectPreviousAbnormalExit(MarkerPath, out detail);
        }

        /// <summary>
        /// Any existing marker counts as an abnormal exit. Only the first line is used for the
        /// detail; if it is not a parseable time, a generic message is returned instead of a start
        /// time. Read errors return false.
        /// </summary>
        internal static bool DetectPreviousAbnormalExit(string path, out string detail)
        {
            detail = null;
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
                string raw = File.ReadAllText(path, Encoding.UTF8);
                string firstLine = raw;
                int newline = raw.IndexOf('\n');
                if (newline >= 0) firstLine = raw.Substring(0, newline);
                DateTime startedAt = DateTime.MinValue;
                DateTime.TryParse(firstLine.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out startedAt);
                detail = startedAt == DateTime.MinValue ? "上次运行没有正常结束（标记文件存在）" : "上次启动时间：" + startedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception) { return false; }
        }

        public static void MarkRunning()
        {
            MarkRunning(MarkerPath);
        }

        /// <summary>
        /// The first line is the start time in round-trip format, which DetectPreviousAbnormalExit
        /// parses back; the second is the process id. Failures are logged only at debug level, and
        /// startup carries on without a marker.
        /// </summary>
        internal static void MarkRunning(string path)
        {
            try
            {
                string parent = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                StringBuilder sb = new StringBuilder();
                sb.AppendLine(DateTime.Now.ToString("o", CultureInfo.InvariantCulture));
                sb.AppendLine(Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture));
                File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
            }
            catch (Exception ex) { Log.Debug("写入运行标记失败：" + ex.Message); }
        }

        public static void MarkCleanExit()
        {
            MarkCleanExit(MarkerPath);
        }

        /// <summary>
        /// A missing marker is not an error; a failed delete is logged at debug level and leaves
        /// the marker, so the next start reports an abnormal exit.
        /// </summary>
        internal static void MarkCleanExit(string path)
        {
            try { if (!string.IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path); }
            catch (Exception ex) { Log.Debug("删除运行标记失败：" + ex.Message); }
        }
    }

    internal static class TrayDeviceSelector
    {
        /// <summary>
        /// Picks from displayable devices only, in priority order: the device whose Id equals
        /// selectedId; else one matching fixedMode ("mouse", "keyboard" or "headset", compared
        /// case-sensitively); else the lowest known percent; else the first displayable device;
        /// null when none is displayable. Example: no selectedId match, fixedMode "keyboard", a
        /// mouse at 15% and a keyboard at 80% gives the keyboard.
        /// </summary>
        public static DeviceState Choose(BatterySnapshot snapshot, string selectedId, string fixedMode)
        {
            List<DeviceState> visible = DeviceVisibility.ConnectedDevices(snapshot);
            if (!string.IsNullOrEmpty(selectedId))
            {
                for (int i = 0; i < visible.Count; i++)
                {
                    if (string.Equals(visible[i].Id, selectedId, StringComparison.Ordinal)) return visible[i];
                }
            }
            DeviceState lowest = null;
            DeviceState fixedMatch = null;
            for (int i = 0; i < visible.Count; i++)
            {
                DeviceState d = visible[i];
                // When several devices match the fixed category, the last one in list order wins,
                // because fixedMatch is overwritten on each match.
                if (fixedMode == "mouse" && d.Category == DeviceCategory.Mouse) fixedMatch = d;
                if (fixedMode == "keyboard" && d.Category == DeviceCategory.Keyboard) fixedMatch = d;
                if (fixedMode == "headset" && d.Category == DeviceCategory.Headset) fixedMatch = d;
                // Devices without a value are skipped so PercentOrZero's 0 cannot make them look
                // lowest; on a tie the earlier device stays because the comparison is strict.
                if (d.HasValue && (lowest == null || d.PercentOrZero < lowest.PercentOrZero)) lowest = d;
            }
            if (fixedMatch != null) return fixedMatch;
            if (lowest != null) return lowest;
            return visible.Count > 0 ? visible[0] : null;
        }
    }
}
