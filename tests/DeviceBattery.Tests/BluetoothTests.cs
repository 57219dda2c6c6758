/*
 * Checks what BatteryService reports for the Bluetooth devices described by machine files. The
 * cases are BLE levels, earbud left, right and case levels, unsupported classic and 2.4G headsets,
 * the radio turned off while the service runs, a missing adapter and a failed read. Most tests go
 * through Read, which starts a service with Start, polls its snapshot with WaitFor until the named
 * device meets a condition, and then disposes the service. The radio tests instead run a service
 * on a copy of the machine file made by CopyMachine.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace DeviceBattery.Tests
{
    public class BluetoothTests
    {
        [Fact]
        public void BleMouseShowsItsBatteryLevel()
        {
            DeviceState mouse = Read("bt-devices.txt", "MX Anywhere 3", d => d.HasValue);
            Assert.Equal(75, mouse.PercentOrZero);
            Assert.Equal(TransportKind.BluetoothLe, mouse.Transport);
        }

        [Fact]
        public void EarbudsShowLeftRightAndCaseByTheirDescriptions()
        {
            DeviceState buds = Read("bt-devices.txt", "Soundcore Liberty 4 NC", d => d.HasValue);
            Assert.Equal(82, buds.LastReading.LeftPercent);
            Assert.Equal(78, buds.LastReading.RightPercent);
            Assert.Equal(60, buds.LastReading.CasePercent);
            // The earbud levels 82 and 78, with the case at 60, must give 78, so the expected
            // figure is the lower earbud and leaves the case out.
            Assert.Equal(78, buds.PercentOrZero);
        }

        [Fact]
        public void AirohaEarbudsAreReadOverTheVendorService()
        {
            DeviceState buds = Read("bt-devices.txt", "Redmi Buds 5 Pro", d => d.HasValue);
            Assert.Equal(70, buds.LastReading.LeftPercent);
            Assert.Equal(72, buds.LastReading.RightPercent);
            Assert.Equal(90, buds.LastReading.CasePercent);
            Assert.Equal(70, buds.PercentOrZero);
        }

        [Fact]
        public void DescriptionThatDoesNotAnswerLeavesTheOthersWithTheirLevels()
        {
            DeviceState buds = Read("bt-devices.txt", "Pixel Buds Pro", d => d.HasValue);
            Assert.Equal(82, buds.LastReading.LeftPercent);
            Assert.Equal(78, buds.LastReading.RightPercent);
            // Going by the test name, one description gives no answer; the two levels that are
            // read still give the lower one, 78.
            Assert.Equal(78, buds.PercentOrZero);
        }

        [Fact]
        public void ClassicHeadsetIsListedAsUnsupported()
        {
            // The predicate accepts any state, so the device is returned as soon as it is listed,
            // without waiting for a reading.
            DeviceState headset = Read("bt-devices.txt", "WH-1000XM4", d => true);
            Assert.Equal(DeviceStatus.Unsupported, headset.Status);
            Assert.Equal(TransportKind.BluetoothClassic, headset.Transport);
            Assert.Contains("经典蓝牙", headset.UnsupportedReason);
        }

        [Fact]
        public void UsbHeadsetIsListedWhenNoBluetoothHeadsetIsConnected()
        {
            // UsbHeadsetDetector keeps an answer for 20 s, so discovery is asked for until it looks again.
            DeviceState headset = Read("bt-usb.txt", "ZhuAudio 2.4G 耳机", d => true, true);
            Assert.Equal(TransportKind.Usb24G, headset.Transport);
            Assert.Equal(DeviceStatus.Unsupported, headset.Status);
            Assert.Contains("2.4G", headset.UnsupportedReason);
        }

        [Fact]
        public void TurningTheRadioOffMarksBluetoothDevicesWithoutRestart()
        {
            string path = CopyMachine(text => text);
            using (BatteryService service = Start(path))
            {
                WaitFor(service, "MX Anywhere 3", d => d.HasValue, false);
                // The file is rewritten in place while the service keeps running, so the change
                // must be picked up without a new service.
                File.WriteAllText(path, File.ReadAllText(path).Replace("adapter radio=on", "adapter radio=off"));
                // Nothing asks for discovery here: the Bluetooth watcher sees the change.
                DeviceState mouse = WaitFor(service, "MX Anywhere 3", d => d.Status == DeviceStatus.BluetoothOff, false);
                Assert.Equal("蓝牙已关闭", mouse.StatusDetail);
                Assert.False(service.GetSnapshot().BluetoothRadioOn);
            }
        }

        [Fact]
        public void WithoutAnAdapterNoBluetoothDeviceIsListed()
        {
            using (BatteryService service = Start(CopyMachine(text => text.Replace("adapter radio=on", ""))))
            {
                // There is no device to wait for, so the test waits up to 30 s for the first
                // discovery to finish before reading the error.
                Assert.True(SpinWait.SpinUntil(() => service.HasDiscovered, 30000));
                BatterySnapshot snapshot = service.GetSnapshot();
                Assert.Equal("未找到蓝牙适配器", snapshot.BluetoothError);
                Assert.DoesNotContain(snapshot.Devices, d => d.Transport == TransportKind.BluetoothLe || d.Transport == TransportKind.BluetoothClassic);
            }
        }

        [Fact]
        public void FailedBatteryReadIsReported()
        {
            // This mouse never gets a value, so the wait ends once QueryCount shows that a read
            // has been tried.
            DeviceState mouse = Read("bt-devices.txt", "M720 Triathlon", d => d.QueryCount > 0);
            Assert.False(mouse.HasValue);
            Assert.Equal("电量特征存在，但没有读到有效值", mouse.LastError);
        }

        /// <summary>
        /// Each call uses its own service, which is disposed after the wait, so no state carries
        /// over between tests.
        /// </summary>
        private static DeviceState Read(string machine, string name, Predicate<DeviceState> done, bool requestDiscovery = false)
        {
            using (BatteryService service = Start(machine))
            {
                return WaitFor(service, name, done, requestDiscovery);
            }
        }

        /// <summary>
        /// The settings folder and the machine file are chosen before the service is built and
        /// started. The caller disposes the service.
        /// </summary>
        private static BatteryService Start(string machine)
        {
            TestSupport.NewSettingsFolder();
            TestSupport.UseMachine(machine);
            BatteryService service = new BatteryService();
            service.Start(false);
            return service;
        }

        /// <summary>
        /// Returns the path of an edited copy of bt-devices.txt in a fresh settings folder. Start
        /// then makes another folder, so the copy is not inside the settings folder the service
        /// uses.
        /// </summary>
        private static string CopyMachine(Func<string, string> edit)
        {
            string path = Path.Combine(TestSupport.NewSettingsFolder(), "machine.txt");
            File.WriteAllText(path, edit(File.ReadAllText(Path.Combine(TestSupport.OutputDirectory, "machines", "bt-devices.txt"))));
            return path;
        }

        private static DeviceState WaitFor(BatteryService service, string name, Predicate<DeviceState> done, bool requestDiscovery)
        {
            DeviceState device = null;
            // Polls every 200 ms for up to 40 s. The device found on the last pass is kept for the
            // failure message.
            DateTime stopAt = DateTime.Now.AddSeconds(40);
            while (DateTime.Now < stopAt)
            {
                device = service.GetSnapshot().Devices.Find(d => d.DisplayName == name);
                if (device != null && done(device)) return device;
                // Discovery is asked for on every pass while the condition is unmet, including
                // before the device is first listed.
                if (requestDiscovery) service.RequestDiscovery();
                Thread.Sleep(200);
            }
            // The message says either that the device was never listed or gives its last status
            // text and error.
            throw new Xunit.Sdk.XunitException(name + ": " + (device == null ? "not listed" : device.StatusText + " " + device.LastError));
        }
    }
}
