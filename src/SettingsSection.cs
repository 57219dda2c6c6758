/*
 * Groups setting controls into rows below a painted title strip and lays them out on demand.
 * AddRow records each row in order and adds its controls as children. The owner then calls
 * ApplyLayout with a width, a scale factor and a label-column width, which sizes and places every
 * row and returns the panel's new height. OnPaint draws the title across the header band and a
 * one-pixel divider along the bottom edge. The title font is created on the first paint and
 * released in Dispose.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Collections.Generic;

namespace DeviceBattery
{
    internal sealed class SettingsSection : Panel
    {
        private readonly string _title;
        /// <summary>
        /// One entry per row, in the order added. A control listed in more than one row is added to
        /// Controls only once.
        /// </summary>
        private readonly List<Control[]> _rows = new List<Control[]>();
        private Font _titleFont;
        public SettingsSection(string title) { _title = title ?? ""; BackColor=Theme.Card; SetStyle(ControlStyles.ResizeRedraw,true); }
        public string SectionTitle { get { return _title; } }
        /// <summary>
        /// A null or empty row is ignored. Null entries inside a row stay in the row but are
        /// skipped here and during layout.
        /// </summary>
        public void AddRow(params Control[] row) { if(row==null||row.Length==0)return; _rows.Add(row); for(int i=0;i<row.Length;i++) if(row[i]!=null&&!Controls.Contains(row[i])) Controls.Add(row[i]); }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e); Graphics g=e.Graphics;
            if(_titleFont==null)_titleFont=Theme.UiFont(9.5f,FontStyle.Bold);
            int pad=UiScale.Px(this,14),h=UiScale.Px(this,28);
            TextRenderer.DrawText(g,_title,_titleFont,new Rectangle(pad,0,Math.Max(0,Width-pad*2),h),Theme.Text,TextFormatFlags.NoPadding|TextFormatFlags.VerticalCenter);
            using(var pen=new Pen(Theme.Divider,1f))g.DrawLine(pen,0,Height-1,Width,Height-1);
        }
        public int ApplyLayout(int width,float factor,int labelColumn)
        {
            int pad=UiScale.Scale(14,factor),headerH=UiScale.Scale(28,factor),gapY=UiScale.Scale(8,factor),gapX=UiScale.Scale(12,factor),bottomPad=UiScale.Scale(14,factor);
            int contentW=Math.Max(UiScale.Scale(120,factor),width-pad*2);Width=width;int y=headerH;
            for(int r=0;r<_rows.Count;r++)
            {
                // When a label column exists, a row holding only a check box or radio button is
                // indented past that column. It then lines up with the input controls of labelled
                // rows.
                Control[] row=_rows[r]; bool indented=labelColumn>0&&row.Length==1&&(row[0] is CheckBox||row[0] is RadioButton);int x=indented?pad+labelColumn+gapX:pad;int rowH=0;
                var heights=new int[row.Length];var widths=new int[row.Length];int fixedW=0,flexCount=0,minButtonW=UiScale.Scale(48,factor);
                // Buttons keep their own width, at least the minimum button width. Labels take no
                // flexible share; without a label column a label beside others keeps its own width.
                // Every other control splits what remains equally.
                foreach(Control control in row)if(control!=null&&!(control is Label)){if(control is SurfaceButton)fixedW+=Math.Max(minButtonW,control.Width);else flexCount++;}else if(control!=null&&labelColumn<=0&&row.Length>1)fixedW+=control.PreferredSize.Width;
                int gaps=Math.Max(0,row.Length-1)*gapX;if(indented)gaps+=gapX;
                // Worked example at factor 1: contentW 372, labelColumn 100, row [Label, TextBox,
                // SurfaceButton 80 wide]. gaps = 2*12 = 24, available = 372-100-24 = 248, fixedW =
                // 80, remain = 168, so the single flexible TextBox gets 168. If remain falls below
                // 48 per flexible control, it is raised to that minimum even if the row then
                // overflows.
                int available=contentW-(labelColumn>0?labelColumn:0)-gaps,remain=available-fixedW;if(flexCount>0&&remain<minButtonW*flexCount)remain=minButtonW*flexCount;
                int flexW=flexCount>0?remain/flexCount:0;
                for(int i=0;i<row.Length;i++)
                {
                    Control c=row[i];if(c==null)continue;
                    if(c is Label) widths[i]=row.Length==1?contentW:labelColumn>0?labelColumn:c.PreferredSize.Width;
                    else if(c is SurfaceButton) widths[i]=Math.Min(Math.Max(minButtonW,c.Width),Math.Max(minButtonW,available));
                    else widths[i]=flexW;
                    // Labels, check boxes and radio buttons are collapsed to height 1 before the
                    // sizing pass below, which assigns their final height.
                    if(c is Label||c is CheckBox||c is RadioButton)c.Height=1;
                }
                for(int i=0;i<row.Length;i++)
                {
                    Control c=row[i];if(c==null)continue;
                    // A label tagged "single" stays on one line at its width, ellipsized. Its
                    // height is measured from a sample string in its font. Any other label wraps:
                    // MaximumSize caps its width and AutoSize then grows its height.
                    if(c is Label){ var label=(Label)c;if(string.Equals(label.Tag as string,"single")){label.AutoSize=false;label.AutoEllipsis=true;label.MaximumSize=Size.Empty;label.Width=widths[i];label.Height=TextRenderer.MeasureText("国Ag",label.Font).Height;heights[i]=label.Height;} else {label.AutoSize=false;label.MaximumSize=new Size(widths[i],0);label.AutoSize=true;heights[i]=label.Height;} }
                    else if(c is CheckBox||c is RadioButton){var cb=(ButtonBase)c;cb.AutoSize=false;cb.Width=widths[i];cb.Height=UiScale.Scale(24,factor);heights[i]=cb.Height;}
                    else {c.Width=widths[i];heights[i]=c.Height;}
                    if(heights[i]>rowH)rowH=heights[i];
                }
                for(int i=0;i<row.Length;i++)
                { Control c=row[i];if(c==null)continue;int cy=y+(rowH-heights[i])/2;c.Location=new Point(x,cy);x+=widths[i]+gapX;}
                y+=rowH+gapY;
            }
            // The gap after the last row is replaced by the bottom padding. With no rows at factor
            // 1 the height is 28-8+14 = 34.
            Height=y-gapY+bottomPad;Invalidate();return Height;
        }

        protected override void Dispose(bool disposing)
        {
            if(disposing&&_titleFont!=null)
            {
                _titleFont.Dispose();
                _titleFont=null;
            }
            base.Dispose(disposing);
        }
    }
}
