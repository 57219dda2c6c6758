using System.Collections.Generic;
using Xunit;

namespace DeviceBattery.Tests
{
    /// <summary>Vendor HID protocols through the stand-in, as BatteryService joins them: FindAll, Find, Read.</summary>
    public class VendorProtocolTests
    {
        private static BatteryReading ReadDevice(string name, string category)
        {
            TestSupport.UseMachine("vendor-devices.txt");
            var source = new VendorHidBatterySource();
            List<VendorDevice> devices = source.Find(HidEnumerator.FindAll());
            VendorDevice device = devices.Find(d => d.Name == name);
            Assert.NotNull(device);
            Assert.Equal(category, device.Category.ToString());
            // BatteryService.QueryOne reads vendor devices with a 700 ms timeout.
            return source.Read(device, 700);
        }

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

        [Fact]
        public void AsusStandbyLevelZeroIsNotReadAsEmpty()
        {
            BatteryReading reading = ReadDevice("ROG Gladius III EVA 2", "Mouse");
            Assert.True(reading.DeviceFound);
            Assert.Null(reading.Percent);
            Assert.Equal("鼠标处于待机，未给出电量", reading.Error);
        }
    }
}
