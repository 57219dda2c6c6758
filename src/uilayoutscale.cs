/*
 * Scaling helpers that turn 96-DPI design pixels into device pixels. UiScale derives a factor from
 * the control's DPI, clamped to 96–288, and rounds scaled values. FitFactor lowers that factor
 * when a fixed-size window would not fit its screen. LayoutScale records each child control's
 * design bounds once and always rescales from that record, recursing through nested controls.
 * FontBag collects fonts so they can be disposed together.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace DeviceBattery
{
    internal static class UiScale
    {
        public const int DesignDpi=96;
        public const int MaxDpi=288;

        /// <summary>
        /// Example: 144 DPI gives 1.5 and 120 DPI gives 1.25. Below 96 is clamped to factor 1,
        /// above 288 is clamped to 3, and a null control gives 1.
        /// </summary>
        public static float RawFactor(Control control)
        {
            int dpi=DesignDpi;
            // Any exception while reading the DPI falls back to the design DPI.
            if(control!=null)try{dpi=ReadDeviceDpi(control);}catch(Exception){dpi=DesignDpi;}
            if(dpi<DesignDpi)dpi=DesignDpi;
            if(dpi>MaxDpi)dpi=MaxDpi;
            return dpi/(float)DesignDpi;
        }

        /// <summary>
        /// Reads DeviceDpi in a method of its own: a runtime without it (Mono) throws when the
        /// method is compiled, so the throw reaches the caller's catch.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static int ReadDeviceDpi(Control control)
        {
            return control.DeviceDpi;
        }

        public static int Scale(int value,float factor)
        {
            // A factor of 1 or less returns the value unchanged. Otherwise it rounds away from
            // zero: 14 at 1.25 is 17.5, which becomes 18.
            if(factor<=1.0001f)return value;
            return (int)Math.Round(value*factor,MidpointRounding.AwayFromZero);
        }

        public static int Px(Control control,int value)
        {
            return Scale(value,RawFactor(control));
        }

        /// <summary>
        /// Returns the DPI scale factor for a dialog/auxiliary window, lowered when the fixed design size would otherwise overflow its monitor's work area.
        /// </summary>
        public static float FitFactor(Control control,Size designClient)
        {
            float factor=RawFactor(control);
            Rectangle area;
            Screen screen=null;
            try
            {
                screen=control==null?Screen.PrimaryScreen:Screen.FromControl(control);
                area=screen==null?Screen.PrimaryScreen.WorkingArea:screen.WorkingArea;
            }
            catch(Exception) {return factor;}
            if(area.Width<=0||area.Height<=0)return factor;
            // Margins of 32 pixels across and 64 down are reserved, but the usable area is never
            // taken below 320x240.
            int usableW=Math.Max(320,area.Width-32);
            int usableH=Math.Max(240,area.Height-64);
            // Example: design width 900 at factor 1.5 needs 1350. If usableW is 1248, the factor
            // becomes 1248/900 ≈ 1.387. The height check can only lower it further. The final
            // floor of 1 means a window that overflows even at 96 DPI is not shrunk.
            if(designClient.Width>0&&designClient.Width*factor>usableW)factor=usableW/(float)designClient.Width;
            if(designClient.Height>0&&designClient.Height*factor>usableH)factor=Math.Min(factor,usableH/(float)designClient.Height);
            if(factor<1f)factor=1f;
            return factor;
        }
    }

    /// <summary>
    /// Scales a Visual Studio designer layout linearly from its 96-DPI baseline.
    /// It records the final designer geometry once, then always applies DPI changes
    /// from that baseline, so repeated DPI changes cannot accumulate rounding drift.
    /// </summary>
    internal sealed class LayoutScale
    {
        /// <summary>
        /// Design-time bounds per control at the 96-DPI baseline. Entries are added or overwritten
        /// but never removed.
        /// </summary>
        private readonly Dictionary<Control,Rectangle> _designBounds=new Dictionary<Control,Rectangle>();
        /// <summary>
        /// Baseline MaximumSize for labels. Only the width is scaled; the height is kept as stored.
        /// </summary>
        private readonly Dictionary<Control,Size> _designMaxWidth=new Dictionary<Control,Size>();

        public void Apply(Form form,Size designClient,Size designMinimum,float factor)
        {
            if(form==null)return;
            if(factor<1f)factor=1f;
            // Layout is suspended while bounds change and resumed in finally, even if scaling
            // throws.
            form.SuspendLayout();
            try
            {
                // Record adds only missing entries, so the first Apply captures the designer
                // geometry and later calls keep it.
                Record(form);
                if(designMinimum.Width>0&&designMinimum.Height>0)form.MinimumSize=new Size(UiScale.Scale(designMinimum.Width,factor),UiScale.Scale(designMinimum.Height,factor));
                var client=new Size(UiScale.Scale(designClient.Width,factor),UiScale.Scale(designClient.Height,factor));
                // The client size is assigned only when it differs, to avoid a needless resize.
                if(form.ClientSize!=client)form.ClientSize=client;
                ScaleChildren(form,factor);
            }
            finally {form.ResumeLayout(true);}
        }

        private void Record(Control parent)
        {
            for(int i=0;i<parent.Controls.Count;i++)
            {
                var child=parent.Controls[i];
                if(child==null)continue;
                if(!_designBounds.ContainsKey(child)) _designBounds[child]=child.Bounds;
                if(child.HasChildren)Record(child);
            }
        }

        /// <summary>
        /// Overwrites the baseline by dividing current bounds by the factor. Example: X 150 at
        /// factor 1.5 becomes 100. Later Apply calls then rescale from the controls' current
        /// positions.
        /// </summary>
        public void SyncDesign(Control parent,float factor)
        {
            if(parent==null)return;
            if(factor<1f)factor=1f;
            for(int i=0;i<parent.Controls.Count;i++)
            {
                var child=parent.Controls[i];
                if(child==null)continue;
                Rectangle b=child.Bounds;
                _designBounds[child]=new Rectangle((int)Math.Round(b.X/factor),(int)Math.Round(b.Y/factor),(int)Math.Round(b.Width/factor),(int)Math.Round(b.Height/factor));
                var label=child as Label;
                if(label!=null)
                {
                    var max=label.MaximumSize;
                    if(!max.IsEmpty) _designMaxWidth[child]=new Size((int)Math.Round(max.Width/factor),max.Height);
                }
                if(child.HasChildren)SyncDesign(child,factor);
            }
        }

        private void ScaleChildren(Control parent,float factor)
        {
            for(int i=0;i<parent.Controls.Count;i++)
            {
                var child=parent.Controls[i];
                if(child==null)continue;
                Rectangle d;
                // A control added after the first Record takes its current bounds as its baseline.
                if(!_designBounds.TryGetValue(child,out d)){d=child.Bounds;_designBounds[child]=d;}
                try
                {
                    // Controls anchored right or bottom, or docked, are left to the layout engine
                    // for position. Only top- and bottom-docked controls get their height scaled.
                    bool rightBottom=(child.Anchor&(AnchorStyles.Right|AnchorStyles.Bottom))!=0;
                    if(!rightBottom&&child.Dock==DockStyle.None)
                    {
                        // AutoSize controls are only moved, since their size follows their
                        // content. A label's wrap width, its MaximumSize width, is scaled so it
                        // wraps at the scaled width.
                        if(child.AutoSize)
                        {
                            child.Location=new Point(UiScale.Scale(d.X,factor),UiScale.Scale(d.Y,factor));
                            var label=child as Label;
                            if(label!=null&&!label.MaximumSize.IsEmpty)
                            {
                                Size baseMax;
                                if(!_designMaxWidth.TryGetValue(child,out baseMax)){baseMax=label.MaximumSize;_designMaxWidth[child]=baseMax;}
                                label.MaximumSize=new Size(UiScale.Scale(baseMax.Width,factor),baseMax.Height);
                            }
                        }
                        else child.SetBounds(UiScale.Scale(d.X,factor),UiScale.Scale(d.Y,factor),UiScale.Scale(d.Width,factor),UiScale.Scale(d.Height,factor),BoundsSpecified.All);
                    }
                    else if(child.Dock==DockStyle.Bottom||child.Dock==DockStyle.Top)
                    {
                        if(d.Height>0) child.Height=UiScale.Scale(d.Height,factor);
                    }
                }
                catch(Exception) {}
                // Exceptions from setting a child's bounds are swallowed, so its descendants and
                // siblings are still scaled.
                if(child.HasChildren)ScaleChildren(child,factor);
            }
        }
    }

    internal sealed class FontBag : IDisposable
    {
        private readonly List<Font> _fonts=new List<Font>();
        private bool _disposed;

        public Font Take(float size,FontStyle style)
        {
            return Track(Theme.UiFont(size,style));
        }

        public Font Track(Font font)
        {
            if(font==null)return null;
            // A font handed in after Dispose is returned but not recorded, so this bag will not
            // dispose it.
            if(!_disposed)_fonts.Add(font);
            return font;
        }

        public void Dispose()
        {
            // A second Dispose does nothing. Each font is disposed in its own try, so one failure
            // does not stop the rest.
            if(_disposed)return;
            _disposed=true;
            for(int i=0;i<_fonts.Count;i++)
            {
                try {_fonts[i].Dispose();}
                catch(Exception) {}
            }
            _fonts.Clear();
        }
    }
}
