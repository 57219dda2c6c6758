/*
 * Drives SettingsForm through its named controls. Each test fills fields in a fresh settings
 * folder, presses a button, then checks the saved settings and how often Applied fired. Open
 * records NeedsImmediateRefresh each time Applied is raised, so the list shows both the count and
 * the flag. The last test checks SettingsSection row layout on its own.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace DeviceBattery.Tests
{
    public class SettingsFormTests
    {
        /// <summary>
        /// One connected mouse with id dev1, which gives the form the per-device name, order and
        /// threshold controls these tests look up.
        /// </summary>
        private static BatterySnapshot Snapshot()
        {
            BatterySnapshot snapshot = new BatterySnapshot();
            snapshot.Devices.Add(new DeviceState { Id = "dev1", DisplayName = "测试鼠标", Category = DeviceCategory.Mouse, Connected = true });
            return snapshot;
        }

        private static T Find<T>(Form form, string name) where T : Control
        {
            // Searches nested controls by name and takes the first match. A missing name throws
            // rather than returning null.
            return (T)form.Controls.Find(name, true)[0];
        }

        private static void Click(Form form, string name, int tab)
        {
            // The tab is selected first because WinForms PerformClick does nothing on a button
            // that isn't visible, such as one on a hidden tab page.
            Find<TabControl>(form, "tabs").SelectedIndex = tab;
            Find<Button>(form, name).PerformClick();
        }

        private static SettingsForm Open(List<bool> applied)
        {
            SettingsForm form = new SettingsForm(Snapshot());
            form.Applied += delegate { applied.Add(form.NeedsImmediateRefresh); };
            form.Show();
            return form;
        }

        [Fact]
        public void SaveWritesSettingsAndRaisesApplied()
        {
            TestSupport.NewSettingsFolder();
            var applied = new List<bool>();
            using (SettingsForm form = Open(applied))
            {
                Find<NumericUpDown>(form, "refreshMinutes").Value = 30;
                // Entered in rising order but saved as 30, 10, as the assertion below expects.
                Find<TextBox>(form, "warnLevels").Text = "10, 30";
                Find<TextBox>(form, "dndStart").Text = "22:30";
                Find<CheckBox>(form, "showVoltage").Checked = false;
                Find<ComboBox>(form, "iconStyle").SelectedIndex = 2;
                Find<TextBox>(form, "name:dev1").Text = "我的鼠标";
                Find<NumericUpDown>(form, "order:dev1").Value = 5;
                Find<NumericUpDown>(form, "threshold:dev1").Value = 25;
                Click(form, "save", 0);
            }

            Assert.Equal(new[] { true }, applied);
            // Load rereads the file, so the checks below prove the values were written to disk,
            // not only held in memory.
            AppSettings.Load();
            SettingsData s = AppSettings.Current;
            Assert.Equal(30, s.RefreshMinutes);
            Assert.Equal(new[] { 30, 10 }, s.WarnLevels);
            Assert.Equal("22:30", s.DndStart);
            Assert.False(s.ShowVoltage);
            Assert.Equal("rounded", s.IconStyle);
            Assert.Equal("我的鼠标", AppSettings.GetDeviceName("dev1"));
            Assert.Equal(5, AppSettings.GetDeviceOrder("dev1", 0));
            Assert.Equal(25, AppSettings.GetDeviceAlertThreshold("dev1"));
        }

        [Theory]
        [InlineData("20, 150", "23:00")]
        [InlineData("20", "23:0x")]
        public void InvalidInputIsRefusedAndNothingSaved(string levels, string start)
        {
            TestSupport.NewSettingsFolder();
            // The file must already exist after NewSettingsFolder. Its text is compared at the end
            // to show the refused save wrote nothing.
            string before = File.ReadAllText(AppSettings.SettingsPath);
            var applied = new List<bool>();
            using (SettingsForm form = Open(applied))
            {
                Find<NumericUpDown>(form, "refreshMinutes").Value = 30;
                Find<TextBox>(form, "warnLevels").Text = levels;
                Find<TextBox>(form, "dndStart").Text = start;
                Click(form, "save", 0);
                // A refused save leaves a message in the status label.
                Assert.NotEqual("", Find<Label>(form, "status").Text);
            }

            Assert.Empty(applied);
            // 10 is the period of a fresh folder, so the 30 entered above never reached
            // AppSettings.
            Assert.Equal(10, AppSettings.Current.RefreshMinutes);
            Assert.Equal(before, File.ReadAllText(AppSettings.SettingsPath));
        }

        [Fact]
        public void ThresholdsAreReplacedAsAWhole()
        {
            TestSupport.NewSettingsFolder();
            // dev2 exists only as a saved record, not in the snapshot, yet it still gets a
            // threshold control.
            AppSettings.Current.DeviceRecords["dev2"] = new DeviceRecord { Name = "耳机", Category = "耳机", Transport = "蓝牙", LastSeen = "2026-01-01 10:00" };
            AppSettings.ReplaceDeviceAlertThresholds(new Dictionary<string, int> { { "dev1", 15 }, { "orphan", 30 } });
            var applied = new List<bool>();
            using (SettingsForm form = Open(applied))
            {
                Find<NumericUpDown>(form, "threshold:dev1").Value = 0;
                Find<NumericUpDown>(form, "threshold:dev2").Value = 40;
                Click(form, "save", 0);
            }

            // Zero removes dev1's threshold, and orphan, which has no control on the form, is
            // dropped, so only dev2 remains.
            Assert.Equal(new Dictionary<string, int> { { "dev2", 40 } }, AppSettings.Current.DeviceAlertThresholds);
            Assert.Equal(new[] { true }, applied);
        }

        [Fact]
        public void ForgetRemovesTheDeviceRecords()
        {
            TestSupport.NewSettingsFolder();
            AppSettings.Current.DeviceRecords["dev2"] = new DeviceRecord { Name = "耳机", Category = "耳机", Transport = "蓝牙", LastSeen = "2026-01-01 10:00" };
            AppSettings.SetDeviceName("dev2", "旧耳机", 3);
            AppSettings.ReplaceDeviceAlertThresholds(new Dictionary<string, int> { { "dev2", 30 } });
            AppSettings.Save();
            var applied = new List<bool>();
            using (SettingsForm form = Open(applied))
            {
                // Forget sits on tab 3. Pressing it removes its own button from the form at once.
                Click(form, "forget:dev2", 3);
                Assert.Empty(form.Controls.Find("forget:dev2", true));
            }

            Assert.Equal(new[] { true }, applied);
            AppSettings.Load();
            Assert.Null(AppSettings.GetDeviceRecord("dev2"));
            Assert.Null(AppSettings.GetDeviceName("dev2"));
            // 0 is what GetDeviceAlertThreshold returns once no threshold is stored.
            Assert.Equal(0, AppSettings.GetDeviceAlertThreshold("dev2"));
        }

        [Fact]
        public void RadioButtonBesideALabelKeepsItsRowHeight()
        {
            using (SettingsSection section = new SettingsSection("托盘"))
            {
                RadioButton radio = new RadioButton { Text = "自动" };
                section.AddRow(new Label { Text = "托盘显示" }, radio);
                section.ApplyLayout(400, 1f, 120);
                Assert.Equal(24, radio.Height);
            }
        }
    }
}
