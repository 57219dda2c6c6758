using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DeviceBattery
{
    /// <summary>
    /// Draws one series' percent over the From..To range. The line breaks at gaps; charging
    /// samples and reading jumps are marked.
    /// </summary>
    internal sealed class HistoryChart : Control
    {
        public DateTime From;
        public DateTime To;
        public BatteryHistorySeries Series;

        public HistoryChart()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                     ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Theme.Background;
            ForeColor = Theme.Text;
        }

        /// <summary>
        /// A move of at least PercentJumpThreshold between neighbours that are not a gap, except
        /// a rise onto a charging sample.
        /// </summary>
        public static bool IsReadingJump(BatteryHistorySample previous, BatteryHistorySample current)
        {
            if (BatteryHistory.IsGap(previous, current)) return false;
            int delta = current.Percent - previous.Percent;
            if (delta > 0 && current.Charging == 1) return false;
            return Math.Abs(delta) >= BatteryService.PercentJumpThreshold;
        }

        private int Px(int value) { return UiScale.Px(this, value); }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Font font = Theme.PaintFont(8f, FontStyle.Regular);
            // Margins: 42 px on the left for the percent labels, 14 px on the right, 12 px above
            // and 26 px below for the time labels.
            Rectangle plot = new Rectangle(Px(42), Px(12), ClientSize.Width - Px(56), ClientSize.Height - Px(38));
            if (plot.Width <= 0 || plot.Height <= 0) return;

            using (var grid = new Pen(Theme.Divider, 1f))
            {
                // A grid line every 25 %, each labelled in a 16 px box centred on its line and
                // ending 6 px before the plot.
                for (int percent = 0; percent <= 100; percent += 25)
                {
                    int y = YFor(plot, percent);
                    g.DrawLine(grid, plot.Left, y, plot.Right, y);
                    TextRenderer.DrawText(g, percent + "%", font, new Rectangle(0, y - Px(8), plot.Left - Px(6), Px(16)),
                        Theme.Faint, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                }
            }
            // Five time labels, the outer two aligned to the plot's edges.
            // Each label box is 90 px wide, room for FormatTime's "MM-dd HH:mm".
            for (int i = 0; i <= 4; i++)
            {
                DateTime at = From.AddTicks((To - From).Ticks * i / 4);
                int x = plot.Left + plot.Width * i / 4;
                TextFormatFlags align = i == 0 ? TextFormatFlags.Left : (i == 4 ? TextFormatFlags.Right : TextFormatFlags.HorizontalCenter);
                int w = Px(90);
                int left = i == 0 ? x : (i == 4 ? x - w : x - w / 2);
                TextRenderer.DrawText(g, BatteryHistory.FormatTime(at), font, new Rectangle(left, plot.Bottom + Px(4), w, Px(18)),
                    Theme.Faint, align | TextFormatFlags.NoPrefix);
            }

            long fromSec = BatteryHistory.ToUnixSeconds(From);
            long toSec = BatteryHistory.ToUnixSeconds(To);
            var samples = new List<BatteryHistorySample>();
            if (Series != null && Series.Samples != null)
            {
                for (int i = 0; i < Series.Samples.Count; i++)
                {
                    BatteryHistorySample s = Series.Samples[i];
                    if (s != null && s.Time >= fromSec && s.Time <= toSec) samples.Add(s);
                }
            }
            if (samples.Count == 0 || toSec <= fromSec)
            {
                TextRenderer.DrawText(g, "所选范围内没有采样", Theme.PaintFont(9f, FontStyle.Regular), plot, Theme.Muted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                return;
            }

            // x follows the time across From..To and y the percent, which YFor clamps to 0-100.
            var points = new Point[samples.Count];
            for (int i = 0; i < samples.Count; i++)
            {
                int x = plot.Left + (int)((samples[i].Time - fromSec) * plot.Width / (toSec - fromSec));
                points[i] = new Point(x, YFor(plot, samples[i].Percent));
            }
            int dot = Px(3);
            using (var line = new Pen(Theme.Blue, Px(2)))
            using (var lineBrush = new SolidBrush(Theme.Blue))
            using (var chargeBrush = new SolidBrush(Theme.Charging))
            using (var jumpPen = new Pen(Theme.Red, Px(2)))
            using (var ring = new Pen(BackColor, 1f))
            {
                for (int i = 0; i < samples.Count; i++)
                {
                    bool joinedBefore = i > 0 && !BatteryHistory.IsGap(samples[i - 1], samples[i]);
                    bool joinedAfter = i + 1 < samples.Count && !BatteryHistory.IsGap(samples[i], samples[i + 1]);
                    if (joinedBefore) g.DrawLine(line, points[i - 1], points[i]);
                    // A sample with no neighbour on either side would draw no line, so it gets a dot.
                    if (!joinedBefore && !joinedAfter) g.FillEllipse(lineBrush, points[i].X - dot, points[i].Y - dot, dot * 2, dot * 2);
                }
                for (int i = 0; i < samples.Count; i++)
                {
                    // Markers are drawn in a second pass, so no line segment covers them.
                    if (samples[i].Charging == 1)
                    {
                        g.FillEllipse(chargeBrush, points[i].X - dot, points[i].Y - dot, dot * 2, dot * 2);
                        // A ring in the background colour sets the charging dot off from the line
                        // under it.
                        g.DrawEllipse(ring, points[i].X - dot, points[i].Y - dot, dot * 2, dot * 2);
                    }
                    if (i > 0 && IsReadingJump(samples[i - 1], samples[i]))
                        g.DrawEllipse(jumpPen, points[i].X - dot * 2, points[i].Y - dot * 2, dot * 4, dot * 4);
                }
            }
        }

        private static int YFor(Rectangle plot, int percent)
        {
            percent = Math.Max(0, Math.Min(100, percent));
            return plot.Bottom - plot.Height * percent / 100;
        }
    }
}
