/*
 * Checks the HID battery sources directly, without BatteryService. Each test picks a machine file,
 * finds its device with the source's Find over HidEnumerator.FindAll, and reads it with a timeout.
 * Readings are compared with fixed values, and failed reads are sorted by
 * BatteryService.ClassifyFailure. The last test runs the Native system queries in a separate
 * AppDomain with its own application folder.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace DeviceBattery.Tests
{
    /// <summary>The HID sources through HidEnumerator and the stubs/win32 stand-in, with the machines/hid-*.txt scripts.</summary>
    public class HidTests
    {
        [Fact]
        public void AtkReceiverGivesModelPercentChargingAndMillivolts()
        {
            TestSupport.NewSettingsFolder();
            TestSupport.UseMachine("hid-devices.txt");
            using (var atk = new AtkMouseSource())
            {
                // Find returns the receiver's info, or null when it is not listed, which the
                // removal test relies on.
                HidDeviceInfo info = atk.Find(HidEnumerator.FindAll());
                Assert.NotNull(info);
                AtkMouseIdentity identity = atk.Identify(info);
                Assert.Equal("ATK A9 Ultimate", identity.ModelName);
                Assert.Equal("atk:ATK0001-1.22", identity.BuildStableId(info));

                // The expected reading is 76%, not charging, 3950 mV, with no error.
                BatteryReading reading = atk.Read(info, 800);
                Assert.Null(reading.Error);
                Assert.Equal(76, reading.Percent);
                Assert.False(reading.Charging.Value);
                Assert.Equal(3950, reading.Millivolts);
            }
        }

        [Fact]
        public void LogitechDeviceBehindReceiverGivesNameAndPercent()
        {
            TestSupport.UseMachine("hid-devices.txt");
            var source = new LogitechHidppSource();
            // Single fails the test unless exactly one device is found behind the receiver.
            HidppDevice device = source.Find(HidEnumerator.FindAll()).Single();
            Assert.Equal("MX Keys Mini", device.Name);
            Assert.Equal(DeviceCategory.Keyboard, device.Category);
            Assert.Equal(85, source.Read(device, 600).Percent);
        }

        [Theory]
        [InlineData("razer", "Razer DeathAdder V3 Pro", 70)]
        [InlineData("steelseries", "Arctis Nova 7", 90)]
        public void VendorProtocolReadsItsScriptedReply(string protocol, string name, int percent)
        {
            TestSupport.UseMachine("hid-devices.txt");
            var source = new VendorHidBatterySource();
            // Each theory row picks the device whose protocol id matches, then expects its name
            // and percent.
            VendorDevice device = source.Find(HidEnumerator.FindAll()).Single(d => d.Protocol.Id == protocol);
            Assert.Equal(name, device.Name);
            BatteryReading reading = source.Read(device, 700);
            Assert.Null(reading.Error);
            Assert.Equal(percent, reading.Percent);
            Assert.False(reading.Charging.Value);
        }

        [Fact]
        public void SilentReceiverCountsAsNoResponse()
        {
            TestSupport.NewSettingsFolder();
            TestSupport.UseMachine("hid-silent.txt");
            using (var atk = new AtkMouseSource())
            {
                HidDeviceInfo info = atk.Find(HidEnumerator.FindAll());
                // A short timeout keeps the wait brief for an answer that never comes.
                BatteryReading reading = atk.Read(info, 200);
                Assert.Null(reading.Percent);
                Assert.Equal(BatteryService.FailureKind.NoResponse, BatteryService.ClassifyFailure(reading.Error, reading.DeviceFound));
            }
        }

        [Fact]
        public void RefusedOpenIsListedButReadsAsNotFound()
        {
            TestSupport.UseMachine("hid-denied.txt");
            using (var atk = new AtkMouseSource())
            {
                HidDeviceInfo info = atk.Find(HidEnumerator.FindAll());
                Assert.NotNull(info);
                // The device is listed but cannot be opened, so the read reports DeviceFound as
                // false.
                BatteryReading reading = atk.Read(info, 200);
                Assert.False(reading.DeviceFound);
                Assert.Contains("无法打开", reading.Error);
            }
        }

        [Fact]
        public void RemovedDeviceLeavesTheListAndItsOpenHandleFails()
        {
            TestSupport.NewSettingsFolder();
            // A copy with a unique name is edited, so the shared hid-devices.txt stays unchanged
            // for other tests.
            string machine = Path.Combine(Path.GetTempPath(), "hid-removed-" + Guid.NewGuid().ToString("N") + ".txt");
            File.Copy(Path.Combine(TestSupport.OutputDirectory, "machines", "hid-devices.txt"), machine);
            TestSupport.UseMachine(machine);
            using (var atk = new AtkMouseSource())
            {
                HidDeviceInfo info = atk.Find(HidEnumerator.FindAll());
                Assert.Equal(76, atk.Read(info, 800).Percent);

                // Dropping every line holding vid=3554 removes the receiver from the machine,
                // while info found earlier is still held.
                File.WriteAllLines(machine, File.ReadAllLines(machine).Where(l => l.IndexOf("vid=3554", StringComparison.Ordinal) < 0));
                Assert.Null(atk.Find(HidEnumerator.FindAll()));
                BatteryReading reading = atk.Read(info, 200);
                // A read through the old info must be classified as Disconnected.
                Assert.Equal(BatteryService.FailureKind.Disconnected, BatteryService.ClassifyFailure(reading.Error, reading.DeviceFound));
            }
            File.Delete(machine);
        }

        /// <summary>Native's system queries in an AppDomain whose DeviceBattery.exe has no stand-in beside it.</summary>
        [Fact]
        public void SystemQueriesFallBackWithoutTheNativeLibrary()
        {
            TestSupport.UseMachine("hid-system.txt");
            string dir = Path.Combine(Path.GetTempPath(), "hid-nostub-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Only the exe and this test assembly are copied into the new folder, which becomes
            // the domain's application base, so nothing else is found beside them.
            File.Copy(typeof(Native).Assembly.Location, Path.Combine(dir, "DeviceBattery.exe"));
            File.Copy(typeof(SystemProbe).Assembly.Location, Path.Combine(dir, "DeviceBattery.Tests.dll"));
            AppDomain domain = AppDomain.CreateDomain("nostub", null, new AppDomainSetup { ApplicationBase = dir });
            try
            {
                var probe = (SystemProbe)domain.CreateInstanceAndUnwrap(typeof(SystemProbe).Assembly.FullName, typeof(SystemProbe).FullName);
                // The expected text gives, in order, idle seconds, display on, full-screen app
                // active and low integrity.
                Assert.Equal("0 True False False", probe.Run());
            }
            finally
            {
                // The domain is unloaded before its folder is deleted.
                AppDomain.Unload(domain);
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// Deriving from MarshalByRefObject makes CreateInstanceAndUnwrap return a proxy, so Run
        /// executes in the other domain and only its string comes back.
        /// </summary>
        public sealed class SystemProbe : MarshalByRefObject
        {
            public string Run()
            {
                Native.EnableDpiAwareness();
                return Native.GetIdleSeconds() + " " + Native.IsDisplayOn() + " " + Native.IsFullscreenAppActive() + " " + Native.IsLowIntegrity();
            }
        }
    }
}
