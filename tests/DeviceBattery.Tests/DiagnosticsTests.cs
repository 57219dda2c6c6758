using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using Xunit.Abstractions;

namespace DeviceBattery.Tests
{
    public class DiagnosticsTests
    {
        private readonly ITestOutputHelper _out;
        public DiagnosticsTests(ITestOutputHelper o) { _out = o; }

        [Fact]
        public void Explore()
        {
            TestSupport.NewSettingsFolder();
            var form = new DiagnosticsForm(new BatterySnapshot());
            form.Show();
            var t = new Timer { Interval = 300 };
            int n = 0;
            t.Tick += delegate
            {
                foreach (Form f in Application.OpenForms)
                {
                    if (f == form) continue;
                    _out.WriteLine(f.GetType().FullName + " | " + f.Text);
                    Dump(f, "  ");
                    if (++n > 3) f.DialogResult = DialogResult.Cancel;
                }
            };
            t.Start();
            foreach (Control c in Find(form)) if (c.Text == "导出…") ((Button)c).PerformClick();
            t.Stop();
        }

        void Dump(Control c, string ind)
        {
            foreach (Control k in c.Controls) { _out.WriteLine(ind + k.GetType().FullName + " '" + k.Text + "'"); Dump(k, ind + "  "); }
        }
        static System.Collections.Generic.IEnumerable<Control> Find(Control c)
        {
            foreach (Control k in c.Controls) { yield return k; foreach (var x in Find(k)) yield return x; }
        }
    }
}
