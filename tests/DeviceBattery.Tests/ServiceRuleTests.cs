/*
 * Tests BatteryService's rules: confirming a large percent change before it is shown, retry and
 * read intervals, when a reading turns stale, and the discovery period. Most cases call the static
 * rule methods directly. The first runs a real service against a machine file that it rewrites.
 * The stale case places a DeviceState in the private device list and reads it back through
 * GetSnapshot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

namespace DeviceBattery.Tests
{
    public class ServiceRuleTests
    {
        /// <summary>
        /// Machine-file template for one connected BLE mouse exposing the Battery Service (180F)
        /// with its Battery Level characteristic (2A19). The percent is written as two hex digits,
        /// so 80 becomes 50 and 70 becomes 46.
        /// </summary>
        private const string Mouse = "adapter radio=on\nbt address=D4:3A:2C:51:7E:01 name=\"Jump Mouse\" transport=le connected=yes\n  service uuid=180F\n  char uuid=2A19 value={0:X2}\n";

        [Fact]
        public void BigJumpIsShownOnlyWhenReadTwice()
        {
            string path = Path.Combine(TestSupport.NewSettingsFolder(), "machine.txt");
            TestSupport.UseMachine(path);
            File.WriteAllText(path, string.Format(Mouse, 80));
            using (BatteryService service = new BatteryService())
            {
                service.Start(false);
                DeviceState mouse = Refresh(service, 0, false);
                Assert.Equal(80, mouse.PercentOrZero);
                // A drop from 80 to 70 is exactly 10, enough to be held for confirmation.
                File.WriteAllText(path, string.Format(Mouse, 70));
                File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddSeconds(5));
                mouse = Refresh(service, mouse.QueryCount, true);
                Assert.Equal(80, mouse.PercentOrZero);
                Assert.Contains("等待再次确认（1/2）", mouse.StatusDetail);
                Assert.True(mouse.CurrentIntervalSeconds <= BatteryService.PendingConfirmRetrySeconds);
                mouse = Refresh(service, mouse.QueryCount, true);
                Assert.Equal(70, mouse.PercentOrZero);
                Assert.Null(mouse.StatusDetail);
            }
        }

        // previous (-1 = none), pending, pending count, reported -> accepted, next pending, next count
        [Theory]
        [InlineData(-1, -1, 0, 5, true, -1, 0)]
        [InlineData(80, -1, 0, 71, true, -1, 0)]
        [InlineData(20, -1, 0, 30, false, 30, 1)]
        [InlineData(80, 60, 1, 60, true, -1, 0)]
        [InlineData(80, 60, 1, 55, false, 55, 1)]
        [InlineData(80, 60, 0, 60, false, 60, 1)]
        public void JumpOfTenOrMoreWaitsForTheSameValueAgain(int previous, int pending, int count, int reported, bool accepted, int nextPending, int nextCount)
        {
            // A pending value is accepted only when its count is at least 1 and the new report
            // equals it. A different report, or a count of 0, restarts it at count 1: pending 60
            // with count 1 and report 55 gives pending 55, count 1.
            int p, c;
            var decision = BatteryService.EvaluatePercentUpdate(previous >= 0, previous, pending, count, reported, out p, out c);
            Assert.Equal(accepted, decision == BatteryService.PercentUpdateDecision.Accept);
            Assert.Equal(nextPending, p);
            Assert.Equal(nextCount, c);
        }

        [Theory]
        [InlineData(-3, 30)]
        [InlineData(2, 60)]
        [InlineData(5, 300)]
        public void FailedReadsRetryAfterDoublingPausesUpToFiveMinutes(int failCount, int seconds)
        {
            // Shown cases: a negative count still gets the 30 s floor, 2 failures give 60 s, and 5
            // reach the 300 s ceiling.
            Assert.Equal(seconds, BatteryService.ComputeRetrySeconds(failCount));
        }

        // A device without a value backs off by its fail count, capped at 15 min and at the refresh period.
        [Theory]
        [InlineData(false, 3, 60, 480)]
        [InlineData(false, 4, 60, 900)]
        [InlineData(false, 4, 5, 300)]
        [InlineData(false, 9, 0, 60)]
        [InlineData(true, 9, 5, 300)]
        [InlineData(true, 0, 2000, 86400)]
        public void ReadIntervalFollowsTheRefreshPeriodOnceAValueIsKnown(bool hasValue, int failCount, int minutes, int seconds)
        {
            DeviceState device = new DeviceState { FailCount = failCount };
            if (hasValue) device.LastReading = new BatteryReading { Percent = 50 };
            // Without a value, 3 failures at 60 min give 480 s, and 4 hit the 900 s cap, which a 5
            // min period lowers to 300 s. A period of 0 still yields 60 s. With a value, the
            // period alone decides, up to 86400 s for 2000 min.
            Assert.Equal(seconds, BatteryService.ComputeInterval(device, minutes));
        }

        [Theory]
        [InlineData(30, 89, false)]
        [InlineData(30, 91, true)]
        [InlineData(300, 590, false)]
        [InlineData(300, 610, true)]
        public void ReadingGoesStaleAfterTwiceItsIntervalButNotBeforeIntervalPlusAMinute(int interval, int age, bool stale)
        {
            TestSupport.NewSettingsFolder();
            using (BatteryService service = new BatteryService())
            {
                var devices = (List<DeviceState>)typeof(BatteryService).GetField("_devices", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
                devices.Add(new DeviceState
                {
                    Id = "bt:D43A2C517E01",
                    Status = DeviceStatus.Online,
                    CurrentIntervalSeconds = interval,
                    LastReading = new BatteryReading { Percent = 50, Timestamp = DateTime.Now.AddSeconds(-age) },
                });
                // A reading turns stale once its age exceeds the larger of twice the interval and
                // interval plus 60 s. For 30 s that is 90 s (89 is fresh, 91 stale); for 300 s it
                // is 600 s.
                Assert.Equal(stale ? DeviceStatus.Stale : DeviceStatus.Online, service.GetSnapshot().Devices[0].Status);
            }
        }

        [Theory]
        [InlineData(2, 60)]
        [InlineData(5, 75)]
        [InlineData(100, 900)]
        public void DiscoveryRunsAtAQuarterOfTheRefreshPeriodWithin60To900Seconds(int minutes, int seconds)
        {
            TestSupport.NewSettingsFolder();
            AppSettings.RefreshMinutes = minutes;
            // A quarter of the period, clamped: 2 min gives 30 s, raised to 60; 5 min gives 75;
            // 100 min gives 1500, lowered to 900.
            Assert.Equal(seconds, BatteryService.DiscoveryIntervalSeconds());
        }

        private static DeviceState Refresh(BatteryService service, int queriesBefore, bool request)
        {
            if (request) service.RequestRefreshAll();
            DeviceState mouse = null;
            // Waits up to 20 s for any device whose query count has passed the earlier value, so
            // the returned state comes from a newer read.
            Assert.True(SpinWait.SpinUntil(() => (mouse = service.GetSnapshot().Devices.Find(d => d.QueryCount > queriesBefore)) != null, 20000));
            return mouse;
        }
    }
}
