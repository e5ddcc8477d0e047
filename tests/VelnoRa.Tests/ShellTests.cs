using System;
using System.CodeDom.Compiler;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.CSharp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelnoRa.Tests
{
    /// <summary>
    /// The jobs run from the program's start, against the test's own site.
    /// </summary>
    public class ShellTests
    {
        /// <summary>
        /// The shell's window has this title in both modes, so the main-mode positions are also
        /// looked up under it.
        /// </summary>
        const string LoginWindow = "星云竞技";

        static Rectangle WaitForWindow(string name, Func<Rectangle, bool> condition, int ms = 20000)
        {
            Rectangle r = Rectangle.Empty;
            // Only the first window with the name is tested. r keeps the last rectangle seen, so a
            // timeout message shows where the window was, or Empty if it never appeared.
            Assert.True(Shell.WaitFor(() =>
            {
                Rectangle[] w = Shell.Windows(name);
                return w.Length > 0 && condition(r = w[0]);
            }, ms), name + " window, last seen at " + r);
            return r;
        }

        [Fact]
        public void Start_LoadsTheAppWithTheShellsUserAgent()
        {
            using (Site site = new Site())
            using (Shell shell = new Shell(site.Url))
            {
                // The request for the root path must carry the shell's user-agent token with its
                // version, 1.0.0.
                Assert.True(Shell.WaitFor(() => site.Requests.Any(r => r.StartsWith("/ ") && r.EndsWith(" ObvaVio/1.0.0"))));
                Assert.Contains("start v1.0.0 " + site.Url, shell.Log);
            }
        }

        [Fact]
        public void Ready_IsAnsweredWithState()
        {
            using (Site site = new Site())
            using (Shell shell = new Shell(site.Url))
            {
                shell.Send("{\"type\":\"ready\"}");
                // The defaults of a fresh home: not maximized, no pending update, no autostart,
                // and close-to-tray on.
                Assert.Equal("{\"type\":\"state\",\"maximized\":false,\"version\":\"1.0.0\",\"update\":\"\",\"autoStart\":false,\"closeToTray\":true}",
                    shell.Next("\"state\""));
            }
        }

        [Fact]
        public void NativeChrome_CentresTheLoginWindowAndSendsMinimizeToWindows()
        {
            using (Site site = new Site())
            using (Shell shell = new Shell(site.Url))
            {
                // 900×580 of client centred on the 1280×1024 screen, the 8 px side frame of the
                // user32 stand-in hanging outside.
                Assert.True(Shell.WaitFor(() => Regex.IsMatch(shell.Err, "SetWindowPos hwnd=.* flags=0x37")));
                // (1280 − 900) / 2 = 190 for the client, minus the 8 px frame, gives x = 182.
                // (1024 − 580) / 2 gives y = 222.
                WaitForWindow(LoginWindow, r => r.Location == new Point(182, 222));
                shell.Send("{\"type\":\"window\",\"action\":\"minimize\"}");
                Assert.True(Shell.WaitFor(() => shell.Err.Contains("WM_SYSCOMMAND SC_MINIMIZE")));
            }
        }

        const string Main = "{\"type\":\"mode\",\"mode\":\"main\"}";
        const string Login = "{\"type\":\"mode\",\"mode\":\"login\"}";
        const string Ready = "{\"type\":\"ready\"}";

        static string SettingsJson(string lastMode, string bounds, string lastVersion)
        {
            return "{\"lastMode\":\"" + lastMode + "\",\"trayHintShown\":false,\"closeToTray\":true,\"mainBounds\":" + bounds
                + ",\"mainMaximized\":false,\"lastVersion\":" + lastVersion + "}";
        }

        [Fact]
        public void Modes_SwitchTheWindowAndAreRestoredAtTheNextStart()
        {
            using (Site site = new Site())
            {
                string home;
                using (Shell shell = new Shell(site.Url))
                {
                    home = shell.Home;
                    WaitForWindow(LoginWindow, r => r.Location == new Point(182, 222));
                    // 1440×900 clamped to the 1280-wide work area and centred, the frame outside.
                    shell.Send(Main);
                    // The height stays 900, so y = (1024 − 900) / 2 = 62. The width is clamped to
                    // 1280 at x = 0, and the frame puts the window at −8.
                    WaitForWindow(LoginWindow, r => r.Location == new Point(-8, 62));
                    // An unknown mode in between is not expected to stop the later switch back to
                    // login.
                    shell.Send("{\"type\":\"mode\",\"mode\":\"kiosk\"}");
                    shell.Send(Login);
                    WaitForWindow(LoginWindow, r => r.Location == new Point(182, 222));
                    // The saved main bounds include the frame: 1280 + 2 × 8 = 1296 wide and 900 +
                    // 8 = 908 high.
                    Assert.Equal(new[] { -8, 62, 1296, 908 }, ((System.Collections.ArrayList)shell.Settings["mainBounds"]).Cast<int>());
                    // Losing the session while the main window is in the tray is announced.
                    shell.Send(Main);
                    shell.Send("{\"type\":\"window\",\"action\":\"close\"}");
                    shell.Send(Login);
                    WaitForWindow("登录已失效，点这里重新登录。", r => true);
                }
                // bounds and lastVersion go into the JSON as they are, so they must already be
                // valid JSON, such as null or a quoted string.
                File.WriteAllText(Path.Combine(Shell.DataDir(home), "settings.json"), SettingsJson("main", "[100,50,1200,800]", "\"1.0.0\""));
                // A second start in the same home, with lastMode main, is expected to open at the
                // saved position (100, 50).
                using (new Shell(site.Url, "", home))
                {
                    WaitForWindow(LoginWindow, r => r.Location == new Point(100, 50));
                }
            }
        }

        [Fact]
        public void WindowButtons_MaximizeInMainOnlyAndCloseHidesToTheTrayOnce()
        {
            using (Site site = new Site())
            using (Shell shell = new Shell(site.Url))
            {
                // The first maximize comes while the shell is still in login mode and is expected
                // to be ignored. The single SC_MAXIMIZE then comes from the request made in main
                // mode.
                shell.Send("{\"type\":\"window\",\"action\":\"maximize\"}");
                shell.Send(Main);
                shell.Send("{\"type\":\"window\",\"action\":\"maximize\"}");
                Assert.True(Shell.WaitFor(() => shell.Err.Contains("SC_MAXIMIZE")));
                Assert.Single(Regex.Matches(shell.Err, "SC_MAXIMIZE").Cast<Match>());
                shell.Send("{\"type\":\"window\",\"action\":\"close\"}");
                // The first close hides the window to the tray and shows a one-time hint.
                // trayHintShown records that the hint has been shown.
                WaitForWindow("新订单和新消息会在这里提醒你。右键托盘图标可以退出。", r => true);
                Assert.Equal(true, shell.Settings["trayHintShown"]);
                // The process must still be running half a second after the close.
                Assert.False(shell.Exited(500));
                shell.Send("{\"type\":\"settings\",\"closeToTray\":false}");
                // With close-to-tray turned off, the same close ends the process, and the log
                // records the reason.
                shell.Send("{\"type\":\"window\",\"action\":\"close\"}");
                Assert.True(shell.Exited());
                Assert.Contains("exit reason=UserClosing mode=main", shell.Log);
            }
        }

        [Fact]
        public void Notify_ShowsAClippedBalloonWhoseClickNavigatesThePage()
        {
            using (Site site = new Site())
            using (Shell shell = new Shell(site.Url))
            {
                shell.Send(Ready);
                shell.Next("\"state\"");
                shell.Send("{\"type\":\"notify\",\"title\":\"\",\"body\":\"" + new string('长', 250) + "\"}");
                // A 250-character body is clipped to 199 characters plus an ellipsis, and an empty
                // title is accepted.
                WaitForWindow(new string('长', 199) + "…", r => true);
                // No window manager activates the window here, so it counts as inactive and flashes.
                Assert.True(Shell.WaitFor(() => shell.Err.Contains("FlashWindowEx")));
                shell.Send("{\"type\":\"notify\",\"title\":\"新订单\",\"body\":\"订单 1 已支付\",\"route\":\"/orders/1\"}");
                // A click on the notice's centre is expected to send its route back to the page as
                // a navigate message.
                Click(WaitForWindow("订单 1 已支付", r => true));
                Assert.Equal("{\"type\":\"navigate\",\"route\":\"/orders/1\"}", shell.Next("navigate"));
            }
        }

        [Fact]
        public void Settings_FromThePageAreStoredAndEchoedAndNonBooleansIgnored()
        {
            using (Site site = new Site())
            using (Shell shell = new Shell(site.Url))
            {
                shell.Send("{\"type\":\"settings\",\"autoStart\":true,\"closeToTray\":false}");
                Assert.Contains("\"autoStart\":true,\"closeToTray\":false", shell.Next("\"state\""));
                // Mono stores the Run value as XML, so the quotes around the exe path appear as
                // &quot;.
                Assert.Contains("&quot;" + Shell.Exe + "&quot; --autostart", shell.RunEntry);
                Assert.Equal(false, shell.Settings["closeToTray"]);
                // Values that are not booleans leave the stored settings as they were, which the
                // echoed state confirms.
                shell.Send("{\"type\":\"settings\",\"autoStart\":\"no\",\"closeToTray\":1}");
                Assert.Contains("\"autoStart\":true,\"closeToTray\":false", shell.Next("\"state\""));
                shell.Send("{\"type\":\"settings\",\"autoStart\":false}");
                Assert.Contains("\"autoStart\":false,\"closeToTray\":false", shell.Next("\"state\""));
                // Turning autostart off is expected to remove the Run entry.
                Assert.DoesNotContain("VelnoRa", shell.RunEntry);
            }
        }

        [Fact]
        public void Settings_ADamagedFileStartsFromTheDefaultsInLogin()
        {
            string home = Shell.NewHome();
            string file = Path.Combine(Shell.DataDir(home), "settings.json");
            // A truncated JSON object. The shell is expected to fall back to the defaults, log the
            // failure and write a fresh file in login mode.
            File.WriteAllText(file, "{\"lastMode\":\"main\",");
            using (Site site = new Site())
            using (Shell shell = new Shell(site.Url, "", home))
            {
                Assert.True(Shell.WaitFor(() => File.ReadAllText(file).Contains("\"lastMode\":\"login\"")));
                Assert.Contains("settings load failed", shell.Log);
            }
        }

        [Fact]
        public void AutoStart_StaysInTheTrayUntilLoginAndRepairsAStaleRunEntry()
        {
            string home = Shell.NewHome();
            Directory.CreateDirectory(Path.GetDirectoryName(Shell.RunEntryFile(home)));
            // A Run entry that points at another exe path, which the shell is expected to rewrite
            // to its own path.
            File.WriteAllText(Shell.RunEntryFile(home), "<values>\n<value name=\"VelnoRa\"\ntype=\"string\">&quot;/old/VelnoRa.exe&quot; --autostart</value>\n</values>");
            using (Site site = new Site())
            using (Shell shell = new Shell(site.Url, "--autostart", home))
            {
                shell.Send(Ready);
                shell.Next("\"state\"");
                Assert.Contains("&quot;" + Shell.Exe + "&quot; --autostart", shell.RunEntry);
                // While started by autostart and still in login mode, the shell must not bring its
                // window forward.
                Assert.DoesNotContain("SetForegroundWindow", shell.Err);
                shell.Send(Main);
                shell.Send(Login);
                // Going from main back to login is what first brings the window forward.
                Assert.True(Shell.WaitFor(() => shell.Err.Contains("SetForegroundWindow")));
            }
        }

        [Fact]
        public void External_HandsOnlyWebAddressesAndForeignRedirectsToTheBrowser()
        {
            // Mono here cannot open a URL in a browser, so each address handed on logs the failure.
            Func<Shell, int> handedOn = shell => Regex.Matches(shell.Log, "open external failed").Count;
            using (Site other = new Site())
            using (Site site = new Site())
            using (Shell shell = new Shell(site.Url))
            {
                shell.Send("{\"type\":\"external\",\"url\":\"javascript:alert(1)\"}");
                shell.Send("{\"type\":\"external\",\"url\":\"file:///etc/passwd\"}");
                shell.Send("{\"type\":\"external\",\"url\":\"https://example.com/help\"}");
                Assert.True(Shell.WaitFor(() => handedOn(shell) == 1));
                Assert.Contains("blocked external javascript:alert(1)", shell.Log);
                Assert.Contains("blocked external file:///etc/passwd", shell.Log);
                // The app address now redirects to another origin: handed on, not loaded.
                site.Serve("/", 302, "", other.Url + "promo");
                shell.Send("{\"type\":\"retry\"}");
                Assert.True(Shell.WaitFor(() => handedOn(shell) == 2));
                Assert.Empty(other.Requests);
            }
        }

        [Fact]
        public void ErrorPage_ShowsOnFailureAndTakesOnlyRetryAndWindow()
        {
            string closed;
            // The site is disposed at once, so its address refuses connections, and the first load
            // fails with CannotConnect.
            using (Site gone = new Site()) closed = gone.Url;
            using (Shell shell = new Shell(closed))
            {
                Assert.True(Shell.WaitFor(() => shell.Log.Contains("load failed status=CannotConnect")));
            }
            using (Site site = new Site())
            {
                site.Serve("/", 404, "missing");
                using (Shell shell = new Shell(site.Url))
                {
                    // The 404 page counts as a failed load and shows the error page.
                    Assert.True(Shell.WaitFor(() => shell.Log.Contains("http=404")));
                    // The error page accepts only retry and window messages, so this settings
                    // change is ignored; the state after the retry still shows closeToTray true.
                    shell.Send("{\"type\":\"settings\",\"closeToTray\":false}");
                    shell.Send("{\"type\":\"window\",\"action\":\"minimize\"}");
                    Assert.True(Shell.WaitFor(() => shell.Err.Contains("SC_MINIMIZE")));
                    site.Serve("/", 200, "app");
                    shell.Send("{\"type\":\"retry\"}");
                    // The retry is expected to load the root path a second time, now with a 200
                    // answer.
                    Assert.True(Shell.WaitFor(() => site.Hits("/") == 2));
                    shell.Send(Ready);
                    Assert.Contains("\"closeToTray\":true", shell.Next("\"state\""));
                }
            }
        }

        [Fact]
        public void VersionAnnounce_ShowsOnceAfterAnUpdateAndNotOnAFirstInstall()
        {
            string home = Shell.NewHome();
            // A lastVersion older than the running 1.0.0 counts as an update.
            File.WriteAllText(Path.Combine(Shell.DataDir(home), "settings.json"), SettingsJson("login", "null", "\"0.9.0\""));
            using (Site site = new Site())
            {
                using (Shell shell = new Shell(site.Url, "", home))
                {
                    WaitForWindow("当前版本 v1.0.0", r => true);
                    // lastVersion is moved to 1.0.0, so the next start does not announce it again.
                    Assert.Equal("1.0.0", shell.Settings["lastVersion"]);
                }
                using (Shell shell = new Shell(site.Url))
                {
                    // A first install has no lastVersion, so no announcement is shown, but 1.0.0
                    // is still written once the settings file exists.
                    Assert.True(Shell.WaitFor(() => shell.Log.Contains("no settings yet") && shell.Settings != null && "1.0.0".Equals(shell.Settings["lastVersion"])));
                    Assert.Empty(Shell.Windows("当前版本 v1.0.0"));
                }
            }
        }

        [Fact]
        public void CheckUpdate_FromThePageReportsLatestErrorAndAvailable()
        {
            using (Site site = new Site())
            using (Shell shell = new Shell(site.Url))
            {
                // An older release is not offered: versions are compared as versions.
                site.Manifest("0.9.9", 99, false);
                shell.Send("{\"type\":\"checkUpdate\"}");
                // A version that is not newer is reported as latest, with an empty version.
                Assert.Equal("{\"type\":\"update\",\"status\":\"latest\",\"version\":\"\"}", shell.Next("\"type\":\"update\""));
                site.Serve("/pc/update.json", 500, "");
                shell.Send("{\"type\":\"checkUpdate\"}");
                Assert.Contains("\"status\":\"error\"", shell.Next("\"type\":\"update\""));
                // 1.10.0 is newer than 1.0.0 when the parts are compared as numbers (10 > 0). An
                // available update also opens the update dialog.
                site.Manifest("1.10.0", 1100, false);
                shell.Send("{\"type\":\"checkUpdate\"}");
                Assert.Contains("\"status\":\"available\",\"version\":\"1.10.0\"", shell.Next("\"type\":\"update\""));
                WaitForWindow("星云竞技更新", r => true);
            }
        }

        [Fact]
        public void Update_OfferedInTheTrayAutomaticallyAndInstalledFromTheDialog()
        {
            string home = Shell.NewHome();
            // An installer left by an earlier version, which the shell is expected to delete at
            // start.
            string old = Path.Combine(Shell.DataDir(home), "update", "setup-0.9.0.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(old));
            File.WriteAllText(old, "old installer");
            using (Site site = new Site())
            {
                site.Manifest("1.2.0", 120, false);
                // The installer is served as the compiled exe from TinyInstaller, so its run
                // leaves a visible mark.
                site.Serve("/pc/setup.exe", 200, TinyInstaller());
                using (Shell shell = new Shell(site.Url, "", home))
                {
                    Assert.True(Shell.WaitFor(() => !File.Exists(old)));
                    shell.Send(Main);
                    shell.Send("{\"type\":\"window\",\"action\":\"close\"}");
                    // 20 s after start, with the window in the tray, a balloon offers the version.
                    Click(WaitForWindow("点这里查看并更新。", r => true, 40000));
                    WaitForWindow("星云竞技更新", r => true);
                    Click(WaitForWindow("立即更新", r => true));
                    // Installing is expected to end the shell with an "exit for update" log line.
                    // The downloaded installer is then run from the update folder, and the .ran
                    // file next to it shows that it ran.
                    Assert.True(shell.Exited());
                    Assert.Contains("exit for update", shell.Log);
                    Assert.True(Shell.WaitFor(() => File.Exists(Path.Combine(shell.Dir, "update", "setup.exe.ran"))));
                }
            }
        }

        static void Click(Rectangle r)
        {
            // For r = (100, 50, 200, 80), the mouse moves to (200, 90) and clicks the left button.
            Shell.Run("xdotool", string.Format("mousemove {0} {1} click 1", r.X + r.Width / 2, r.Y + r.Height / 2));
        }

        // A managed exe that notes it was started, built with the compiler Mono ships.
        static byte[] TinyInstaller()
        {
            string exe = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".exe");
            // The compiled program writes an empty file named after its own location plus .ran, so
            // the file is created wherever the installer was saved.
            CompilerResults r = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { GenerateExecutable = true, OutputAssembly = exe },
                "class Setup { static void Main() { System.IO.File.WriteAllText(typeof(Setup).Assembly.Location + \".ran\", \"\"); } }");
            // Any compile error fails the test before the bytes are served.
            Assert.Empty(r.Errors);
            return File.ReadAllBytes(exe);
        }
    }
}
