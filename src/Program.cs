/*
 * Entry point for a tray battery monitor that also has command-line modes. Main applies the
 * portable-settings switch first. The one-shot snapshot, autostart and help modes then each run
 * and exit before any UI exists, and a low-integrity process gets only a guidance message.
 * Otherwise it installs exception logging, records the --panel and --settings flags, and takes a
 * named mutex so that a second launch signals the running instance and exits. RunOnce drives
 * BatteryService without UI, waits for readings, writes them as JSON next to the executable and to
 * the console, and returns an exit code.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace DeviceBattery
{
    internal static class Program
    {
        /// <summary>
        /// Set in Main from --panel and --settings before TrayApp is created; both stay false in
        /// the command-line modes.
        /// </summary>
        public static bool ShowPanelOnStart;
        public static bool ShowSettingsOnStart;

        [STAThread]
        private static void Main()
        {
            // GetCommandLineArgs puts the executable path at index 0, which HasArgument and
            // ValueAfter both skip.
            var arguments = Environment.GetCommandLineArgs();
            ApplyPortableArgument(arguments);
            // --once and --snapshot take precedence over every other mode. They run after the
            // portable switch has been applied, so the switch affects the snapshot too.
            if (HasArgument(arguments, "--once") || HasArgument(arguments, "--snapshot"))
            {
                Environment.ExitCode = RunOnce();
                return;
            }
            if (HasArgument(arguments, "--autostart"))
            {
                // A bare --autostart at the end means "on"; whatever argument follows it is passed
                // through unchanged, even another switch.
                var value = ValueAfter(arguments, "--autostart");
                Environment.ExitCode = AutoStart.RunFromCommandLine(string.IsNullOrEmpty(value) ? "on" : value);
                return;
            }
            if (HasArgument(arguments, "--help") || HasArgument(arguments, "/?"))
            {
                ShowHelp();
                return;
            }
            // Checked after the command-line modes, so those still run from a low-integrity
            // process; only the tray startup is refused.
            if (Native.IsLowIntegrity())
            {
                ShowRestrictedStartupHelp();
                return;
            }

            AppDomain.CurrentDomain.UnhandledException += delegate(object sender, UnhandledExceptionEventArgs args)
            {
                Log.Error("Unhandled: " + args.ExceptionObject);
            };
            Application.ThreadException += delegate(object sender, ThreadExceptionEventArgs args)
            {
                Log.Error("ThreadException: " + args.Exception);
            };
            // CatchException sends UI-thread exceptions to the ThreadException handler above
            // instead of ending the process.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            ShowPanelOnStart = HasArgument(arguments, "--panel");
            ShowSettingsOnStart = HasArgument(arguments, "--settings");

            bool createdNew;
            // The mutex is requested as initially owned; createdNew false means another process
            // already holds the name, so this launch only signals it.
            using (var mutex = new Mutex(true, "DeviceBatteryTray.SingleInstance", out createdNew))
            {
                if (!createdNew)
                {
                    SingleInstance.SignalExisting();
                    return;
                }

                SingleInstance.Listen();
                Native.EnableDpiAwareness();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                try
                {
                    Application.Run(new TrayApp());
                }
                catch (Exception ex)
                {
                    Log.Error("Fatal: " + ex);
                    throw;
                }
                // KeepAlive keeps the mutex reachable until the message loop ends, so the
                // single-instance name is held for the whole run.
                GC.KeepAlive(mutex);
            }
        }

        /// <summary>
        /// Creates or deletes the marker file; if both switches are given, --portable wins.
        /// Failures are only logged, so startup continues with whatever marker state exists.
        /// </summary>
        private static void ApplyPortableArgument(string[] arguments)
        {
            try
            {
                if (HasArgument(arguments, "--portable"))
                {
                    System.IO.File.WriteAllText(AppSettings.PortableMarker, "portable", System.Text.Encoding.UTF8);
                }
                else if (HasArgument(arguments, "--no-portable") && System.IO.File.Exists(AppSettings.PortableMarker))
                {
                    System.IO.File.Delete(AppSettings.PortableMarker);
                }
            }
            catch (Exception ex)
            {
                Log.Warn("处理便携模式参数失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Matches whole arguments case-insensitively: "--Panel" matches, but "--panel=1" does not.
        /// </summary>
        private static bool HasArgument(string[] arguments, string name)
        {
            for (int index = 1; index < arguments.Length; index++)
            {
                if (string.Equals(arguments[index], name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Stops one short of the end so that a switch given last yields null instead of indexing
        /// past the array.
        /// </summary>
        private static string ValueAfter(string[] arguments, string name)
        {
            for (int index = 1; index < arguments.Length - 1; index++)
            {
                if (string.Equals(arguments[index], name, StringComparison.OrdinalIgnoreCase))
                {
                    return arguments[index + 1];
                }
            }
            return null;
        }

        /// <summary>
        /// Exit codes: 0 when any device has a percentage, 1 when devices exist but none has one, 2
        /// when no device was found, and 3 on an exception, after trying to write an error-only
        /// JSON file.
        /// </summary>
        private static int RunOnce()
        {
            BatteryService service = null;
            try
            {
                AppSettings.Load();
                service = new BatteryService();
                service.Start(false);
                // 首轮可能只发现到 0；继续刷新直到有可用值或超时，--once 可复现托盘后续结果。
                DateTime stopAt = DateTime.Now.AddSeconds(10);
                BatterySnapshot snapshot = service.GetSnapshot();
                // Polls every 250 ms for up to 10 s until the service reports discovery; if that
                // never happens, the last snapshot taken is reported as it is.
                while (DateTime.Now < stopAt)
                {
                    Thread.Sleep(250);
                    snapshot = service.GetSnapshot();
                    if (service.HasDiscovered)
                    {
                        // 聚合耳机会等上游读取完成后才回显到耳机/配件。给它读满时间后再补刷一次，
                        // 让 --once 的最终状态与托盘面板一致。
                        DateTime additionalStopAt = DateTime.Now.AddSeconds(15);
                        while (DateTime.Now < additionalStopAt)
                        {
                            Thread.Sleep(250);
                            snapshot = service.GetSnapshot();
                            bool allQueried = true;
                            // An empty device list counts as all queried, so the inner loop ends
                            // at once when nothing was found.
                            for (int index = 0; index < snapshot.Devices.Count; index++)
                            {
                                if (snapshot.Devices[index].QueryCount == 0)
                                {
                                    allQueried = false;
                                    break;
                                }
                            }
                            if (allQueried)
                            {
                                // Once every device has been queried, it waits 1.2 s more. If
                                // there is still no percentage, it asks for one full refresh and
                                // allows 1.8 s before the final snapshot.
                                Thread.Sleep(1200);
                                snapshot = service.GetSnapshot();
                                if (HasAnyPercent(snapshot))
                                {
                                    break;
                                }
                                service.RequestRefreshAll();
                                Thread.Sleep(1800);
                                snapshot = service.GetSnapshot();
                                break;
                            }
                        }
                        // Taken again after the inner loop, including when its 15 s ran out before
                        // every device was queried.
                        snapshot = service.GetSnapshot();
                        break;
                    }
                }

                var result = new System.Collections.Generic.Dictionary<string, object>();
                result["timestamp"] = DateTime.Now.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
                result["bluetoothRadioKnown"] = snapshot.BluetoothRadioKnown;
                result["bluetoothRadioOn"] = snapshot.BluetoothRadioOn;
                result["bluetoothError"] = snapshot.BluetoothError;
                var devices = new System.Collections.Generic.List<object>();
                bool hasPercent = false;
                for (int index = 0; index < snapshot.Devices.Count; index++)
                {
                    DeviceState device = snapshot.Devices[index];
                    var item = new System.Collections.Generic.Dictionary<string, object>();
                    item["id"] = device.Id;
                    item["name"] = device.DisplayName;
                    item["category"] = device.CategoryText;
                    item["transport"] = device.TransportText;
                    item["status"] = device.StatusText;
                    item["connected"] = device.Connected;
                    item["batterySupported"] = device.BatterySupported;
                    // Missing values are stored as null so the JSON shows null rather than 0 or a
                    // default value.
                    item["percent"] = device.HasValue ? (object)device.PercentOrZero : null;
                    item["charging"] = device.LastReading != null && device.LastReading.Charging.HasValue ? (object)device.LastReading.Charging.Value : null;
                    item["millivolts"] = device.LastReading != null && device.LastReading.Millivolts.HasValue ? (object)device.LastReading.Millivolts.Value : null;
                    item["leftPercent"] = device.LastReading != null && device.LastReading.LeftPercent.HasValue ? (object)device.LastReading.LeftPercent.Value : null;
                    item["rightPercent"] = device.LastReading != null && device.LastReading.RightPercent.HasValue ? (object)device.LastReading.RightPercent.Value : null;
                    item["casePercent"] = device.LastReading != null && device.LastReading.CasePercent.HasValue ? (object)device.LastReading.CasePercent.Value : null;
                    item["source"] = device.SourceText;
                    // DateTime.MinValue counts as no timestamp; real times use the round-trip "o"
                    // format in invariant culture.
                    item["timestamp"] = device.LastReading == null || device.LastReading.Timestamp == DateTime.MinValue ? null : device.LastReading.Timestamp.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
                    item["error"] = device.LastError;
                    item["unsupportedReason"] = device.UnsupportedReason;
                    item["queryCount"] = device.QueryCount;
                    item["successCount"] = device.SuccessCount;
                    if (device.HasValue)
                    {
                        hasPercent = true;
                    }
                    devices.Add(item);
                }
                result["devices"] = devices;
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                string json = serializer.Serialize(result);
                string outputPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "device-battery-once.json");
                // UTF8Encoding(false) writes the file without a byte-order mark; the same JSON is
                // also printed to the console.
                System.IO.File.WriteAllText(outputPath, json, new System.Text.UTF8Encoding(false));
                Console.WriteLine(json);
                return hasPercent ? 0 : (snapshot.Devices.Count > 0 ? 1 : 2);
            }
            catch (Exception ex)
            {
                Log.Error("--once 失败：" + ex);
                try
                {
                    var result = new System.Collections.Generic.Dictionary<string, object>();
                    result["error"] = ex.ToString();
                    string outputPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "device-battery-once.json");
                    System.IO.File.WriteAllText(outputPath, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result), new System.Text.UTF8Encoding(false));
                }
                catch (Exception) { }
                return 3;
            }
            finally
            {
                if (service != null)
                {
                    service.Dispose();
                }
            }
        }

        /// <summary>
        /// Same test as hasPercent in the report loop; RunOnce uses it to decide whether the extra
        /// refresh is needed.
        /// </summary>
        private static bool HasAnyPercent(BatterySnapshot snapshot)
        {
            for (int index = 0; index < snapshot.Devices.Count; index++)
            {
                if (snapshot.Devices[index].HasValue)
                {
                    return true;
                }
            }
            return false;
        }

        private static void ShowHelp()
        {
            MessageBox.Show(
                AppInfo.DisplayName + "\n\n" +
                "用法：" + "\n" +
                "  设备电量.exe                 启动托盘程序" + "\n" +
                "  设备电量.exe --panel         启动并显示面板" + "\n" +
                "  设备电量.exe --settings      启动并打开设置" + "\n" +
                "  设备电量.exe --once          读取一次，写出 device-battery-once.json" + "\n" +
                "  设备电量.exe --snapshot      同 --once" + "\n" +
                "  设备电量.exe --autostart on|off" + "\n" +
                "  设备电量.exe --portable      使用 exe 同目录的 settings.json" + "\n" +
                "  设备电量.exe --no-portable   使用 %APPDATA%\\DeviceBatteryTray\\settings.json" + "\n",
                "设备电量",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// Shown instead of starting the tray. The message names the executable's folder so the
        /// user can start the program again from Explorer.
        /// </summary>
        private static void ShowRestrictedStartupHelp()
        {
            string folder = System.IO.Path.GetDirectoryName(Application.ExecutablePath);
            MessageBox.Show(
                "这个程序是以「受限权限」启动的，Windows 会拦截托盘图标。" + "\n\n" +
                "请打开资源管理器，进入这个文件夹：" + "\n" + folder + "\n\n" +
                "在资源管理器里双击「设备电量.exe」运行，不要从聊天窗口/网页直接点开。",
                "设备电量",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }
}
