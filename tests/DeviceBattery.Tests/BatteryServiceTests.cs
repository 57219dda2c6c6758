using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace DeviceBattery.Tests
{
    /// <summary>Service rules that the tray and --once rest on, through BatteryService on a machine file.</summary>
    public class BatteryServiceTests
    {
        /// <summary>
        /// A format string: {0:X2} writes the percent as two uppercase hex digits, so 8 becomes 08
        /// and 20 becomes 14. The indented lines become children of the bt line in Machine.Parse.
        /// </summary>
        private const string MouseA = "bt address=D4:3A:2C:51:7E:01 name=\"A Mouse\" transport=le connected=yes\n  service uuid=1812\n  service uuid=180F\n  char uuid=2A19 value={0:X2}\n";
        private const string MouseB = "bt address=D4:3A:2C:51:7E:02 name=\"B Mouse\" transport=le connected=yes\n  service uuid=1812\n  service uuid=180F\n  char uuid=2A19 value=50\n";
        /// <summary>
        /// A verbatim string, so backslashes stay single and each doubled quote is one quote.
        /// Machine.Split needs those quotes, because an unquoted # would cut the rest of the path
        /// off as a comment.
        /// </summary>
        private const string AtkReceiver = @"hid path=""\\?\hid#vid_3554&pid_f5d5&mi_01&col02#8&2b1c3d4e&0&0001#{4d1e55b2-f16f-11cf-88cb-001111000030}"" instance=""HID\VID_3554&PID_F5D5&MI_01&COL02\8&2B1C3D4E&0&0001"" vid=3554 pid=F5D5 page=FF02 usage=0002 in=17 out=17 feature=0 serial=""ATK0001""
  when write=""08 04"" input=""08 04 00 00 00 02 4C 00 0F 6E 00 00 00 00 00 00 7E""
";
        /// <summary>
        /// The two leading spaces make this line a second child of the hid line when it is appended
        /// to AtkReceiver, not a new top-level item.
        /// </summary>
        private const string AtkIdentity = "  when write=\"08 10\" input=\"08 10 00 00 00 0A 01 16 00 00 00 00 3C 5A 7E 21 E7\"\n";

        /// <summary>
        /// Every write gets the "adapter radio=on" line first. The time is set to now plus version
        /// seconds, so successive versions (1, 14, 20 in the first test) differ in the stamp
        /// Machine.Items compares, even when they are written in the same clock tick with the same
        /// length.
        /// </summary>
        private static string WriteMachine(string path, string text, int version)
        {
            File.WriteAllText(path, "adapter radio=on\n" + text);
            // The stand-ins read the file again when its time changes.
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddSeconds(version));
            return path;
        }

        /// <summary>
        /// Polls every 100 ms for up to 20 s and looks only at the first device. An empty device
        /// list keeps it waiting, and running out of time throws TimeoutException.
        /// </summary>
        private static DeviceState WaitFor(BatteryService service, Func<DeviceState, bool> done)
        {
            DateTime stop = DateTime.Now.AddSeconds(20);
            while (DateTime.Now < stop)
            {
                BatterySnapshot snapshot = service.GetSnapshot();
                if (snapshot.Devices.Count > 0 && done(snapshot.Devices[0])) return snapshot.Devices[0];
                Thread.Sleep(100);
            }
            throw new TimeoutException("the service did not reach the expected state");
        }

        [Fact]
        public void WarningLevelsFireAgainAfterTheBatteryRecovers()
        {
            string path = TestSupport.UseMachine(Path.Combine(TestSupport.NewSettingsFolder(), "machine.txt"));
            List<int> warned = new List<int>();
            using (BatteryService service = new BatteryService())
            {
                // The list is locked here and at the assertion, since the handler may be raised
                // off the test thread.
                service.LowBattery += delegate(object sender, LowBatteryEventArgs e) { lock (warned) warned.Add(e.Percent); };
                WriteMachine(path, string.Format(MouseA, 8), 1);
                service.Start(false);
                WaitFor(service, d => d.HasValue && d.PercentOrZero == 8);
                // Recovered by 6 %, which clears the warnings, then down to the first level again.
                foreach (int percent in new[] { 14, 20 })
                {
                    WriteMachine(path, string.Format(MouseA, percent), percent);
                    service.RequestRefreshAll();
                    WaitFor(service, d => d.PercentOrZero == percent);
                }
                // Gives a late event time to arrive before the service is disposed.
                Thread.Sleep(300);
            }
            // Exactly two warnings are expected, in this order; 14 raises none.
            lock (warned) Assert.Equal(new List<int> { 8, 20 }, warned);
        }

        [Fact]
        public void AutostartWaitsBeforeDiscoveryUntilARefreshIsAsked()
        {
            TestSupport.NewSettingsFolder();
            TestSupport.UseMachine("cli-one.txt");
            using (BatteryService service = new BatteryService())
            {
                service.Start(true);
                // The first pass of the worker waits up to 5 s; the settle wait holds discovery for 18 s.
                Thread.Sleep(8000);
                // Eight seconds in, with no refresh asked, discovery must still be pending.
                Assert.False(service.HasDiscovered);
                service.RequestRefreshAll();
                Assert.True(SpinWait.SpinUntil(() => service.HasDiscovered, 20000));
            }
        }

        [Fact]
        public void AtkMouseIdentifiedLaterIsListedOnceUnderItsNewId()
        {
            string path = TestSupport.UseMachine(Path.Combine(TestSupport.NewSettingsFolder(), "machine.txt"));
            // The mouse does not answer the identity query at first, then does.
            WriteMachine(path, AtkReceiver, 1);
            using (BatteryService service = new BatteryService())
            {
                service.Start(false);
                WaitFor(service, d => d.HasValue && d.Model == "ATK 鼠标");
                WriteMachine(path, AtkReceiver + AtkIdentity, 2);
                service.RequestDiscovery();
                Assert.True(SpinWait.SpinUntil(() => service.GetSnapshot().Devices.Exists(d => d.Id == "atk:ATK0001-1.22"), 20000));
                // The late identity must replace the first entry rather than add a second one.
                Assert.Single(service.GetSnapshot().Devices);
            }
        }

        [Fact]
        public void SavedOrderAndNameDecideTheListOrder()
        {
            string path = TestSupport.UseMachine(Path.Combine(TestSupport.NewSettingsFolder(), "machine.txt"));
            WriteMachine(path, string.Format(MouseA, 60) + MouseB, 1);
            // The saved name would sort last; the saved order still puts the device first.
            AppSettings.SetDeviceName("bt:D43A2C517E02", "Z Mouse", -1);
            using (BatteryService service = new BatteryService())
            {
                service.Start(false);
                // Returns whichever device is first once any device is listed.
                DeviceState first = WaitFor(service, d => true);
                Assert.Equal("Z Mouse", first.DisplayName);
            }
        }
    }
}
