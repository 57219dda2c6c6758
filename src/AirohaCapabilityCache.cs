/*
 * Per-key throttling state that lets callers skip reads that recently failed or were unsupported.
 * ShouldTry says whether a key may be tried now, Record updates the key after each attempt, and
 * Clear drops every entry. All three share one dictionary behind one lock, so they can be called
 * from different threads.
 */
using System;
using System.Collections.Generic;

namespace DeviceBattery
{
    /// <summary>
    /// AB18XX 能力缓存，按键记录读取结果。
    /// 不支持时 30 分钟内不再尝试；连续两次失败后暂停 5 分钟；成功则清除限制。
    /// </summary>
    internal sealed class AirohaCapabilityCache
    {
        private readonly object _gate = new object();
        private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>();

        public bool ShouldTry(string key, DateTime now)
        {
            if (string.IsNullOrEmpty(key)) return true;
            lock (_gate)
            {
                Entry entry;
                // Unknown keys are always allowed, and null or empty keys are never tracked. A key
                // is blocked only while its RetryAfter is later than now; for example, two
                // failures recorded at 10:00 block it until 10:05.
                return !_entries.TryGetValue(key, out entry) || entry.RetryAfter <= now;
            }
        }

        public void Record(string key, AirohaReadOutcome outcome, DateTime now)
        {
            if (string.IsNullOrEmpty(key)) return;

            lock (_gate)
            {
                Entry entry;
                if (!_entries.TryGetValue(key, out entry))
                {
                    entry = new Entry();
                    _entries[key] = entry;
                }

                if (outcome == AirohaReadOutcome.Success)
                {
                    entry.Failures = 0;
                    entry.RetryAfter = DateTime.MinValue;
                    return;
                }

                if (outcome == AirohaReadOutcome.NotSupported)
                {
                    entry.Failures = 0;
                    entry.RetryAfter = now.AddMinutes(30);
                    return;
                }

                // Any outcome other than Success or NotSupported counts as a failure. The counter
                // resets when a pause starts, so every second consecutive failure begins a new
                // five-minute pause.
                entry.Failures++;
                if (entry.Failures >= 2)
                {
                    entry.Failures = 0;
                    entry.RetryAfter = now.AddMinutes(5);
                }
            }
        }

        public void Clear()
        {
            lock (_gate)
            {
                _entries.Clear();
            }
        }

        private sealed class Entry
        {
            public int Failures;
            public DateTime RetryAfter = DateTime.MinValue;
        }
    }
}
