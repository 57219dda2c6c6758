/*
 * Tests the history view and its reading-jump rule. The fact writes a history file of eight
 * samples into a fresh settings folder, opens HistoryForm on that device, and reads its private
 * summary label and chart by reflection. The theory calls HistoryChart.IsReadingJump directly on
 * pairs of samples.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace DeviceBattery.Tests
{
    public class HistoryTests
    {
        [Fact]
        public void HistoryViewSummarisesPreparedHistoryAndCountsJumps()
        {
            string dir = TestSupport.NewSettingsFolder();
            // Current time as Unix seconds, so each sample time can be placed relative to now.
            long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            // Hours ago, percent, charging: -13 is a jump, -14 across a 3.5 h gap is not, +12 onto
            // a charging sample is not, +10 without charging is (the threshold itself).
            double[,] rows = { { 10, 90, 0 }, { 9.5, 88, 0 }, { 9, 75, 0 }, { 8.5, 74, 0 },
                               { 5, 60, 0 }, { 4.5, 58, 0 }, { 4, 70, 1 }, { 3.5, 80, 0 } };
            string samples = "";
            for (int i = 0; i < rows.GetLength(0); i++)
            {
                // Each sample's Time is now minus the hours ago in seconds, e.g. 9.5 h gives now -
                // 34200. The percent and charging flag come from the same row.
                samples += (i > 0 ? "," : "") + "{\"Time\":" + (now - (long)(rows[i, 0] * 3600)) +
                           ",\"Percent\":" + rows[i, 1] + ",\"Charging\":" + rows[i, 2] + "}";
            }
            File.WriteAllText(Path.Combine(dir, "battery-history.json"),
                "{\"Version\":1,\"Series\":[{\"Id\":\"mouse-1\",\"Name\":\"测试鼠标\",\"Category\":\"鼠标\",\"Samples\":[" + samples + "]}]}");
            // Reset only after the file exists, so the form opened next builds its view from the
            // prepared samples.
            BatteryHistory.ResetForTests();

            using (var form = new HistoryForm("mouse-1"))
            {
                form.Show();
                Application.DoEvents();
                var summary = (Label)typeof(HistoryForm).GetField("_summary", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                var chart = (HistoryChart)typeof(HistoryForm).GetField("_chart", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                // Min 58 and max 90 come straight from the rows. The average is 595 / 8 = 74.375,
                // shown as 74.
                Assert.Equal("最低 58% · 最高 90% · 平均 74% · 8 个采样 · 2 处读数跳变", summary.Text);
                Assert.Equal("mouse-1", chart.Series.Id);
                form.Close();
            }
        }

        [Theory]
        [InlineData(50, 41, 600, 0, false)]   // below the threshold
        [InlineData(50, 40, 600, 0, true)]    // exactly the threshold
        [InlineData(50, 20, 7201, 0, false)]  // across a gap
        [InlineData(40, 60, 600, 1, false)]   // rise while charging
        [InlineData(40, 60, 600, 0, true)]    // rise without charging
        [InlineData(-1, 60, 600, 0, false)]   // no previous sample
        public void ReadingJumpRules(int previous, int current, int secondsApart, int charging, bool expected)
        {
            // A negative previous stands for no earlier sample and is passed as null. Both samples
            // start at Time 1000, so only their spacing matters.
            BatteryHistorySample before = previous < 0 ? null : new BatteryHistorySample { Time = 1000, Percent = previous };
            var after = new BatteryHistorySample { Time = 1000 + secondsApart, Percent = current, Charging = charging };
            Assert.Equal(expected, HistoryChart.IsReadingJump(before, after));
        }
    }
}
