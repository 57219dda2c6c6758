using System;
using System.IO;
using Xunit;

// The program keeps process-wide state (AppSettings.Current, the machine file), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeviceBattery.Tests
{
    /// <summary>Points the program at a fresh settings and log folder and at one of the machine files in machines/.</summary>
    internal static class TestSupport
    {
        public static string OutputDirectory
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        public static string NewSettingsFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "devicebattery-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            AppSettings.ConfigDirectoryOverride = dir;
            Log.DirectoryOverride = Path.Combine(dir, "logs");
            AppSettings.Load();
            return dir;
        }

        /// <summary>Sets DEVICEBATTERY_MACHINE to machines/&lt;name&gt; (or to a full path) for the stand-ins.</summary>
        public static string UseMachine(string name)
        {
            string path = Path.IsPathRooted(name) ? name : Path.Combine(OutputDirectory, "machines", name);
            Environment.SetEnvironmentVariable("DEVICEBATTERY_MACHINE", path);
            return path;
        }
    }
}
