/*
 * Checks the standard HID battery value in two ways. One goes through a running BatteryService;
 * the other reads single devices from generic-failures.txt directly with GenericHidBatterySource,
 * where each failing product must map to a FailureKind through BatteryService.ClassifyFailure.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace DeviceBattery.Tests
{
    /// <summary>The standard HID battery value on mice and keyboards (job 22) and keyboards without it (job 23).</summary>
    public class GenericHidTests
    {
        [Fact]
        public void BatteryServiceListsScaledPercentAndOtherKeyboardsAsUnsupported()
        {
            TestSupport.NewSettingsFolder();
            TestSupport.UseMachine("generic-battery.txt");
            using (var service = new BatteryService())
            {
                service.Start(false);
                Predicate<DeviceState> read = d => d.Id.StartsWith("hid:", StringComparison.Ordinal) && d.HasValue;
                // Waits up to 40 s until exactly two devices with hid: ids, the keyboard and the
                // mouse, have values.
                Assert.True(SpinWait.SpinUntil(() => service.GetSnapshot().Devices.FindAll(read).Count == 2, 40000));
                List<DeviceState> devices = service.GetSnapshot().Devices;

                DeviceState keyboard = devices.Find(d => d.DisplayName == "Battery Keyboard");
                Assert.Equal(DeviceCategory.Keyboard, keyboard.Category);
                Assert.Equal(TransportKind.Usb, keyboard.Transport);
                Assert.Equal(25, keyboard.PercentOrZero);
                Assert.Equal(BatterySourceKind.GenericHid, keyboard.LastReading.Source);
                // The battery keyboard must be listed once, not a second time as a plain keyboard.
                Assert.Single(devices.FindAll(d => d.DisplayName == "Battery Keyboard"));

                DeviceState mouse = devices.Find(d => d.DisplayName == "Battery Mouse");
                Assert.Equal(DeviceCategory.Mouse, mouse.Category);
                Assert.Equal(80, mouse.PercentOrZero);

                DeviceState wired = devices.Find(d => d.DisplayName == "USB Keyboard");
                Assert.Equal(DeviceStatus.Unsupported, wired.Status);
                // A keyboard without the value keeps a kbd: id and is marked unsupported.
                Assert.StartsWith("kbd:", wired.Id);
            }
        }

        [Theory]
        [InlineData("No Value", "CapabilityMissing")]
        [InlineData("Silent", "NoResponse")]
        [InlineData("Out Of Range", "Transient")]
        public void FailedReadsAreClassified(string product, string kind)
        {
            TestSupport.UseMachine("generic-failures.txt");
            HidDeviceInfo info = HidEnumerator.FindAll().Find(i => i.ProductName == product);
            var device = new HidBatteryDevice { Info = info, Category = DeviceCategory.Keyboard };
            BatteryReading reading = new GenericHidBatterySource().Read(device, 800);
            Assert.Null(reading.Percent);
            // The kind is passed as text so the theory rows can name FailureKind members; ToString
            // gives the member name.
            Assert.Equal(kind, BatteryService.ClassifyFailure(reading.Error, reading.DeviceFound).ToString());
        }
    }
}
