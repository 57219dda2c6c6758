/*
 * Plain mutable data holders for settings: SettingsData carries a default value for each option,
 * plus string-keyed dictionaries that pair per-device entries such as DeviceRecord and WarnState
 * with names, order and alert thresholds.
 */
using System;
using System.Collections.Generic;

namespace DeviceBattery {
    internal sealed class WarnState {
        public List<int> Levels = new List<int>();
        /// <summary>
        /// Starts at -1, which sets it apart from a reading of 0.
        /// </summary>
        public int LastPercent = -1;
        /// <summary>
        /// DateTime.MinValue comes before any real time.
        /// </summary>
        public DateTime Timestamp = DateTime.MinValue;
    }
    internal sealed class DeviceRecord {
        public string Name;
        public string Category;
        public string Transport;
        public string LastSeen;
    }
    internal sealed class SettingsData {
        public int SchemaVersion = 1;
        public int RefreshMinutes = 10;
        public bool PauseWhenIdle = true;
        public bool LowBatteryWarning = true;
        /// <summary>
        /// The initializer runs for each new instance, so each one gets its own list and edits to
        /// one do not change another's levels.
        /// </summary>
        public List<int> WarnLevels = new List<int> { 20, 15, 10, 5 };
        public bool DndEnabled = false;
        /// <summary>
        /// Times are kept as strings. The defaults run from 23:00 to 07:00 and cross midnight, so
        /// the start comes later than the end.
        /// </summary>
        public string DndStart = "23:00";
        public string DndEnd = "07:00";
        public bool SuppressFullscreen = true;
        public string DisplayMode = "aggregate";
        public string ThemeMode = "system";
        public string IconDevice = "auto";
        public string TrayDeviceId = "";
        public bool PortableMode = false;
        public bool FirstRunHintShown = false;
        public int DigitPercent = 66;
        public string IconStyle = "soft";
        public bool AutoColor = true;
        /// <summary>
        /// The cast needs unchecked because 0xFF22C55E is larger than int.MaxValue. It wraps to a
        /// negative int with the same bits.
        /// </summary>
        public int CustomColorArgb = unchecked((int)0xFF22C55E);
        public Dictionary<string, string> DeviceNames = new Dictionary<string, string>();
        public Dictionary<string, int> DeviceOrder = new Dictionary<string, int>();
        public Dictionary<string, int> DeviceAlertThresholds = new Dictionary<string, int>();
        public Dictionary<string, DeviceRecord> DeviceRecords = new Dictionary<string, DeviceRecord>();
        public Dictionary<string, bool> DeviceForceVisible = new Dictionary<string, bool>();
        public Dictionary<string, AtkIdentityRecord> AtkIdentities = new Dictionary<string, AtkIdentityRecord>();
        public Dictionary<string, WarnState> WarnStates = new Dictionary<string, WarnState>();
        public bool StartWithPanel = false;
        public bool PanelPositionSaved = false;
        public int PanelX = 0;
        public int PanelY = 0;
        public bool DetailedDiagnostics = false;
        public bool ShowVoltage = true;
        public bool HistoryEnabled = true;
    }
}
