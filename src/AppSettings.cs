/*
 * Keeps the application's settings in one static SettingsData object and persists it as JSON in a
 * settings.json file. The file lives in the base directory when a portable marker file exists,
 * otherwise in an override directory, otherwise under the per-user AppData folder. Load reads the
 * file key by key with defaults for anything missing or malformed, and Save writes it through a
 * temp file. Per-device preferences, known-device records, ATK identities and warning states are
 * all dictionaries keyed by a device id string, and two migration helpers move them from an old id
 * to a new one. A single lock, Gate, guards most reads and writes of Current, and Save re-enters
 * that lock when it is called from inside other locked methods.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace DeviceBattery
{
    /// <summary>
    /// Static only: there is exactly one settings state per process, reached through Current and
    /// the helper methods below.
    /// </summary>
    internal static class AppSettings
    {
        /// <summary>
        /// Monitor locks are reentrant, so a method that already holds Gate can call Save,
        /// GetDeviceName or GetDeviceForceVisible, which take Gate again, without deadlocking.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// DeserializeObject returns JSON objects as Dictionary&lt;string, object&gt; and arrays as
        /// object[], which is why ReadRoot, GetDict and GetIntList cast to exactly those types.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// Set when known-device data changes without an immediate save; cleared only by
        /// SaveKnownDevicesIfDirty or FlushKnownDevices just before they save.
        /// </summary>
        private static bool _knownDevicesDirty;
        /// <summary>
        /// Starts at MinValue so the first throttled save after start-up is not held back by the
        /// 10-minute interval.
        /// </summary>
        private static DateTime _knownDevicesSavedAt = DateTime.MinValue;

        /// <summary>
        /// Load and ResetToDefaults replace this object outright, so code that kept a reference to
        /// the previous instance goes on reading values that are no longer saved.
        /// </summary>
        public static SettingsData Current = new SettingsData();
        /// <summary>
        /// 替换配置目录：把它指向其他目录（至少要是绝对路径），
        /// 就会只读写那个目录里的 settings.json。便携模式优先于它。
        /// </summary>
        internal static string ConfigDirectoryOverride = null;

        /// <summary>
        /// Folder of the running application; both the portable marker and the portable
        /// settings.json are resolved against it.
        /// </summary>
        public static string BaseDirectory
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        public static string PortableMarker
        {
            get { return Path.Combine(BaseDirectory, "portable.txt"); }
        }

        /// <summary>
        /// Checked against the file system on every access, and any exception counts as not
        /// portable, so SettingsPath can change between two calls when the marker is created or
        /// deleted; SetPortable depends on that.
        /// </summary>
        public static bool IsPortable
        {
            get
            {
                try { return File.Exists(PortableMarker); }
                catch { return false; }
            }
        }

        /// <summary>
        /// Resolution order: marker present gives the base directory, a non-empty override gives
        /// that directory, otherwise AppData\DeviceBatteryTray. The directory is not created here;
        /// Save creates it on first write.
        /// </summary>
        public static string SettingsPath
        {
            get
            {
                if (IsPortable) return Path.Combine(BaseDirectory, "settings.json");
                if (!string.IsNullOrEmpty(ConfigDirectoryOverride))
                    return Path.Combine(ConfigDirectoryOverride, "settings.json");
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string dir = Path.Combine(appData, "DeviceBatteryTray");
                return Path.Combine(dir, "settings.json");
            }
        }

        /// <summary>
        /// Follows the same resolution as SettingsPath, so it moves with the portable marker and
        /// the override.
        /// </summary>
        public static string ConfigDirectory
        {
            get { return Path.GetDirectoryName(SettingsPath); }
        }

        public static int RefreshMinutes
        {
            get { return Current.RefreshMinutes; }
            // Clamps into 1..1440 minutes, so 0 becomes 1 and 5000 becomes 1440; this differs from
            // loading, where values below 1 become 10. Nothing is saved here.
            set { Current.RefreshMinutes = Clamp(value, 1, 1440); }
        }

        public static bool LowBatteryWarning
        {
            get { return Current.LowBatteryWarning; }
            set { Current.LowBatteryWarning = value; }
        }

        /// <summary>
        /// Starts from fresh defaults so any key absent from the file keeps its default. A missing
        /// file is treated as first run and written out with defaults straight away.
        /// </summary>
        public static void Load()
        {
            lock (Gate)
            {
                Current = new SettingsData();
                string path = SettingsPath;
                // PortableMode is always taken from the marker file rather than from the JSON,
                // both on the first-run path and after parsing.
                bool portable = IsPortable;

                if (!File.Exists(path))
                {
                    Current.PortableMode = portable;
                    Save();
                    return;
                }

                try
                {
                    string text = File.ReadAllText(path, Encoding.UTF8);
                    Dictionary<string, object> root = Json.DeserializeObject(text) as Dictionary<string, object>;
                    // A file whose top level is an array or a literal casts to null; throwing
                    // sends it through the same backup-and-defaults path as a syntax error.
                    if (root == null) throw new InvalidDataException("配置根节点不是对象");
                    ReadRoot(root);
                    // Set after ReadRoot because ReadRoot does not read the portableMode key.
                    Current.PortableMode = portable;
                    Log.Info("设置已载入：" + path);
                }
                catch (Exception ex)
                {
                    Log.Error("设置读取失败，已备份并使用默认值：" + ex.Message);
                    try
                    {
                        // Backup name carries a local timestamp down to the second; a failed copy
                        // is swallowed so the defaults still apply.
                        string corrupt = path + ".corrupt-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                        File.Copy(path, corrupt, true);
                    }
                    catch { }
                    // Rebuilt from scratch because ReadRoot may have filled part of Current before
                    // it threw.
                    Current = new SettingsData();
                    Current.PortableMode = portable;
                    // Overwrites the unreadable file with defaults; its previous content survives
                    // only in the .corrupt- copy.
                    Save();
                }
            }
        }

        /// <summary>
        /// Never throws: any I/O or serialization error is logged and the in-memory settings stay
        /// as they are.
        /// </summary>
        public static void Save()
        {
            lock (Gate)
            {
                try
                {
                    string path = SettingsPath;
                    string dir = Path.GetDirectoryName(path);
                    // Needed on the first save to the AppData or override location, where the
                    // folder may not exist yet.
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                    Dictionary<string, object> root = BuildRoot();
                    string text = Json.Serialize(root);

                    string tmp = path + ".tmp";
                    // UTF-8 without a byte-order mark; WriteAllText overwrites any .tmp left over
                    // from an earlier interrupted save.
                    File.WriteAllText(tmp, text, new UTF8Encoding(false));
                    if (File.Exists(path))
                    {
                        string bak = path + ".bak";
                        // File.Replace swaps the temp file in and keeps the previous settings as
                        // settings.json.bak. If it fails, the fallback copies over the target and
                        // removes the temp file, leaving no .bak from this save.
                        try { File.Replace(tmp, path, bak, true); }
                        catch { File.Copy(tmp, path, true); File.Delete(tmp); }
                    }
                    else
                    {
                        // First save to this path: Replace needs an existing destination, so the
                        // temp file is simply renamed.
                        File.Move(tmp, path);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("设置保存失败：" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Drops every stored value, including device aliases, known devices and warning states,
        /// but keeps the current portable state, then writes immediately.
        /// </summary>
        public static void ResetToDefaults()
        {
            lock (Gate)
            {
                bool portable = IsPortable;
                Current = new SettingsData();
                Current.PortableMode = portable;
                Save();
            }
        }

        /// <summary>
        /// Returns false only when an exception escapes the switch; asking for the mode already in
        /// effect just records it and re-saves.
        /// </summary>
        public static bool SetPortable(bool enabled)
        {
            lock (Gate)
            {
                try
                {
                    bool currentlyPortable = IsPortable;
                    if (enabled == currentlyPortable)
                    {
                        Current.PortableMode = enabled;
                        Save();
                        return true;
                    }

                    if (enabled)
                    {
                        // While the marker is still absent, SettingsPath points at the
                        // non-portable file, so that file is copied next to the executable before
                        // the marker appears.
                        string target = Path.Combine(BaseDirectory, "settings.json");
                        try
                        {
                            // A failed copy is ignored: the Save below writes the in-memory
                            // settings to the new location anyway.
                            if (File.Exists(SettingsPath))
                                File.Copy(SettingsPath, target, true);
                        }
                        catch { }
                        File.WriteAllText(PortableMarker, "portable", Encoding.UTF8);
                        Current.PortableMode = true;
                        // With the marker now present, SettingsPath resolves to the base
                        // directory, so this writes the portable file.
                        Save();
                    }
                    else
                    {
                        // This first Save still goes to the portable file because the marker
                        // exists; after the marker is removed, the second Save writes to the
                        // override or AppData location. The portable settings.json is left in the
                        // base directory.
                        Save();
                        if (File.Exists(PortableMarker)) File.Delete(PortableMarker);
                        Current.PortableMode = false;
                        Save();
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Error("切换便携模式失败：" + ex.Message);
                    return false;
                }
            }
        }

        public static string GetDeviceName(string id)
        {
            lock (Gate)
            {
                string name;
                // Null means no alias is stored for this id.
                if (Current.DeviceNames.TryGetValue(id, out name)) return name;
                return null;
            }
        }

        public static int GetDeviceOrder(string id, int fallback)
        {
            lock (Gate)
            {
                int order;
                // The caller's fallback is returned when no order has been stored for the id.
                if (Current.DeviceOrder.TryGetValue(id, out order)) return order;
                return fallback;
            }
        }

        /// <summary>
        /// 0 means no per-device threshold; an empty id or a stored value of 0 or less also gives
        /// 0.
        /// </summary>
        public static int GetDeviceAlertThreshold(string id)
        {
            lock (Gate)
            {
                int value;
                if (!string.IsNullOrEmpty(id)
                    && Current.DeviceAlertThresholds.TryGetValue(id, out value)
                    && value > 0)
                    return value;
                return 0;
            }
        }

        /// <summary>
        /// Replaces the whole map rather than merging: null clears every threshold, non-positive
        /// values are dropped and the rest are capped at 100, so {a:150, b:0} becomes {a:100}.
        /// Nothing is saved here.
        /// </summary>
        public static void ReplaceDeviceAlertThresholds(Dictionary<string, int> thresholds)
        {
            lock (Gate)
            {
                Current.DeviceAlertThresholds = new Dictionary<string, int>(StringComparer.Ordinal);
                if (thresholds == null) return;
                foreach (KeyValuePair<string, int> pair in thresholds)
                {
                    if (!string.IsNullOrEmpty(pair.Key) && pair.Value > 0)
                        Current.DeviceAlertThresholds[pair.Key] = Math.Max(1, Math.Min(100, pair.Value));
                }
            }
        }

        public static bool GetDeviceForceVisible(string id)
        {
            // An empty id returns false without taking the lock.
            if (string.IsNullOrEmpty(id)) return false;
            lock (Gate)
            {
                bool value;
                return Current.DeviceForceVisible.TryGetValue(id, out value) && value;
            }
        }

        public static void SetDeviceForceVisible(string id, bool forceVisible)
        {
            if (string.IsNullOrEmpty(id)) return;
            lock (Gate)
            {
                // Only true is stored; clearing removes the entry, which keeps BuildRoot's
                // forceVisible object limited to true flags.
                if (forceVisible) Current.DeviceForceVisible[id] = true;
                else Current.DeviceForceVisible.Remove(id);
            }
        }

        /// <summary>彻底移除某个设备的所有持久化记录（别名、顺序、阈值、已知设备等）。</summary>
        public static bool ForgetDevice(string id)
        {
            // Returns true if at least one of the six maps held the id. AtkIdentities is keyed
            // differently and is not touched, and nothing is written to disk here.
            if (string.IsNullOrEmpty(id)) return false;
            lock (Gate)
            {
                bool removed = false;
                removed |= Current.DeviceRecords.Remove(id);
                removed |= Current.DeviceNames.Remove(id);
                removed |= Current.DeviceOrder.Remove(id);
                removed |= Current.DeviceAlertThresholds.Remove(id);
                removed |= Current.DeviceForceVisible.Remove(id);
                removed |= Current.WarnStates.Remove(id);
                return removed;
            }
        }

        public static void SetDeviceName(string id, string name, int order)
        {
            if (string.IsNullOrEmpty(id)) return;
            lock (Gate)
            {
                // An empty name removes the alias, but the order is still recorded either way;
                // non-empty names are stored trimmed. No save happens here.
                if (string.IsNullOrEmpty(name)) Current.DeviceNames.Remove(id);
                else Current.DeviceNames[id] = name.Trim();
                Current.DeviceOrder[id] = order;
            }
        }

        public static AtkMouseIdentity FindAtkIdentity(HidDeviceInfo info)
        {
            lock (Gate)
            {
                // The cache key is derived from the HID info; an empty key, a missing map or a
                // null record all yield null.
                string key = AtkMouseIdentity.CacheKey(info);
                if (string.IsNullOrEmpty(key) || Current.AtkIdentities == null) return null;
                AtkIdentityRecord record;
                if (!Current.AtkIdentities.TryGetValue(key, out record) || record == null) return null;
                // An empty stored model name is replaced by the default ATK name, and ModelKnown
                // is false exactly when the resulting name equals that default.
                string modelName = string.IsNullOrEmpty(record.ModelName) ? "ATK 鼠标" : record.ModelName;
                return new AtkMouseIdentity
                {
                    Cid = record.Cid,
                    Mid = record.Mid,
                    ModelName = modelName,
                    UniqueId = record.UniqueId,
                    ModelKnown = !string.Equals(
                        modelName,
                        "ATK 鼠标",
                        StringComparison.Ordinal)
                };
            }
        }

        public static void RememberAtkIdentity(AtkMouseIdentity identity, HidDeviceInfo info)
        {
            // Key and null checks run before the lock is taken.
            string key = AtkMouseIdentity.CacheKey(info);
            if (identity == null || string.IsNullOrEmpty(key)) return;
            bool changed = false;
            lock (Gate)
            {
                if (Current.AtkIdentities == null)
                    Current.AtkIdentities = new Dictionary<string, AtkIdentityRecord>();
                AtkIdentityRecord record;
                // A new record counts as a change even if the field comparison below then finds
                // nothing to copy.
                if (!Current.AtkIdentities.TryGetValue(key, out record) || record == null)
                {
                    record = new AtkIdentityRecord();
                    Current.AtkIdentities[key] = record;
                    changed = true;
                }
                // Writes only when one of the four fields differs, so repeated calls with the same
                // identity do not touch the disk.
                if (record.Cid != identity.Cid || record.Mid != identity.Mid
                    || !string.Equals(record.ModelName, identity.ModelName, StringComparison.Ordinal)
                    || !string.Equals(record.UniqueId, identity.UniqueId, StringComparison.Ordinal))
                {
                    record.Cid = identity.Cid;
                    record.Mid = identity.Mid;
                    record.ModelName = identity.ModelName;
                    record.UniqueId = identity.UniqueId;
                    changed = true;
                }
            }
            // Save runs after the lock is released; it takes Gate itself.
            if (changed) Save();
        }

        /// <summary>
        /// 按（规范化后的）序列号，在已知设备记录里找回这只鼠标的型号身份：
        /// 只匹配 "atk:序列号-CID.MID" 形式的稳定 ID，找不到返回 null。
        /// </summary>
        public static AtkMouseIdentity FindKnownAtkIdentity(string serial)
        {
            // Only the incoming serial is normalized; each record's serial part is compared
            // ordinally as stored. The first match in dictionary enumeration order wins, and
            // UniqueId is left unset in the result.
            string target = AtkMouseIdentity.NormalizeSerial(serial);
            if (string.IsNullOrEmpty(target)) return null;
            lock (Gate)
            {
                foreach (KeyValuePair<string, DeviceRecord> pair in Current.DeviceRecords)
                {
                    string recordSerial; int cid, mid;
                    if (!TryParseAtkStableId(pair.Key, out recordSerial, out cid, out mid)) continue;
                    if (!string.Equals(recordSerial, target, StringComparison.Ordinal)) continue;
                    string modelName = string.IsNullOrEmpty(pair.Value.Name) ? "ATK 鼠标" : pair.Value.Name;
                    return new AtkMouseIdentity
                    {
                        Cid = cid,
                        Mid = mid,
                        ModelName = modelName,
                        ModelKnown = !string.Equals(modelName, "ATK 鼠标", StringComparison.Ordinal)
                    };
                }
            }
            return null;
        }

        /// <summary>
        /// Example: "atk:ABC-1.2" gives serial "ABC", cid 1 and mid 2. Because the last dash is
        /// used, "atk:A-B-3.4" gives serial "A-B"; "atk:ABC" has no dash and returns false.
        /// </summary>
        private static bool TryParseAtkStableId(string id, out string serial, out int cid, out int mid)
        {
            serial = null; cid = 0; mid = 0;
            if (string.IsNullOrEmpty(id) || !id.StartsWith("atk:", StringComparison.Ordinal)) return false;
            string rest = id.Substring(4);
            int dash = rest.LastIndexOf('-');
            // dash <= 0 rejects an empty serial, and a dash in the last position rejects an empty
            // CID.MID part.
            if (dash <= 0 || dash >= rest.Length - 1) return false;
            string serialPart = rest.Substring(0, dash);
            string cidMid = rest.Substring(dash + 1);
            int dot = cidMid.IndexOf('.');
            // Same guard for the dot: "1." or ".2" fails, so both numbers must be present.
            if (dot <= 0 || dot >= cidMid.Length - 1) return false;
            if (!int.TryParse(cidMid.Substring(0, dot), NumberStyles.Integer, CultureInfo.InvariantCulture, out cid)
                || !int.TryParse(cidMid.Substring(dot + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out mid))
                return false;
            serial = serialPart;
            return true;
        }

        /// <summary>
        /// 把旧设备 ID 下的偏好（别名、顺序、阈值、强制显示、预警状态）和已知设备记录改到新 ID 下。
        /// 新 ID 已经有记录时绝不覆盖——既有的优先。
        /// 返回是否真的迁移了东西。
        /// </summary>
        public static bool MigrateDeviceIdentity(string oldId, string newId)
        {
            // A no-op move, such as the same id or an empty one, reports false so callers do not
            // flush.
            if (string.IsNullOrEmpty(oldId) || string.IsNullOrEmpty(newId)
                || string.Equals(oldId, newId, StringComparison.Ordinal)) return false;
            bool any = false;
            lock (Gate)
            {
                // Migration is all-or-nothing against these five maps: if the new id already has
                // any entry there, nothing is moved.
                if (Current.DeviceNames.ContainsKey(newId) || Current.DeviceOrder.ContainsKey(newId)
                    || Current.DeviceAlertThresholds.ContainsKey(newId) || Current.DeviceRecords.ContainsKey(newId)
                    || Current.WarnStates.ContainsKey(newId))
                    return false;

                string name;
                if (Current.DeviceNames.TryGetValue(oldId, out name))
                {
                    Current.DeviceNames[newId] = name;
                    Current.DeviceNames.Remove(oldId);
                    any = true;
                }
                int order;
                if (Current.DeviceOrder.TryGetValue(oldId, out order))
                {
                    Current.DeviceOrder[newId] = order;
                    Current.DeviceOrder.Remove(oldId);
                    any = true;
                }
                int threshold;
                if (Current.DeviceAlertThresholds.TryGetValue(oldId, out threshold))
                {
                    Current.DeviceAlertThresholds[newId] = threshold;
                    Current.DeviceAlertThresholds.Remove(oldId);
                    any = true;
                }
                bool forced;
                if (Current.DeviceForceVisible.TryGetValue(oldId, out forced))
                {
                    Current.DeviceForceVisible[newId] = forced;
                    Current.DeviceForceVisible.Remove(oldId);
                    any = true;
                }
                WarnState warn;
                if (Current.WarnStates.TryGetValue(oldId, out warn))
                {
                    Current.WarnStates[newId] = warn;
                    Current.WarnStates.Remove(oldId);
                    any = true;
                }
                DeviceRecord record;
                if (Current.DeviceRecords.TryGetValue(oldId, out record))
                {
                    // The moved record is a fresh object with the four fields copied across.
                    DeviceRecord moved = new DeviceRecord
                    {
                        Name = record.Name,
                        Category = record.Category,
                        Transport = record.Transport,
                        LastSeen = record.LastSeen
                    };
                    Current.DeviceRecords[newId] = moved;
                    Current.DeviceRecords.Remove(oldId);
                    any = true;
                }
                // The selected tray device follows the migration, so the tray keeps showing the
                // same device under its new id.
                if (string.Equals(Current.TrayDeviceId, oldId, StringComparison.Ordinal))
                {
                    Current.TrayDeviceId = newId;
                    any = true;
                }
                // Marking dirty and then calling FlushKnownDevices outside the lock saves
                // immediately, bypassing the 10-minute throttle.
                if (any) _knownDevicesDirty = true;
            }
            if (any) FlushKnownDevices();
            return any;
        }

        /// <summary>
        /// 把旧版 ATK 设备身份（"atk:" + 序列号，不带 "-CID.MID"）改到当前 ID 下：
        /// 只有能从现存记录里推出"恰好一个"可能的旧记录时才迁移——多义就不动，宁可保守。
        /// </summary>
        public static bool MigrateLegacyAtkDevice(string newId)
        {
            string oldId = FindLegacyAtkId(newId);
            // False either when no single legacy id can be found or when MigrateDeviceIdentity
            // refuses because the new id already has data.
            return oldId != null && MigrateDeviceIdentity(oldId, newId);
        }

        /// <summary>找出"恰好一个"可能是当前 ID 迁移来源的旧 ID（没有就是 null）。</summary>
        private static string FindLegacyAtkId(string newId)
        {
            // Candidates come from five maps plus the tray device id and are de-duplicated.
            // Example: "atk:ABC" in names and known devices is one candidate and is returned; if
            // "atk:XYZ" also sits in the order map there are two, and the result is null.
            lock (Gate)
            {
                List<string> candidates = new List<string>();
                AddLegacyAtkId(candidates, newId, Current.DeviceNames.Keys);
                AddLegacyAtkId(candidates, newId, Current.DeviceOrder.Keys);
                AddLegacyAtkId(candidates, newId, Current.DeviceAlertThresholds.Keys);
                AddLegacyAtkId(candidates, newId, Current.DeviceRecords.Keys);
                AddLegacyAtkId(candidates, newId, Current.WarnStates.Keys);
                if (!string.IsNullOrEmpty(Current.TrayDeviceId)) AddLegacyAtkId(candidates, newId, new[] { Current.TrayDeviceId });

                if (candidates.Count != 1) return null;
                DeviceRecord record;
                // A single candidate is still rejected when its known-device record has a
                // non-empty category other than the mouse category text.
                if (Current.DeviceRecords.TryGetValue(candidates[0], out record)
                    && !string.IsNullOrEmpty(record.Category)
                    && !string.Equals(record.Category, "鼠标", StringComparison.Ordinal))
                    return null;
                return candidates[0];
            }
        }

        private static void AddLegacyAtkId(List<string> ids, string newId, IEnumerable<string> keys)
        {
            foreach (string key in keys)
            {
                if (string.IsNullOrEmpty(key) || !key.StartsWith("atk:", StringComparison.Ordinal)) continue;
                // Any dash excludes ids already in the "atk:serial-CID.MID" form, leaving only the
                // older serial-only ids.
                if (key.IndexOf('-') >= 0) continue;
                if (string.Equals(key, newId, StringComparison.Ordinal)) continue;
                bool dup = false;
                // A linear scan for duplicates is enough because the candidate list holds only the
                // few legacy ids found.
                for (int i = 0; i < ids.Count; i++)
                    if (string.Equals(ids[i], key, StringComparison.Ordinal)) { dup = true; break; }
                if (!dup) ids.Add(key);
            }
        }

        /// <summary>
        /// Must run with a device whose Id is already final, because every lookup below is keyed by
        /// it.
        /// </summary>
        public static void ApplyDevicePreferences(DeviceState device)
        {
            if (device == null || string.IsNullOrEmpty(device.Id)) return;
            lock (Gate)
            {
                string name = GetDeviceName(device.Id);
                // A stored alias replaces the display name only when non-empty; otherwise the
                // device keeps the name it already had.
                if (!string.IsNullOrEmpty(name)) device.DisplayName = name;
                device.Order = GetDeviceOrder(device.Id, device.Order);
                // ForceVisible is always overwritten, so a device with no stored flag ends up
                // false.
                device.ForceVisible = GetDeviceForceVisible(device.Id);
                WarnState state;
                if (Current.WarnStates.TryGetValue(device.Id, out state) && state.Timestamp != DateTime.MinValue)
                {
                    // Warning history is restored only when it is less than 24 hours old: a
                    // timestamp from 23 hours ago is applied, one from 25 hours ago is ignored and
                    // the device's own warning fields stay as they are.
                    if ((DateTime.Now - state.Timestamp).TotalHours < 24.0)
                    {
                        device.WarnedLevels = new HashSet<int>(state.Levels);
                        device.LastWarnPercent = state.LastPercent;
                        device.LastWarnTime = state.Timestamp;
                    }
                }
            }
        }

        /// <summary>
        /// Only marks data dirty; saving is left to SaveKnownDevicesIfDirty or FlushKnownDevices.
        /// </summary>
        public static void RememberDevice(DeviceState device)
        {
            if (device == null || string.IsNullOrEmpty(device.Id)) return;
            lock (Gate)
            {
                DeviceRecord record;
                if (!Current.DeviceRecords.TryGetValue(device.Id, out record))
                {
                    record = new DeviceRecord();
                    Current.DeviceRecords[device.Id] = record;
                    _knownDevicesDirty = true;
                }
                // Name preference: DisplayName, then Model, then CategoryText.
                string name = string.IsNullOrEmpty(device.DisplayName) ? (string.IsNullOrEmpty(device.Model) ? device.CategoryText : device.Model) : device.DisplayName;
                string category = device.CategoryText;
                string transport = device.TransportText;
                // Minute precision means repeated calls within the same minute, with nothing else
                // changed, leave the dirty flag alone.
                string lastSeen = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
                if (!string.Equals(record.Name, name, StringComparison.Ordinal) ||
                    !string.Equals(record.Category, category, StringComparison.Ordinal) ||
                    !string.Equals(record.Transport, transport, StringComparison.Ordinal) ||
                    !string.Equals(record.LastSeen, lastSeen, StringComparison.Ordinal))
                {
                    record.Name = name;
                    record.Category = category;
                    record.Transport = transport;
                    record.LastSeen = lastSeen;
                    _knownDevicesDirty = true;
                }
            }
        }

        /// <summary>
        /// At most one save per 10 minutes: the flag and timestamp change inside the lock, and Save
        /// runs after it is released.
        /// </summary>
        public static void SaveKnownDevicesIfDirty()
        {
            bool save = false;
            lock (Gate)
            {
                // Example: dirty at 10:00 after a save at 09:55 waits; a call at 10:05 or later
                // saves. With the timestamp still at MinValue, the first dirty call saves at once.
                if (_knownDevicesDirty && (DateTime.Now - _knownDevicesSavedAt).TotalMinutes >= 10.0)
                {
                    _knownDevicesDirty = false;
                    _knownDevicesSavedAt = DateTime.Now;
                    save = true;
                }
            }
            if (save) Save();
        }

        /// <summary>
        /// Saves whenever data is dirty, regardless of elapsed time, and restarts the throttle
        /// clock.
        /// </summary>
        public static void FlushKnownDevices()
        {
            bool save = false;
            lock (Gate)
            {
                if (_knownDevicesDirty)
                {
                    _knownDevicesDirty = false;
                    _knownDevicesSavedAt = DateTime.Now;
                    save = true;
                }
            }
            if (save) Save();
        }

        public static List<KeyValuePair<string, DeviceRecord>> DeviceRecordsSnapshot()
        {
            lock (Gate)
            {
                // A new list, so the caller can enumerate it after the lock is released without
                // being affected by later adds or removes on the dictionary.
                return new List<KeyValuePair<string, DeviceRecord>>(Current.DeviceRecords);
            }
        }

        public static DeviceRecord GetDeviceRecord(string id)
        {
            lock (Gate)
            {
                if (string.IsNullOrEmpty(id)) return null;
                DeviceRecord record;
                if (!Current.DeviceRecords.TryGetValue(id, out record)) return null;
                // Hands back a new record, so edits by the caller do not reach the stored one.
                return new DeviceRecord { Name = record.Name, Category = record.Category, Transport = record.Transport, LastSeen = record.LastSeen };
            }
        }

        public static void SaveWarnState(string id, HashSet<int> levels, int lastPercent)
        {
            if (string.IsNullOrEmpty(id)) return;
            lock (Gate)
            {
                WarnState state = new WarnState();
                // Levels are copied and sorted ascending; unlike known devices, warning state is
                // written to disk immediately.
                state.Levels = new List<int>(levels);
                state.Levels.Sort();
                state.LastPercent = lastPercent;
                state.Timestamp = DateTime.Now;
                Current.WarnStates[id] = state;
                Save();
            }
        }

        public static void ClearWarnState(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            lock (Gate)
            {
                // Writes only when an entry was actually removed.
                if (Current.WarnStates.Remove(id)) Save();
            }
        }

        private static bool TryParseTime(string text, out TimeSpan value)
        {
            value = TimeSpan.Zero;
            if (string.IsNullOrEmpty(text)) return false;
            // Accepts hours:minutes with optional seconds after trimming: " 7:05 " and "23:00"
            // parse, while "23.00" or "7pm" return false.
            return TimeSpan.TryParseExact(text.Trim(), new[] { @"h\:mm", @"hh\:mm", @"h\:mm\:ss", @"hh\:mm\:ss" }, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>免打扰时间格式不对时只提示一次，避免每次预警都刷一遍日志。</summary>
        private static bool _dndParseWarned;

        public static bool IsInDoNotDisturb()
        {
            // Reads Current without taking Gate; returns false when the feature is off or either
            // time fails to parse.
            if (!Current.DndEnabled) return false;
            TimeSpan start, end;
            if (!TryParseTime(Current.DndStart, out start) || !TryParseTime(Current.DndEnd, out end))
            {
                if (!_dndParseWarned)
                {
                    _dndParseWarned = true;
                    Log.Warn("免打扰时段格式无效（" + Current.DndStart + " 至 " + Current.DndEnd
                        + "），本次按不启用免打扰处理。请在 settings.json 里改成 23:00 这样的格式。");
                }
                return false;
            }
            DateTime now = DateTime.Now;
            TimeSpan current = now.TimeOfDay;
            // Example with start 23:00 and end 07:00: start > end, so the window wraps midnight
            // and 23:30 and 06:59 are inside while 07:00 and 12:00 are not. With start equal to
            // end the first branch is always false, so the window is empty.
            if (start <= end)
            {
                return current >= start && current < end;
            }
            return current >= start || current < end;
        }

        /// <summary>重置免打扰格式无效的提示标志。</summary>
        public static void ResetDndParseWarning()
        {
            _dndParseWarned = false;
        }

        /// <summary>
        /// Each key that is missing or of the wrong type falls back to the default given here. Text
        /// choices pass through their Normalize helpers, digitPercent is clamped to 40..90 (30
        /// becomes 40), and device maps are merged into the freshly created maps of the new
        /// SettingsData.
        /// </summary>
        private static void ReadRoot(Dictionary<string, object> root)
        {
            Current.SchemaVersion = GetInt(root, "schemaVersion", 1);
            Current.RefreshMinutes = NormalizeRefresh(GetInt(root, "refreshMinutes", 10));
            Current.PauseWhenIdle = GetBool(root, "pauseWhenIdle", true);
            Current.LowBatteryWarning = GetBool(root, "lowBatteryWarning", true);
            Current.WarnLevels = NormalizeLevels(GetIntList(root, "warnLevels"));
            Current.DndEnabled = GetBool(root, "dndEnabled", false);
            Current.DndStart = GetString(root, "dndStart", "23:00");
            Current.DndEnd = GetString(root, "dndEnd", "07:00");
            Current.SuppressFullscreen = GetBool(root, "suppressFullscreen", true);
            Current.DisplayMode = NormalizeDisplayMode(GetString(root, "displayMode", "aggregate"));
            Current.ThemeMode = NormalizeThemeMode(GetString(root, "themeMode", "system"));
            Current.IconDevice = NormalizeIconDevice(GetString(root, "iconDevice", "auto"));
            Current.TrayDeviceId = GetString(root, "trayDeviceId", "");
            Current.DigitPercent = Clamp(GetInt(root, "digitPercent", 66), 40, 90);
            Current.IconStyle = NormalizeIconStyle(GetString(root, "iconStyle", "soft"));
            Current.AutoColor = GetBool(root, "autoColor", true);
            // The unchecked cast is needed because the hex literal is larger than int.MaxValue;
            // the colour is kept as a signed 32-bit ARGB value.
            Current.CustomColorArgb = GetInt(root, "customColorArgb", unchecked((int)0xFF22C55E));
            Current.ShowVoltage = GetBool(root, "showVoltage", true);
            Current.HistoryEnabled = GetBool(root, "historyEnabled", true);
            Current.FirstRunHintShown = GetBool(root, "firstRunHintShown", false);
            Current.StartWithPanel = GetBool(root, "startWithPanel", false);
            Current.PanelPositionSaved = GetBool(root, "panelPositionSaved", false);
            Current.PanelX = GetInt(root, "panelX", 0);
            Current.PanelY = GetInt(root, "panelY", 0);
            Current.DetailedDiagnostics = GetBool(root, "detailedDiagnostics", false);

            Dictionary<string, object> devices = GetDict(root, "devices");
            if (devices != null)
            {
                Dictionary<string, object> names = GetDict(devices, "names");
                if (names != null)
                {
                    foreach (KeyValuePair<string, object> pair in names)
                    {
                        // Values are converted with the invariant culture; null or empty aliases
                        // are dropped.
                        string value = pair.Value == null ? null : Convert.ToString(pair.Value, CultureInfo.InvariantCulture);
                        if (!string.IsNullOrEmpty(value)) Current.DeviceNames[pair.Key] = value;
                    }
                }
                Dictionary<string, object> order = GetDict(devices, "order");
                if (order != null)
                {
                    foreach (KeyValuePair<string, object> pair in order)
                    {
                        // Order values that cannot be converted become 0 rather than failing the
                        // whole load.
                        Current.DeviceOrder[pair.Key] = ToInt(pair.Value, 0);
                    }
                }
                Dictionary<string, object> alertThresholds = GetDict(devices, "alertThresholds");
                if (alertThresholds != null)
                {
                    foreach (KeyValuePair<string, object> pair in alertThresholds)
                    {
                        // Same rules as ReplaceDeviceAlertThresholds: non-positive values are
                        // dropped and the rest are capped at 100.
                        int threshold = ToInt(pair.Value, 0);
                        if (!string.IsNullOrEmpty(pair.Key) && threshold > 0)
                            Current.DeviceAlertThresholds[pair.Key] = Math.Max(1, Math.Min(100, threshold));
                    }
                }
                Dictionary<string, object> forceVisible = GetDict(devices, "forceVisible");
                if (forceVisible != null)
                {
                    foreach (KeyValuePair<string, object> pair in forceVisible)
                    {
                        if (!string.IsNullOrEmpty(pair.Key) && ToBool(pair.Value, false))
                            Current.DeviceForceVisible[pair.Key] = true;
                    }
                }
                Dictionary<string, object> known = GetDict(devices, "known");
                if (known != null)
                {
                    foreach (KeyValuePair<string, object> pair in known)
                    {
                        // Entries that are not JSON objects are skipped; a record with no category
                        // gets the generic device category text.
                        Dictionary<string, object> item = pair.Value as Dictionary<string, object>;
                        if (item != null)
                        {
                            DeviceRecord record = new DeviceRecord();
                            record.Name = GetString(item, "name", "");
                            record.Category = GetString(item, "category", "设备");
                            record.Transport = GetString(item, "transport", "");
                            record.LastSeen = GetString(item, "lastSeen", "");
                            Current.DeviceRecords[pair.Key] = record;
                        }
                    }
                }
                Dictionary<string, object> atkIdentities = GetDict(devices, "atkIdentities");
                if (atkIdentities != null)
                {
                    foreach (KeyValuePair<string, object> pair in atkIdentities)
                    {
                        Dictionary<string, object> item = pair.Value as Dictionary<string, object>;
                        if (item != null)
                        {
                            AtkIdentityRecord identity = new AtkIdentityRecord();
                            identity.Cid = GetInt(item, "cid", 0);
                            identity.Mid = GetInt(item, "mid", 0);
                            identity.ModelName = GetString(item, "model", "");
                            identity.UniqueId = GetString(item, "uniqueId", "");
                            Current.AtkIdentities[pair.Key] = identity;
                        }
                    }
                }
                Dictionary<string, object> warnings = GetDict(devices, "warnings");
                if (warnings != null)
                {
                    foreach (KeyValuePair<string, object> pair in warnings)
                    {
                        Dictionary<string, object> item = pair.Value as Dictionary<string, object>;
                        if (item != null)
                        {
                            WarnState state = new WarnState();
                            state.Levels = NormalizeLevels(GetIntList(item, "levels"));
                            state.LastPercent = GetInt(item, "lastPercent", -1);
                            // An unparseable timestamp becomes MinValue, which
                            // ApplyDevicePreferences treats as no saved warning state.
                            state.Timestamp = ParseDate(GetString(item, "timestamp", ""));
                            Current.WarnStates[pair.Key] = state;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors the keys read by ReadRoot. portableMode comes from the marker file, and ReadRoot
        /// does not read it back. themeMode and iconStyle are normalized again on the way out.
        /// </summary>
        private static Dictionary<string, object> BuildRoot()
        {
            Dictionary<string, object> root = new Dictionary<string, object>();
            root["schemaVersion"] = Current.SchemaVersion;
            root["refreshMinutes"] = Current.RefreshMinutes;
            root["pauseWhenIdle"] = Current.PauseWhenIdle;
            root["lowBatteryWarning"] = Current.LowBatteryWarning;
            root["warnLevels"] = Current.WarnLevels.ToArray();
            root["dndEnabled"] = Current.DndEnabled;
            root["dndStart"] = Current.DndStart;
            root["dndEnd"] = Current.DndEnd;
            root["suppressFullscreen"] = Current.SuppressFullscreen;
            root["displayMode"] = Current.DisplayMode;
            root["themeMode"] = NormalizeThemeMode(Current.ThemeMode);
            root["iconDevice"] = Current.IconDevice;
            root["trayDeviceId"] = Current.TrayDeviceId;
            root["digitPercent"] = Current.DigitPercent;
            root["iconStyle"] = NormalizeIconStyle(Current.IconStyle);
            root["autoColor"] = Current.AutoColor;
            root["customColorArgb"] = Current.CustomColorArgb;
            root["showVoltage"] = Current.ShowVoltage;
            root["historyEnabled"] = Current.HistoryEnabled;
            root["portableMode"] = IsPortable;
            root["firstRunHintShown"] = Current.FirstRunHintShown;
            root["startWithPanel"] = Current.StartWithPanel;
            root["panelPositionSaved"] = Current.PanelPositionSaved;
            root["panelX"] = Current.PanelX;
            root["panelY"] = Current.PanelY;
            root["detailedDiagnostics"] = Current.DetailedDiagnostics;

            Dictionary<string, object> devices = new Dictionary<string, object>();
            // These maps are handed to the serializer as they are, which writes each one as a JSON
            // object keyed by device id.
            devices["names"] = Current.DeviceNames;
            devices["order"] = Current.DeviceOrder;
            devices["alertThresholds"] = Current.DeviceAlertThresholds;
            Dictionary<string, object> forceVisible = new Dictionary<string, object>();
            foreach (KeyValuePair<string, bool> pair in Current.DeviceForceVisible)
            {
                // Only true flags are written, matching what ReadRoot keeps.
                if (pair.Value) forceVisible[pair.Key] = true;
            }
            devices["forceVisible"] = forceVisible;

            Dictionary<string, object> known = new Dictionary<string, object>();
            foreach (KeyValuePair<string, DeviceRecord> pair in Current.DeviceRecords)
            {
                Dictionary<string, object> item = new Dictionary<string, object>();
                item["name"] = pair.Value.Name;
                item["category"] = pair.Value.Category;
                item["transport"] = pair.Value.Transport;
                item["lastSeen"] = pair.Value.LastSeen;
                known[pair.Key] = item;
            }
            devices["known"] = known;

            Dictionary<string, object> atkIdentities = new Dictionary<string, object>();
            if (Current.AtkIdentities != null)
            {
                foreach (KeyValuePair<string, AtkIdentityRecord> pair in Current.AtkIdentities)
                {
                    Dictionary<string, object> item = new Dictionary<string, object>();
                    item["cid"] = pair.Value.Cid;
                    item["mid"] = pair.Value.Mid;
                    item["model"] = pair.Value.ModelName;
                    item["uniqueId"] = pair.Value.UniqueId;
                    atkIdentities[pair.Key] = item;
                }
            }
            devices["atkIdentities"] = atkIdentities;

            Dictionary<string, object> warnings = new Dictionary<string, object>();
            foreach (KeyValuePair<string, WarnState> pair in Current.WarnStates)
            {
                Dictionary<string, object> item = new Dictionary<string, object>();
                item["levels"] = pair.Value.Levels.ToArray();
                item["lastPercent"] = pair.Value.LastPercent;
                // The "o" round-trip format lets ParseDate with RoundtripKind read the value back
                // with the same DateTimeKind.
                item["timestamp"] = pair.Value.Timestamp.ToString("o", CultureInfo.InvariantCulture);
                warnings[pair.Key] = item;
            }
            devices["warnings"] = warnings;
            root["devices"] = devices;
            return root;
        }

        /// <summary>
        /// Example: 0 or -5 becomes the default 10, 2000 becomes 1440, and 30 stays 30.
        /// </summary>
        private static int NormalizeRefresh(int minutes)
        {
            if (minutes < 1) return 10;
            return Clamp(minutes, 1, 1440);
        }

        /// <summary>
        /// Keeps values in 1..100, drops duplicates and returns them highest first: [5, 20, 5, 150,
        /// 0] becomes [20, 5]. If nothing valid remains, 20, 15, 10, 5 are used.
        /// </summary>
        private static List<int> NormalizeLevels(List<int> levels)
        {
            List<int> result = new List<int>();
            if (levels != null)
            {
                for (int i = 0; i < levels.Count; i++)
                {
                    int value = levels[i];
                    if (value > 0 && value <= 100 && !result.Contains(value)) result.Add(value);
                }
            }
            if (result.Count == 0) result.AddRange(new[] { 20, 15, 10, 5 });
            result.Sort();
            result.Reverse();
            return result;
        }

        /// <summary>
        /// Matching ignores case and anything unrecognised, including null, maps to "aggregate";
        /// the result is always lower case.
        /// </summary>
        private static string NormalizeDisplayMode(string value)
        {
            if (string.Equals(value, "separate", StringComparison.OrdinalIgnoreCase)) return "separate";
            return "aggregate";
        }

        /// <summary>
        /// Anything other than light or dark, in any case, becomes "system".
        /// </summary>
        private static string NormalizeThemeMode(string value)
        {
            if (string.Equals(value, "light", StringComparison.OrdinalIgnoreCase)) return "light";
            if (string.Equals(value, "dark", StringComparison.OrdinalIgnoreCase)) return "dark";
            return "system";
        }

        /// <summary>
        /// Unrecognised or null styles fall back to "soft".
        /// </summary>
        private static string NormalizeIconStyle(string value)
        {
            if (string.Equals(value, "classic", StringComparison.OrdinalIgnoreCase)) return "classic";
            if (string.Equals(value, "rounded", StringComparison.OrdinalIgnoreCase)) return "rounded";
            return "soft";
        }

        /// <summary>
        /// Anything other than mouse, keyboard or headset becomes "auto".
        /// </summary>
        private static string NormalizeIconDevice(string value)
        {
            if (string.Equals(value, "mouse", StringComparison.OrdinalIgnoreCase)) return "mouse";
            if (string.Equals(value, "keyboard", StringComparison.OrdinalIgnoreCase)) return "keyboard";
            if (string.Equals(value, "headset", StringComparison.OrdinalIgnoreCase)) return "headset";
            return "auto";
        }

        /// <summary>
        /// Assumes min &lt;= max; values below min are checked first.
        /// </summary>
        private static int Clamp(int value, int min, int max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        private static bool GetBool(Dictionary<string, object> dict, string key, bool fallback)
        {
            object value;
            if (dict != null && dict.TryGetValue(key, out value)) return ToBool(value, fallback);
            return fallback;
        }

        /// <summary>
        /// Booleans pass through and numbers mean true when non-zero, as does numeric text such as
        /// "1". Text like "true" fails Convert.ToInt32 and returns the fallback.
        /// </summary>
        private static bool ToBool(object value, bool fallback)
        {
            if (value == null) return fallback;
            try
            {
                if (value is bool) return (bool)value;
                int number = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                return number != 0;
            }
            catch { return fallback; }
        }

        private static int GetInt(Dictionary<string, object> dict, string key, int fallback)
        {
            object value;
            if (dict != null && dict.TryGetValue(key, out value)) return ToInt(value, fallback);
            return fallback;
        }

        /// <summary>
        /// Failed conversions, including values too large for int such as 3000000000, return the
        /// fallback instead of throwing.
        /// </summary>
        private static int ToInt(object value, int fallback)
        {
            if (value == null) return fallback;
            try { return Convert.ToInt32(value, CultureInfo.InvariantCulture); }
            catch { return fallback; }
        }

        private static string GetString(Dictionary<string, object> dict, string key, string fallback)
        {
            object value;
            // Non-string values are turned into text with the invariant culture, so the number 5
            // becomes "5"; a JSON null returns the fallback.
            if (dict != null && dict.TryGetValue(key, out value) && value != null) return Convert.ToString(value, CultureInfo.InvariantCulture);
            return fallback;
        }

        private static Dictionary<string, object> GetDict(Dictionary<string, object> dict, string key)
        {
            object value;
            // A present key whose value is not a JSON object yields null, the same as a missing
            // key.
            if (dict != null && dict.TryGetValue(key, out value)) return value as Dictionary<string, object>;
            return null;
        }

        private static List<int> GetIntList(Dictionary<string, object> dict, string key)
        {
            List<int> result = new List<int>();
            object value;
            // A missing key, a null or a non-array value gives an empty list, which
            // NormalizeLevels turns into the default levels.
            if (dict == null || !dict.TryGetValue(key, out value) || value == null) return result;
            object[] array = value as object[];
            if (array != null)
            {
                // Elements that cannot be converted become 0, which NormalizeLevels later drops.
                for (int i = 0; i < array.Length; i++) result.Add(ToInt(array[i], 0));
            }
            return result;
        }

        private static DateTime ParseDate(string value)
        {
            DateTime date;
            // Empty or unparseable text returns MinValue.
            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out date)) return date;
            return DateTime.MinValue;
        }
    }
}
