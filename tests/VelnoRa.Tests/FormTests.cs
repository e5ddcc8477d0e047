using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace VelnoRa.Tests
{
    /// <summary>
    /// Jobs whose effect only shows inside the process: the form runs in the test, and the stand-in
    /// browser's page channel is this process's console.
    /// </summary>
    public class FormTests
    {
        /// <summary>
        /// Take blocks until a line is added, so a form reading its page channel waits for the test
        /// to send the next message.
        /// </summary>
        static readonly BlockingCollection<string> Page = new BlockingCollection<string>();

        sealed class PageReader : TextReader
        {
            /// <summary>
            /// Only ReadLine is backed by the queue. Every other read falls back to TextReader's
            /// defaults, which behave like an empty stream.
            /// </summary>
            public override string ReadLine()
            {
                return Page.Take();
            }
        }

        /// <summary>
        /// Runs once, before the first test of the class. After that, every form started here reads
        /// the same queue. Tests of this assembly run one after another, so there is one test at a
        /// time to feed it.
        /// </summary>
        static FormTests()
        {
            Console.SetIn(new PageReader());
        }

        static MainForm Start(Site site, params string[] args)
        {
            // A new home for each form, so settings and logs left by an earlier test are not read
            // back. ShellSettings.Load in the tray test reads from this same home.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Shell.DataHome(Shell.NewHome()));
            // The site's address is appended after the caller's arguments, so every form opens the
            // test's own site.
            MainForm form = new MainForm(new ShellOptions(args.Concat(new[] { "--url=" + site.Url }).ToArray()));
            form.Show();
            // The wait ends once the control has created its CoreWebView2 and its Source is the
            // site's address, meaning the first navigation has started. This holds even under
            // --autostart, when the form stays hidden.
            Pump(() => Web(form).CoreWebView2 != null && Web(form).CoreWebView2.Source == site.Url);
            return form;
        }

        static void Pump(Func<bool> until)
        {
            // The condition is checked before any pumping, so a condition that already holds
            // returns at once. Otherwise each round lets queued window messages and timer ticks
            // run, then sleeps 10 ms. The test fails after 20 s.
            for (Stopwatch w = Stopwatch.StartNew(); !until(); Thread.Sleep(10))
            {
                Assert.True(w.ElapsedMilliseconds < 20000, "timed out");
                Application.DoEvents();
            }
        }

        static WebView2 Web(MainForm form)
        {
            // Single throws unless the form holds exactly one WebView2 among its direct children.
            // After a replacement, this finds the new control.
            return form.Controls.OfType<WebView2>().Single();
        }

        static T Field<T>(object o, string name)
        {
            // Reads a non-public instance field of the object's runtime type. A misspelled name
            // finds no field, and the call then throws a NullReferenceException instead of a clear
            // message.
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        static void Call(object o, string name, params object[] args)
        {
            // Exceptions thrown by the invoked method arrive wrapped in a
            // TargetInvocationException.
            o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
        }

        static void Exit(MainForm form)
        {
            Call(form, "ExitApp");
            Gone("星云竞技");
        }

        // Pumped until the X windows are really gone, so later tests that look for windows of this
        // name find only their own.
        static void Gone(string name)
        {
            Pump(() => Shell.Windows(name).Length == 0);
        }

        static bool Balloon(string text)
        {
            // Looks for the notice by its title among all open forms of this process.
            return Application.OpenForms.Cast<Form>().Any(f => f.Text == text);
        }

        [Fact]
        public void SecondLaunch_ActivateMessageBringsTheHiddenWindowForward()
        {
            using (Site site = new Site())
            {
                // Under --autostart the form starts hidden, which the next line checks before the
                // activation.
                MainForm form = Start(site, "--autostart");
                Assert.False(form.Visible);
                // What a second launch broadcasts, delivered to the window as Windows would.
                Type xplat = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUI");
                Type msg = typeof(Control).Assembly.GetType("System.Windows.Forms.Msg");
                // Mono's internal XplatUI.PostMessage takes the internal Msg enum, so the method
                // is looked up with that exact signature and the message number is converted with
                // Enum.ToObject.
                xplat.GetMethod("PostMessage", BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(IntPtr), msg, typeof(IntPtr), typeof(IntPtr) }, null).Invoke(null,
                    new object[] { form.Handle, Enum.ToObject(msg, NativeMethods.ActivateMessage), IntPtr.Zero, IntPtr.Zero });
                Pump(() => form.Visible);
                Exit(form);
            }
        }

        [Fact]
        public void Badge_ShowsTheCountUntilZeroABadOrMissingCountOrLogin()
        {
            using (Site site = new Site())
            {
                MainForm form = Start(site);
                NotifyIcon tray = Field<NotifyIcon>(form, "tray");
                Icon plain = Field<Icon>(form, "trayIcon");
                // The clearing cases are a count of zero, a count that is not a number, a missing
                // count, and a switch to login.
                foreach (string clear in new[] { "{\"type\":\"badge\",\"count\":0}", "{\"type\":\"badge\",\"count\":\"many\"}",
                    "{\"type\":\"badge\"}", "{\"type\":\"mode\",\"mode\":\"login\"}" })
                {
                    // Each round first enters main mode and sets a count of 3, so the icon has
                    // changed before the clearing message is sent. The comparison is by reference
                    // against the plain icon kept in trayIcon.
                    Page.Add("{\"type\":\"mode\",\"mode\":\"main\"}");
                    Page.Add("{\"type\":\"badge\",\"count\":3}");
                    Pump(() => tray.Icon != plain);
                    Page.Add(clear);
                    Pump(() => tray.Icon == plain);
                }
                Exit(form);
            }
        }

        [Fact]
        public void ContextMenu_KeepsOnlyTheEditingItemsOutsideDevTools()
        {
            using (Site site = new Site())
            {
                // Each call starts and exits its own form, so the two menus come from two separate
                // starts: one without --devtools and one with it.
                Assert.Equal("cut copy paste separator selectAll", RightClick(site));
                Assert.Equal("back forward reload separator cut copy paste separator selectAll separator saveAs print separator inspectElement",
                    RightClick(site, "--devtools"));
            }
        }

        static string RightClick(Site site, params string[] args)
        {
            MainForm form = Start(site, args);
            // This stays null if the right click raises no ContextMenuRequested event, and the
            // comparison in the test then fails.
            string names = null;
            Web(form).CoreWebView2.ContextMenuRequested += delegate (object s, CoreWebView2ContextMenuRequestedEventArgs e)
            {
                names = string.Join(" ", e.MenuItems.Select(i => i.Name));
                e.Handled = true;
            };
            Call(Web(form), "OnMouseUp", new MouseEventArgs(MouseButtons.Right, 1, 10, 10, 0));
            Exit(form);
            return names;
        }

        [Fact]
        public void ProcessFailed_ReloadsADeadRendererAndReplacesADeadBrowser()
        {
            using (Site site = new Site())
            {
                MainForm form = Start(site);
                WebView2 old = Web(form);
                // A renderer failure is expected to reload the page in the same control, which
                // shows as a second request for the root path.
                Fail(old.CoreWebView2, CoreWebView2ProcessFailedKind.RenderProcessUnresponsive);
                Pump(() => site.Hits("/") == 2);
                // A browser failure is expected to dispose the old control and load the page a
                // third time in a new one. The event is still raised on the old control's
                // CoreWebView2.
                Fail(old.CoreWebView2, CoreWebView2ProcessFailedKind.BrowserProcessExited);
                Pump(() => old.IsDisposed && site.Hits("/") == 3);
                Assert.NotSame(old, Web(form));
                Exit(form);
            }
        }

        // The stand-in has no browser process to lose, so the test raises the event itself.
        static void Fail(CoreWebView2 core, CoreWebView2ProcessFailedKind kind)
        {
            // The properties have private setters, which PropertyInfo.SetValue can still call.
            // Reason and ExitCode keep their default values.
            CoreWebView2ProcessFailedEventArgs e = new CoreWebView2ProcessFailedEventArgs();
            typeof(CoreWebView2ProcessFailedEventArgs).GetProperty("ProcessFailedKind").SetValue(e, kind);
            // The handlers are reached through the event's backing field, so this needs
            // ProcessFailed to be a field-like event with at least one subscriber; otherwise the
            // field is null.
            Field<Delegate>(core, "ProcessFailed").DynamicInvoke(core, e);
        }

        [Fact]
        public void TrayMenu_ShowsTheWindowTogglesCloseToTrayChecksForUpdatesAndExits()
        {
            using (Site site = new Site())
            {
                MainForm form = Start(site, "--autostart");
                NotifyIcon tray = Field<NotifyIcon>(form, "tray");
                // A left click on the tray icon is expected to show the window that --autostart
                // kept hidden.
                Call(tray, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
                Assert.True(form.Visible);
                ContextMenuStrip menu = tray.ContextMenuStrip;
                menu.Show(0, 0);
                // The empty strings are the separators. Index 3 is the close-to-tray item, index 5
                // checks for updates and index 6 exits.
                Assert.Equal(new[] { "打开星云竞技", "", "开机自动启动", "关闭窗口时最小化到托盘", "", "检查更新（当前 v1.0.0）", "退出" },
                    menu.Items.Cast<ToolStripItem>().Select(i => i.Text));
                // Close-to-tray starts checked, because a fresh home has the default settings.
                Assert.True(((ToolStripMenuItem)menu.Items[3]).Checked);
                menu.Items[3].PerformClick();
                Assert.False(ShellSettings.Load().CloseToTray);
                menu.Close();
                // The menu is opened again so that the check mark is read from a freshly shown
                // menu after the setting was saved.
                menu.Show(0, 0);
                Assert.False(((ToolStripMenuItem)menu.Items[3]).Checked);
                menu.Close();
                // With the site's default update manifest, no newer version is offered. After the
                // manifest starts answering 404, the same item reports a failure instead.
                menu.Items[5].PerformClick();
                Pump(() => Balloon("已是最新版本 v1.0.0"));
                site.Serve("/pc/update.json", 404, "");
                menu.Items[5].PerformClick();
                Pump(() => Balloon("检查更新失败，请检查网络后重试。"));
                menu.Items[6].PerformClick();
                Gone("星云竞技");
            }
        }

        [Fact]
        public void UpdateDialog_FailedDownloadCanBeRetriedAndOnlyAForcedUpdateAbortsOnClose()
        {
            using (Site site = new Site())
            {
                // A fresh data home, as Start would give one.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Shell.DataHome(Shell.NewHome()));
                // The installer address is one whose download is expected to fail, which is what
                // the retry path needs.
                UpdateInfo forced = new UpdateInfo { VersionName = "2.0.0", VersionCode = 200, Force = true, Installer = new Uri(site.Url + "pc/gone.exe") };
                UpdateForm form = new UpdateForm(forced, SystemIcons.Application);
                form.Show();
                Button install = form.Controls.OfType<Button>().Single(b => b.Text == "立即更新");
                // A forced update hides the "later" button.
                Assert.False(form.Controls.OfType<Button>().Single(b => b.Text == "以后再说").Visible);
                install.PerformClick();
                // The button is disabled while the download runs and enabled again after it fails,
                // so the user can retry.
                Assert.False(install.Enabled);
                Pump(() => install.Enabled);
                Assert.Contains(form.Controls.Cast<Control>(), c => c.Text == "下载失败，请检查网络后重试。");
                form.Close();
                // Closing a forced update dialog gives Abort.
                Assert.Equal(DialogResult.Abort, form.DialogResult);

                forced.Force = false;
                using (UpdateForm later = new UpdateForm(forced, SystemIcons.Application))
                {
                    // The non-forced dialog closes itself as soon as it is shown, so ShowDialog
                    // returns at once with Cancel.
                    later.Shown += delegate { later.Close(); };
                    Assert.Equal(DialogResult.Cancel, later.ShowDialog());
                }
                Gone("星云竞技更新");
            }
        }
    }
}
