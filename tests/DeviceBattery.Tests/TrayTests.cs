/*
 * Tests tray behaviour outside the menu: the single-instance signal toggling the panel, icon
 * pixels changing with the text and with dimming, low-battery balloons held back over full-screen
 * apps, and the idle and display checks that pause scheduled reads.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static DeviceBattery.Tests.TestSupport;

namespace DeviceBattery.Tests
{
    public class TrayTests
    {
        [Fact]
        public void SecondLaunchTogglesTheRunningPanel()
        {
            TrayApp app = StartTray("tray-desktop.txt", "aggregate");
            try
            {
                var panel = (Control)Field(app, "_panel");
                // The test process listens itself, so each SignalExisting reaches the running app
                // and toggles its panel: first shown, then hidden.
                SingleInstance.Listen();
                SingleInstance.SignalExisting();
                Assert.True(PumpUntil(() => panel.Visible, 5000));
                SingleInstance.SignalExisting();
                Assert.True(PumpUntil(() => !panel.Visible, 5000));
            }
            finally
            {
                Exit(app);
            }
        }

        [Fact]
        public void IconChangesWithThePercentAndWhenDimmed()
        {
            Color green = Color.FromArgb(34, 197, 94);
            using (Bitmap twenty = Pixels("20", green, false))
            using (Bitmap eighty = Pixels("85", green, false))
            using (Bitmap dimmed = Pixels("20", green, true))
            {
                // Only pixels are compared. 20 against 85 checks that the text changes the image;
                // plain against dimmed checks that dimming does.
                Assert.False(SamePixels(twenty, eighty));
                Assert.False(SamePixels(twenty, dimmed));
            }
        }

        [Theory]
        [InlineData("tray-fullscreen.txt", 0)]
        [InlineData("tray-desktop.txt", 1)]
        public void LowBatteryBalloonIsHeldBackOverFullScreenApps(string machine, int balloons)
        {
            TrayApp app = StartTray(machine, "aggregate");
            try
            {
                var service = (BatteryService)Field(app, "_service");
                var tray = (NotifyIcon)Field(app, "_tray");
                int shown = 0;
                tray.BalloonTipShown += delegate { shown++; };
                // The warning is stored before the service raises LowBattery; TrayApp then queues
                // the balloon on this thread.
                Assert.True(PumpUntil(() => service.GetSnapshot().Devices.Exists(d => d.LastWarnPercent == 8), 20000));
                // Pumps one more second (done never holds) so a balloon queued after the warning
                // has time to show. The full-screen machine must still show none.
                PumpUntil(() => false, 1000);
                Assert.Equal(balloons, shown);
            }
            finally
            {
                Exit(app);
            }
        }

        [Theory]
        [InlineData("idle=300 display=on", false)]
        [InlineData("idle=200 display=on", true)]
        [InlineData("idle=0 display=off", false)]
        public void ScheduledReadsPauseWhenIdleOrDisplayOff(string system, bool polls)
        {
            string dir = TestSupport.NewSettingsFolder();
            TestSupport.UseMachine(Path.Combine(dir, "machine.txt"));
            // A machine file holding only a system line. ShouldQueryNow answers false at idle=300
            // or with the display off, and true at idle=200.
            File.WriteAllText(Path.Combine(dir, "machine.txt"), "system " + system + "\n");
            MethodInfo shouldQuery = typeof(BatteryService).GetMethod("ShouldQueryNow", BindingFlags.NonPublic | BindingFlags.Instance);
            using (var service = new BatteryService())
            {
                // ShouldQueryNow is private and takes no arguments, so it is invoked by reflection
                // on a fresh service.
                Assert.Equal(polls, (bool)shouldQuery.Invoke(service, null));
            }
        }

        private static Bitmap Pixels(string text, Color color, bool dim)
        {
            // The icon is disposed once converted. The bitmap belongs to the caller, who disposes
            // it.
            using (Icon icon = IconFactory.Build(16, text, color, dim, 66, false, "soft"))
                return icon.ToBitmap();
        }

        private static bool SamePixels(Bitmap a, Bitmap b)
        {
            // Walks a's size only; the icons compared here are all built at 16 px.
            for (int y = 0; y < a.Height; y++)
                for (int x = 0; x < a.Width; x++)
                    if (a.GetPixel(x, y) != b.GetPixel(x, y)) return false;
            return true;
        }
    }
}
