/*
 * Tests Log in a private temporary folder for each test: redaction of hardware addresses, folding
 * of repeated lines, the periodic note for repeats that keep going, and size-based rotation. The
 * constructor sets the directory override and resets Log, and Dispose clears the override, so each
 * test starts with an empty log file.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace DeviceBattery.Tests
{
    public class LogTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "devicebattery-tests", Guid.NewGuid().ToString("N"));

        public LogTests()
        {
            Directory.CreateDirectory(_dir);
            Log.DirectoryOverride = _dir;
            Log.ResetForTests();
        }

        public void Dispose()
        {
            Log.DirectoryOverride = null;
            Log.ResetForTests();
        }

        [Fact]
        public void LogHidesAddressesAndFoldsRepeatedLines()
        {
            // The first two calls differ only in the address. Once redacted, all three WARN calls
            // have the same text, so the second and third are folded into the count.
            Log.Warn("读取 D4:3A:2C:51:7E:01 失败");
            Log.Warn("读取 D4:3A:2C:51:7E:02 失败");
            Log.Warn("读取 D4:3A:2C:51:7E:01 失败");
            // The same text at INFO level counts as a different line. It ends the run, and the
            // fold note with its count of 2 is written before it.
            Log.Info("读取 D4:3A:2C:51:7E:01 失败");
            string[] lines = File.ReadAllLines(Log.FilePath);
            Assert.Equal(3, lines.Length);
            Assert.EndsWith("WARN  读取 [MAC] 失败", lines[0]);
            Assert.EndsWith("（上一行相同内容重复 2 次，已省略）", lines[1]);
            Assert.EndsWith("INFO  读取 [MAC] 失败", lines[2]);
        }

        [Fact]
        public void RepeatsStillGoingAfterTenMinutesGetASummaryLine()
        {
            Log.Error("设备没有响应");
            Log.Error("设备没有响应");
            // Backdating the last-key time by the suppression window makes the next repeat look as
            // if the window has passed, so it writes the still-repeating note. The fourth call is
            // folded again and adds no line.
            typeof(Log).GetField("_lastKeyTime", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, DateTime.Now.AddSeconds(-Log.DuplicateSuppressSeconds));
            Log.Error("设备没有响应");
            Log.Error("设备没有响应");
            string[] lines = File.ReadAllLines(Log.FilePath);
            Assert.Equal(2, lines.Length);
            Assert.EndsWith("（上一行相同内容已重复 2 次，仍在重复）", lines[1]);
        }

        [Fact]
        public void LogOverOneMegabyteRotatesAndKeepsThreeOldFiles()
        {
            string path = Log.FilePath;
            // One byte past 1 MiB (1048577 bytes) rotates on the next write: the big file becomes
            // .1, the old .1 and .2 shift down, and the old .3 is dropped, leaving four files.
            File.WriteAllText(path, new string('x', 1024 * 1024 + 1));
            for (int i = 1; i <= 3; i++) File.WriteAllText(path + "." + i, "old " + i);
            Log.Info("新的一行");
            Assert.EndsWith("新的一行" + Environment.NewLine, File.ReadAllText(path));
            Assert.Single(File.ReadAllLines(path));
            Assert.Equal(1024 * 1024 + 1, new FileInfo(path + ".1").Length);
            Assert.Equal("old 1", File.ReadAllText(path + ".2"));
            Assert.Equal("old 2", File.ReadAllText(path + ".3"));
            Assert.Equal(4, Directory.GetFiles(_dir, "tray.log*").Length);
        }

        [Theory]
        [InlineData("地址 aa-bb-cc-dd-ee-0f 断开", "地址 [MAC] 断开")]
        [InlineData("bt:D43A2C517E01", "bt:[MAC]")]
        [InlineData("序号 123456789012", "序号 123456789012")]
        [InlineData("值 D43A2C517E0199", "值 D43A2C517E0199")]
        [InlineData("AA:BB:CC:DD:EE", "AA:BB:CC:DD:EE")]
        public void RedactReplacesWholeMacAddressesOnly(string text, string expected)
        {
            Assert.Equal(expected, Log.Redact(text));
        }
    }
}
