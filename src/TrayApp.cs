/*
 * Runs the tray front end for device battery readings. The constructor loads settings and theme,
 * records the run session, builds the menu, tray icon, device panel and three WinForms timers,
 * wires events from the panel, service, host and system, and then starts the battery service.
 * Service callbacks are posted through the hidden host's BeginInvoke before RefreshUi runs.
 * RefreshUi pulls a fresh snapshot into _snapshot, which the renderers, menu builders and tooltip
 * helpers then read. ExitApp unhooks the handlers, disposes the resources and marks a clean exit
 * before ending the message loop.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DeviceBattery
{
    sealed class TrayApp : ApplicationContext
    {
        /// <summary>
        /// Hidden window that raises DeviceChanged and serves as the BeginInvoke target for work
        /// posted from service and single-instance callbacks.
        /// </summary>
        readonly HiddenHost _host;
        readonly BatteryService _service;
        readonly DevicePanel _panel;
        readonly NotifyIcon _tray;
        readonly ContextMenuStrip _menu;
        readonly ToolStripMenuItem _statusItem;
        readonly ToolStripMenuItem _traySourceItem;
        readonly ToolStripMenuItem _autoStartItem;
        /// <summary>
        /// Drives RefreshUi. RefreshUi switches its interval between 1000 ms and 15000 ms; the
        /// resume handler also sets it to 1000 ms.
        /// </summary>
        readonly Timer _uiTimer;
        /// <summary>
        /// Debounces device-change notifications. Each notification restarts it, so discovery runs
        /// once, 2 s after the last notification in a burst.
        /// </summary>
        readonly Timer _deviceTimer;
        /// <summary>
        /// One-shot timer that stops itself on its first tick and then runs OnStartupTick.
        /// </summary>
        readonly Timer _startupTimer;
        /// <summary>
        /// Latest snapshot. RefreshUi and ShowPanel replace it, and the tooltip, menu, footer and
        /// visibility helpers read it.
        /// </summary>
        BatterySnapshot _snapshot = new BatterySnapshot();
        /// <summary>
        /// End time of a manual refresh window. DateTime.MinValue means that no window is active.
        /// </summary>
        DateTime _refreshUntil = DateTime.MinValue;
        DateTime _startedAt = DateTime.Now;
        HistoryForm _historyForm;
        SettingsForm _settingsForm;
        /// <summary>
        /// Tray icon pixel size. It is recomputed on display, theme-setting and settings changes,
        /// and it is part of the SetIconFor cache tag.
        /// </summary>
        int _iconSize;
        /// <summary>
        /// Set while a RefreshUi is queued, so a burst of Changed events posts at most one refresh.
        /// </summary>
        bool _renderPending;
        /// <summary>
        /// Description of the previous abnormal exit. OnStartupTick shows it once and then clears
        /// it.
        /// </summary>
        string _abnormalExit;
        /// <summary>
        /// When set, the next balloon click opens diagnostics instead of the panel. The click
        /// resets the flag.
        /// </summary>
        bool _openDiagnosticsOnBalloon;
        /// <summary>
        /// Per-device icons for separate mode, holding at most four. Entry i shows the i-th
        /// connected device.
        /// </summary>
        readonly List<NotifyIcon> _separate = new List<NotifyIcon>();

        public TrayApp()
        {
            // Settings are loaded first because the theme, icon style and digit setting used below
            // all read AppSettings.Current.
            AppSettings.Load();
            Theme.Apply(AppSettings.Current.ThemeMode);
            string abnormal;
            // The previous run's exit state is checked before MarkRunning records this run.
            if (RunSession.DetectPreviousAbnormalExit(out abnormal)) _abnormalExit = abnormal;
            RunSession.MarkRunning();
            _iconSize = ResolveIconSize();
            _host = new HiddenHost();
            _service = new BatteryService();
            _panel = new DevicePanel();

            _menu = new ContextMenuStrip();
            _menu.ShowImageMargin = false;
            _statusItem = new ToolStripMenuItem("正在检测设备…");
            _statusItem.Enabled = false;
            _menu.Items.Add(_statusItem);
            _menu.Items.Add(new ToolStripSeparator());
            _traySourceItem = new ToolStripMenuItem("状态栏显示");
            _menu.Items.Add(_traySourceItem);
            _menu.Items.Add(new ToolStripSeparator());
            ToolStripMenuItem settings = new ToolStripMenuItem("设置…");
            settings.Click += delegate { ShowSettings(); };
            _menu.Items.Add(settings);
            _menu.Items.Add(new ToolStripSeparator());
            _autoStartItem = new ToolStripMenuItem("自启动：关");
            _autoStartItem.Click += delegate { ToggleAutoStart(); };
            _menu.Items.Add(_autoStartItem);
            _menu.Items.Add(new ToolStripSeparator());
            ToolStripMenuItem exit = new ToolStripMenuItem("退出");
            exit.Click += delegate { ExitApp(); };
            _menu.Items.Add(exit);
            // The status line and the tray-source submenu are rebuilt every time the menu opens,
            // so they reflect the current snapshot and settings.
            _menu.Opening += delegate { UpdateMenu(); RebuildTraySourceMenu(); };
            ThemeMenu.Apply(_menu);

            _tray = new NotifyIcon();
            _tray.ContextMenuStrip = _menu;
            _tray.Text = "设备电量：正在检测…";
            // Placeholder "…" icon, shown until the first RefreshUi draws real data.
            _tray.Icon = IconFactory.Build(_iconSize, "…", Theme.Faint, false, AppSettings.Current.DigitPercent, false, AppSettings.Current.IconStyle);
            _tray.Visible = true;
            _tray.MouseClick += OnTrayMouseClick;
            _tray.BalloonTipClicked += OnBalloonTipClicked;

            _panel.RefreshRequested += delegate { RequestRefresh(); };
            _panel.SettingsRequested += delegate { ShowSettings(); };
            _panel.DiagnosticsRequested += delegate { HidePanel(); ShowDiagnostics(); };
            _panel.HistoryRequested += delegate { HidePanel(); ShowHistory(); };
            _panel.OpenBluetoothRequested += delegate { OpenBluetoothSettings(); };
            _panel.UnhideRequested += delegate { ShowUnhideMenu(); };
            _panel.HideDeviceRequested += delegate(string id) { HideDevice(id); };
            _panel.DeviceRefreshRequested += delegate { RequestRefresh(); };
            // However the panel gets hidden, including by its own close, the service is told that
            // the panel is no longer open.
            _panel.VisibleChanged += delegate { if (!_panel.Visible) _service.SetPanelOpen(false); };
            _service.Changed += OnServiceChanged;
            _service.LowBattery += OnLowBattery;
            _host.DeviceChanged += OnDeviceChanged;
            SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
            SystemEvents.PowerModeChanged += OnPowerModeChanged;
            SystemEvents.SessionEnding += OnSessionEnding;
            // 系统强调色等设置变化时自动换肤
            try { SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged; } catch (Exception) { }

            // The 5000 ms interval is short-lived: the RefreshUi call at the end of the
            // constructor sets it to 15000 ms, or to 1000 ms if the panel is visible.
            _uiTimer = new Timer();
            _uiTimer.Interval = 5000;
            _uiTimer.Tick += delegate { RefreshUi(); };
            _uiTimer.Start();

            _deviceTimer = new Timer();
            _deviceTimer.Interval = 2000;
            // The tick stops the timer before requesting discovery, so each debounced burst
            // triggers exactly one discovery.
            _deviceTimer.Tick += delegate { _deviceTimer.Stop(); _service.RequestDiscovery(); };

            // Give Windows a moment to create the taskbar tray icon before the first balloon.
            _startupTimer = new Timer();
            _startupTimer.Interval = 2500;
            _startupTimer.Tick += delegate { _startupTimer.Stop(); OnStartupTick(); };
            _startupTimer.Start();

            AutoStart.RepairPathIfNeeded();
            // 第二次启动时切换已有实例的面板
            SingleInstance.ShowRequested = delegate
            {
                try
                {
                    // ShowRequested can be invoked outside the UI thread, so the toggle is posted
                    // to the host. If the post fails, for example because the host handle does not
                    // exist yet, the request is dropped.
                    _host.BeginInvoke((Action)delegate
                    {
                        if (_panel.Visible) HidePanel(); else ShowPanel();
                    });
                }
                catch (Exception) {}
            };
            // The service is started only after its Changed and LowBattery handlers are attached.
            // It is told whether this process was launched with the autostart argument.
            _service.Start(IsStartedByAutostart());
            RefreshUi();
        }

        /// <summary>
        /// Coalesces change notifications. The first event sets _renderPending and posts a
        /// RefreshUi; later events are ignored until the posted delegate clears the flag. The
        /// queued refresh reads the newest snapshot anyway. If BeginInvoke throws, the flag is
        /// reset so that later events are not blocked forever.
        /// </summary>
        void OnServiceChanged(object sender, EventArgs e)
        {
            if (_renderPending) return;
            _renderPending = true;
            try
            {
                _host.BeginInvoke((Action)delegate
                {
                    _renderPending = false;
                    RefreshUi();
                });
            }
            catch (Exception) { _renderPending = false; }
        }

        void OnLowBattery(object sender, LowBatteryEventArgs e)
        {
            // Posts the event args to ShowLowBattery on the host thread. If posting fails, that
            // notification is lost.
            try { _host.BeginInvoke((Action<LowBatteryEventArgs>)ShowLowBattery, e); }
            catch (Exception) { }
        }

        /// <summary>
        /// Central redraw. It takes a new snapshot, draws either separate icons or the aggregate
        /// icon, makes sure some icon is visible, and updates the open menu and the panel. It also
        /// ends an expired refresh window and picks the next poll interval: 1000 ms while the panel
        /// is open or a refresh window is active, 15000 ms otherwise.
        /// </summary>
        void RefreshUi()
        {
            _snapshot = _service.GetSnapshot();
            if (AppSettings.Current.DisplayMode == "separate")
            {
                RenderSeparate();
            }
            else
            {
                DisposeSeparateIcons();
                _tray.Visible = true;
                RenderAggregate();
            }
            EnsureTrayIconVisible();
            if (_menu.Visible) UpdateMenu();
            if (_panel.Visible)
            {
                _panel.SetSnapshot(DeviceVisibility.ConnectedSnapshot(_snapshot));
                _panel.SetFooterStatus(BuildFooterStatus());
            }
            // Ends the window on the first refresh at or after _refreshUntil. For example, a
            // refresh requested at t sets the end to t+3s; with 1000 ms ticks, the spinner clears
            // about three ticks later and the interval falls back to 15000 ms.
            if (_refreshUntil != DateTime.MinValue && DateTime.Now >= _refreshUntil)
            {
                _refreshUntil = DateTime.MinValue;
                _panel.SetRefreshing(false);
            }
            SetUiInterval(_panel.Visible || _refreshUntil != DateTime.MinValue ? 1000 : 15000);
        }

        // 所有图标都不显示时回退到合并图标，确保管理入口总在
        void EnsureTrayIconVisible()
        {
            // Returns early when the aggregate icon or any separate icon is visible. The fallback
            // runs only when every icon is hidden.
            if (_tray.Visible) return;
            for (int i = 0; i < _separate.Count; i++)
            {
                if (_separate[i] != null && _separate[i].Visible) return;
            }
            Log.Warn("托盘图标全部隐藏，回退到合并图标");
            _tray.Visible = true;
            RenderAggregate();
        }

        void SetUiInterval(int milliseconds)
        {
            // Interval is written only when it differs, so the timer is not touched on every
            // refresh.
            if (_uiTimer.Interval != milliseconds) _uiTimer.Interval = milliseconds;
        }

        /// <summary>
        /// Draws the aggregate icon and its tooltip. The defaults are a faint, dimmed "—". A
        /// readable chosen device overrides them with its percent and status colour. Otherwise the
        /// text depends on whether discovery has run and whether any devices exist. The tooltip
        /// from BuildAggregateTooltip is computed first, and these branches may replace it.
        /// </summary>
        void RenderAggregate()
        {
            DeviceState aggregate = ChooseAggregateDevice();
            string text = "—";
            Color color = Theme.Faint;
            bool dim = true;
            bool charging = false;
            string tip = BuildAggregateTooltip();
            if (aggregate != null && aggregate.HasValue)
            {
                text = aggregate.PercentOrZero.ToString();
                color = Theme.StatusColor(aggregate.Status, aggregate.PercentOrZero);
                // Stale, Sleeping, Offline and Error readings are drawn dimmed, so the number does
                // not read as current.
                dim = aggregate.Status == DeviceStatus.Stale || aggregate.Status == DeviceStatus.Sleeping ||
                      aggregate.Status == DeviceStatus.Offline || aggregate.Status == DeviceStatus.Error;
                charging = aggregate.Status == DeviceStatus.Charging;
            }
            else if (!_service.HasDiscovered)
            {
                text = "…";
                tip = "设备电量：正在检测…";
            }
            else if (_snapshot.Devices.Count == 0)
            {
                tip = "设备电量：未检测到可读取电量的设备";
            }
            else
            {
                text = "—";
                color = Theme.Faint;
                dim = true;
                // Devices exist but none was chosen for the icon. The tooltip then reports how
                // many recorded devices are not displayable.
                tip = HiddenDeviceCount() > 0
                    ? "设备电量：未检测到可读取电量的设备 · " + HiddenDeviceCount() + " 台已记录设备当前无法读取"
                    : "设备电量：未检测到可读取电量的设备";
            }
            SetIconFor(_tray, text, color, dim, charging);
            // Clip cuts the tooltip to 63 characters, so it stays within the NotifyIcon text
            // limit.
            _tray.Text = Clip(tip, 63);
        }

        // 多设备分图标：0 个可见时回退到合并图标
        void RenderSeparate()
        {
            List<DeviceState> visible = DeviceVisibility.ConnectedDevices(_snapshot);
            if (visible.Count == 0)
            {
                DisposeSeparateIcons();
                _tray.Visible = true;
                RenderAggregate();
                return;
            }
            // The aggregate icon is hidden while per-device icons are shown.
            _tray.Visible = false;
            // Icons are capped at four, so devices after the fourth get no icon. After
            // EnsureSeparate, _separate.Count equals count, which is never more than
            // visible.Count, so visible[i] below is always in range.
            int count = Math.Min(4, visible.Count);
            EnsureSeparate(count);
            for (int i = 0; i < _separate.Count; i++)
            {
                NotifyIcon icon = _separate[i];
                DeviceState device = visible[i];
                icon.Visible = true;
                string text = device.HasValue ? device.PercentOrZero.ToString() : "—";
                Color color = device.HasValue ? Theme.StatusColor(device.Status, device.PercentOrZero) : Theme.Faint;
                // In this mode, dimming covers devices without a value and the Stale, Sleeping,
                // Offline and Unsupported states.
                bool dim = !device.HasValue || device.Status == DeviceStatus.Stale || device.Status == DeviceStatus.Sleeping ||
                           device.Status == DeviceStatus.Offline || device.Status == DeviceStatus.Unsupported;
                bool charging = device.Status == DeviceStatus.Charging;
                SetIconFor(icon, text, color, dim, charging);
                // Each icon's tooltip is the device name plus its percent, or its status text when
                // there is no reading.
                icon.Text = Clip(device.DisplayName + " " + (device.HasValue ? device.PercentOrZero + "%" : device.StatusText), 63);
            }
        }

        /// <summary>
        /// Resizes _separate to exactly count. New icons share the context menu and the click and
        /// balloon handlers, and start with a placeholder image. Surplus icons are removed from the
        /// end, taken out of the list before disposal, with disposal errors ignored.
        /// </summary>
        void EnsureSeparate(int count)
        {
            while (_separate.Count < count)
            {
                NotifyIcon icon = new NotifyIcon();
                icon.ContextMenuStrip = _menu;
                icon.Text = "设备电量";
                icon.Icon = IconFactory.Build(_iconSize, "…", Theme.Faint, false, AppSettings.Current.DigitPercent, false, AppSettings.Current.IconStyle);
                icon.Visible = true;
                icon.MouseClick += OnTrayMouseClick;
                icon.BalloonTipClicked += OnBalloonTipClicked;
                _separate.Add(icon);
            }
            while (_separate.Count > count)
            {
                NotifyIcon last = _separate[_separate.Count - 1];
                _separate.RemoveAt(_separate.Count - 1);
                try { last.Visible = false; last.Dispose(); } catch (Exception) { }
            }
        }

        void DisposeSeparateIcons()
        {
            // Each icon is hidden, then disposed, with its own try, so one failure does not stop
            // the rest. The list is cleared afterwards in every case.
            for (int i = 0; i < _separate.Count; i++)
            {
                try { _separate[i].Visible = false; _separate[i].Dispose(); } catch (Exception) { }
            }
            _separate.Clear();
        }

        DeviceState ChooseAggregateDevice()
        {
            // The pinned device id and the category setting go to TrayDeviceSelector. The result
            // can be null, and RenderAggregate and ShowHistory both handle that.
            return TrayDeviceSelector.Choose(_snapshot, AppSettings.Current.TrayDeviceId, AppSettings.Current.IconDevice);
        }

        /// <summary>
        /// Counts snapshot devices that DeviceVisibility.IsDisplayable rejects. The tooltip, the
        /// menu, the footer and the unhide menu all report this count. It returns 0 when there is
        /// no snapshot.
        /// </summary>
        int HiddenDeviceCount()
        {
            int count = 0;
            if (_snapshot != null)
            {
                for (int i = 0; i < _snapshot.Devices.Count; i++) if (!DeviceVisibility.IsDisplayable(_snapshot.Devices[i])) count++;
            }
            return count;
        }

        /// <summary>
        /// Pops up a temporary menu at the cursor listing the non-displayable devices; clicking one
        /// forces it visible. Devices without an id are skipped because they cannot be stored as a
        /// preference. Nothing is shown when there are none.
        /// </summary>
        void ShowUnhideMenu()
        {
            List<DeviceState> hidden = new List<DeviceState>();
            if (_snapshot != null)
            {
                for (int i = 0; i < _snapshot.Devices.Count; i++)
                {
                    DeviceState d = _snapshot.Devices[i];
                    if (d == null || string.IsNullOrEmpty(d.Id)) continue;
                    if (!DeviceVisibility.IsDisplayable(d)) hidden.Add(d);
                }
            }
            if (hidden.Count == 0) return;
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.ShowImageMargin = false;
            for (int i = 0; i < hidden.Count; i++)
            {
                DeviceState device = hidden[i];
                // The label prefers the device's UnsupportedReason and falls back to its status
                // text.
                string reason = string.IsNullOrEmpty(device.UnsupportedReason) ? device.StatusText : device.UnsupportedReason;
                string label = device.DisplayName + " · " + reason;
                // Labels over 60 characters are cut to 59 characters plus "…", giving 60 in total.
                if (label.Length > 60) label = label.Substring(0, 59) + "…";
                // The id is copied into a per-iteration local, so each click handler captures its
                // own device.
                string id = device.Id;
                ToolStripMenuItem item = new ToolStripMenuItem(label);
                item.Click += delegate { SetDeviceForceVisible(id, true); };
                menu.Items.Add(item);
            }
            // The temporary menu disposes itself when it closes.
            menu.Closed += delegate { menu.Dispose(); };
            menu.Show(Cursor.Position);
        }

        void SetDeviceForceVisible(string id, bool forceVisible)
        {
            // An empty id is ignored, so no preference is written under an empty key.
            if (string.IsNullOrEmpty(id)) return;
            // The preference is saved before the snapshot is patched, so it persists even if the
            // refresh that follows fails.
            AppSettings.SetDeviceForceVisible(id, forceVisible);
            AppSettings.Save();
            // Preferences are re-applied to matching devices in the current snapshot; the service
            // applies them at discovery, so one is requested for the change to show now.
            for (int i = 0; i < _snapshot.Devices.Count; i++)
            {
                DeviceState d = _snapshot.Devices[i];
                if (d != null && string.Equals(d.Id, id, StringComparison.Ordinal)) AppSettings.ApplyDevicePreferences(d);
            }
            _service.RequestDiscovery();
            RefreshUi();
        }

        void HideDevice(string id)
        {
            // Hiding a device stores the force-visible preference as false.
            SetDeviceForceVisible(id, false);
        }

        /// <summary>
        /// Builds the aggregate tooltip within 63 characters, listing the lowest-priority-sorted
        /// devices first. The first device is always included. Each further device is added only if
        /// it still fits together with a " · 另 N 台" tail for the devices left after it.
        /// </summary>
        string BuildAggregateTooltip()
        {
            List<DeviceState> visible = DeviceVisibility.ConnectedDevices(_snapshot);
            if (visible.Count == 0)
            {
                int hidden = HiddenDeviceCount();
                if (!_service.HasDiscovered) return "设备电量：正在检测…";
                if (hidden <= 0) return "设备电量：未检测到可读取电量的设备";
                return "设备电量：未检测到可读取电量的设备 · " + hidden + " 台已记录";
            }
            List<DeviceState> ordered = new List<DeviceState>(visible);
            ordered.Sort(CompareTooltipPriority);
            StringBuilder sb = new StringBuilder();
            DeviceState first = ordered[0];
            sb.Append(first.DisplayName);
            sb.Append(" ");
            sb.Append(DescribeForTooltip(first));
            int shown = 1;
            for (int i = 1; i < ordered.Count; i++)
            {
                DeviceState d = ordered[i];
                string part = " · " + d.DisplayName + " " + DescribeForTooltip(d);
                int remaining = ordered.Count - shown - 1;
                string tail = remaining > 0 ? " · 另 " + remaining + " 台" : "";
                // Worked example with three devices: if the first text is 30 characters and the
                // second part is 40, then 30+40+8 > 63, so the loop breaks. That leaves rest = 2,
                // and the 8-character " · 另 2 台" tail fits (38 ≤ 63).
                if (sb.Length + part.Length + tail.Length > 63) break;
                sb.Append(part);
                shown++;
            }
            int rest = ordered.Count - shown;
            if (rest > 0)
            {
                string tail = " · 另 " + rest + " 台";
                // The remaining-count tail is dropped if even it does not fit.
                if (sb.Length + tail.Length <= 63) sb.Append(tail);
            }
            return sb.ToString();
        }

        // 托盘 tooltip 排序：有数值的低电优先，再按类别
        internal static int CompareTooltipPriority(DeviceState a, DeviceState b)
        {
            // Devices with a value sort before devices without one. Among valued devices, the
            // lower percent comes first. Ties and valueless pairs are ordered by the numeric value
            // of the category. A null device counts as valueless with category Unknown. Example:
            // mouse at 20% < keyboard at 80% < headset with no reading.
            bool av = a != null && a.HasValue;
            bool bv = b != null && b.HasValue;
            if (av != bv) return av ? -1 : 1;
            if (av && bv)
            {
                int pa = a.PercentOrZero;
                int pb = b.PercentOrZero;
                if (pa != pb) return pa.CompareTo(pb);
            }
            int ca = a == null ? (int)DeviceCategory.Unknown : (int)a.Category;
            int cb = b == null ? (int)DeviceCategory.Unknown : (int)b.Category;
            return ca.CompareTo(cb);
        }

        /// <summary>
        /// Returns "未知" for null and the status text when there is no reading. Otherwise it returns
        /// the percent, with a suffix for the Charging, Sleeping or Stale states.
        /// </summary>
        internal static string DescribeForTooltip(DeviceState device)
        {
            if (device == null) return "未知";
            if (!device.HasValue) return device.StatusText;
            string pct = device.PercentOrZero + "%";
            if (device.Status == DeviceStatus.Charging) return pct + " 充电";
            if (device.Status == DeviceStatus.Sleeping) return pct + " 休眠";
            if (device.Status == DeviceStatus.Stale) return pct + " 过期";
            return pct;
        }

        /// <summary>
        /// Linear, case-sensitive id lookup that returns the first match. It returns null for a
        /// null snapshot, an empty id or no match.
        /// </summary>
        static DeviceState FindDevice(BatterySnapshot snapshot, string id)
        {
            if (snapshot == null || string.IsNullOrEmpty(id)) return null;
            for (int i = 0; i < snapshot.Devices.Count; i++)
            {
                if (string.Equals(snapshot.Devices[i].Id, id, StringComparison.Ordinal)) return snapshot.Devices[i];
            }
            return null;
        }

        /// <summary>
        /// The panel footer shows the Bluetooth radio state as unknown, on or off, with the
        /// hidden-device count appended when it is above zero.
        /// </summary>
        string BuildFooterStatus()
        {
            string bt;
            if (!_snapshot.BluetoothRadioKnown) bt = "蓝牙状态未知";
            else bt = _snapshot.BluetoothRadioOn ? "蓝牙：开" : "蓝牙：关";

            int hidden = HiddenDeviceCount();
            if (hidden <= 0) return bt;
            return bt + " · " + hidden + " 台已隐藏";
        }

        /// <summary>
        /// Rebuilds an icon only when its inputs change. The tag string joins every argument passed
        /// to IconFactory.Build plus the size. A matching tag skips the rebuild, so callers clear
        /// Tag to force a redraw after a theme or size change. The old icon is disposed only after
        /// the new one is assigned, so the NotifyIcon never holds a disposed image.
        /// </summary>
        void SetIconFor(NotifyIcon target, string text, Color color, bool dim, bool charging)
        {
            string tag = _iconSize + "|" + text + "|" + color.ToArgb() + "|" + dim + "|" + charging + "|" + AppSettings.Current.DigitPercent + "|" + AppSettings.Current.IconStyle;
            if (string.Equals(target.Tag as string, tag, StringComparison.Ordinal)) return;
            Icon newIcon = IconFactory.Build(_iconSize, text, color, dim, AppSettings.Current.DigitPercent, charging, AppSettings.Current.IconStyle);
            Icon old = target.Icon;
            target.Icon = newIcon;
            target.Tag = tag;
            if (old != null)
            {
                try { old.Dispose(); } catch (Exception) { }
            }
        }

        void UpdateMenu()
        {
            // The autostart state is read back from AutoStart each time instead of being cached,
            // so the label reflects the real state.
            _autoStartItem.Text = AutoStart.IsEnabled() ? "自启动：开" : "自启动：关";
            List<DeviceState> visible = DeviceVisibility.ConnectedDevices(_snapshot);
            int hidden = HiddenDeviceCount();
            if (visible.Count == 0)
            {
                if (!_service.HasDiscovered) _statusItem.Text = "正在检测设备…";
                else if (hidden > 0) _statusItem.Text = "未检测到可读取电量的设备 · " + hidden + " 台已记录（设置 → 设备）";
                else _statusItem.Text = "未检测到可读取电量的设备";
            }
            else
            {
                // The disabled status line lists every connected device, separated by three
                // spaces, with its percent or its status text.
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < visible.Count; i++)
                {
                    DeviceState d = visible[i];
                    if (i > 0) sb.Append("   ");
                    sb.Append(d.DisplayName);
                    sb.Append(" ");
                    sb.Append(d.HasValue ? d.PercentOrZero + "%" : d.StatusText);
                }
                if (hidden > 0) { sb.Append("   （另 "); sb.Append(hidden); sb.Append(" 台已隐藏）"); }
                _statusItem.Text = sb.ToString();
            }
            _traySourceItem.Text = "状态栏显示：" + TraySourceSummary();
        }

        string TraySourceSummary()
        {
            // A pinned device id takes precedence over the category setting. A pinned id that is
            // missing from the snapshot, or not displayable, is reported as the fallback text.
            // Category values other than the three named ones read as automatic.
            string id = AppSettings.Current.TrayDeviceId;
            if (!string.IsNullOrEmpty(id))
            {
                DeviceState d = FindDevice(_snapshot, id);
                if (d != null && DeviceVisibility.IsDisplayable(d)) return d.DisplayName;
                return "所选设备不可显示（自动回退）";
            }
            if (AppSettings.Current.IconDevice == "mouse") return "固定鼠标";
            if (AppSettings.Current.IconDevice == "keyboard") return "固定键盘";
            if (AppSettings.Current.IconDevice == "headset") return "固定耳机";
            return "自动（最低电量）";
        }

        /// <summary>
        /// Called each time the menu opens. It clears and refills the submenu with the four
        /// category choices, then the connected devices. A category item is checked only when no
        /// device is pinned, and a device item is checked when its id matches the pinned one.
        /// Picking a device pins it and resets the category to "auto"; picking a category clears
        /// the pin.
        /// </summary>
        void RebuildTraySourceMenu()
        {
            _traySourceItem.DropDownItems.Clear();
            string pinnedId = AppSettings.Current.TrayDeviceId;

            ToolStripMenuItem auto = new ToolStripMenuItem("自动（最低电量）");
            auto.Checked = string.IsNullOrEmpty(pinnedId) && AppSettings.Current.IconDevice == "auto";
            auto.Click += delegate { SetTraySource("", "auto"); };
            _traySourceItem.DropDownItems.Add(auto);

            ToolStripMenuItem mouse = new ToolStripMenuItem("固定鼠标");
            mouse.Checked = string.IsNullOrEmpty(pinnedId) && AppSettings.Current.IconDevice == "mouse";
            mouse.Click += delegate { SetTraySource("", "mouse"); };
            _traySourceItem.DropDownItems.Add(mouse);

            ToolStripMenuItem keyboard = new ToolStripMenuItem("固定键盘");
            keyboard.Checked = string.IsNullOrEmpty(pinnedId) && AppSettings.Current.IconDevice == "keyboard";
            keyboard.Click += delegate { SetTraySource("", "keyboard"); };
            _traySourceItem.DropDownItems.Add(keyboard);

            ToolStripMenuItem headset = new ToolStripMenuItem("固定耳机");
            headset.Checked = string.IsNullOrEmpty(pinnedId) && AppSettings.Current.IconDevice == "headset";
            headset.Click += delegate { SetTraySource("", "headset"); };
            _traySourceItem.DropDownItems.Add(headset);

            List<DeviceState> visible = DeviceVisibility.ConnectedDevices(_snapshot);
            if (visible.Count > 0)
            {
                _traySourceItem.DropDownItems.Add(new ToolStripSeparator());
                for (int i = 0; i < visible.Count; i++)
                {
                    DeviceState d = visible[i];
                    ToolStripMenuItem item = new ToolStripMenuItem(d.DisplayName + (d.HasValue ? "  " + d.PercentOrZero + "%" : ""));
                    item.Checked = string.Equals(pinnedId, d.Id, StringComparison.Ordinal);
                    string id = d.Id;
                    item.Click += delegate { SetTraySource(id, "auto"); };
                    _traySourceItem.DropDownItems.Add(item);
                }
            }
            // The theme is reapplied because the items were created after the menu was first
            // themed.
            ThemeMenu.Apply(_menu);
        }

        void SetTraySource(string deviceId, string category)
        {
            // A null device id is stored as empty (no pin), and an empty category is stored as
            // "auto".
            AppSettings.Current.TrayDeviceId = deviceId ?? "";
            AppSettings.Current.IconDevice = string.IsNullOrEmpty(category) ? "auto" : category;
            // Save failures are ignored. The new choice still takes effect in memory for this run.
            try { AppSettings.Save(); } catch (Exception) { }
            RefreshUi();
        }

        /// <summary>
        /// This handler is shared by the aggregate icon and every separate icon.
        /// </summary>
        void OnTrayMouseClick(object sender, MouseEventArgs e)
        {
            // 右键菜单由 NotifyIcon 自动弹出，这里只处理左键
            if (e.Button != MouseButtons.Left) return;
            if (_panel.Visible) HidePanel(); else ShowPanel();
        }

        void OnBalloonTipClicked(object sender, EventArgs e)
        {
            // The flag is one-shot, so only the balloon that set it opens diagnostics.
            if (_openDiagnosticsOnBalloon)
            {
                _openDiagnosticsOnBalloon = false;
                ShowDiagnostics();
            }
            else
            {
                ShowPanel();
            }
        }

        /// <summary>
        /// Takes a fresh snapshot before showing the panel, so it never opens with stale data. It
        /// then polls at 1000 ms and tells the service that the panel is open.
        /// </summary>
        void ShowPanel()
        {
            _snapshot = _service.GetSnapshot();
            _panel.SetSnapshot(DeviceVisibility.ConnectedSnapshot(_snapshot));
            _panel.SetFooterStatus(BuildFooterStatus());
            _panel.ShowNearCursor();
            SetUiInterval(1000);
            _service.SetPanelOpen(true);
        }

        void HidePanel()
        {
            _panel.HidePanel();
            _service.SetPanelOpen(false);
        }

        void RequestRefresh()
        {
            // Starts a 3-second refresh window: the panel shows its refreshing state, and
            // RefreshUi polls every second until the window ends.
            _service.RequestRefreshAll();
            _panel.SetRefreshing(true);
            _refreshUntil = DateTime.Now.AddSeconds(3);
            SetUiInterval(1000);
        }

        void ShowLowBattery(LowBatteryEventArgs e)
        {
            // Notifications are skipped during do-not-disturb, and also while a fullscreen app is
            // active if the suppression setting is on.
            if (AppSettings.IsInDoNotDisturb()) return;
            if (AppSettings.Current.SuppressFullscreen && Native.IsFullscreenAppActive()) return;
            NotifyIcon balloonIcon = GetBalloonIcon();
            if (balloonIcon == null) return;
            // The message text and icon depend on e.Level: 10 or below gives the urgent text with
            // a Warning icon, and anything higher gives the reminder with an Info icon. The
            // displayed number is e.Percent.
            string message = string.Format("{0} 剩余 {1}%。{2}", e.Device.DisplayName, e.Percent,
                e.Level <= 10 ? "很快就没电了，建议立刻充电。" : "记得找时间充电。");
            try
            {
                balloonIcon.ShowBalloonTip(8000, "设备电量低", message,
                    e.Level <= 10 ? ToolTipIcon.Warning : ToolTipIcon.Info);
            }
            catch (Exception ex)
            {
                Log.Warn("低电通知失败：" + ex.Message);
            }
        }

        NotifyIcon GetBalloonIcon()
        {
            // Prefers the aggregate icon, then the first visible separate icon. If neither is
            // visible it returns the aggregate icon anyway.
            if (_tray.Visible) return _tray;
            for (int i = 0; i < _separate.Count; i++) if (_separate[i].Visible) return _separate[i];
            return _tray;
        }

        /// <summary>
        /// Keeps a single settings window: an existing one is restored if minimized and then
        /// activated. Otherwise the panel is shown and pinned for as long as the settings window
        /// stays open, and is unpinned and refreshed when it closes.
        /// </summary>
        void ShowSettings()
        {
            if (_settingsForm != null && !_settingsForm.IsDisposed)
            {
                if (_settingsForm.WindowState == FormWindowState.Minimized) _settingsForm.WindowState = FormWindowState.Normal;
                _settingsForm.Activate();
                return;
            }
            _panel.SetSnapshot(DeviceVisibility.ConnectedSnapshot(_service.GetSnapshot()));
            _panel.SetFooterStatus(BuildFooterStatus());
            _panel.ShowNearCursor();
            _panel.SetPinned(true);
            SetUiInterval(1000);
            _service.SetPanelOpen(true);
            // The form is made with its own snapshot. Applied only redraws and reads devices only
            // when the form asks for it; the service applies names, order and visibility at
            // discovery, so one is requested with the read.
            SettingsForm form = new SettingsForm(_service.GetSnapshot());
            form.Applied += delegate
            {
                ApplySettingsChanged(false);      // 只重绘，不读设备
                // A redraw alone does not read devices. When the form reports that a change needs
                // data, discovery and a full refresh are requested as well.
                if (form.NeedsImmediateRefresh) { _service.RequestDiscovery(); _service.RequestRefreshAll(); }
            };
            form.FormClosed += delegate
            {
                // Clearing the field lets the next ShowSettings create a new form.
                _settingsForm = null;
                _panel.SetPinned(false);
                try { _panel.SetSnapshot(DeviceVisibility.ConnectedSnapshot(_service.GetSnapshot())); } catch (Exception) { }
            };
            _settingsForm = form;
            form.Show();
        }

        // refreshNow=false 时只重绘 UI，不读设备
        void ApplySettingsChanged(bool refreshNow)
        {
            Theme.Apply(AppSettings.Current.ThemeMode);
            ThemeMenu.Apply(_menu);
            _panel.ApplyTheme();
            _iconSize = ResolveIconSize();
            _tray.Tag = null;
            for (int i = 0; i < _separate.Count; i++) _separate[i].Tag = null;
            RefreshUi();
            if (refreshNow) _service.RequestRefreshAll();
        }

        void ShowDiagnostics()
        {
            // Diagnostics are shown inside the panel. Any embedded view already open is closed
            // first. The form gets the snapshot from the moment it opens and does not follow later
            // updates.
            if (!_panel.Visible) _panel.ShowNearCursor();
            if (_panel.EmbeddedViewActive) _panel.CloseEmbeddedView();
            BatterySnapshot snap = _service.GetSnapshot();
            DiagnosticsForm form = new DiagnosticsForm(snap);
            form.FormClosed += delegate { _panel.CloseEmbeddedView(); };
            _panel.ShowEmbeddedView("诊断", form);
        }

        void ShowHistory()
        {
            // Reuses an open history window, restoring it if minimized.
            if (_historyForm != null && !_historyForm.IsDisposed)
            {
                if (_historyForm.WindowState == FormWindowState.Minimized) _historyForm.WindowState = FormWindowState.Normal;
                _historyForm.Activate();
                return;
            }
            if (!_panel.Visible) _panel.ShowNearCursor();
            if (_panel.EmbeddedViewActive) _panel.CloseEmbeddedView();
            // History opens for the device that the aggregate icon currently shows, or with no
            // device if none is chosen.
            DeviceState device = ChooseAggregateDevice();
            HistoryForm form = new HistoryForm(device == null ? null : device.Id);
            form.FormClosed += delegate { _historyForm = null; _panel.CloseEmbeddedView(); };
            _historyForm = form;
            _panel.ShowEmbeddedView("历史", form);
        }

        void ShowHelp()
        {
            // Opens the README with the shell when it exists. A missing file or a failed launch
            // falls back to a built-in help message box.
            string readme = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "README.md");
            if (File.Exists(readme))
            {
                try
                {
                    Process.Start(new ProcessStartInfo(readme) { UseShellExecute = true });
                    return;
                }
                catch (Exception ex) { Log.Warn("打开使用说明失败：" + ex.Message); }
            }
            MessageBox.Show("左键托盘图标：打开或关闭设备面板。\n右键托盘图标：刷新、设置、诊断、自启动、退出。\n\n程序读取设备自己上报的电量：鼠标和键盘优先用标准 HID 电量接口，蓝牙设备用标准电池服务，部分游戏外设的厂商私有协议也能读取。\n读不到电量的设备会说明原因（例如 2.4G 接收器不传输电量、有线键盘没有电量接口），不会显示猜测值。\n\n如果任务栏上没有图标，请在 Windows 11 的“任务栏设置 → 其他系统托盘图标”中打开“设备电量”。",
                "设备电量", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        void OpenBluetoothSettings()
        {
            // The ms-settings URI can only be opened through the shell, so UseShellExecute is set.
            try { Process.Start(new ProcessStartInfo("ms-settings:bluetooth") { UseShellExecute = true }); }
            catch (Exception ex)
            {
                MessageBox.Show("无法打开蓝牙设置，请手动打开 Windows 设置 → 蓝牙和设备。\n\n" + ex.Message, "设备电量", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        void ToggleAutoStart()
        {
            // Flips the current state. The menu is updated whether or not the change succeeds, so
            // its label shows the actual state.
            bool enable = !AutoStart.IsEnabled();
            string error;
            if (!AutoStart.SetEnabled(enable, out error))
            {
                MessageBox.Show("设置开机自启动失败。\n\n" + (error ?? ""), "设备电量", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            UpdateMenu();
        }

        void OnStartupTick()
        {
            bool firstShown = false;
            // The abnormal-exit balloon takes priority. When it is shown, the first-run hint is
            // skipped this launch and FirstRunHintShown stays false, so the hint can appear on a
            // later launch.
            if (!string.IsNullOrEmpty(_abnormalExit))
            {
                Log.Warn("检测到上次异常退出：" + _abnormalExit);
                ShowBalloon("上次程序未正常退出", _abnormalExit + "。点击这个气泡可以查看诊断信息。", ToolTipIcon.Warning);
                _openDiagnosticsOnBalloon = true;
                _abnormalExit = null;
                firstShown = true;
            }
            if (!firstShown && !AppSettings.Current.FirstRunHintShown)
            {
                ShowBalloon("设备电量已启动", "如果任务栏里没有图标，打开“任务栏设置 → 其他系统托盘图标”，把「设备电量」打开即可。", ToolTipIcon.Info);
                AppSettings.Current.FirstRunHintShown = true;
                AppSettings.Save();
            }
            // Both start flags are cleared after use, so they act once. The settings request takes
            // precedence, and when it fires the panel-on-start request is not handled on this
            // tick.
            if (Program.ShowSettingsOnStart)
            {
                Program.ShowSettingsOnStart = false;
                ShowSettings();
                return;
            }
            if (Program.ShowPanelOnStart || AppSettings.Current.StartWithPanel)
            {
                Program.ShowPanelOnStart = false;
                ShowPanel();
            }
        }

        void ShowBalloon(string title, string text, ToolTipIcon icon)
        {
            try
            {
                NotifyIcon balloonIcon = GetBalloonIcon();
                // Balloon failures are swallowed, so a startup notice never stops the startup
                // sequence.
                if (balloonIcon != null) balloonIcon.ShowBalloonTip(8000, title, text, icon);
            }
            catch (Exception) {}
        }

        void OnDeviceChanged(object sender, EventArgs e)
        {
            // Stopping and starting restarts the countdown. For example, three notifications 500
            // ms apart lead to one discovery 2 s after the third.
            if (_deviceTimer.Enabled) _deviceTimer.Stop();
            _deviceTimer.Start();
        }

        void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            // UI polling is paused during suspend. On resume the interval is set to 1000 ms, the
            // service is notified, and an immediate refresh runs. That refresh returns the
            // interval to 15000 ms unless the panel is open.
            if (e.Mode == PowerModes.Suspend)
            {
                _uiTimer.Stop();
            }
            else if (e.Mode == PowerModes.Resume)
            {
                _uiTimer.Interval = 1000;
                _uiTimer.Start();
                _service.OnPowerResume();
                RefreshUi();
            }
        }

        void OnSessionEnding(object sender, SessionEndingEventArgs e)
        {
            // The process may end with the session without going through ExitApp, so the
            // clean-exit mark is written here too.
            RunSession.MarkCleanExit();
        }

        void OnDisplaySettingsChanged(object sender, EventArgs e)
        {
            try
            {
                // A display or DPI change can change the small icon size. The tags are cleared so
                // that every icon is redrawn at the new size.
                _iconSize = ResolveIconSize();
                _tray.Tag = null;
                for (int i = 0; i < _separate.Count; i++) _separate[i].Tag = null;
                _panel.RefreshDpiLayout();
                RefreshUi();
            }
            catch (Exception ex)
            {
                Log.Warn("显示设置变化处理失败：" + ex.Message);
            }
        }

        void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
        {
            try
            {
                // SystemEvents can raise this on another thread, so the call is re-posted to the
                // panel's thread when needed.
                if (_panel.IsHandleCreated && _panel.InvokeRequired)
                {
                    _panel.BeginInvoke((Action<object, UserPreferenceChangedEventArgs>)OnUserPreferenceChanged, sender, e);
                    return;
                }
                // Nothing is redrawn unless the system-driven theme actually changed.
                if (!Theme.ApplyIfSystemChanged()) return;
                ThemeMenu.Apply(_menu);
                _panel.ApplyTheme();
                _tray.Tag = null;
                for (int i = 0; i < _separate.Count; i++) _separate[i].Tag = null;
                RefreshUi();
            }
            catch (Exception) {}
        }

        static bool IsStartedByAutostart()
        {
            try
            {
                string[] args = Environment.GetCommandLineArgs();
                // Index 0 is the executable path, so the search starts at 1. The argument is
                // compared case-insensitively.
                for (int i = 1; i < args.Length; i++)
                {
                    if (string.Equals(args[i], AutoStart.LaunchArgument, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch (Exception) {}
            return false;
        }

        static int ResolveIconSize()
        {
            // Clamps the system small-icon width. Widths below 12 become 16, and widths above 64
            // become 64. For example, 8 gives 16, 96 gives 64, and 20 stays 20.
            int size = SystemInformation.SmallIconSize.Width;
            if (size < 12) size = 16;
            if (size > 64) size = 64;
            return size;
        }

        static string Clip(string value, int max)
        {
            // Null or empty input gives an empty string. Longer values are cut to max UTF-16
            // characters.
            if (string.IsNullOrEmpty(value)) return string.Empty;
            return value.Length <= max ? value : value.Substring(0, max);
        }

        void ExitApp()
        {
            try
            {
                // Service events are unhooked before the service is disposed, so no late callback
                // queues UI work during shutdown.
                _service.Changed -= OnServiceChanged;
                _service.LowBattery -= OnLowBattery;
                _service.Dispose();
            }
            catch (Exception) {}
            try { AppSettings.FlushKnownDevices(); } catch (Exception) {}
            try
            {
                // SystemEvents events are static, so the handlers are removed explicitly;
                // otherwise they would keep this instance reachable.
                SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
                SystemEvents.PowerModeChanged -= OnPowerModeChanged;
                SystemEvents.SessionEnding -= OnSessionEnding;
                SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
            }
            catch (Exception) {}
            _uiTimer.Stop();
            _uiTimer.Dispose();
            _deviceTimer.Stop();
            _deviceTimer.Dispose();
            _startupTimer.Stop();
            _startupTimer.Dispose();
            _host.DeviceChanged -= OnDeviceChanged;
            // Tray icons are hidden before disposal, so they leave the notification area when the
            // app exits.
            DisposeSeparateIcons();
            // 关掉后台设置窗口
            if (_settingsForm != null && !_settingsForm.IsDisposed)
            {
                try { _settingsForm.Close(); } catch (Exception) { }
                _settingsForm = null;
            }
            _tray.Visible = false;
            _tray.Dispose();
            if (_historyForm != null && !_historyForm.IsDisposed)
            {
                try { _historyForm.Close(); } catch (Exception) { }
                _historyForm = null;
            }
            _panel.HidePanel();
            _panel.Dispose();
            _host.Close();
            _host.Dispose();
            SingleInstance.Stop();
            RunSession.MarkCleanExit();
            // Ends the message loop that runs this ApplicationContext after the single-instance
            // listener stops and the clean exit is recorded.
            ExitThread();
        }
    }
}
