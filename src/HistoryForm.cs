using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DeviceBattery
{
    /// <summary>
    /// Shows one device's recorded battery history for a day or a week, with summary figures. The
    /// device list is rebuilt from BatteryHistory on every refresh, manually or every 30 seconds.
    /// </summary>
    internal sealed class HistoryForm : Form
    {
        private const int DesignWidth = 680;
        private const int DesignHeight = 486;
        private const int DesignMinWidth = 560;
        private const int DesignMinHeight = 400;

        private readonly ComboBox _devices;
        private readonly ComboBox _range;
        private readonly HistoryChart _chart;
        private readonly Label _deviceLabel;
        private readonly Label _rangeLabel;
        private readonly Label _summary;
        private readonly Label _note;
        private readonly Button _clear;
        private readonly Button _refresh;
        private readonly Button _close;
        private readonly Timer _timer;
        private readonly FontBag _fonts;
        private List<BatteryHistorySeries> _series;
        private string _selectedId;
        private float _scale;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        public HistoryForm(string initialDeviceId)
        {
            _fonts = new FontBag();
            _series = new List<BatteryHistorySeries>();
            _scale = 1f;
            _selectedId = initialDeviceId;
            Text = "设备电量 · 电量历史";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(DesignWidth, DesignHeight);
            MinimumSize = new Size(DesignMinWidth, DesignMinHeight);
            ShowInTaskbar = false;
            // Automatic scaling is off because every size and position goes through Px and the
            // factor from ApplyDpiLayout.
            AutoScaleMode = AutoScaleMode.None;
            Font = _fonts.Take(9f, FontStyle.Regular);
            BackColor = Theme.Background;
            ForeColor = Theme.Text;

            _deviceLabel = MakeLabel("设备");
            Controls.Add(_deviceLabel);
            _devices = new ComboBox();
            _devices.DropDownStyle = ComboBoxStyle.DropDownList;
            _devices.FlatStyle = FlatStyle.Flat;
            _devices.BackColor = Theme.Input;
            _devices.ForeColor = Theme.Text;
            _devices.SelectedIndexChanged += delegate { UpdateChart(); };
            Controls.Add(_devices);

            _rangeLabel = MakeLabel("范围");
            Controls.Add(_rangeLabel);
            _range = new ComboBox();
            _range.DropDownStyle = ComboBoxStyle.DropDownList;
            _range.FlatStyle = FlatStyle.Flat;
            _range.BackColor = Theme.Input;
            _range.ForeColor = Theme.Text;
            _range.Items.Add("最近 24 小时");
            _range.Items.Add("最近 7 天");
            _range.SelectedIndex = 0;
            _range.SelectedIndexChanged += delegate { UpdateChart(); };
            Controls.Add(_range);

            _refresh = MakeButton("刷新");
            _refresh.Click += delegate { RefreshData(); };
            Controls.Add(_refresh);

            _clear = MakeButton("清空");
            _clear.Click += delegate { ClearHistory(); };
            Controls.Add(_clear);

            _chart = new HistoryChart();
            Controls.Add(_chart);

            _summary = new Label();
            _summary.ForeColor = Theme.Text;
            _summary.Font = _fonts.Take(9.5f, FontStyle.Bold);
            _summary.Text = "";
            Controls.Add(_summary);

            _note = new Label();
            _note.ForeColor = Theme.Faint;
            _note.Font = _fonts.Take(8f, FontStyle.Regular);
            _note.Text = "";
            Controls.Add(_note);

            _close = MakeButton("关闭");
            SurfaceButton primary = _close as SurfaceButton;
            if (primary != null) primary.Accent = true;
            _close.Click += delegate { Close(); };
            Controls.Add(_close);
            // The close button is both accept and cancel, so Enter and Escape both close the
            // window.
            AcceptButton = _close;
            CancelButton = _close;

            _timer = new Timer();
            _timer.Interval = 30000;
            _timer.Tick += delegate
            {
                // The timer skips hidden windows and open drop-downs, because RefreshData clears
                // and refills the device list and would close an open list under the user.
                if (Visible && !_devices.DroppedDown) RefreshData();
            };

            Load += delegate
            {
                ApplyDpiLayout();
                RefreshData();
                _timer.Start();
            };
            FormClosed += delegate
            {
                // Theme.Changed is static, so leaving the handler attached would keep a closed
                // form reachable and let it be restyled.
                Theme.Changed -= OnThemeChanged;
                _timer.Stop();
                _timer.Dispose();
            };
            Theme.Changed += OnThemeChanged;
            HandleCreated += delegate { ApplyWindowTheme(); };
        }

        /// <summary>
        /// Scales a design-time pixel value by the current factor, so the fixed numbers below are
        /// sizes at factor 1.
        /// </summary>
        private int Px(int value) { return UiScale.Scale(value, _scale); }

        internal void ApplyDpiLayout()
        {
            ApplyDpiLayout(UiScale.FitFactor(this, new Size(DesignWidth, DesignHeight)));
        }

        internal void ApplyDpiLayout(float factor)
        {
            // The factor is clamped to at least 1, so the window is never laid out smaller than
            // its design size.
            if (factor < 1f) factor = 1f;
            _scale = factor;
            SuspendLayout();
            try
            {
                // The minimum size is set before the client size, so the new client size is not
                // held back by the old minimum.
                MinimumSize = new Size(Px(DesignMinWidth), Px(DesignMinHeight));
                ClientSize = new Size(Px(DesignWidth), Px(DesignHeight));
            }
            finally { ResumeLayout(true); }
            LayoutControls();
        }

        private void LayoutControls()
        {
            // Setting ClientSize in the constructor can raise OnResize before the controls exist,
            // so layout waits until they are created.
            if (_chart == null || _devices == null) return;
            SuspendLayout();
            try
            {
                int pad = Px(12);
                int rowH = Px(28);
                _deviceLabel.Location = new Point(Px(14), Px(16));
                _deviceLabel.Size = new Size(Px(42), Px(20));

                // The top row is laid out from the right edge: clear, refresh, range, range label.
                // The device box takes what is left, but never less than 90 design pixels.
                int right = ClientSize.Width - Px(14);
                int clearW = Px(62);
                int refreshW = Px(62);
                int clearX = right - clearW;
                int refreshX = clearX - Px(6) - refreshW;
                int rangeW = Px(142);
                int rangeX = refreshX - Px(8) - rangeW;
                int rangeLabelX = rangeX - Px(6) - Px(42);
                int deviceX = Px(58);
                int deviceW = Math.Max(Px(90), rangeLabelX - Px(12) - deviceX);
                _devices.Location = new Point(deviceX, pad);
                _devices.Size = new Size(deviceW, rowH);
                _rangeLabel.Location = new Point(rangeLabelX, Px(16));
                _rangeLabel.Size = new Size(Px(42), Px(20));
                _range.Location = new Point(rangeX, pad);
                _range.Size = new Size(rangeW, rowH);
                _refresh.Location = new Point(refreshX, pad);
                _refresh.Size = new Size(refreshW, rowH);
                _clear.Location = new Point(clearX, pad);
                _clear.Size = new Size(clearW, rowH);

                int topBarH = Px(50);
                int chartW = Math.Max(Px(200), ClientSize.Width - Px(28));
                // The chart takes the height left after the top bar and the 106-pixel bottom band,
                // but never less than 120 design pixels.
                int chartH = Math.Max(Px(120), ClientSize.Height - topBarH - Px(106));
                _chart.Location = new Point(Px(14), topBarH);
                _chart.Size = new Size(chartW, chartH);

                _summary.Location = new Point(Px(16), ClientSize.Height - Px(96));
                _summary.Size = new Size(Math.Max(Px(120), ClientSize.Width - Px(32)), Px(24));
                _note.Location = new Point(Px(16), ClientSize.Height - Px(68));
                _note.Size = new Size(Math.Max(Px(120), ClientSize.Width - Px(32)), Px(22));
                _close.Location = new Point(ClientSize.Width - Px(22) - Px(64), ClientSize.Height - Px(38));
                _close.Size = new Size(Px(64), Px(28));
            }
            finally
            {
                ResumeLayout(true);
                _chart.Invalidate();
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            LayoutControls();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            Rectangle top = new Rectangle(Px(8), Px(6),
                Math.Max(0, ClientSize.Width - Px(16)), Px(40));
            // Cards are only drawn when the rectangle has area, since a very small client size can
            // give zero width.
            if (top.Width > 0 && top.Height > 0) Surface.Card(g, this, top);
            Rectangle bottom = new Rectangle(Px(8), ClientSize.Height - Px(102),
                Math.Max(0, ClientSize.Width - Px(16)), Px(68));
            if (bottom.Width > 0 && bottom.Height > 0) Surface.Card(g, this, bottom);
        }

#if !MONO
        protected override void OnDpiChanged(DpiChangedEventArgs e)
        {
            base.OnDpiChanged(e);
            ApplyDpiLayout();
        }
#endif

        protected override void Dispose(bool disposing)
        {
            // Fonts are released after the base dispose, so no child control still uses them while
            // it is disposed.
            base.Dispose(disposing);
            if (disposing) _fonts.Dispose();
        }

        private void OnThemeChanged(object sender, EventArgs e)
        {
            // A theme change can arrive while the form is being disposed, so it returns before
            // touching any control.
            if (IsDisposed || Disposing) return;
            BackColor = Theme.Background;
            ForeColor = Theme.Text;
            _devices.BackColor = Theme.Input;
            _devices.ForeColor = Theme.Text;
            _range.BackColor = Theme.Input;
            _range.ForeColor = Theme.Text;
            _summary.ForeColor = Theme.Text;
            _note.ForeColor = Theme.Faint;
            _chart.BackColor = Theme.Background;
            _chart.ForeColor = Theme.Text;
            // Buttons are restyled by walking Controls, so any button added to the form gets the
            // theme colours without being listed here.
            for (int i = 0; i < Controls.Count; i++)
            {
                Button b = Controls[i] as Button;
                if (b == null) continue;
                b.BackColor = Theme.Button;
                b.ForeColor = Theme.Text;
                b.FlatAppearance.BorderColor = Theme.Border;
            }
            ApplyWindowTheme();
            _chart.Invalidate();
            Invalidate(true);
        }

        private Label MakeLabel(string text)
        {
            return new Label { Text = text, ForeColor = Theme.Muted, BackColor = Color.Transparent };
        }

        private Button MakeButton(string text)
        {
            return new SurfaceButton { Text = text, Cursor = Cursors.Hand };
        }

        private void ApplyWindowTheme()
        {
            // There is no window handle to style until one is created. HandleCreated calls this
            // again once there is one.
            if (!IsHandleCreated) return;
            int useDark = Theme.IsDark ? 1 : 0;
            // Both attribute numbers are tried. Failures and return codes are ignored, so a system
            // that rejects one still gets the other.
            try { DwmSetWindowAttribute(Handle, 20, ref useDark, 4); }
            catch (Exception) { }
            try { DwmSetWindowAttribute(Handle, 19, ref useDark, 4); }
            catch (Exception) { }
        }

        private sealed class HistoryChoice
        {
            private readonly string _text;
            public readonly BatteryHistorySeries Series;

            public HistoryChoice(string text, BatteryHistorySeries series)
            {
                _text = text;
                Series = series;
            }

            public override string ToString() { return _text; }
        }

        private void RefreshData()
        {
            // The wanted id is read before the list is cleared. The current selection wins over
            // the stored id, and if neither is found after reloading, the first device is
            // selected.
            string requestedId = _selectedId;
            HistoryChoice selected = _devices.SelectedItem as HistoryChoice;
            if (selected != null && !String.IsNullOrEmpty(selected.Series.Id)) requestedId = selected.Series.Id;
            _series = BatteryHistory.GetSeries();
            _devices.BeginUpdate();
            _devices.Items.Clear();
            for (int i = 0; i < _series.Count; i++)
            {
                BatteryHistorySeries item = _series[i];
                string name = item.Name;
                if (!String.IsNullOrEmpty(item.Category)) name += " · " + item.Category;
                _devices.Items.Add(new HistoryChoice(name, item));
            }
            _devices.EndUpdate();

            // With no series, the list and the clear button are disabled. The note says whether
            // recording is on or off.
            if (_devices.Items.Count == 0)
            {
                _devices.Enabled = false;
                _chart.Series = null;
                _summary.Text = "还没有历史数据";
                _note.Text = BatteryHistory.Enabled
                    ? "连接设备并成功读取一次电量后，这里会自动开始记录。"
                    : "历史记录已关闭；把 settings.json 里的 historyEnabled 改成 true 并重启即可开启。";
                _clear.Enabled = false;
                _chart.Invalidate();
                return;
            }

            _devices.Enabled = true;
            _clear.Enabled = true;
            int index = 0;
            if (!String.IsNullOrEmpty(requestedId))
            {
                for (int i = 0; i < _devices.Items.Count; i++)
                {
                    HistoryChoice choice = _devices.Items[i] as HistoryChoice;
                    if (choice != null && String.Equals(choice.Series.Id, requestedId, StringComparison.Ordinal))
                    {
                        index = i;
                        break;
                    }
                }
            }
            // Setting SelectedIndex raises SelectedIndexChanged, which already calls UpdateChart.
            // The explicit call below covers the case where the index does not change.
            _devices.SelectedIndex = index;
            UpdateChart();
        }

        private void UpdateChart()
        {
            HistoryChoice choice = _devices.SelectedItem as HistoryChoice;
            if (choice == null)
            {
                _chart.Series = null;
                _summary.Text = "还没有历史数据";
                _chart.Invalidate();
                return;
            }

            DateTime to = DateTime.Now;
            // The first range choice is 24 hours and the second is 168 hours, which is 7 days.
            // Both end at the current local time.
            DateTime from = to.AddHours(_range.SelectedIndex == 0 ? -24 : -168);
            // The shown series id is remembered, so the next refresh keeps the same device
            // selected.
            _selectedId = choice.Series.Id;
            _chart.From = from;
            _chart.To = to;
            _chart.Series = choice.Series;
            _chart.Invalidate();

            List<BatteryHistorySample> samples = FilteredSamples(choice.Series, from, to);
            // The chart still gets the series and range when the range has no samples, so only the
            // summary text changes.
            if (samples.Count == 0)
            {
                _summary.Text = "所选范围内没有采样";
                _note.Text = "历史只保留最近 7 天；关闭“记录电量历史”后不会再新增采样。";
                return;
            }

            // The minimum starts at 100 and the maximum at 0, which assumes percentages stay
            // within 0 to 100.
            int minimum = 100, maximum = 0, jumps = 0;
            long total = 0;
            DateTime lastCharge = DateTime.MinValue;
            for (int i = 0; i < samples.Count; i++)
            {
                BatteryHistorySample sample = samples[i];
                minimum = Math.Min(minimum, sample.Percent);
                maximum = Math.Max(maximum, sample.Percent);
                total += sample.Percent;
                // Only samples with Charging equal to 1 count as charges. The latest of them is
                // kept, whatever the sample order.
                if (sample.Charging == 1)
                {
                    DateTime chargedAt = BatteryHistory.FromUnixSeconds(sample.Time);
                    if (chargedAt > lastCharge) lastCharge = chargedAt;
                }
                // Jumps are only checked between neighbours inside the filtered range, so a jump
                // across the range edge is not counted.
                if (i > 0 && HistoryChart.IsReadingJump(samples[i - 1], sample)) jumps++;
            }
            // Division is done in double, so samples of 50, 51 and 53 give 154 / 3 = 51.33, which
            // rounds to 51 instead of being truncated.
            int average = (int)Math.Round(total / (double)samples.Count);
            string lastChargeText = lastCharge == DateTime.MinValue
                ? "范围内未见充电"
                : "最近充电 " + BatteryHistory.FormatTime(lastCharge);
            _summary.Text = String.Format(CultureInfo.CurrentCulture,
                "最低 {0}% · 最高 {1}% · 平均 {2}% · {3} 个采样{4}",
                minimum, maximum, average, samples.Count,
                jumps > 0 ? " · " + jumps + " 处读数跳变" : "");
            _note.Text = lastChargeText + " · " + BatteryHistory.FilePath;
        }

        private static List<BatteryHistorySample> FilteredSamples(BatteryHistorySeries series, DateTime from, DateTime to)
        {
            List<BatteryHistorySample> result = new List<BatteryHistorySample>();
            if (series == null || series.Samples == null) return result;
            // Both ends of the range are converted to Unix seconds so they compare with
            // sample.Time. Both ends are included.
            long fromSec = ToUnixSeconds(from);
            long toSec = ToUnixSeconds(to);
            for (int i = 0; i < series.Samples.Count; i++)
            {
                BatteryHistorySample sample = series.Samples[i];
                if (sample != null && sample.Time >= fromSec && sample.Time <= toSec)
                    result.Add(sample);
            }
            return result;
        }

        private static long ToUnixSeconds(DateTime value)
        {
            DateTime origin = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Local and Unspecified values are both converted with ToUniversalTime, which treats
            // Unspecified as local time.
            DateTime utc = value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();
            // The cast truncates fractional seconds, for example 12.9 becomes 12.
            return (long)(utc - origin).TotalSeconds;
        }

        internal static string BuildClearConfirmation(int devices, int samples)
        {
            return String.Format(CultureInfo.CurrentCulture,
                "清空 {0} 台设备的 {1} 条电量历史？\n\n会同时删除 battery-history.json 及其 .bak、.tmp 备份；设备记录、重命名和低电提醒状态不受影响。此操作不可撤销。",
                devices, samples);
        }

        private void ClearHistory()
        {
            // If there is nothing to clear, an information box is shown and no confirmation is
            // asked for.
            int samples = BatteryHistory.CountSamples();
            if (samples == 0)
            {
                MessageBox.Show(this, "目前没有可清空的电量历史。", "设备电量",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            int devices = 0;
            List<BatteryHistorySeries> all = BatteryHistory.GetSeries();
            for (int i = 0; i < all.Count; i++)
            {
                // Only series that actually hold samples count as devices in the confirmation
                // text.
                if (all[i] != null && all[i].Samples != null && all[i].Samples.Count > 0) devices++;
            }
            string text = BuildClearConfirmation(devices, samples);
            // No is the default button, so pressing Enter does not delete the history.
            if (MessageBox.Show(this, text, "清空电量历史", MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            BatteryHistory.Clear();
            // The stored id is dropped, so after clearing the refresh does not look for a device
            // that no longer exists.
            _selectedId = null;
            RefreshData();
        }
    }
}
