/*
 * Owner-drawn building blocks for the settings UI, all sized in design pixels through UiScale and
 * coloured from Theme. Surface builds rounded-rectangle paths that clamp their corner size to the
 * bounds. It also paints cards, section headers and dividers. SurfaceButton and SurfaceCheckBox
 * paint themselves entirely and track hover and pressed state from mouse events. Each state change
 * calls Invalidate so OnPaint picks the matching colours. Where the theme is not dark, fixed
 * light-theme colours are used instead of Theme values.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DeviceBattery
{
    internal static class Surface
    {
        public const int CardRadius = 10;
        public const int ButtonRadius = 6;
        public const int InputRadius = 6;

        public static int Px(Control control, int value)
        {
            return UiScale.Px(control,value);
        }

        /// <summary>
        /// The radius is given in design pixels and scaled first. The diameter is then clamped to
        /// the bounds so arcs cannot overlap. Example: radius 6 at 144 DPI gives r 9 and d 18; for
        /// bounds 30x14, d drops to 14. A diameter of 1 or less falls back to a plain rectangle.
        /// </summary>
        public static GraphicsPath Rounded(Control control,Rectangle bounds,int radiusDesign)
        {
            int r=Math.Max(1,Px(control,radiusDesign));
            var path=new GraphicsPath();
            int d=r*2;if(d>bounds.Width)d=bounds.Width;if(d>bounds.Height)d=bounds.Height;
            if(d<=1){path.AddRectangle(bounds);return path;}
            var arc=new Rectangle(bounds.Left,bounds.Top,d,d);
            // Corners are added clockwise from the top-left arc, which starts at 180 degrees. Each
            // later arc reuses the same square, moved to the next corner.
            path.AddArc(arc,180,90);
            arc.X=bounds.Right-d;path.AddArc(arc,270,90);
            arc.Y=bounds.Bottom-d;path.AddArc(arc,0,90);
            arc.X=bounds.Left;path.AddArc(arc,90,90);
            path.CloseFigure();
            return path;
        }

        public static void Card(Graphics g,Control control,Rectangle bounds)
        {
            // Nothing is drawn for empty bounds. The card is a vertical gradient from CardTop to
            // CardBottom with a one-pixel CardBorder outline.
            if(bounds.Width<=0||bounds.Height<=0)return;
            using(var path=Rounded(control,bounds,CardRadius))
            using(var brush=new LinearGradientBrush(new Rectangle(bounds.X,bounds.Y,Math.Max(1,bounds.Width),Math.Max(1,bounds.Height)),Theme.CardTop,Theme.CardBottom,LinearGradientMode.Vertical))
            using(var pen=new Pen(Theme.CardBorder,1f))
            {
                g.FillPath(brush,path);
                g.DrawPath(pen,path);
            }
        }

        public static void SectionHeader(Graphics g,Control control,Rectangle bounds,string title,string subtitle)
        {
            // The title fills a 20-design-pixel band. A subtitle, when present, goes in an
            // 18-pixel band directly below it in the faint colour.
            int headerH=Px(control,20);
            Font titleFont=Theme.PaintFont(10f,FontStyle.Bold);
            TextRenderer.DrawText(g,title,titleFont,new Rectangle(bounds.X,bounds.Y,bounds.Width,headerH),Theme.Text,TextFormatFlags.NoPrefix|TextFormatFlags.EndEllipsis|TextFormatFlags.VerticalCenter);
            if(string.IsNullOrEmpty(subtitle))return;
            Font subtitleFont=Theme.PaintFont(8.5f,FontStyle.Regular);
            TextRenderer.DrawText(g,subtitle,subtitleFont,new Rectangle(bounds.X,bounds.Y+headerH,bounds.Width,Px(control,18)),Theme.Faint,TextFormatFlags.NoPrefix|TextFormatFlags.EndEllipsis|TextFormatFlags.VerticalCenter);
        }

        public static void Divider(Graphics g,Control control,int left,int right,int y)
        {
            using(var pen=new Pen(Theme.Divider,1f)) g.DrawLine(pen,left,y,right,y);
        }

        /// <summary>
        /// Only a SurfaceButton changes here. Null and other button types are left as they are.
        /// </summary>
        public static void StyleButton(Button button,bool accent)
        {
            if(button==null)return;

            var surface=button as SurfaceButton;
            if(surface!=null) surface.Accent=accent;
        }
    }

    internal sealed class SurfaceButton : Button
    {
        /// <summary>
        /// Hover and pressed state, set by the mouse handlers below and read by OnPaint to choose
        /// the fill.
        /// </summary>
        private bool _hover;
        private bool _pressed;
        private bool _accent;
        private Color _swatch=Color.Empty;

        public SurfaceButton()
        {
            // UserPaint with double buffering makes OnPaint draw the whole button, including its
            // background, without flicker.
            SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
            FlatStyle=FlatStyle.Flat;
            FlatAppearance.BorderSize=0;
            UseVisualStyleBackColor=false;
            BackColor=Color.Transparent;
            ForeColor=Theme.Text;
        }

        public bool Accent
        {
            get{return _accent;}
            // Assigning the same value does nothing; only a real change triggers a repaint. The
            // Swatch setter below works the same way.
            set{if(_accent==value)return;_accent=value;Invalidate();}
        }

        public Color Swatch
        {
            get{return _swatch;}
            set{if(_swatch==value)return;_swatch=value;Invalidate();}
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            _hover=true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hover=false;
            // Leaving also clears the pressed state, so a drag off the button does not leave it
            // drawn as pressed.
            _pressed=false;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only the left mouse button shows the pressed look. Any button release clears it.
            if(e.Button==MouseButtons.Left)
            {
                _pressed=true;
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            _pressed=false;
            Invalidate();
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g=e.Graphics;
            g.SmoothingMode=SmoothingMode.AntiAlias;
            // The client area is first filled with the parent's colour, so the corners outside the
            // rounded path blend with the parent. Theme.Card is used when there is no parent.
            Color parentColor=Parent==null?Theme.Card:Parent.BackColor;
            using(var parentBrush=new SolidBrush(parentColor))g.FillRectangle(parentBrush,ClientRectangle);
            // Width-1 and Height-1 keep the one-pixel border inside the client area.
            var rect=new Rectangle(0,0,Width-1,Height-1);

            Color top;
            Color bottom;
            Color border;
            Color text;
            if(_accent)
            {
                Color accent=Theme.IsDark?Theme.Blue:Color.FromArgb(37,99,235);
                // The accent gradient darkens both stops when pressed, and lightens the top and
                // brightens the bottom on hover. At rest the top is 4% lighter and the bottom 10%
                // darker than the accent.
                top=_pressed?Darken(accent,0.16f):(_hover?Lighten(accent,0.08f):Lighten(accent,0.04f));
                bottom=_pressed?Darken(accent,0.24f):(_hover?accent:Darken(accent,0.10f));
                border=Darken(accent,0.22f);
                text=Color.White;
            }
            else
            {
                Color baseFill=Theme.IsDark?Theme.Button:Color.White;
                Color hoverFill=Theme.IsDark?Theme.ButtonHover:Color.FromArgb(243,246,251);
                Color pressedFill=Theme.IsDark?Darken(Theme.Button,0.10f):Color.FromArgb(228,233,241);
                top=_pressed?pressedFill:(_hover?hoverFill:(Theme.IsDark?Lighten(baseFill,0.20f):baseFill));
                bottom=_pressed?pressedFill:(_hover?hoverFill:(Theme.IsDark?Lighten(baseFill,0.04f):baseFill));
                border=Theme.IsDark?Lighten(Theme.Border,0.22f):Color.FromArgb(178,189,205);
                if(_hover)border=Theme.IsDark?Lighten(Theme.Border,0.30f):Color.FromArgb(140,154,176);
                text=Theme.Text;
            }
            // The disabled look overrides both the accent and any swatch. Otherwise a swatch
            // paints a flat fill in that colour, with border and text from Theme.ContrastText.
            if(!Enabled)
            {
                top=Theme.Card;
                bottom=Theme.Card;
                border=Theme.Divider;
                text=Theme.Faint;
            }
            else if(_swatch!=Color.Empty) {top=_swatch;bottom=_swatch;border=Theme.ContrastText(_swatch);text=Theme.ContrastText(_swatch);}

            using(var path=Surface.Rounded(this,rect,Surface.ButtonRadius))
            using(var brush=new LinearGradientBrush(new Rectangle(0,0,Math.Max(1,Width),Math.Max(1,Height)),top,bottom,LinearGradientMode.Vertical))
            using(var pen=new Pen(border,1f))
            {
                g.FillPath(brush,path);
                g.DrawPath(pen,path);
            }

            // Text is inset 4 design pixels on each side, centred, and ellipsized when too long.
            var textRect=new Rectangle(Surface.Px(this,4),0,Math.Max(0,Width-Surface.Px(this,8)),Height);
            Font f=Theme.PaintFont(9f,_accent?FontStyle.Bold:FontStyle.Regular);
            TextRenderer.DrawText(g,Text,f,textRect,text,TextFormatFlags.NoPrefix|TextFormatFlags.EndEllipsis|TextFormatFlags.VerticalCenter|TextFormatFlags.HorizontalCenter);

            // The focus cue is a dotted rectangle inset 3 pixels, in the text colour at alpha 150,
            // drawn only when the control has focus and cues are shown.
            if(Focused&&ShowFocusCues)
            {
                var focusRect=new Rectangle(Surface.Px(this,3),Surface.Px(this,3),Math.Max(0,Width-Surface.Px(this,7)),Math.Max(0,Height-Surface.Px(this,7)));
                using(var pen=new Pen(Color.FromArgb(150,text),1f))
                {
                    pen.DashStyle=DashStyle.Dot;
                    g.DrawRectangle(pen,focusRect);
                }
            }
        }

        /// <summary>
        /// Moves each colour channel toward 255 by the given fraction and keeps alpha. Example: R
        /// 37 with amount 0.08 gives 37 + 218*0.08 = 54.44, truncated to 54.
        /// </summary>
        private static Color Lighten(Color color,float amount)
        {
            return Color.FromArgb(color.A,Math.Min(255,(int)(color.R+(255-color.R)*amount)),Math.Min(255,(int)(color.G+(255-color.G)*amount)),Math.Min(255,(int)(color.B+(255-color.B)*amount)));
        }

        private static Color Darken(Color color,float amount)
        {
            // Scales each channel by 1-amount and keeps alpha. Example: B 235 with amount 0.16
            // gives 197.4, truncated to 197.
            return Color.FromArgb(color.A,(int)(color.R*(1-amount)),(int)(color.G*(1-amount)),(int)(color.B*(1-amount)));
        }
    }

    internal sealed class SurfaceCheckBox : CheckBox
    {
        private bool _hover;

        public SurfaceCheckBox()
        {
            SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
            // AutoSize is off so that SettingsSection.ApplyLayout can set the width and height.
            AutoSize=false;
            BackColor=Color.Transparent;
            ForeColor=Theme.Text;
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            _hover=true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hover=false;
            Invalidate();
        }

        /// <summary>
        /// Repaints when checked, since the box fill and tick depend on Checked.
        /// </summary>
        protected override void OnCheckedChanged(EventArgs e)
        {
            base.OnCheckedChanged(e);
            Invalidate();
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g=e.Graphics;
            g.SmoothingMode=SmoothingMode.AntiAlias;
            // The box is 16 design pixels square and centred vertically. The text starts 8 pixels
            // to its right.
            int boxSize=Surface.Px(this,16);
            int y=Math.Max(0,(Height-boxSize)/2);
            var box=new Rectangle(0,y,boxSize,boxSize);

            Color accent=Theme.IsDark?Theme.Blue:Color.FromArgb(37,99,235);
            Color fill;
            Color border;
            if(!Enabled)
            {
                fill=Theme.Card;
                border=Theme.Divider;
            }
            else if(Checked)
            {
                // A checked box is filled with the accent colour, 12% lighter on hover, with the
                // border matching the fill.
                fill=_hover?Lighten(accent,0.12f):accent;
                border=fill;
            }
            else
            {
                fill=Theme.IsDark
                    ?(_hover?Theme.ButtonHover:Theme.Input)
                    :(_hover?Color.FromArgb(228,234,243):Color.FromArgb(242,245,250));
                border=Theme.IsDark?(_hover?Theme.Muted:Theme.Border):(_hover?Color.FromArgb(120,130,145):Color.FromArgb(165,175,190));
            }

            using(var path=Surface.Rounded(this,box,4))
            {
                using(var brush=new SolidBrush(fill))g.FillPath(brush,path);
                using(var pen=new Pen(border,1f))g.DrawPath(pen,path);
            }

            if(Checked)
            {
                // The tick is a two-segment polyline at fixed fractions of the box. For a 16-pixel
                // box it runs from (4.16, 8.32) to (7.04, 11.2) to (12, 5.12), relative to the
                // box's top-left corner.
                float x1=box.Left+box.Width*0.26f;float y1=box.Top+box.Height*0.52f;
                float x2=box.Left+box.Width*0.44f;float y2=box.Top+box.Height*0.70f;
                float x3=box.Left+box.Width*0.75f;float y3=box.Top+box.Height*0.32f;
                // The stroke is 0.9 of two scaled pixels, but never below 1.6. This gives 1.8 at
                // 96 DPI and 2.7 at 144 DPI.
                using(var pen=new Pen(Color.White,Math.Max(1.6f,Surface.Px(this,2)*0.9f)))
                {
                    pen.StartCap=LineCap.Round;
                    pen.EndCap=LineCap.Round;
                    g.DrawLines(pen,new[]{new PointF(x1,y1),new PointF(x2,y2),new PointF(x3,y3)});
                }
            }

            // Unchecked text is muted so checked options stand out; disabled text is faint.
            Color text=Enabled?(Checked?Theme.Text:Theme.Muted):Theme.Faint;
            var textRect=new Rectangle(boxSize+Surface.Px(this,8),0,Math.Max(0,Width-boxSize-Surface.Px(this,8)),Height);
            Font f=Theme.PaintFont(9f,FontStyle.Regular);
            TextRenderer.DrawText(g,Text,f,textRect,text,TextFormatFlags.NoPrefix|TextFormatFlags.EndEllipsis|TextFormatFlags.VerticalCenter);
        }

        private static Color Lighten(Color color,float amount)
        {
            return Color.FromArgb(color.A,Math.Min(255,(int)(color.R+(255-color.R)*amount)),Math.Min(255,(int)(color.G+(255-color.G)*amount)),Math.Min(255,(int)(color.B+(255-color.B)*amount)));
        }
    }
}
