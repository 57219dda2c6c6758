using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DeviceBattery
{
    // A TabControl with none of the standard Windows chrome: the drawing is taken over.
    //
    //   - flat tab header strip, no 3D bevel around the pane
    //   - no focus rectangle around the selected tab's text
    //
    // Tab headers carry plain text only. The selected tab gets a rounded highlight and a
    // bottom bar; its text color also distinguishes it from the rest.
    //
    // Tab slots are 76x34 at 96 DPI and are scaled with the device DPI.
    internal sealed class DarkTabControl : TabControl
    {
        public DarkTabControl()
        {
            // UserPaint with AllPaintingInWmPaint sends all drawing through OnPaint, and double
            // buffering keeps repainting the whole strip from flickering.
            SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer,
                true);

            // OwnerDrawFixed with Fixed sizing makes every tab take exactly ItemSize, which
            // GetTabRect relies on in OnPaint.
            DrawMode = TabDrawMode.OwnerDrawFixed;
            SizeMode = TabSizeMode.Fixed;

            // Fallback size at 96 DPI; ApplyTabItemSize re-derives the scaled value at runtime.
            ItemSize = new Size(76, 34);

            Font = Theme.UiFont(9.5f, FontStyle.Regular);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // DeviceDpi is only meaningful once the handle exists, so scaling waits until now.
            ApplyTabItemSize();
        }

        private void ApplyTabItemSize()
        {
            int dpi = UiScale.DesignDpi;
            try
            {
                dpi = UiScale.ReadDeviceDpi(this);
            }
            catch (Exception)
            {
                // fall through at 96 DPI
            }
            double scale = dpi / (double)UiScale.DesignDpi;
            // Scale never drops below 1, so tabs keep the 96 DPI size on lower-DPI displays; 144
            // DPI gives 1.5 and a 114x51 slot.
            if (scale < 1.0)
            {
                scale = 1.0;
            }
            // Scaled by DPI so higher-DPI displays don't crop the labels.
            Size scaled = new Size(
                (int)Math.Round(76.0 * scale),
                (int)Math.Round(34.0 * scale));
            // Setting ItemSize relayouts the tabs, so it is skipped when the size is unchanged.
            if (ItemSize != scaled)
            {
                ItemSize = scaled;
            }
        }

        protected override void OnDpiChangedAfterParent(EventArgs e)
        {
            base.OnDpiChangedAfterParent(e);
            ApplyTabItemSize();
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            e.Graphics.Clear(Theme.Background);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Theme.Background);

            // The tab header strip sits above the pane.
            Rectangle display = DisplayRectangle;
            // The header strip fills everything above the top of the pane.
            int headerBottom = display.Top;

            using (var headerBrush = new SolidBrush(Theme.TabHeader))
            {
                g.FillRectangle(headerBrush, 0, 0, Width, headerBottom);
            }

            // pane background with a faint divider around its edge
            using (var contentBrush = new SolidBrush(Theme.Background))
            {
                g.FillRectangle(contentBrush, DisplayRectangle);
            }
            using (var divider = new Pen(Theme.Divider, 1f))
            {
                // Width and height are reduced by one so the right and bottom edges of the outline
                // stay inside the pane.
                g.DrawRectangle(
                    divider,
                    DisplayRectangle.Left,
                    DisplayRectangle.Top,
                    DisplayRectangle.Width - 1,
                    DisplayRectangle.Height - 1);
            }

            for (int index = 0; index < TabPages.Count; index++)
            {
                bool selected = index == SelectedIndex;
                Rectangle slot = GetTabRect(index);
                // Tab header: rounded pill inside the ItemSize slot, with a bottom selection bar
                // under the selected tab.
                var tabRect = new Rectangle(slot.Left + 4, slot.Top + 3, slot.Width - 8, slot.Height - 6);

                if (selected)
                {
                    using (var path = Rounded(tabRect, 7))
                    using (var selBrush = new SolidBrush(Theme.TabSelected))
                    {
                        g.FillPath(selBrush, path);
                    }
                    using (var bar = new SolidBrush(Theme.Blue))
                    {
                        // The bar is inset 12 px from each end of the pill and drawn 2 px high, 3
                        // px above its bottom edge.
                        g.FillRectangle(bar, tabRect.Left + 12, tabRect.Bottom - 3, tabRect.Width - 24, 2);
                    }
                }

                // plain text header -- TextRenderer for OS-matched font rendering
                TextRenderer.DrawText(
                    g,
                    TabPages[index].Text,
                    Font,
                    tabRect,
                    selected ? Theme.Text : Theme.Muted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }

        private static GraphicsPath Rounded(Rectangle rect, int radius)
        {
            var path = new GraphicsPath();
            int diameter = radius * 2;
            // Capping the diameter at the height keeps the corner arcs from overlapping on short
            // tabs; the width is not checked.
            if (diameter > rect.Height)
            {
                diameter = rect.Height;
            }
            path.AddArc(rect.Left, rect.Top, diameter, diameter, 180, 90);
            path.AddArc(rect.Right - diameter, rect.Top, diameter, diameter, 270, 90);
            path.AddArc(rect.Right - diameter, rect.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(rect.Left, rect.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }
    }
}
