using System;
using System.CodeDom.Compiler;
using System.Drawing;
using System.IO;
using System.Linq;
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
        const string LoginWindow = "星云竞技";

        static Rectangle WaitForWindow(string name, Func<Rectangle, bool> condition)
        {
            Rectangle r = Rectangle.Empty;
            Assert.True(Shell.WaitFor(() =>
            {
                Rectangle[] w = Shell.Windows(name);
                return w.Length > 0 && condition(r = w[0]);
            }), name + " window, last seen at " + r);
            return r;
        }

        [Fact]
        public void Start_LoadsTheAppWithTheShellsUserAgent()
        {
            using (Site site = new Site())
            using (Shell shell = new Shell(site.Url))
            {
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
                WaitForWindow(LoginWindow, r => r.Location == new Point(182, 222));
                Assert.Contains("SetWindowPos hwnd=", shell.Err);
                Assert.Contains("flags=0x37", shell.Err);
                shell.Send("{\"type\":\"window\",\"action\":\"minimize\"}");
                Assert.True(Shell.WaitFor(() => shell.Err.Contains("WM_SYSCOMMAND SC_MINIMIZE")));
            }
        }
    }
}
