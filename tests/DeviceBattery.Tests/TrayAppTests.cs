/*
 * Runs whole TrayApp instances against machine files and checks what the user sees: the menu and
 * its actions, one icon per device in separate mode, the startup balloon, settings taking effect
 * at once, and rediscovery after a device change or resume. Private fields and methods are reached
 * by reflection. The message loop is pumped with time limits because reads happen in the
 * background. Each test ends the app in finally so its icons don't carry over into the next test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using static DeviceBattery.Tests.TestSupport;

namespace DeviceBattery.Tests
{
    public class TrayAppTests
    {
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        [Fact]
        public void MenuShowsStatusSwitchesTrayDeviceTogglesAutostartAndExits()
        {
            TrayApp app = StartTray("trayapp-devices.txt", "aggregate");
            NotifyIcon tray = (NotifyIcon)Field(app, "_tray");
            bool enabled = AutoStart.IsEnabled();
            try
            {
                ContextMenuStrip menu = tray.ContextMenuStrip;
                menu.Show(0, 0);
                // Once both devices are read, which can take up to 20 s, the first item lists each
                // one with its percent.
                Assert.True(PumpUntil(() => menu.Items[0].Text.Contains("MX Keys 70%") && menu.Items[0].Text.Contains("G502 Lightspeed 90%"), 20000));
                ToolStripMenuItem source = Item(menu.Items, "状态栏显示");
                Assert.Equal("状态栏显示：自动（最低电量）", source.Text);
                // In the default automatic mode the icon shows 40. Fixing it to the keyboard
                // switches it to the keyboard's 70.
                Assert.Equal("40", IconText(tray));
                Item(source.DropDownItems, "固定键盘").PerformClick();
                Assert.Equal("70", IconText(tray));

                ToolStripMenuItem autoStart = Item(menu.Items, "自启动");
                autoStart.PerformClick();
                // The label flips relative to the state read before the click, so the test works
                // whichever way autostart started.
                Assert.Equal(enabled ? "自启动：关" : "自启动：开", autoStart.Text);
                Item(menu.Items, "退出").PerformClick();
                // A clean exit deletes the run marker and hides the icon. A marker still present
                // at start is what the balloon test uses to mark an abnormal exit.
                Assert.False(File.Exists(RunSession.MarkerPath));
                Assert.False(tray.Visible);
            }
            finally
            {
                // The toggle writes the user's registry: put it back.
                string error;
                AutoStart.SetEnabled(enabled, out error);
                // Exits only if the menu's exit did not already run, i.e. an assertion failed
                // before it.
                if (tray.Visible) Exit(app);
            }
        }

        [Fact]
        public void SeparateModeShowsOneIconPerDeviceUpToFour()
        {
            TrayApp app = StartTray("trayapp-devices.txt", "separate");
            try
            {
                var icons = (List<NotifyIcon>)Field(app, "_separate");
                // Waits for four icons whose tooltips each end in %, meaning each device has a
                // value. Distinct texts show that each icon belongs to a different device.
                Assert.True(PumpUntil(() => icons.Count == 4 && icons.All(i => i.Text.EndsWith("%")), 20000));
                Assert.Equal(4, icons.Select(i => i.Text).Distinct().Count());
                Assert.False(((NotifyIcon)Field(app, "_tray")).Visible);
            }
            finally
            {
                Exit(app);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void StartupBalloonReportsAbnormalExitOrShowsFirstRunHint(bool abnormal)
        {
            TestSupport.NewSettingsFolder();
            TestSupport.UseMachine("trayapp-change.txt");
            // A marker written before the app starts looks like a run that never exited cleanly.
            if (abnormal) RunSession.MarkRunning();
            TrayApp app = new TrayApp();
            try
            {
                NotifyIcon tray = (NotifyIcon)Field(app, "_tray");
                int shown = 0;
                tray.BalloonTipShown += delegate { shown++; };
                Assert.True(PumpUntil(() => shown == 1, 6000));
                // The abnormal-exit balloon defers the hint to a later start.
                Assert.Equal(!abnormal, AppSettings.Current.FirstRunHintShown);
                // OnBalloonTipClicked is protected, so reflection raises the click as the user
                // would. It opens the panel, showing the embedded view only for the abnormal-exit
                // balloon.
                typeof(NotifyIcon).GetMethod("OnBalloonTipClicked", Private).Invoke(tray, new object[] { EventArgs.Empty });
                var panel = (DevicePanel)Field(app, "_panel");
                Assert.True(panel.Visible);
                Assert.Equal(abnormal, panel.EmbeddedViewActive);
            }
            finally
            {
                Exit(app);
            }
        }

        [Fact]
        public void ThemeAndNameSavedInSettingsShowAtOnce()
        {
            TrayApp app = StartTray("trayapp-devices.txt", "aggregate");
            try
            {
                NotifyIcon tray = (NotifyIcon)Field(app, "_tray");
                var panel = (DevicePanel)Field(app, "_panel");
                Assert.True(PumpUntil(() => IconText(tray) == "40", 20000));
                // Tag holds the icon's cache key. It is kept to prove that the light theme builds
                // a new icon for the same text.
                string darkIcon = (string)tray.Tag;
                var darkPanel = panel.BackColor;
                Assert.Equal(Theme.Background, tray.ContextMenuStrip.BackColor);

                Item(tray.ContextMenuStrip.Items, "设置…").PerformClick();
                SettingsForm form = Application.OpenForms.OfType<SettingsForm>().Single();
                ((ComboBox)form.Controls.Find("themeMode", true)[0]).SelectedIndex = 1;
                form.Controls.Find("name:bt:D43A2C517E01", true)[0].Text = "我的鼠标";
                ((Button)form.Controls.Find("save", true)[0]).PerformClick();

                Assert.False(Theme.IsDark);
                Assert.Equal(Theme.Background, tray.ContextMenuStrip.BackColor);
                Assert.NotEqual(darkPanel, panel.BackColor);
                Assert.Equal("40", IconText(tray));
                Assert.NotEqual(darkIcon, tray.Tag);
                // The new name reaches the open panel without waiting for the next discovery.
                var cards = (List<DeviceCard>)Field(panel, "_cards");
                Assert.True(PumpUntil(() => cards.Any(c => c.Text.Contains("我的鼠标")), 10000));
            }
            finally
            {
                Exit(app);
            }
        }

        [Fact]
        public void DeviceChangeAndResumeRediscoverAndReread()
        {
            string machine = Path.Combine(TestSupport.NewSettingsFolder(), "machine.txt");
            // Copied into the test's own folder because the test appends to it and rewrites it.
            File.Copy(MachineFile("trayapp-change.txt"), machine);
            TrayApp app = StartTray(machine, "aggregate");
            try
            {
                var service = (BatteryService)Field(app, "_service");
                Func<int, bool> read = n => service.GetSnapshot().Devices.Count(d => d.HasValue) == n;
                Assert.True(PumpUntil(() => read(1), 20000));

                // A USB plug-in: only WM_DEVICECHANGE tells the program (Mono never sends it).
                File.AppendAllText(machine, File.ReadAllText(MachineFile("trayapp-change-hid.txt")));
                var host = (HiddenHost)Field(app, "_host");
                // 0x8000 is DBT_DEVICEARRIVAL. WndProc is protected, so it is invoked by
                // reflection with a message built for the host's handle.
                Message m = Message.Create(host.Handle, 0x0219, (IntPtr)0x8000, IntPtr.Zero);
                typeof(HiddenHost).GetMethod("WndProc", Private).Invoke(host, new object[] { m });
                Assert.True(PumpUntil(() => read(2), 15000));

                // A Bluetooth pairing: the Bluetooth watcher reports it.
                File.AppendAllText(machine, File.ReadAllText(MachineFile("trayapp-change-bt.txt")));
                Assert.True(PumpUntil(() => read(3), 15000));

                // Resume (Mono never raises SystemEvents.PowerModeChanged): the keyboard is read again
                // (70 -> 65 %) and the mouse, out of reach since, no longer shows its old 50 % as live.
                File.WriteAllText(machine, File.ReadAllText(machine).Replace("value=32", "status=Unreachable").Replace("value=46", "value=41"));
                // Calls the handler directly with a Resume event and a null sender.
                typeof(TrayApp).GetMethod("OnPowerModeChanged", Private).Invoke(app, new object[] { null, new PowerModeChangedEventArgs(PowerModes.Resume) });
                Assert.True(PumpUntil(() => IconText((NotifyIcon)Field(app, "_tray")) == "65", 15000));
            }
            finally
            {
                Exit(app);
            }
        }

        private static string MachineFile(string name)
        {
            return Path.Combine(TestSupport.OutputDirectory, "machines", name);
        }

        private static ToolStripMenuItem Item(ToolStripItemCollection items, string prefix)
        {
            // Returns the first menu item whose text starts with the prefix. First throws if none
            // matches, which fails the test.
            return items.OfType<ToolStripMenuItem>().First(i => i.Text.StartsWith(prefix));
        }

        // The text drawn on the icon, from the cache key TrayApp keeps in Tag.
        private static string IconText(NotifyIcon icon)
        {
            string tag = icon.Tag as string;
            // The text is the second field of the '|'-separated key. A Tag that isn't a string
            // gives null.
            return tag == null ? null : tag.Split('|')[1];
        }
    }
}
