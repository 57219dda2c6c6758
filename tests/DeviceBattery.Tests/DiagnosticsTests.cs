/*
 * Runs BatteryService on cli-one.txt until a device has a value, then opens DiagnosticsForm on
 * that snapshot and presses its copy, export and clear-log buttons. These buttons open a modal
 * save dialog and message boxes. A 100 ms WinForms timer calls Answer to deal with them, and its
 * ticks still run while PerformClick waits inside the modal loop. Log output goes to a folder in
 * the test's settings folder and is set back at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DeviceBattery.Tests
{
    public class DiagnosticsTests
    {
        [Fact]
        public void ReportNamesTheDevicesAndIsCopiedExportedAndLogsCleared()
        {
            string dir = TestSupport.NewSettingsFolder();
            TestSupport.UseMachine("cli-one.txt");
            BatterySnapshot snapshot;
            using (BatteryService service = new BatteryService())
            {
                service.Start(false);
                Assert.True(SpinWait.SpinUntil(() => service.GetSnapshot().Devices.Exists(d => d.HasValue), 20000));
                snapshot = service.GetSnapshot();
            }
            string export = Path.Combine(dir, "诊断 导出.txt");
            Log.DirectoryOverride = Path.Combine(dir, "logs");
            using (DiagnosticsForm form = new DiagnosticsForm(snapshot))
            using (System.Windows.Forms.Timer answer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                answer.Tick += delegate { Answer(form, export); };
                answer.Start();
                form.Show();
                // The report text is read by reflection from the form's private _text box.
                string text = ((TextBox)typeof(DiagnosticsForm).GetField("_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).Text;
                Assert.Contains("[1] BLE Mouse  (", text);
                Assert.Contains("最后读数：66%", text);

                Click(form, "复制诊断文本");
                Assert.Equal(text, Clipboard.GetText());
                Click(form, "导出…");
                Assert.Equal(text, File.ReadAllText(export));
                Log.Info("一行");
                // A second file named after the log with .1 appended is added, so clearing must
                // remove it as well.
                File.WriteAllText(Log.FilePath + ".1", "old");
                Click(form, "清空日志");
                Assert.Empty(Directory.GetFiles(Log.DirectoryPath));
            }
            Log.DirectoryOverride = null;
        }

        // Types the export path into the save dialog and says Yes/OK to every message box.
        private static void Answer(Form main, string export)
        {
            // Application.OpenForms is copied to a list first, because answering a dialog closes
            // it and changes that collection.
            foreach (Form f in new List<Form>(Application.OpenForms.Cast<Form>()))
            {
                if (f == main) continue;
                // The save dialog is told apart by its file name box holding the default name. Any
                // other form gets Yes, which closes a modal form.
                Control name = Find(f, c => c is ComboBox && c.Text.StartsWith("device-battery-diagnostics-"));
                if (name == null) { f.DialogResult = DialogResult.Yes; continue; }
                name.Text = export;
                ((Button)Find(f, c => c is Button && c.Text == "Save")).PerformClick();
            }
        }

        private static void Click(Form form, string text)
        {
            ((Button)Find(form, c => c is Button && c.Text == text)).PerformClick();
        }

        /// <summary>
        /// Searches depth first and returns the first match, or null if none is found.
        /// </summary>
        private static Control Find(Control parent, Predicate<Control> match)
        {
            foreach (Control c in parent.Controls)
            {
                if (match(c)) return c;
                Control inner = Find(c, match);
                if (inner != null) return inner;
            }
            return null;
        }
    }
}
