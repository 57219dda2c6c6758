using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DeviceBattery
{
    /// <summary>
    /// Non-modal settings window. It edits copies of the values in its controls and writes them
    /// through AppSettings only on save; forgetting a device and resetting take effect at once.
    /// </summary>
    internal sealed class SettingsForm : Form
    {
        // Design sizes at 96 DPI; Load scales them by FitFactor, which may lower the factor so the
        // window fits its screen.
        private const int DesignWidth = 580;
        private const int DesignHeight = 540;
        private const int DesignMinWidth = 480;
        private const int DesignMinHeight = 420;

        // Stored setting values, in the order of the items in the matching combo box.
        private static readonly string[] ThemeValues = { "system", "light", "dark" };
        private static readonly string[] DisplayValues = { "aggregate", "separate" };
        private static readonly string[] StyleValues = { "soft", "classic", "rounded" };

        // The devices as the tray saw them when the form opened; the form never reads devices
        // itself.
        private readonly BatterySnapshot _snapshot;
        private readonly FontBag _fonts;
        private readonly DarkTabControl _tabs;
        private readonly TabPage _devicePage;
        private readonly Panel _bar;
        private readonly Label _status;
        private readonly Label _footer;
        private readonly SurfaceButton _reset;
        private readonly SurfaceButton _save;
        private readonly SurfaceButton _close;
        private readonly List<DeviceRow> _rows = new List<DeviceRow>();

        private readonly NumericUpDown _refreshMinutes;
        private readonly SurfaceCheckBox _pauseWhenIdle;
        private readonly SurfaceCheckBox _startWithPanel;
        private readonly SurfaceCheckBox _history;
        private readonly SurfaceCheckBox _diagnostics;
        private readonly SurfaceCheckBox _portable;
        private readonly SurfaceCheckBox _lowBattery;
        private readonly TextBox _levels;
        private readonly SurfaceCheckBox _dnd;
        private readonly TextBox _dndStart;
        private readonly TextBox _dndEnd;
        private readonly SurfaceCheckBox _fullscreen;
        private readonly ComboBox _theme;
        private readonly ComboBox _displayMode;
        private readonly ComboBox _iconStyle;
        private readonly NumericUpDown _digitPercent;
        private readonly SurfaceCheckBox _autoColor;
        private readonly SurfaceButton _color;
        private readonly SurfaceCheckBox _showVoltage;
        // Set on Load from FitFactor; until then Px gives design sizes.
        private float _scale = 1f;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        public event EventHandler Applied;

        /// <summary>True after a save that changed the interval, the levels or a device's settings.</summary>
        public bool NeedsImmediateRefresh { get; private set; }

        public SettingsForm(BatterySnapshot snapshot)
        {
            _snapshot = snapshot ?? new BatterySnapshot();
            _fonts = new FontBag();
            Text = "设备电量 · 设置";
            StartPosition = FormStartPosition.CenterScreen;
            // Design size for now; Load sets the scaled size.
            ClientSize = new Size(DesignWidth, DesignHeight);
            MinimumSize = new Size(DesignMinWidth, DesignMinHeight);
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.None;
            Font = _fonts.Take(9f, FontStyle.Regular);

            _tabs = new DarkTabControl();
            _tabs.Name = "tabs";
            _tabs.Dock = DockStyle.Fill;
            Controls.Add(_tabs);

            TabPage general = AddPage("常规");
            SettingsSection polling = AddSection(general, "读取");
            _refreshMinutes = MakeNumber("refreshMinutes", 1, 1440);
            polling.AddRow(MakeLabel("刷新间隔（分钟）"), _refreshMinutes);
            _pauseWhenIdle = MakeCheck("pauseWhenIdle", "息屏或空闲时暂停读取", polling);
            SettingsSection program = AddSection(general, "程序");
            _startWithPanel = MakeCheck("startWithPanel", "启动时打开设备面板", program);
            _history = MakeCheck("historyEnabled", "记录电量历史", program);
            _diagnostics = MakeCheck("detailedDiagnostics", "详细诊断日志", program);
            _portable = MakeCheck("portable", "便携模式（settings.json 保存在程序目录）", program);

            TabPage alerts = AddPage("提醒");
            SettingsSection low = AddSection(alerts, "低电量提醒");
            _lowBattery = MakeCheck("lowBatteryWarning", "电量低时弹出提醒", low);
            _levels = MakeText("warnLevels");
            low.AddRow(MakeLabel("提醒电量（%）"), _levels);
            low.AddRow(MakeLabel("多个电量用逗号分隔，例如 20, 15, 10, 5。"));
            SettingsSection quiet = AddSection(alerts, "免打扰");
            _dnd = MakeCheck("dndEnabled", "免打扰时段内不提醒", quiet);
            _dndStart = MakeText("dndStart");
            _dndEnd = MakeText("dndEnd");
            quiet.AddRow(MakeLabel("开始（HH:mm）"), _dndStart);
            quiet.AddRow(MakeLabel("结束（HH:mm）"), _dndEnd);
            _fullscreen = MakeCheck("suppressFullscreen", "全屏程序运行时不提醒", quiet);

            TabPage look = AddPage("外观");
            SettingsSection window = AddSection(look, "界面");
            _theme = MakeCombo("themeMode", "跟随系统", "浅色", "深色");
            window.AddRow(MakeLabel("主题"), _theme);
            _displayMode = MakeCombo("displayMode", "合并为一个图标", "每个设备一个图标");
            window.AddRow(MakeLabel("托盘显示"), _displayMode);
            _showVoltage = MakeCheck("showVoltage", "显示电压", window);
            SettingsSection icon = AddSection(look, "托盘图标");
            _iconStyle = MakeCombo("iconStyle", "柔和", "经典", "圆角");
            icon.AddRow(MakeLabel("图标样式"), _iconStyle);
            _digitPercent = MakeNumber("digitPercent", 40, 90);
            icon.AddRow(MakeLabel("数字大小（%）"), _digitPercent);
            _autoColor = MakeCheck("autoColor", "按电量自动配色", icon);
            _color = MakeButton("选择…", 96);
            _color.Click += delegate { PickColor(); };
            icon.AddRow(MakeLabel("自定义颜色"), _color);
            // The custom colour only applies while automatic colouring is off.
            _autoColor.CheckedChanged += delegate { _color.Enabled = !_autoColor.Checked; };

            _devicePage = AddPage("设备");

            _bar = new Panel();
            _bar.Dock = DockStyle.Bottom;
            // Two rows: the buttons at y 10, 28 px high, and the footer text at y 40, 18 px high.
            _bar.Height = UiScale.Px(this, 64);
            Controls.Add(_bar);
            _status = new Label { Name = "status", BackColor = Color.Transparent, AutoEllipsis = true };
            _footer = new Label { Text = AppInfo.DisplayName + "  ·  作者 " + AppInfo.Author, BackColor = Color.Transparent, Font = _fonts.Take(8f, FontStyle.Regular) };
            _reset = MakeButton("恢复默认", 86);
            _reset.Click += delegate { ResetToDefaults(); };
            _save = MakeButton("保存", 72);
            _save.Name = "save";
            _save.Accent = true;
            _save.Click += delegate { SaveSettings(); };
            _close = MakeButton("关闭", 72);
            _close.Click += delegate { Close(); };
            _bar.Controls.AddRange(new Control[] { _status, _footer, _reset, _save, _close });
            // Escape closes the window. There is no AcceptButton, so Enter in a text box does not
            // save.
            CancelButton = _close;

            LoadValues();
            Restyle();
            // Scaling waits for Load, when the handle exists, so FitFactor reads the DPI and work
            // area of the monitor the window opens on.
            Load += delegate
            {
                _scale = UiScale.FitFactor(this, new Size(DesignWidth, DesignHeight));
                MinimumSize = new Size(Px(DesignMinWidth), Px(DesignMinHeight));
                ClientSize = new Size(Px(DesignWidth), Px(DesignHeight));
                LayoutControls();
            };
            Theme.Changed += OnThemeChanged;
            // Theme.Changed is static; without this the closed form would stay reachable and keep
            // being restyled.
            FormClosed += delegate { Theme.Changed -= OnThemeChanged; };
            // The DWM frame colour needs a window handle, so it is applied once one exists.
            HandleCreated += delegate { ApplyWindowTheme(); };
        }

        private sealed class DeviceRow
        {
            public string Id;
            public TextBox Name;
            public NumericUpDown Order;
            public NumericUpDown Threshold;
            public SurfaceCheckBox Visible;
            // The order shown when the row was built, possibly the snapshot's default rather than a
            // stored value; a save writes the order only when the name or this number was changed.
            public int ShownOrder;
        }

        private int Px(int value) { return UiScale.Scale(value, _scale); }

        /// <summary>Puts the stored settings into the controls.</summary>
        private void LoadValues()
        {
            SettingsData s = AppSettings.Current;
            _refreshMinutes.Value = AppSettings.RefreshMinutes;
            _pauseWhenIdle.Checked = s.PauseWhenIdle;
            _startWithPanel.Checked = s.StartWithPanel;
            _history.Checked = s.HistoryEnabled;
            _diagnostics.Checked = s.DetailedDiagnostics;
            _portable.Checked = AppSettings.IsPortable;
            _lowBattery.Checked = AppSettings.LowBatteryWarning;
            _levels.Text = string.Join(", ", s.WarnLevels);
            _dnd.Checked = s.DndEnabled;
            _dndStart.Text = s.DndStart;
            _dndEnd.Text = s.DndEnd;
            _fullscreen.Checked = s.SuppressFullscreen;
            // An unknown stored value selects the first item instead of leaving the box empty.
            _theme.SelectedIndex = Math.Max(0, Array.IndexOf(ThemeValues, Theme.NormalizeMode(s.ThemeMode)));
            _displayMode.SelectedIndex = Math.Max(0, Array.IndexOf(DisplayValues, s.DisplayMode));
            _iconStyle.SelectedIndex = Math.Max(0, Array.IndexOf(StyleValues, s.IconStyle));
            // NumericUpDown throws on values outside its range, so the stored one is clamped first.
            _digitPercent.Value = Math.Max(40, Math.Min(90, s.DigitPercent));
            _autoColor.Checked = s.AutoColor;
            // The swatch is always opaque, whatever alpha the stored ARGB carries.
            _color.Swatch = Color.FromArgb(255, Color.FromArgb(s.CustomColorArgb));
            _color.Enabled = !s.AutoColor;
            _showVoltage.Checked = s.ShowVoltage;
            LoadDevices();
        }

        /// <summary>One section per device of the snapshot, then per remembered device not in it.</summary>
        private void LoadDevices()
        {
            _rows.Clear();
            // Disposing a control also removes it from the page, so the loop ends once the page is
            // empty.
            while (_devicePage.Controls.Count > 0) _devicePage.Controls[0].Dispose();
            // A device that is both in the snapshot and remembered is listed once, from the
            // snapshot.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (DeviceState d in _snapshot.Devices)
            {
                if (string.IsNullOrEmpty(d.Id) || !seen.Add(d.Id)) continue;
                AddDevice(d.Id, d.DisplayName, d.CategoryText, d.Connected ? "已连接" : "未连接", d.Order);
            }
            foreach (KeyValuePair<string, DeviceRecord> pair in AppSettings.DeviceRecordsSnapshot())
            {
                if (string.IsNullOrEmpty(pair.Key) || !seen.Add(pair.Key)) continue;
                // A remembered device has no snapshot order, so 0 is shown unless an order is
                // stored.
                AddDevice(pair.Key, pair.Value.Name, pair.Value.Category, "上次出现 " + pair.Value.LastSeen, 0);
            }
            if (_rows.Count == 0) AddSection(_devicePage, "设备").AddRow(MakeLabel("还没有发现或记住任何设备。"));
            // Before the handle exists, Load lays everything out.
            if (IsHandleCreated) LayoutControls();
        }

        private void AddDevice(string id, string name, string category, string state, int order)
        {
            SettingsSection section = AddSection(_devicePage, (string.IsNullOrEmpty(name) ? id : name) + " · " + category + " · " + state);
            DeviceRow row = new DeviceRow { Id = id };
            row.Name = MakeText("name:" + id);
            row.Name.Text = AppSettings.GetDeviceName(id) ?? "";
            section.AddRow(MakeLabel("名称（留空用原名）"), row.Name);
            row.Order = MakeNumber("order:" + id, -99, 99);
            // Clamped to the box's range, which NumericUpDown would otherwise reject.
            row.ShownOrder = Math.Max(-99, Math.Min(99, AppSettings.GetDeviceOrder(id, order)));
            row.Order.Value = row.ShownOrder;
            section.AddRow(MakeLabel("排序（小的在前）"), row.Order);
            row.Threshold = MakeNumber("threshold:" + id, 0, 100);
            row.Threshold.Value = AppSettings.GetDeviceAlertThreshold(id);
            section.AddRow(MakeLabel("提醒电量（0 = 全局）"), row.Threshold);
            row.Visible = MakeCheck("visible:" + id, "读不到电量时也显示在面板", section);
            row.Visible.Checked = AppSettings.GetDeviceForceVisible(id);
            SurfaceButton forget = MakeButton("忘记此设备", 96);
            forget.Name = "forget:" + id;
            forget.Click += delegate { Forget(id); };
            section.AddRow(forget);
            _rows.Add(row);
        }

        private void Forget(string id)
        {
            // Forgetting is saved at once, outside SaveSettings, and the list is rebuilt from what
            // remains; the new rows then need the theme colours.
            AppSettings.ForgetDevice(id);
            AppSettings.Save();
            LoadDevices();
            Restyle();
            SetStatus("已忘记该设备。", false);
            RaiseApplied(true);
        }

        /// <summary>Checks the input, writes it through AppSettings and raises Applied.</summary>
        private void SaveSettings()
        {
            List<int> levels = ParseLevels(_levels.Text);
            TimeSpan start, end;
            // & rather than &&: both times are always parsed, so start and end are both assigned
            // for the code below.
            bool timesValid = ParseTime(_dndStart.Text, out start) & ParseTime(_dndEnd.Text, out end);
            if (levels == null || !timesValid)
            {
                SetStatus(levels == null ? "提醒电量无效：请填写 1-100 的整数，用逗号分隔。" : "免打扰时间无效：请按 HH:mm 填写，例如 23:00。", true);
                return;
            }

            SettingsData s = AppSettings.Current;
            bool refresh = (int)_refreshMinutes.Value != s.RefreshMinutes
                || string.Join(",", levels) != string.Join(",", s.WarnLevels);
            // Quiet hours are stored as two-digit hh:mm, so "7:30" is saved as "07:30". Changed
            // quiet hours re-arm the one-time log warning about an unreadable time.
            string dndStart = start.ToString(@"hh\:mm"), dndEnd = end.ToString(@"hh\:mm");
            if (_dnd.Checked != s.DndEnabled || dndStart != s.DndStart || dndEnd != s.DndEnd) AppSettings.ResetDndParseWarning();

            AppSettings.RefreshMinutes = (int)_refreshMinutes.Value;
            s.PauseWhenIdle = _pauseWhenIdle.Checked;
            s.StartWithPanel = _startWithPanel.Checked;
            s.HistoryEnabled = _history.Checked;
            s.DetailedDiagnostics = _diagnostics.Checked;
            AppSettings.LowBatteryWarning = _lowBattery.Checked;
            s.WarnLevels = levels;
            s.DndEnabled = _dnd.Checked;
            s.DndStart = dndStart;
            s.DndEnd = dndEnd;
            s.SuppressFullscreen = _fullscreen.Checked;
            s.ThemeMode = ThemeValues[Math.Max(0, _theme.SelectedIndex)];
            s.DisplayMode = DisplayValues[Math.Max(0, _displayMode.SelectedIndex)];
            s.IconStyle = StyleValues[Math.Max(0, _iconStyle.SelectedIndex)];
            s.DigitPercent = (int)_digitPercent.Value;
            s.AutoColor = _autoColor.Checked;
            s.CustomColorArgb = _color.Swatch.ToArgb();
            s.ShowVoltage = _showVoltage.Checked;

            // Thresholds are replaced as a whole: only the devices listed here keep one.
            var thresholds = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (DeviceRow row in _rows)
            {
                string name = row.Name.Text.Trim();
                int order = (int)row.Order.Value, threshold = (int)row.Threshold.Value;
                // Name and order are stored together, so a change to either writes both.
                if (name != (AppSettings.GetDeviceName(row.Id) ?? "") || order != row.ShownOrder)
                {
                    AppSettings.SetDeviceName(row.Id, name, order);
                    row.ShownOrder = order;
                    refresh = true;
                }
                if (row.Visible.Checked != AppSettings.GetDeviceForceVisible(row.Id))
                {
                    AppSettings.SetDeviceForceVisible(row.Id, row.Visible.Checked);
                    refresh = true;
                }
                if (threshold != AppSettings.GetDeviceAlertThreshold(row.Id)) refresh = true;
                // 0 means the global levels, so no per-device threshold is kept for it.
                if (threshold > 0) thresholds[row.Id] = threshold;
            }
            // The replace below also drops the thresholds of devices no longer listed, which counts
            // as a change.
            if (thresholds.Count != s.DeviceAlertThresholds.Count) refresh = true;
            AppSettings.ReplaceDeviceAlertThresholds(thresholds);
            AppSettings.Save();

            SetStatus("已保存。", false);
            // Switching portable mode writes the settings at their new place, so it comes after the
            // save; a failure leaves the rest saved and the box back on the current mode.
            if (_portable.Checked != AppSettings.IsPortable && !AppSettings.SetPortable(_portable.Checked))
            {
                SetStatus("其他设置已保存，但切换便携模式失败（详见日志）。", true);
                _portable.Checked = AppSettings.IsPortable;
            }
            Theme.Apply(s.ThemeMode);
            RaiseApplied(refresh);
        }

        private void ResetToDefaults()
        {
            if (MessageBox.Show(this, "把所有设置恢复为默认值？设备名称、排序、提醒电量和已记住的设备也会清除。", "设备电量",
                                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            AppSettings.ResetToDefaults();
            // The defaults replace the quiet hours too, so the warning about them is re-armed.
            AppSettings.ResetDndParseWarning();
            LoadValues();
            Theme.Apply(AppSettings.Current.ThemeMode);
            Restyle();
            SetStatus("已恢复默认设置。", false);
            RaiseApplied(true);
        }

        private void SetStatus(string text, bool error)
        {
            _status.Text = text;
            // The tag remembers an error, so Restyle keeps the text red after a theme change.
            _status.Tag = error ? "error" : null;
            _status.ForeColor = error ? Theme.Red : Theme.Muted;
        }

        private void RaiseApplied(bool refresh)
        {
            // Set before Applied is raised, so the handler can read it.
            NeedsImmediateRefresh = refresh;
            EventHandler handler = Applied;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>Levels are 1-100, comma separated; an empty entry or a bad number gives null.</summary>
        private static List<int> ParseLevels(string text)
        {
            var result = new List<int>();
            // The ASCII comma and the full-width comma of Chinese input both separate levels.
            foreach (string part in (text ?? "").Split(',', '，'))
            {
                int value;
                // NumberStyles.None takes digits only, so "+5", "-5" and "5.0" are refused.
                if (!int.TryParse(part.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out value) || value < 1 || value > 100) return null;
                if (!result.Contains(value)) result.Add(value);
            }
            // Duplicates are dropped, highest first: "5, 20, 10, 20" gives 20, 10, 5.
            result.Sort();
            result.Reverse();
            return result;
        }

        private static bool ParseTime(string text, out TimeSpan value)
        {
            // Hours may have one or two digits. Seconds are not accepted here, although AppSettings
            // reads them in settings.json.
            return TimeSpan.TryParseExact((text ?? "").Trim(), new[] { @"h\:mm", @"hh\:mm" }, CultureInfo.InvariantCulture, out value);
        }

        private void PickColor()
        {
            using (ColorDialog dialog = new ColorDialog())
            {
                dialog.Color = _color.Swatch;
                dialog.FullOpen = true;
                if (dialog.ShowDialog(this) == DialogResult.OK) _color.Swatch = Color.FromArgb(255, dialog.Color);
            }
        }

        private void LayoutControls()
        {
            // OnResize already runs from the constructor's ClientSize, before the bar exists.
            if (_bar == null) return;
            SuspendLayout();
            try
            {
                int pad = Px(12);
                foreach (TabPage page in _tabs.TabPages)
                {
                    // Sections are never narrower than 200 px; a narrower page scrolls sideways.
                    int width = Math.Max(Px(200), page.ClientSize.Width - pad * 2);
                    for (int pass = 0; pass < 2; pass++)
                    {
                        // AutoScrollPosition.Y is zero or negative, so a scrolled page keeps its
                        // sections in place.
                        int y = pad + page.AutoScrollPosition.Y;
                        foreach (Control c in page.Controls)
                        {
                            SettingsSection section = c as SettingsSection;
                            if (section == null) continue;
                            section.Location = new Point(pad, y);
                            // 140 px is the label column shared by every row.
                            y += section.ApplyLayout(width, _scale, Px(140)) + pad;
                        }
                        // Content taller than the page gets a vertical scroll bar: narrower sections
                        // keep a horizontal one from appearing too.
                        if (page.VerticalScroll.Visible || y <= page.ClientSize.Height) break;
                        width -= SystemInformation.VerticalScrollBarWidth;
                    }
                }
                _bar.Height = Px(64);
                // Buttons are right-aligned, 14 px from the edge and 8 px apart; the status text
                // stops 12 px before Reset.
                int right = _bar.ClientSize.Width - Px(14), top = Px(10), h = Px(28);
                _close.SetBounds(right - _close.Width, top, _close.Width, h);
                _save.SetBounds(_close.Left - Px(8) - _save.Width, top, _save.Width, h);
                _reset.SetBounds(_save.Left - Px(8) - _reset.Width, top, _reset.Width, h);
                _status.SetBounds(Px(14), top, Math.Max(0, _reset.Left - Px(26)), h);
                _footer.SetBounds(Px(14), Px(40), Math.Max(0, _bar.ClientSize.Width - Px(28)), Px(18));
            }
            finally { ResumeLayout(true); }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            LayoutControls();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing) _fonts.Dispose();
        }

        private void OnThemeChanged(object sender, EventArgs e)
        {
            if (IsDisposed || Disposing) return;
            Restyle();
            ApplyWindowTheme();
        }

        /// <summary>Colours every control from the current palette.</summary>
        private void Restyle()
        {
            BackColor = Theme.Background;
            ForeColor = Theme.Text;
            Restyle(this);
            _status.ForeColor = _status.Tag != null ? Theme.Red : Theme.Muted;
            _footer.ForeColor = Theme.Faint;
            Invalidate(true);
        }

        private static void Restyle(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                // TabPage and SettingsSection are Panels, so the walk reaches every row; sections
                // are checked first to get the card colour.
                if (c is SettingsSection) c.BackColor = Theme.Card;
                else if (c is Panel) c.BackColor = Theme.Background;
                else if (c is TextBox || c is ComboBox || c is NumericUpDown) c.BackColor = Theme.Input;
                c.ForeColor = c is Label ? Theme.Muted : Theme.Text;
                if (c is Panel || c is TabControl) Restyle(c);
            }
        }

        private TabPage AddPage(string title)
        {
            TabPage page = new TabPage(title);
            page.AutoScroll = true;
            _tabs.TabPages.Add(page);
            return page;
        }

        private static SettingsSection AddSection(TabPage page, string title)
        {
            SettingsSection section = new SettingsSection(title);
            page.Controls.Add(section);
            return section;
        }

        private static Label MakeLabel(string text)
        {
            // "single" tells SettingsSection to keep the label on one line with an ellipsis.
            return new Label { Text = text, Tag = "single", BackColor = Color.Transparent };
        }

        private static SurfaceCheckBox MakeCheck(string name, string text, SettingsSection section)
        {
            SurfaceCheckBox box = new SurfaceCheckBox { Name = name, Text = text, Cursor = Cursors.Hand };
            section.AddRow(box);
            return box;
        }

        private static TextBox MakeText(string name)
        {
            return new TextBox { Name = name, BorderStyle = BorderStyle.FixedSingle };
        }

        private static NumericUpDown MakeNumber(string name, int min, int max)
        {
            return new NumericUpDown { Name = name, Minimum = min, Maximum = max, BorderStyle = BorderStyle.FixedSingle };
        }

        private static ComboBox MakeCombo(string name, params string[] items)
        {
            // DropDownList allows only the listed items, so the index always maps to a stored
            // value.
            ComboBox box = new ComboBox { Name = name, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat };
            box.Items.AddRange(items);
            return box;
        }

        private SurfaceButton MakeButton(string text, int width)
        {
            return new SurfaceButton { Text = text, Cursor = Cursors.Hand, Size = new Size(UiScale.Px(this, width), UiScale.Px(this, 28)) };
        }

        private void ApplyWindowTheme()
        {
            if (!IsHandleCreated) return;
            int useDark = Theme.IsDark ? 1 : 0;
            // 20 is DWMWA_USE_IMMERSIVE_DARK_MODE; Windows 10 builds before 20H1 used 19. Both are
            // tried, and a failure is ignored.
            try { DwmSetWindowAttribute(Handle, 20, ref useDark, 4); }
            catch (Exception) { }
            try { DwmSetWindowAttribute(Handle, 19, ref useDark, 4); }
            catch (Exception) { }
        }
    }
}
