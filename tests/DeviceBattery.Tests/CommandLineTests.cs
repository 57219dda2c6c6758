/*
 * Runs the built DeviceBattery.exe under mono as its own process for each command-line job, then
 * checks its exit code, standard output and the files it leaves. Start points HOME and
 * XDG_CONFIG_HOME at a per-test temporary home and names the machine file through
 * DEVICEBATTERY_MACHINE. Run collects printed output, while RunAndCloseMessageBox uses xdotool to
 * press OK on the program's message box. Files the program writes beside the exe are shared by all
 * tests, so Dispose deletes them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace DeviceBattery.Tests
{
    /// <summary>The command-line jobs, run on the built exe as a user runs it.</summary>
    public class CommandLineTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own home folder and
        /// with it its own settings and registry.
        /// </summary>
        private readonly string _home = Path.Combine(Path.GetTempPath(), "devicebattery-cli", Guid.NewGuid().ToString("N"));

        public CommandLineTests()
        {
            Directory.CreateDirectory(_home);
        }

        public void Dispose()
        {
            // These files land in the output folder, not the home, so without this they would
            // carry over into the next test. File.Delete does nothing for a file that is not
            // there.
            foreach (string name in new[] { "portable.txt", "settings.json", "device-battery-once.json", "autostart-result.txt", "设备电量.cmd" })
                File.Delete(Path.Combine(TestSupport.OutputDirectory, name));
        }

        private int Run(string machine, out string output, params string[] arguments)
        {
            using (Process process = Start(machine, arguments))
            {
                // Output is read to the end before the wait, so a full pipe cannot keep the
                // program from exiting.
                output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000), "the program did not end");
                return process.ExitCode;
            }
        }

        /// <summary>Presses the message box's OK button on the test display until the program ends; returns the exit code.</summary>
        private int RunAndCloseMessageBox(string machine, params string[] arguments)
        {
            // OK buttons that other tests' windows left on the display are not this program's.
            var others = new HashSet<string>(Xdotool("search --name ^OK$").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
            using (Process process = Start(machine, arguments))
            {
                try
                {
                    bool pressed = false;
                    // Up to 60 rounds of 500 ms, about 30 s in all, for the box to appear and
                    // close.
                    for (int i = 0; i < 60 && !process.HasExited; i++)
                    {
                        // The key goes to the button's own window, whichever window has the focus; one sent
                        // before the box can take it is lost, so it is sent again until the box closes.
                        foreach (string button in Xdotool("search --name ^OK$").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            if (others.Contains(button)) continue;
                            pressed = true;
                            Xdotool("key --window " + button + " Return");
                        }
                        process.WaitForExit(500);
                    }
                    // pressed only shows that a new OK window got a key; HasExited shows that the
                    // box actually ended the program.
                    Assert.True(pressed, "no message box was shown");
                    Assert.True(process.HasExited, "the program went on after its message box");
                    return process.ExitCode;
                }
                finally
                {
                    // If an assertion fails, the program is killed so that it does not stay on the
                    // display.
                    if (!process.HasExited) process.Kill();
                }
            }
        }

        /// <summary>
        /// Returns xdotool's standard output; a search prints one window id per line, which callers
        /// split on newlines.
        /// </summary>
        private static string Xdotool(string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo("xdotool", arguments);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        private Process Start(string machine, string[] arguments)
        {
            // Arguments are joined with spaces and not quoted, so no argument may contain a space.
            ProcessStartInfo start = new ProcessStartInfo("mono", "DeviceBattery.exe " + string.Join(" ", arguments));
            start.WorkingDirectory = TestSupport.OutputDirectory;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            // Settings go under XDG_CONFIG_HOME and Mono's registry under HOME, which is where the
            // tests look for them.
            start.EnvironmentVariables["HOME"] = _home;
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(_home, ".config");
            start.EnvironmentVariables["DEVICEBATTERY_MACHINE"] = Path.Combine(TestSupport.OutputDirectory, "machines", machine);
            return Process.Start(start);
        }

        [Fact]
        public void HelpShowsTheUsageBoxAndEnds()
        {
            Assert.Equal(0, RunAndCloseMessageBox("cli-empty.txt", "--help"));
        }

        [Fact]
        public void LowIntegrityStartExplainsAndEndsWithoutTheTray()
        {
            Assert.Equal(0, RunAndCloseMessageBox("cli-low-integrity.txt"));
            // With no running marker in the config folder, the tray never started.
            Assert.False(File.Exists(Path.Combine(_home, ".config", "DeviceBatteryTray", "running.marker")));
        }

        [Fact]
        public void OncePrintsTheDevicesAndTheirPercentAsJson()
        {
            string output;
            Assert.Equal(0, Run("cli-one.txt", out output, "--once"));
            // JavaScriptSerializer gives objects as Dictionary<string, object>, arrays as object[]
            // and whole numbers as int. The casts and the comparison with 66 rely on these types.
            Dictionary<string, object> root = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(output.Trim());
            object[] devices = (object[])root["devices"];
            Dictionary<string, object> mouse = (Dictionary<string, object>)devices[0];
            Assert.Equal(66, mouse["percent"]);
            Assert.Equal("鼠标", mouse["category"]);
            // The printed JSON must also match device-battery-once.json written beside the exe.
            Assert.Equal(output.Trim(), File.ReadAllText(Path.Combine(TestSupport.OutputDirectory, "device-battery-once.json")).Trim());
        }

        [Fact]
        public void OnceOnAnEmptyMachineExitsWithTwo()
        {
            string output;
            // This runs --snapshot on a machine with no devices; it must print an empty list and
            // end with code 2 rather than 0.
            Assert.Equal(2, Run("cli-empty.txt", out output, "--snapshot"));
            Assert.Contains("\"devices\":[]", output);
        }

        [Fact]
        public void AutostartOnThenOffWritesAndRemovesTheRunValue()
        {
            string output;
            // Mono keeps the current user's registry as files under HOME/.mono, so the Run value
            // is checked by reading this file.
            string runValues = Path.Combine(_home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "run", "values.xml");
            Assert.Equal(0, Run("cli-empty.txt", out output, "--autostart", "on"));
            // Enabling reports its result in autostart-result.txt, while disabling prints it to
            // standard output.
            Assert.Equal("OK on", File.ReadAllText(Path.Combine(TestSupport.OutputDirectory, "autostart-result.txt")).Trim());
            Assert.Contains("DeviceBatteryTray", File.ReadAllText(runValues));
            Assert.Equal(0, Run("cli-empty.txt", out output, "--autostart", "off"));
            Assert.Equal("OK off", output.Trim());
            // Once the value is removed, the file may be gone, and a missing file counts as empty.
            Assert.DoesNotContain("DeviceBatteryTray", File.Exists(runValues) ? File.ReadAllText(runValues) : "");
        }

        [Fact]
        public void AutostartOffRemovesTheCmdLauncher()
        {
            // The launcher that enabling writes when neither the Run value nor a shortcut can be made.
            // Mono's startup folder is "", so it stands in the working folder.
            string launcher = Path.Combine(TestSupport.OutputDirectory, "设备电量.cmd");
            File.WriteAllText(launcher, "@echo off\r\n");
            string output;
            Assert.Equal(0, Run("cli-empty.txt", out output, "--autostart", "off"));
            Assert.Equal("OK off", output.Trim());
            Assert.False(File.Exists(launcher));
        }

        [Fact]
        public void PortableKeepsSettingsBesideTheExeUntilNoPortable()
        {
            string output;
            string besideExe = Path.Combine(TestSupport.OutputDirectory, "settings.json");
            // Exit codes are not checked here, only where the settings file ends up.
            Run("cli-empty.txt", out output, "--portable", "--once");
            Assert.True(File.Exists(Path.Combine(TestSupport.OutputDirectory, "portable.txt")));
            Assert.True(File.Exists(besideExe));
            // The file is deleted so the later assert shows that --no-portable did not write it
            // again beside the exe.
            File.Delete(besideExe);
            Run("cli-empty.txt", out output, "--no-portable", "--once");
            Assert.False(File.Exists(Path.Combine(TestSupport.OutputDirectory, "portable.txt")));
            Assert.False(File.Exists(besideExe));
            Assert.True(File.Exists(Path.Combine(_home, ".config", "DeviceBatteryTray", "settings.json")));
        }
    }
}
