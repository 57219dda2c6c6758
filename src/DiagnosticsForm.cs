using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace DeviceBattery
{
    /// <summary>
    /// Lets someone troubleshoot without guessing: everything needed to work out why a
    /// device shows "not supported" or "unknown" is in here, and it is all safe to paste.
    /// </summary>
    internal sealed class DiagnosticsForm : Form
    {
        // Dialog logical size. The fixed pixel values below are the DPI-96 design.
        private const int DesignWidth = 660;
        private const int DesignHeight = 500;
        private const int DesignMinWidth = 520;
        private const int DesignMinHeight = 360;

        private readonly BatterySnapshot _snapshot;
        private readonly TextBox _text;
        private readonly FontBag _fonts;
        private readonly LayoutScale _layout;
        private Panel _bottomBar;       // the bottom action strip
        private Button _closeButton;    // the primary Close button

        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr window, string subAppName, string subIdList);

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        public DiagnosticsForm(BatterySnapshot snapshot)
        {
            // A null snapshot becomes an empty one, so the report prints the "no devices" line
            // instead of failing.
            _snapshot = snapshot ?? new BatterySnapshot();
            _fonts = new FontBag();
            _layout = new LayoutScale();
            Text = "设备电量 · 诊断信息";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(DesignWidth, DesignHeight);
            MinimumSize = new Size(DesignMinWidth, DesignMinHeight);
            ShowInTaskbar = false;
            // Manual scaling: layout is rescaled in ApplyDpiLayout.
            AutoScaleMode = AutoScaleMode.None;
            Font = _fonts.Take(9f, FontStyle.Regular);
            BackColor = Theme.Background;
            ForeColor = Theme.Text;

            // Body sits below the caption, above the action bar. Padding gives the text a
            // clear gap from the window edges.
            Panel body = new Panel();
            body.Dock = DockStyle.Fill;
            body.BackColor = Theme.Background;
            // The 52 px top padding leaves room for the section header that PaintBody draws from y
            // = 10 with height 38.
            body.Padding = new Padding(UiScale.Px(this, 16), UiScale.Px(this, 52), UiScale.Px(this, 16), UiScale.Px(this, 10));
            body.Paint += delegate(object sender, PaintEventArgs e) { PaintBody(e.Graphics, body); };
            Controls.Add(body);

            _text = new TextBox();
            _text.Multiline = true;
            _text.ReadOnly = true;
            _text.ScrollBars = ScrollBars.Both;
            _text.WordWrap = false;
            _text.Dock = DockStyle.Fill;
            // Tracked by the FontBag, so this font is released when the form is disposed.
            _text.Font = _fonts.Track(new Font("Consolas", 9f));
            _text.BackColor = Theme.List;
            _text.ForeColor = Theme.Text;
            _text.BorderStyle = BorderStyle.None;
            // The text is built once, here. Copy and Export read _text.Text, so they give exactly
            // what is on screen, not a fresh snapshot.
            _text.Text = BuildText();
            body.Controls.Add(_text);

            // WinForms scrollbars are separate native controls; theme them with the
            // text box so light/dark mode does not mix shells.
            _text.HandleCreated += delegate { ApplyScrollbarTheme(); };

            Panel bar = new Panel();
            bar.Dock = DockStyle.Bottom;
            bar.Height = 46;
            bar.BackColor = Theme.Background;
            Controls.Add(bar);

            SurfaceButton btnCopy = new SurfaceButton();
            btnCopy.Text = "复制诊断文本";
            btnCopy.Location = new Point(12, 9);
            btnCopy.Size = new Size(120, 28);
            btnCopy.Click += delegate
            {
                try
                {
                    // Clipboard.SetText can throw, for example on an empty string or a clipboard
                    // held by another process. The catch reports this instead of crashing.
                    Clipboard.SetText(_text.Text);
                    MessageBox.Show(this, "诊断信息已复制到剪贴板。", "设备电量", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "复制失败：" + ex.Message, "设备电量", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
            bar.Controls.Add(btnCopy);

            SurfaceButton btnExport = new SurfaceButton();
            btnExport.Text = "导出…";
            btnExport.Location = new Point(140, 9);
            btnExport.Size = new Size(86, 28);
            btnExport.Click += delegate { Export(); };
            bar.Controls.Add(btnExport);

            SurfaceButton btnOpen = new SurfaceButton();
            btnOpen.Text = "打开日志目录";
            btnOpen.Location = new Point(234, 9);
            btnOpen.Size = new Size(110, 28);
            btnOpen.Click += delegate
            {
                // The path is quoted so folders with spaces open correctly. A failure is only
                // logged, not shown.
                try { Process.Start("explorer.exe", "\"" + Log.DirectoryPath + "\""); }
                catch (Exception ex) { Log.Error("打开日志目录失败：" + ex.Message); }
            };
            bar.Controls.Add(btnOpen);

            SurfaceButton btnClear = new SurfaceButton();
            btnClear.Text = "清空日志";
            btnClear.Location = new Point(352, 9);
            btnClear.Size = new Size(86, 28);
            btnClear.Click += delegate
            {
                // Clearing cannot be undone, so anything but Yes leaves the logs alone.
                if (MessageBox.Show(this, "清空所有日志文件？此操作不可撤销。", "设备电量",
                                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
                string err;
                if (Log.Clear(out err))
                    MessageBox.Show(this, "日志已清空。", "设备电量", MessageBoxButtons.OK, MessageBoxIcon.Information);
                else
                    MessageBox.Show(this, "清空失败：" + (err ?? "未知错误"), "设备电量", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            };
            bar.Controls.Add(btnClear);

            SurfaceButton close = new SurfaceButton();
            close.Text = "关闭";
            close.Size = new Size(86, 28);
            close.Accent = true;
            close.Click += delegate { Close(); };
            _closeButton = close;
            _bottomBar = bar;
            bar.Resize += delegate { PositionCloseButton(); };
            bar.Controls.Add(close);
            // Enter and Esc both close the dialog.
            AcceptButton = close;
            CancelButton = close;

            HandleCreated += delegate { ApplyWindowTheme(); };
            // Scaling runs on Load, and the Close button is placed after scaling so it uses the
            // final bar size.
            Load += delegate { ApplyDpiLayout(); PositionCloseButton(); };
        }

        private void PaintBody(Graphics g, Panel body)
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            Padding pad = body.Padding;
            Surface.SectionHeader(g, this, new Rectangle(pad.Left, UiScale.Px(this, 10), Math.Max(0, body.ClientSize.Width - pad.Horizontal), UiScale.Px(this, 38)), "诊断信息", "复制给开发者时，这段文本包含版本、设备状态、设置和最近日志。");
            // The card is drawn over the padded inner area, the same rectangle the docked text box
            // fills.
            Rectangle textRect = new Rectangle(pad.Left, pad.Top, Math.Max(0, body.ClientSize.Width - pad.Horizontal), Math.Max(0, body.ClientSize.Height - pad.Top - pad.Bottom));
            Surface.Card(g, this, textRect);
        }

        // Primary button at a deterministic position, right-aligned but never
        // overlapping the secondary buttons' footprint.
        private void PositionCloseButton()
        {
            // Returns until both fields are assigned, so a call made before the bar is fully built
            // does nothing.
            if (_bottomBar == null || _closeButton == null) return;
            int inset = UiScale.Px(this, 12);
            int x = _bottomBar.ClientSize.Width - inset - _closeButton.Width;
            int secondaryRight = 0;
            // Every child except the Close button counts as a secondary, so a new button added to
            // the bar is taken into account automatically.
            for (int i = 0; i < _bottomBar.Controls.Count; i++)
            {
                Control c = _bottomBar.Controls[i];
                if (c != null && !ReferenceEquals(c, _closeButton) && c.Right > secondaryRight)
                    secondaryRight = c.Right;
            }
            int minLeft = secondaryRight + UiScale.Px(this, 8);
            if (x < minLeft)
                x = Math.Max(minLeft, _bottomBar.ClientSize.Width - _closeButton.Width - UiScale.Px(this, 2));
            // Centers the button vertically. Example: bar 46, button 28 gives y = 9; a bar shorter
            // than the button gives 0.
            int y = Math.Max(0, (_bottomBar.ClientSize.Height - _closeButton.Height) / 2);
            // Only moves the button when the spot differs, because this runs on every bar Resize.
            if (_closeButton.Left != x || _closeButton.Top != y)
                _closeButton.Location = new Point(x, y);
        }

        /// <summary>
        /// Rescale fixed pixel layout using the factor that fits the design size.
        /// </summary>
        internal void ApplyDpiLayout()
        {
            ApplyDpiLayout(UiScale.FitFactor(this, new Size(DesignWidth, DesignHeight)));
        }

        internal void ApplyDpiLayout(float factor)
        {
            _layout.Apply(this, new Size(DesignWidth, DesignHeight), new Size(DesignMinWidth, DesignMinHeight), factor);
        }

#if !MONO
        protected override void OnDpiChanged(DpiChangedEventArgs e)
        {
            // After a DPI change the layout is rescaled and the window and scrollbar theme applied
            // again.
            base.OnDpiChanged(e);
            ApplyDpiLayout();
            ApplyWindowTheme();
        }
#endif

        protected override void Dispose(bool disposing)
        {
            // Base disposal runs first, so controls still using the tracked fonts are gone before
            // the FontBag releases them.
            base.Dispose(disposing);
            if (disposing) _fonts.Dispose();
        }

        private void ApplyWindowTheme()
        {
            // Without a handle there is no window for DWM to change; HandleCreated calls this
            // again once there is one.
            if (!IsHandleCreated)
                return;
            int dark = Theme.IsDark ? 1 : 0;
            // Both attribute ids get the same 0/1 value from Theme.IsDark. A throwing call is
            // ignored, so the dialog still opens with the default frame.
            try { DwmSetWindowAttribute(Handle, 20, ref dark, sizeof(int)); }
            catch (Exception) { }
            try { DwmSetWindowAttribute(Handle, 19, ref dark, sizeof(int)); }
            catch (Exception) { }
            ApplyScrollbarTheme();
        }

        private void ApplyScrollbarTheme()
        {
            // SetWindowTheme needs a live handle. Before one exists this returns, and the
            // HandleCreated hook applies the theme later.
            if (_text == null || !_text.IsHandleCreated)
                return;
            try
            {
                SetWindowTheme(_text.Handle, Theme.IsDark ? "DarkMode_Explorer" : "Explorer", null);
                _text.Invalidate();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The diagnostic document for a snapshot, built through a temporary form that is
        /// disposed afterwards.
        /// </summary>
        internal static string BuildDiagnosticText(BatterySnapshot snapshot)
        {
            // Builds a whole form only to reuse BuildText. The finally block disposes it, fonts
            // included, even when BuildText throws.
            DiagnosticsForm form = new DiagnosticsForm(snapshot);
            try
            {
                return form.BuildText();
            }
            finally
            {
                form.Dispose();
            }
        }

        private string BuildText()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(AppInfo.DisplayName);
            sb.AppendLine("时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            sb.AppendLine("系统：" + OsInfo.DisplayName + "  " + (Environment.Is64BitOperatingSystem ? "x64" : "x86"));
            sb.AppendLine("运行时：.NET Framework " + Environment.Version);
            sb.AppendLine("进程完整性：" + (Native.IsLowIntegrity() ? "Low（托盘可能被系统拦截）" : "Medium/正常"));
            sb.AppendLine("配置：" + AppSettings.SettingsPath);
            sb.AppendLine("历史：" + BatteryHistory.FilePath + "（" +
                (AppSettings.Current.HistoryEnabled ? "开启" : "关闭") + "，" +
                BatteryHistory.CountSamples() + " 个采样）");
            sb.AppendLine("日志：" + Log.FilePath);
            sb.AppendLine("面板位置：" + (AppSettings.Current.PanelPositionSaved
                ? AppSettings.Current.PanelX + "," + AppSettings.Current.PanelY + "（已记忆）" : "自动（跟随托盘）"));
            int refreshMin = AppSettings.RefreshMinutes;
            // Whole hours are shown in hours. Example: 120 gives "2 小时", 90 gives "90 分钟", 30
            // gives "30 分钟".
            sb.AppendLine("刷新：" + (refreshMin >= 60 && refreshMin % 60 == 0
                ? (refreshMin / 60) + " 小时" : refreshMin + " 分钟") +
                "，息屏暂停=" + (AppSettings.Current.PauseWhenIdle ? "开" : "关"));
            sb.AppendLine("蓝牙：" + (_snapshot.BluetoothRadioKnown
                ? (_snapshot.BluetoothRadioOn ? "开" : "关") : "未知") +
                (string.IsNullOrEmpty(_snapshot.BluetoothError) ? "" : "（" + _snapshot.BluetoothError + "）"));
            sb.AppendLine("自启动：" + (AutoStart.IsEnabled() ? "开" : "关"));
            sb.AppendLine();

            sb.AppendLine("设备：");
            // With no devices this placeholder is the only entry, and the loop below does not run.
            if (_snapshot.Devices.Count == 0)
            {
                sb.AppendLine("  （未发现设备）");
            }

            for (int i = 0; i < _snapshot.Devices.Count; i++)
            {
                DeviceState d = _snapshot.Devices[i];
                sb.AppendLine("  [" + (i + 1) + "] " + d.DisplayName + "  (" + d.CategoryText + ")");
                sb.AppendLine("      状态：" + d.StatusText + (string.IsNullOrEmpty(d.StatusDetail) ? "" : " · " + d.StatusDetail));
                sb.AppendLine("      连接：" + d.TransportText + "，电量支持=" + (d.BatterySupported ? "是" : "否"));
                // The hardware id goes through Log.Redact so the report can be pasted. Id is
                // printed as it stands.
                sb.AppendLine("      ID：" + d.Id + "，硬件：" + Log.Redact(d.HardwareId));
                // Shown only when at least one id is nonzero, as four-digit uppercase hex.
                // Example: 255 prints as 00FF.
                if (d.VendorId != 0 || d.ProductId != 0)
                    sb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                        "      VID/PID：{0:X4}/{1:X4}", d.VendorId, d.ProductId));
                // Only the hash of the Bluetooth address is printed, never the address itself; a
                // zero address prints nothing.
                if (d.BluetoothAddress != 0)
                    sb.AppendLine("      蓝牙地址哈希：" + d.AddressHash);
                sb.AppendLine("      来源：" + d.SourceText + "，查询 " + d.QueryCount + " 次，成功 " + d.SuccessCount + " 次");
                if (d.HasValue)
                {
                    BatteryReading r = d.LastReading;
                    // Percent.Value is read without a check. It relies on HasValue meaning Percent
                    // is set; otherwise .Value throws.
                    sb.AppendLine("      最后读数：" + r.Percent.Value + "%" +
                        (r.Charging.HasValue ? (r.Charging.Value ? "，充电中" : "，未充电") : "，充电状态未知") +
                        (r.Millivolts.HasValue ? "，" + r.Millivolts.Value + " mV" : "") +
                        "，置信度=" + r.Confidence);
                    // One side missing prints "?" for that side, so a single reported earbud still
                    // shows.
                    if (r.LeftPercent.HasValue || r.RightPercent.HasValue)
                        sb.AppendLine("      左右耳：L=" +
                            (r.LeftPercent.HasValue ? r.LeftPercent.Value.ToString(CultureInfo.InvariantCulture) : "?") + "%，R=" +
                            (r.RightPercent.HasValue ? r.RightPercent.Value.ToString(CultureInfo.InvariantCulture) : "?") + "%");
                    // DateTime.MinValue marks a reading without a timestamp.
                    sb.AppendLine("      更新时间：" + (r.Timestamp == DateTime.MinValue ? "--:--" :
                        r.Timestamp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
                    // Raw reports appear only with detailed diagnostics on, and only after
                    // redaction.
                    if (AppSettings.Current.DetailedDiagnostics && !string.IsNullOrEmpty(r.Raw))
                        sb.AppendLine("      原始报文：" + Log.Redact(r.Raw));
                }
                if (!string.IsNullOrEmpty(d.UnsupportedReason))
                    sb.AppendLine("      不支持原因：" + d.UnsupportedReason);
                if (!string.IsNullOrEmpty(d.LastError))
                    sb.AppendLine("      最后错误：" + d.LastError);
                // MinValue here means the device is due now. Only the time of day is shown.
                sb.AppendLine("      下次查询：" + (d.NextDue == DateTime.MinValue ? "立即" :
                    d.NextDue.ToString("HH:mm:ss", CultureInfo.InvariantCulture)));
                sb.AppendLine();
            }

            sb.AppendLine("说明：");
            sb.AppendLine("  * 鼠标、键盘优先读取标准 HID 电量接口；蓝牙设备读取标准电池服务。");
            sb.AppendLine("  * 部分游戏外设使用厂商私有协议，程序在识别到该协议时一并支持。");
            sb.AppendLine("  * 蓝牙耳机优先读取厂商私有服务以获取左右耳分别的电量，不支持时回退到标准电池服务。");
            sb.AppendLine("  * 2.4G 接收器通常不传输电量，此时显示“不支持读取”，不会显示 0%。");
            sb.AppendLine("  * 经典蓝牙音频通道被系统占用时，程序不会抢占音频，只做明确的降级说明。");
            sb.AppendLine("  * 所有读数均来自设备上报；程序不做插值、不做猜测。");

            return sb.ToString();
        }

        private void Export()
        {
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Title = "导出诊断信息";
                dlg.Filter = "文本文件 (*.txt)|*.txt|所有文件 (*.*)|*.*";
                dlg.FileName = "device-battery-diagnostics-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt";
                // A cancelled dialog writes nothing.
                if (dlg.ShowDialog(this) != DialogResult.OK)
                    return;
                try
                {
                    // UTF-8 without a BOM. The Chinese text survives, and the file starts directly
                    // with the report.
                    File.WriteAllText(dlg.FileName, _text.Text, new UTF8Encoding(false));
                    MessageBox.Show(this, "已导出到：\n" + dlg.FileName, "设备电量",
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "导出失败：" + ex.Message, "设备电量", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }
    }
}
