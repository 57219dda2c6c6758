/*
 * Keeps a per-device history of battery percent and charging state in a JSON file under the config
 * directory. Record turns a device's last reading into a clamped sample, asks that device's
 * HistorySampleGate whether to keep it, appends it, prunes every series by age and count, and
 * rewrites the file through a temp file. The loaded data, the path it came from and the gate
 * dictionary are static, and every access to them happens inside lock (Gate). EnsureLoaded reads
 * the file lazily and again whenever FilePath changes. Readers get deep clones, so callers never
 * hold the cached lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace DeviceBattery
{
    sealed class BatteryHistorySample
    {
        /// <summary>
        /// Unix seconds in UTC, as produced by ToUnixSeconds.
        /// </summary>
        public long Time;
        public int Percent;
        /// <summary>
        /// 1 means charging and 0 means not charging, both taken from the reading's flag. 2 means
        /// the reading had no flag and the device status was not Charging.
        /// </summary>
        public int Charging;
    }

    sealed class BatteryHistorySeries
    {
        public string Id;
        public string Name;
        public string Category;
        public List<BatteryHistorySample> Samples = new List<BatteryHistorySample>();

        /// <summary>
        /// Deep copy that drops null samples; a null Samples list yields an empty list, because the
        /// copy's list is always initialised.
        /// </summary>
        public BatteryHistorySeries Clone()
        {
            var copy = new BatteryHistorySeries();
            copy.Id = Id;
            copy.Name = Name;
            copy.Category = Category;
            if (Samples != null)
            {
                for (int i = 0; i < Samples.Count; i++)
                {
                    BatteryHistorySample sample = Samples[i];
                    if (sample == null) continue;
                    var item = new BatteryHistorySample();
                    item.Time = sample.Time;
                    item.Percent = sample.Percent;
                    item.Charging = sample.Charging;
                    copy.Samples.Add(item);
                }
            }
            return copy;
        }
    }

    sealed class BatteryHistoryData
    {
        public int Version = 1;
        public List<BatteryHistorySeries> Series = new List<BatteryHistorySeries>();
    }

    // Pure record/skip evaluator. The caller seeds this gate from the
    // last stored sample of the series.
    sealed class HistorySampleGate
    {
        /// <summary>
        /// 1800 seconds: an unchanged reading is recorded again once this long has passed since the
        /// last recorded one. A steady level therefore still yields a sample at least every 30
        /// minutes while readings keep arriving.
        /// </summary>
        public const int SameValueKeepAliveSeconds = 30 * 60;

        private bool _hasLast;
        private int _lastPercent;
        private int _lastCharging;
        private long _lastSeconds;

        public void Seed(int percent, int charging, long seconds)
        {
            _hasLast = true;
            _lastPercent = percent;
            _lastCharging = charging;
            _lastSeconds = seconds;
        }

        /// <summary>
        /// The checks run in a fixed order. Example: seeded with 80/0 at t=1000, a reading of
        /// (80,0,2000) is skipped because only 1000 s have passed. A reading of (80,0,2800) is
        /// recorded because 1800 s have passed. A reading of (79,0,2801) is recorded because the
        /// value changed.
        /// </summary>
        public HistorySampleDecision Evaluate(int percent, int charging, long seconds)
        {
            if (!_hasLast)
            {
                Commit(percent, charging, seconds);
                return HistorySampleDecision.Record;
            }
            // This drops even a changed value and leaves the state untouched, so stored samples
            // stay in ascending time order, which Trim relies on.
            if (seconds < _lastSeconds) return HistorySampleDecision.SkipDuplicate; // clock went backwards
            if (percent != _lastPercent || charging != _lastCharging)
            {
                Commit(percent, charging, seconds);
                return HistorySampleDecision.Record;
            }
            if (seconds - _lastSeconds >= SameValueKeepAliveSeconds)
            {
                Commit(percent, charging, seconds);
                return HistorySampleDecision.Record;
            }
            return HistorySampleDecision.SkipDuplicate;
        }

        private void Commit(int percent, int charging, long seconds)
        {
            _hasLast = true;
            _lastPercent = percent;
            _lastCharging = charging;
            _lastSeconds = seconds;
        }
    }

    static class BatteryHistory
    {
        public const int RetentionDays = 7;
        /// <summary>
        /// 7 × 86400 = 604800 seconds.
        /// </summary>
        const long RetentionSeconds = RetentionDays * 24L * 60L * 60L;
        /// <summary>
        /// Applied after the age cut; the oldest samples go first.
        /// </summary>
        public const int MaxSamplesPerDevice = 1200;
        /// <summary>
        /// 7200 seconds; used only by IsGap.
        /// </summary>
        const int MaxGapSeconds = 2 * 60 * 60;

        static readonly object Gate = new object();
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// Keyed by device id with ordinal comparison. Gates live only in memory and are rebuilt
        /// from the series' last stored sample after ResetForTests or Clear.
        /// </summary>
        static readonly Dictionary<string, HistorySampleGate> Gates =
            new Dictionary<string, HistorySampleGate>(StringComparer.Ordinal);
        static BatteryHistoryData _data;
        /// <summary>
        /// Compared case-insensitively with FilePath in EnsureLoaded to decide whether the cache is
        /// still valid.
        /// </summary>
        static string _loadedPath;

        public static bool Enabled
        {
            // History is on when no settings object is loaded.
            get { return AppSettings.Current == null || AppSettings.Current.HistoryEnabled; }
        }

        public static string FilePath
        {
            get { return Path.Combine(AppSettings.ConfigDirectory, "battery-history.json"); }
        }

        /// <summary>
        /// Forces the next call to reread the file and reseed every gate.
        /// </summary>
        public static void ResetForTests()
        {
            lock (Gate)
            {
                _data = null;
                _loadedPath = null;
                Gates.Clear();
            }
        }

        // Unchanged readings are skipped, oversized series are trimmed,
        // and the file is written at most once.
        public static void Record(DeviceState device, DateTime now)
        {
            // Readings without a percent are ignored before the lock is taken.
            if (device == null || device.LastReading == null || !device.LastReading.Percent.HasValue) return;
            if (!Enabled || string.IsNullOrEmpty(device.Id)) return;

            int percent = device.LastReading.Percent.Value;
            // Clamps the percent to 0..100, so 105 becomes 100 and -3 becomes 0.
            if (percent < 0) percent = 0;
            if (percent > 100) percent = 100;
            int charging = device.LastReading.Charging.HasValue
                ? (device.LastReading.Charging.Value ? 1 : 0)
                : (device.Status == DeviceStatus.Charging ? 1 : 2);
            // Truncated to whole seconds, so two readings within the same second compare as equal
            // times in the gate.
            long seconds = ToUnixSeconds(now);

            lock (Gate)
            {
                BatteryHistoryData data = EnsureLoaded();
                BatteryHistorySeries series = FindSeries(data, device.Id);
                // A gate can outlive its series when TrimEmpty removes an empty series. In that
                // case a new series may be skipped, which the TrimEmpty call on the skip path
                // cleans up.
                if (series == null)
                {
                    series = new BatteryHistorySeries();
                    series.Id = device.Id;
                    data.Series.Add(series);
                }
                // These are set even when the sample is then skipped. Because the skip path does
                // not save, a changed name reaches disk only with the next recorded sample.
                series.Name = device.DisplayName;
                series.Category = device.CategoryText;

                HistorySampleGate gate = GateFor(series, device.Id);
                if (gate.Evaluate(percent, charging, seconds) != HistorySampleDecision.Record)
                {
                    TrimEmpty(data);
                    return;
                }

                var sample = new BatteryHistorySample();
                sample.Time = seconds;
                sample.Percent = percent;
                sample.Charging = charging;
                series.Samples.Add(sample);

                // Prune every series, including ones not updated by this reading.
                PruneAll(data, seconds);
                // Saving happens only after a recorded sample, never on the skip path.
                SaveLocked(data);
            }
        }

        // Seeds a new gate from the last stored sample of the series.
        private static HistorySampleGate GateFor(BatteryHistorySeries series, string id)
        {
            HistorySampleGate gate;
            // A cached gate wins over the stored series. A new gate for a series with no samples
            // stays unseeded and records its first reading unconditionally.
            if (Gates.TryGetValue(id, out gate) && gate != null) return gate;

            gate = new HistorySampleGate();
            if (series != null && series.Samples != null && series.Samples.Count > 0)
            {
                BatteryHistorySample last = series.Samples[series.Samples.Count - 1];
                if (last != null) gate.Seed(last.Percent, last.Charging, last.Time);
            }
            Gates[id] = gate;
            return gate;
        }

        /// <summary>
        /// Returns clones of the non-empty series, sorted by Name case-insensitively in the current
        /// culture, with a null name treated as empty.
        /// </summary>
        public static List<BatteryHistorySeries> GetSeries()
        {
            lock (Gate)
            {
                BatteryHistoryData data = EnsureLoaded();
                var result = new List<BatteryHistorySeries>();
                for (int i = 0; i < data.Series.Count; i++)
                {
                    BatteryHistorySeries item = data.Series[i];
                    if (item == null || item.Samples == null || item.Samples.Count == 0) continue;
                    result.Add(item.Clone());
                }
                result.Sort(delegate(BatteryHistorySeries a, BatteryHistorySeries b)
                {
                    return string.Compare(a.Name ?? "", b.Name ?? "", StringComparison.CurrentCultureIgnoreCase);
                });
                return result;
            }
        }

        public static BatteryHistorySeries GetSeries(string id)
        {
            lock (Gate)
            {
                BatteryHistoryData data = EnsureLoaded();
                BatteryHistorySeries series = FindSeries(data, id);
                // Returns null for an unknown or empty id.
                return series == null ? null : series.Clone();
            }
        }

        public static void Clear()
        {
            lock (Gate)
            {
                // Setting _loadedPath to the current path keeps EnsureLoaded from rereading a file
                // that is about to be deleted.
                _data = new BatteryHistoryData();
                _loadedPath = FilePath;
                Gates.Clear();
                string path = _loadedPath;
                string[] files = new string[] { path, path + ".bak", path + ".tmp" };
                // Deletes the main file, the backup and the temp file. Each failure is logged on
                // its own and does not stop the remaining deletions.
                for (int i = 0; i < files.Length; i++)
                {
                    try
                    {
                        if (File.Exists(files[i])) File.Delete(files[i]);
                    }
                    catch (Exception exception)
                    {
                        Log.Error("清空电量历史失败：" + exception.Message);
                    }
                }
            }
        }

        public static int CountSamples()
        {
            lock (Gate)
            {
                BatteryHistoryData data = EnsureLoaded();
                int count = 0;
                for (int i = 0; i < data.Series.Count; i++)
                {
                    if (data.Series[i] != null && data.Series[i].Samples != null)
                        count += data.Series[i].Samples.Count;
                }
                return count;
            }
        }

        public static DateTime FromUnixSeconds(long seconds)
        {
            var unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Result is local time; for example, 0 gives the Unix epoch converted to the local
            // zone.
            return unixEpoch.AddSeconds(seconds).ToLocalTime();
        }

        internal static long ToUnixSeconds(DateTime value)
        {
            // Local and Unspecified values are both converted as local time. The cast truncates
            // toward zero, so 12.9 seconds becomes 12.
            DateTime utc = value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();
            var unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return (long)(utc - unixEpoch).TotalSeconds;
        }

        private static BatteryHistoryData EnsureLoaded()
        {
            string path = FilePath;
            if (_data != null && string.Equals(_loadedPath, path, StringComparison.OrdinalIgnoreCase))
                return _data;

            // Both fields are set before reading, so a missing or unreadable file leaves an empty
            // cache. The read is not retried until the path changes.
            _loadedPath = path;
            _data = new BatteryHistoryData();
            try
            {
                if (!File.Exists(path)) return _data;
                string text = File.ReadAllText(path, Encoding.UTF8);
                if (string.IsNullOrEmpty(text)) return _data;
                BatteryHistoryData loaded = Json.Deserialize<BatteryHistoryData>(text);
                if (loaded != null && loaded.Series != null)
                {
                    for (int i = 0; i < loaded.Series.Count; i++)
                    {
                        BatteryHistorySeries series = loaded.Series[i];
                        // Series without an id are dropped. Loaded samples are kept as stored
                        // until the next recorded sample prunes them.
                        if (series == null || string.IsNullOrEmpty(series.Id)) continue;
                        if (series.Samples == null) series.Samples = new List<BatteryHistorySample>();
                        _data.Series.Add(series);
                    }
                }
            }
            catch (Exception exception)
            {
                Log.Error("读取电量历史失败：" + exception.Message);
                // Discards any series added before the failure, so the cache is either fully
                // loaded or empty.
                _data = new BatteryHistoryData();
            }
            return _data;
        }

        private static BatteryHistorySeries FindSeries(BatteryHistoryData data, string id)
        {
            if (data == null || data.Series == null || string.IsNullOrEmpty(id)) return null;
            for (int i = 0; i < data.Series.Count; i++)
            {
                BatteryHistorySeries series = data.Series[i];
                if (series != null && string.Equals(series.Id, id, StringComparison.Ordinal))
                    return series;
            }
            return null;
        }

        private static void PruneAll(BatteryHistoryData data, long nowSeconds)
        {
            if (data == null || data.Series == null) return;
            for (int i = 0; i < data.Series.Count; i++)
            {
                BatteryHistorySeries series = data.Series[i];
                if (series != null && series.Samples != null) Trim(series, nowSeconds);
            }
            TrimEmpty(data);
        }

        private static void Trim(BatteryHistorySeries series, long nowSeconds)
        {
            // Example: with now = 1,000,000 the cutoff is 395,200. The scan stops at the first
            // sample at or after the cutoff, so this is correct only while samples are in time
            // order.
            long cutoff = nowSeconds - RetentionSeconds;
            int removeBefore = 0;
            while (removeBefore < series.Samples.Count && series.Samples[removeBefore].Time < cutoff)
                removeBefore++;
            if (removeBefore > 0) series.Samples.RemoveRange(0, removeBefore);

            // Example: 1250 samples remaining after the age cut gives an overflow of 50, so the 50
            // oldest are removed.
            int overflow = series.Samples.Count - MaxSamplesPerDevice;
            if (overflow > 0) series.Samples.RemoveRange(0, overflow);
        }

        private static void TrimEmpty(BatteryHistoryData data)
        {
            // Walks backwards so RemoveAt does not shift entries that have not been visited yet.
            for (int i = data.Series.Count - 1; i >= 0; i--)
            {
                BatteryHistorySeries series = data.Series[i];
                if (series == null || series.Samples == null || series.Samples.Count == 0)
                    data.Series.RemoveAt(i);
            }
        }

        /// <summary>
        /// Must run under the lock. It writes the whole data to .tmp in UTF-8 without a BOM, then
        /// swaps it in with File.Replace, which keeps the old file as .bak. If Replace throws, it
        /// copies over the main file instead and no backup is made. Errors are logged, not thrown,
        /// and the in-memory data is kept.
        /// </summary>
        private static void SaveLocked(BatteryHistoryData data)
        {
            try
            {
                string path = FilePath;
                string folder = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
                    Directory.CreateDirectory(folder);
                string json = Json.Serialize(data);
                string temp = path + ".tmp";
                File.WriteAllText(temp, json, new UTF8Encoding(false));
                if (File.Exists(path))
                {
                    string backup = path + ".bak";
                    try { File.Replace(temp, path, backup, true); }
                    catch (Exception) { File.Copy(temp, path, true); File.Delete(temp); }
                }
                else
                {
                    File.Move(temp, path);
                }
            }
            catch (Exception exception)
            {
                Log.Error("保存电量历史失败：" + exception.Message);
            }
        }

        public static bool IsGap(BatteryHistorySample previous, BatteryHistorySample current)
        {
            // A missing sample counts as a gap. A difference of exactly 7200 seconds is not a gap;
            // 7201 seconds is.
            return previous == null || current == null || current.Time - previous.Time > MaxGapSeconds;
        }

        public static string FormatTime(DateTime value)
        {
            // Month-day and 24-hour time with no year, formatted with the current culture.
            return value.ToString("MM-dd HH:mm", CultureInfo.CurrentCulture);
        }
    }
}
