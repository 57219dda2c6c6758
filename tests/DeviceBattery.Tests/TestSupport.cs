using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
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

        /// <summary>Starts the tray on a machine file (a name in machines/ gets a fresh settings folder), dark, past the first-run hint.</summary>
        public static TrayApp StartTray(string machine, string displayMode)
        {
            if (!Path.IsPathRooted(machine)) NewSettingsFolder();
            UseMachine(machine);
            AppSettings.Current.FirstRunHintShown = true;
            AppSettings.Current.DisplayMode = displayMode;
            AppSettings.Current.ThemeMode = "dark";
            AppSettings.Save();
            return new TrayApp();
        }

        /// <summary>Runs the message loop until done() holds or the time is up.</summary>
        public static bool PumpUntil(Func<bool> done, int milliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                if (done()) return true;
                Thread.Sleep(20);
            }
            return false;
        }

        public static object Field(object owner, string name)
        {
            return owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>Ends the tray as its 退出 menu item does.</summary>
        public static void Exit(TrayApp app)
        {
            typeof(TrayApp).GetMethod("ExitApp", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(app, null);
        }
    }
}
