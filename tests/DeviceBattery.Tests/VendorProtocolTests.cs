/*
 * Checks battery reads from vendor HID devices against a scripted machine. Each test loads one
 * machine description, enumerates HID devices, lets the vendor source pick out the named device,
 * and reads it. One theory expects a percent and a charging state with no error. The other expects
 * a found device that reports no percent and a specific error.
 */
using Xunit;

namespace DeviceBattery.Tests
{
    /// <summary>Vendor HID protocols through the stand-in, as BatteryService joins them: FindAll, Find, Read.</summary>
    public class VendorProtocolTests
    {
        private static BatteryReading ReadDevice(string name, string category)
        {
            // Loaded before the source is built and FindAll runs, so enumeration sees this
            // machine's devices.
            TestSupport.UseMachine("vendor-devices.txt");
            var source = new VendorHidBatterySource();
            // Each device is listed once, by its best-ranked interface.
            VendorDevice device = Assert.Single(source.Find(HidEnumerator.FindAll()), d => d.Name == name);
            // Compared through the enum's ToString, so expected strings must match member names
            // such as Mouse or Headset.
            Assert.Equal(category, device.Category.ToString());
            // BatteryService.QueryOne reads vendor devices with a 700 ms timeout.
            return source.Read(device, 700);
        }

        /// <summary>
        /// A null charging value, as in the JBL row, requires Charging to be null rather than
        /// false.
        /// </summary>
        [Theory]
        [InlineData("WLmouse Beast X", "Mouse", 75, true)]
        [InlineData("G-Wolves 无线鼠标", "Mouse", 55, false)]
        [InlineData("MCHOSE L7 Pro", "Mouse", 90, true)]
        [InlineData("MCHOSE A5 Pro Max（1K 接收器）", "Mouse", 33, false)]
        [InlineData("MCHOSE G7", "Mouse", 80, true)]
        [InlineData("Pulsar X2 V2 Mini（无线）", "Mouse", 47, true)]
        [InlineData("HyperX Cloud II Wireless", "Headset", 70, true)]
        [InlineData("ROG Gladius III Aimpoint", "Mouse", 63, true)]
        [InlineData("JBL Quantum 910 Wireless", "Headset", 60, null)]
        [InlineData("SteelSeries Rival 3 Wireless", "Mouse", 64, true)]
        [InlineData("SteelSeries Aerox 3 Wireless", "Mouse", 50, true)]
        public void ReadsScriptedBatteryReply(string name, string category, int percent, bool? charging)
        {
            BatteryReading reading = ReadDevice(name, category);
            Assert.Null(reading.Error);
            Assert.Equal(percent, reading.Percent);
            Assert.Equal(charging, reading.Charging);
        }

        [Theory]
        [InlineData("ROG Gladius III EVA 2", "Mouse", "鼠标处于待机，未给出电量")]
        [InlineData("Arctis Nova Pro Wireless", "Headset", "耳机已关机或不在范围内")]
        public void DeviceThatSaysItIsAsleepOrOffGivesNoPercent(string name, string category, string error)
        {
            BatteryReading reading = ReadDevice(name, category);
            // The device must be found, so these rows test a device that answered without a level,
            // not one that was missing.
            Assert.True(reading.DeviceFound);
            Assert.Null(reading.Percent);
            Assert.Equal(error, reading.Error);
        }
    }
}
