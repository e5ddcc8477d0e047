/*
 * Hosts a web app in a WebView2 control inside a window with no native caption. The window
 * switches between a fixed-size login layout and a resizable main layout whenever the page asks
 * for it. Pages post JSON messages to OnWebMessage, which checks where each message came from and
 * then drives window commands, tray balloons, badge counts, settings and update checks. The form
 * answers with "state" and "update" messages through Post. Navigations outside the app origin are
 * cancelled and handed to the default browser, and a failed app load is replaced by an inline
 * error page. Geometry is computed in logical units at the current monitor DPI, and WndProc
 * reshapes the native frame so the page reaches the top edge.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace VelnoRa
{
    /// <summary>
    /// Owns the tray icon, the badge helper, the update timer and the web control, and releases
    /// them in OnFormClosed.
    /// </summary>
    sealed class MainForm : Form
    {
        // --- geometry ---
        // The main window has no native caption: a 4-dip strip runs along the top and
        // the web page is laid out under it. Sizes below are in logical units and are
        // converted with `Px()`. The side and bottom borders stay native so the window
        // keeps its snaps and resize hit-testing.
        static readonly Size LoginSize = new Size(900, 580);
        /// <summary>
        /// Default main-window client size in logical units, used when no saved bounds fit on
        /// screen. The login size above is always used as is.
        /// </summary>
        static readonly Size MainSize = new Size(1440, 900);
        /// <summary>
        /// Smallest main client size in logical units. WindowSizeFor turns it into a window size
        /// and clamps it to the work area.
        /// </summary>
        static readonly Size MainMinSize = new Size(1180, 760);
        /// <summary>
        /// Height of the top strip in logical units. UpdateBand shows the strip only in main mode
        /// while the window is not maximized.
        /// </summary>
        const int TopBand = 4;
        /// <summary>
        /// Logical width of the strip's left part, which OnPaintBackground fills with SideColor
        /// after scaling it by Px.
        /// </summary>
        const int SideWidth = 216;
        static readonly Color SideColor = ColorTranslator.FromHtml("#121829");
        /// <summary>
        /// Used as both the form and the WebView default background, so areas not yet painted show
        /// the same colour as the page.
        /// </summary>
        static readonly Color PageBg = ColorTranslator.FromHtml("#f4f6fa");

        /// <summary>
        /// The first check runs 20 s after start. The tick handler then resets the interval to
        /// 21,600,000 ms, which is 6 hours.
        /// </summary>
        const int FirstUpdateCheckMs = 20000;
        const int UpdateCheckIntervalMs = 21600000;

        /// <summary>
        /// Records who asked for an update check. ReportUpdate uses it to choose how to report the
        /// result, and CheckUpdate uses it to choose between opening the dialog and showing a
        /// balloon.
        /// </summary>
        enum UpdateSource
        {
            Auto = 0,
            Tray = 1,
            Page = 2,
        }

        readonly ShellOptions options;
        readonly ShellSettings settings;
        readonly NotifyIcon tray;
        readonly Icon trayIcon;
        /// <summary>
        /// Holds the unread count shown on the tray and taskbar. It is fed by "badge" messages and
        /// reset to 0 when the mode switches to login.
        /// </summary>
        readonly Badges badges;
        readonly System.Windows.Forms.Timer updateTimer;
        /// <summary>
        /// One serializer parses incoming page messages and also builds outgoing ones.
        /// </summary>
        readonly JavaScriptSerializer json = new JavaScriptSerializer();

        /// <summary>
        /// Replaced when the browser process exits, so code must read this field each time rather
        /// than keep a copy.
        /// </summary>
        WebView2 web;
        /// <summary>
        /// Result of the last completed check. Null means no newer version is known, and each check
        /// overwrites it, including back to null.
        /// </summary>
        UpdateInfo update;
        /// <summary>
        /// Non-null only while the update dialog is open. CheckUpdate and ShowUpdate use it to
        /// bring the open dialog forward instead of opening a second one.
        /// </summary>
        UpdateForm updateForm;
        bool updateChecking;
        /// <summary>
        /// VersionCode of the last dialog the user dismissed. Automatic checks reopen the dialog
        /// only for a higher code.
        /// </summary>
        int updateDismissed;
        /// <summary>
        /// Highest VersionCode already announced by a balloon while the window was hidden, so each
        /// new version produces at most one such balloon.
        /// </summary>
        int updateBalloonShown;
        bool balloonIsUpdate;
        int dpi = 96;                       // DPI the form is currently laid out for
        string mode;                        // "login" | "main"
        /// <summary>
        /// Starts as the auto-start flag. While it is true, SetVisibleCore keeps the window hidden.
        /// ShowFromTray clears it.
        /// </summary>
        bool startHidden;
        /// <summary>
        /// Set by ExitApp so that OnFormClosing does not turn the close into hide-to-tray.
        /// </summary>
        bool exiting;
        /// <summary>
        /// Makes sure web initialization and the version balloon are queued only once, even if the
        /// window handle is created again.
        /// </summary>
        bool webStarted;
        bool lastMaximized;                 // last state sent to the page
        bool layoutPending;                 // mode changed while hidden; re-place on show
        bool sizedByOs;                     // window was maximized or minimized at the last position change
        bool showingError;                  // error page is loaded; allow retry from it
        ulong appNavigationId;              // last top-level navigation we allowed
        /// <summary>
        /// Route the page attached to the last notification. Clicking the balloon posts it back as
        /// a "navigate" message.
        /// </summary>
        string balloonRoute;

        public MainForm(ShellOptions options)
        {
            // Settings are loaded before anything else because the tray menu, the close behaviour
            // and the first layout all read them.
            this.options = options;
            settings = ShellSettings.Load();
            startHidden = options.AutoStart;

            AutoStart.Repair();

            Text = "星云竞技";
            // Layout is pixel-exact, so WinForms must never rescale controls or fonts.
            AutoScaleMode = AutoScaleMode.None;
            // Keeps the native resize borders. WndProc removes only the caption area.
            FormBorderStyle = FormBorderStyle.Sizable;
            // Manual, because LayoutForMode sets Bounds itself.
            StartPosition = FormStartPosition.Manual;
            BackColor = PageBg;
            DoubleBuffered = true;

            // Each Icon gets its own resource stream because the using block disposes the stream.
            // The second icon asks for the system small-icon size for the tray.
            using (Stream s = OpenIcon()) Icon = new Icon(s);
            using (Stream s = OpenIcon()) trayIcon = new Icon(s, SystemInformation.SmallIconSize);

            // The control exists from here on, but its CoreWebView2 stays null until InitWebAsync
            // finishes. Post checks for that.
            web = NewWebView();
            Controls.Add(web);

            tray = new NotifyIcon
            {
                Icon = trayIcon,
                Text = "星云竞技",
                ContextMenuStrip = BuildTrayMenu(),
                Visible = true,
            };
            // Only a left click restores the window. A right click falls through to the
            // ContextMenuStrip.
            tray.MouseClick += delegate (object s, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left) ShowFromTray();
            };
            // Reads whatever the most recent Balloon call stored, so clicking an older balloon
            // acts on the latest flags. An update balloon opens the dialog; any other balloon
            // navigates the page only if a route was stored.
            tray.BalloonTipClicked += delegate
            {
                ShowFromTray();
                if (balloonIsUpdate)
                {
                    ShowUpdate();
                    return;
                }
                if (!string.IsNullOrEmpty(balloonRoute))
                {
                    Post(new Dictionary<string, object> { { "type", "navigate" }, { "route", balloonRoute } });
                }
            };
            badges = new Badges(this, tray, trayIcon);

            // This timer runs on the UI thread, so CheckUpdate and the dialog it may open run
            // there too.
            updateTimer = new System.Windows.Forms.Timer { Interval = FirstUpdateCheckMs };
            updateTimer.Tick += delegate
            {
                updateTimer.Interval = UpdateCheckIntervalMs;
                CheckUpdate(UpdateSource.Auto);
            };
            updateTimer.Start();
            // Updater cleanup runs on the thread pool, so startup does not wait for it.
            Task.Run(() => Updater.Cleanup());

            // Any saved LastMode other than "main", including null, starts in login mode. initial:
            // true places the window on the screen that holds the cursor.
            ApplyMode(settings.LastMode == "main" ? "main" : "login", initial: true);
        }

        static Stream OpenIcon()
        {
            // Each call returns a new stream, which the caller must dispose.
            return typeof(MainForm).Assembly.GetManifestResourceStream("app.ico");
        }

        static WebView2 NewWebView()
        {
            // Shared by the constructor and the browser-crash path, so both get the same docking
            // and background.
            return new WebView2
            {
                Dock = DockStyle.Fill,
                DefaultBackgroundColor = PageBg,
            };
        }

        async Task InitWebAsync()
        {
            // Any failure while starting the runtime shows a message box and exits the whole app.
            // Settings and event handlers are wired only after startup succeeds.
            try
            {
                // Chromium switches that keep page timers and rendering running while the window
                // is hidden or minimized, so a page in the tray can keep polling.
                string args = "--disable-background-timer-throttling "
                            + "--disable-renderer-backgrounding "
                            + "--disable-features=IntensiveWakeUpThrottling";
                string cdpPort = Environment.GetEnvironmentVariable("DX_PC_CDP_PORT");
                int port;
                // Remote debugging is added only when the DevTools option is on and DX_PC_CDP_PORT
                // parses to a port above 1024. For example, "9222" adds the switch, while "80" or
                // "abc" adds nothing.
                if (options.DevTools && int.TryParse(cdpPort, out port) && port > 1024)
                {
                    args += " --remote-debugging-port=" + port;
                }
                // A null browser folder selects the installed runtime. User data lives in a
                // WebView2 folder under Log.Dir.
                var env = await CoreWebView2Environment.CreateAsync(
                    null, Path.Combine(Log.Dir, "WebView2"),
                    new CoreWebView2EnvironmentOptions(args));
                await web.EnsureCoreWebView2Async(env);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                // When the runtime is missing, the user may open the download page in the browser,
                // and the app exits either way.
                Log.Info("webview2 runtime missing");
                DialogResult r = MessageBox.Show(
                    "运行星云竞技需要系统组件 Microsoft Edge WebView2 运行时（Windows 11 自带）。\n\n"
                    + "是否打开微软官方下载页面？安装后重新打开即可。",
                    "星云竞技", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (r == DialogResult.Yes) OpenExternal("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                ExitApp();
                return;
            }
            catch (Exception ex)
            {
                Log.Error("webview2 init", ex);
                MessageBox.Show("页面组件启动失败：" + ex.Message, "星云竞技", MessageBoxButtons.OK, MessageBoxIcon.Error);
                ExitApp();
                return;
            }

            CoreWebView2 w = web.CoreWebView2;
            CoreWebView2Settings s = w.Settings;
            // Makes CSS app-region: drag areas act as a window drag region. The error page's top
            // bar relies on this.
            s.IsNonClientRegionSupportEnabled = true;
            s.AreDevToolsEnabled = options.DevTools;
            s.AreBrowserAcceleratorKeysEnabled = options.DevTools;   // F5/ctrl+R/ctrl+F belong to our UI
            s.IsZoomControlEnabled = false;
            s.IsPinchZoomEnabled = false;
            s.IsSwipeNavigationEnabled = false;
            s.IsStatusBarEnabled = false;
            s.IsBuiltInErrorPageEnabled = false;
            // Appends a token and the shell version to the default user agent.
            s.UserAgent = s.UserAgent + " ObvaVio/" + ShellOptions.Version;

            w.WebMessageReceived += OnWebMessage;
            // Every popup request is cancelled and its URL is passed to OpenExternal, which opens
            // only http and https links.
            w.NewWindowRequested += delegate (object sender, CoreWebView2NewWindowRequestedEventArgs e)
            {
                e.Handled = true;               // never open a popup window
                OpenExternal(e.Uri);
            };
            w.NavigationStarting += OnNavigationStarting;
            w.NavigationCompleted += OnNavigationCompleted;
            w.ContextMenuRequested += OnContextMenuRequested;
            w.ProcessFailed += OnProcessFailed;

            // This navigation goes through OnNavigationStarting like any other, which records its
            // id as the app navigation.
            w.Navigate(options.Url);
        }

        // --- navigation ---
        bool IsAppUrl(string url)
        {
            // True only for an absolute URL whose scheme, host and port match options.Origin,
            // ignoring case. The path does not matter, and a null or relative URL gives false.
            Uri u;
            return Uri.TryCreate(url, UriKind.Absolute, out u)
                && Uri.Compare(u, options.Origin, UriComponents.SchemeAndServer, UriFormat.Unescaped,
                               StringComparison.OrdinalIgnoreCase) == 0;
        }

        static bool IsLocalDocument(string url)
        {
            // the error page and blank documents carry no web content
            return url != null && (url.StartsWith("about:", StringComparison.OrdinalIgnoreCase)
                                || url.StartsWith("data:", StringComparison.OrdinalIgnoreCase));
        }

        void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // App-origin navigations go ahead and become the one navigation whose failure is
            // reported. Leaving the error page this way also stops it from sending commands.
            if (IsAppUrl(e.Uri))
            {
                appNavigationId = e.NavigationId;
                showingError = false;
                return;
            }
            // about: and data: documents load without being tracked. Anything else is cancelled
            // and handed to OpenExternal, which drops non-http links.
            if (IsLocalDocument(e.Uri)) return;
            e.Cancel = true;
            OpenExternal(e.Uri);
        }

        void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (e.NavigationId != appNavigationId) return;      // error pages, aborted loads
            // For example, a successful load with status 503 still shows the error page, with a
            // server-returned-503 message.
            if (e.IsSuccess && e.HttpStatusCode < 400) return;
            // A canceled navigation is not a failure.
            if (!e.IsSuccess && e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
            Log.Info(string.Format("load failed status={0} http={1}", e.WebErrorStatus, e.HttpStatusCode));
            ShowErrorPage(e.IsSuccess ? "服务器返回 " + e.HttpStatusCode : Describe(e.WebErrorStatus));
        }

        static string Describe(CoreWebView2WebErrorStatus s)
        {
            // Turns a status into a short message for the user. Several statuses share one text,
            // and unlisted statuses include the enum name.
            switch (s)
            {
                case CoreWebView2WebErrorStatus.HostNameNotResolved: return "无法解析服务器地址";
                case CoreWebView2WebErrorStatus.Timeout: return "连接超时";
                case CoreWebView2WebErrorStatus.ConnectionAborted:
                case CoreWebView2WebErrorStatus.ConnectionReset:
                case CoreWebView2WebErrorStatus.Disconnected: return "网络连接中断";
                case CoreWebView2WebErrorStatus.Unknown:
                case CoreWebView2WebErrorStatus.ServerUnreachable:
                case CoreWebView2WebErrorStatus.CannotConnect: return "无法连接服务器";
                case CoreWebView2WebErrorStatus.CertificateCommonNameIsIncorrect:
                case CoreWebView2WebErrorStatus.CertificateExpired:
                case CoreWebView2WebErrorStatus.ClientCertificateContainsErrors:
                case CoreWebView2WebErrorStatus.CertificateRevoked:
                case CoreWebView2WebErrorStatus.CertificateIsInvalid:
                    return "服务器证书校验失败，请检查电脑的日期时间是否正确";
                default: return "网络异常（" + s + "）";
            }
        }

        void ShowErrorPage(string reason)
        {
            // Set before the page loads, so its first messages are accepted. It is cleared only
            // when the next app-origin navigation starts.
            showingError = true;
            // The reason is HTML-encoded before it goes into the markup. The page's script posts
            // "retry" every 15 s, or at once when the button is pressed, and OnWebMessage answers
            // by navigating to options.Url.
            web.CoreWebView2.NavigateToString("<!doctype html>\n"
                + "<html lang=\"zh-CN\">\n<head>\n<meta charset=\"utf-8\">\n<title>星云竞技</title>\n"
                + "<style>\n"
                + "html, body { margin: 0; height: 100%; background: #f4f6fa; color: #1f2329; font-family: \"Microsoft YaHei UI\", \"Microsoft YaHei\", sans-serif; user-select: none; }\n"
                + ".bar { position: fixed; left: 0; right: 0; top: 0; height: 40px; display: flex; justify-content: flex-end; app-region: drag; }\n"
                + ".bar div { width: 46px; height: 40px; display: flex; align-items: center; justify-content: center; color: #8a909a; font-size: 15px; cursor: pointer; app-region: no-drag; }\n"
                + ".bar div:hover { background: #e9ecf2; }\n"
                + ".bar .x:hover { background: #e81123; color: #fff; }\n"
                + ".box { position: absolute; left: 50%; top: 50%; transform: translate(-50%, -50%); width: 440px; text-align: center; }\n"
                + ".ico { width: 64px; height: 64px; border-radius: 18px; background: #e8f0ff; color: #2979ff; display: inline-flex; align-items: center; justify-content: center; font-size: 32px; font-weight: 700; }\n"
                + "h1 { font-size: 20px; margin: 18px 0 8px; }\n"
                + "p { margin: 0 0 22px; color: #8a909a; font-size: 13px; line-height: 1.8; }\n"
                + "button { height: 38px; padding: 0 30px; border: none; border-radius: 8px; background: #2979ff; color: #fff; font-size: 14px; cursor: pointer; }\n"
                + "button:hover { filter: brightness(1.06); }\n"
                + "</style>\n</head>\n<body>\n"
                + "<div class=\"bar\"><div title=\"最小化\" onclick=\"send('window', 'minimize')\">&#x2013;</div>"
                + "<div class=\"x\" title=\"关闭\" onclick=\"send('window', 'close')\">&#x2715;</div></div>\n"
                + "<div class=\"box\">\n"
                + "  <div class=\"ico\">!</div>\n"
                + "  <h1>暂时连不上星云竞技</h1>\n"
                + "  <p>" + System.Net.WebUtility.HtmlEncode(reason) + "<br>请检查网络后重试，<span id=\"t\">15</span> 秒后自动重试</p>\n"
                + "  <button onclick=\"retry()\">立即重试</button>\n"
                + "</div>\n"
                + "<script>\n"
                + "function send(type, action) { chrome.webview.postMessage({ type: type, action: action }); }\n"
                + "function retry() { chrome.webview.postMessage({ type: 'retry' }); }\n"
                + "var left = 15;\n"
                + "setInterval(function () {\n"
                + "  left -= 1;\n"
                + "  if (left <= 0) { left = 15; retry(); }\n"
                + "  document.getElementById('t').textContent = left;\n"
                + "}, 1000);\n"
                + "</script>\n</body>\n</html>");
        }

        // The context menu would still offer Back / Reload / print even with the dev
        // keys off. Production shows only what a text field needs.
        void OnContextMenuRequested(object sender, CoreWebView2ContextMenuRequestedEventArgs e)
        {
            // With DevTools on, the full browser menu stays.
            if (options.DevTools) return;
            IList<CoreWebView2ContextMenuItem> items = e.MenuItems;
            // Walks backwards, so RemoveAt never shifts an entry that has not been visited yet.
            // Entries are matched by Name against KeepMenuItems.
            for (int i = items.Count - 1; i >= 0; i--)
            {
                CoreWebView2ContextMenuItem it = items[i];
                if (it.Kind == CoreWebView2ContextMenuItemKind.Separator) continue;
                if (!KeepMenuItems.Contains(it.Name)) items.RemoveAt(i);
            }
            // no leading, trailing or doubled separators left behind
            for (int i = items.Count - 1; i >= 0; i--)
            {
                // Example: [sep, copy, sep, sep, paste, sep] loses the last separator because it
                // is at an edge, then the second of the doubled pair, then the first because it is
                // at an edge. That leaves [copy, sep, paste]. The edge test runs first, so items[i
                // - 1] is never read when i is 0.
                bool sep = items[i].Kind == CoreWebView2ContextMenuItemKind.Separator;
                bool edge = i == 0 || i == items.Count - 1;
                if (sep && (edge || items[i - 1].Kind == CoreWebView2ContextMenuItemKind.Separator))
                    items.RemoveAt(i);
            }
            // Marking the event handled with an empty list stops any menu from showing.
            if (items.Count == 0) e.Handled = true;
        }

        /// <summary>
        /// Uses the default comparer, so names must match exactly, including case.
        /// </summary>
        static readonly HashSet<string> KeepMenuItems = new HashSet<string>
        {
            "undo", "redo", "cut", "copy", "paste", "pasteAndMatchStyle", "selectAll",
            "emoji", "copyLinkLocation", "copyImage",
        };

        async void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            Log.Info(string.Format("process failed kind={0} reason={1} exit={2}",
                e.ProcessFailedKind, e.Reason, e.ExitCode));
            // The browser process exiting rebuilds the control. A renderer exit or hang reloads
            // the current page. Other kinds are only logged.
            switch (e.ProcessFailedKind)
            {
                case CoreWebView2ProcessFailedKind.BrowserProcessExited:
                    // The browser process is gone: start a fresh WebView rather than exit.
                    WebView2 old = web;
                    // The field points to the new control before InitWebAsync runs, so its
                    // handlers and Post target it. The page starts again from options.Url.
                    web = NewWebView();
                    Controls.Add(web);
                    Controls.Remove(old);
                    old.Dispose();
                    await InitWebAsync();
                    break;
                case CoreWebView2ProcessFailedKind.RenderProcessExited:
                case CoreWebView2ProcessFailedKind.RenderProcessUnresponsive:
                    try { web.CoreWebView2.Reload(); }
                    catch (Exception ex) { Log.Error("reload", ex); }
                    break;
            }
        }

        // --- page -> app ---
        void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Source is the URL of the document that posted the message. App-origin pages may send
            // any type.
            bool fromApp = IsAppUrl(e.Source);
            if (!fromApp)
            {
                // The error page has no native buttons — let it drive window + retry.
                if (!(showingError && IsLocalDocument(e.Source))) return;
            }

            Dictionary<string, object> m;
            // Any deserialization failure drops the message silently.
            try { m = json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson); }
            catch { return; }
            // A JSON null yields null.
            if (m == null) return;

            string type = Str(m, "type");
            // The error page may only retry or move the window.
            if (!fromApp && type != "retry" && type != "window") return;

            switch (type)
            {
                // The page sends "ready" once it has loaded, to get the current state.
                case "ready": SendState(); break;
                case "window": OnWindowAction(Str(m, "action")); break;
                case "mode": ApplyMode(Str(m, "mode")); break;
                case "notify": Notify(Str(m, "title"), Str(m, "body"), Str(m, "route")); break;
                case "badge":
                {
                    object c;
                    // A missing count becomes 0, and ToInt turns a value it cannot convert into 0.
                    badges.Set(m.TryGetValue("count", out c) ? ToInt(c) : 0);
                    break;
                }
                case "external": OpenExternal(Str(m, "url")); break;
                case "settings":
                {
                    object a;
                    // Only real JSON booleans count. A string such as "true" is ignored.
                    if (m.TryGetValue("autoStart", out a) && a is bool)
                    {
                        bool want = (bool)a;
                        if (want != AutoStart.IsEnabled()) AutoStart.Set(want);
                    }
                    object c;
                    if (m.TryGetValue("closeToTray", out c) && c is bool)
                    {
                        bool want = (bool)c;
                        if (want != settings.CloseToTray)
                        {
                            settings.CloseToTray = want;
                            settings.Save();
                        }
                    }
                    // State is sent back even when nothing changed, so the page always shows the
                    // values actually in effect.
                    SendState();
                    break;
                }
                // Retry always reloads the start URL, not the address that failed.
                case "retry": web.CoreWebView2.Navigate(options.Url); break;
                case "checkUpdate": CheckUpdate(UpdateSource.Page); break;
            }
        }

        static string Str(Dictionary<string, object> m, string key)
        {
            object v;
            // A missing key or a null value gives null. Other values, numbers included, become
            // their ToString text.
            return m.TryGetValue(key, out v) && v != null ? v.ToString() : null;
        }

        static int ToInt(object v)
        {
            // For example, 3.7 becomes 4 and "12" becomes 12. A value such as "x", or one too
            // large for an int, becomes 0.
            try { return Convert.ToInt32(v); }
            catch { return 0; }
        }

        // --- app -> page ---
        void Post(Dictionary<string, object> msg)
        {
            // The message is dropped while no CoreWebView2 exists: before the first InitWebAsync
            // finishes, or while a replacement control is being set up.
            CoreWebView2 w = web == null ? null : web.CoreWebView2;
            if (w == null) return;
            try { w.PostWebMessageAsJson(json.Serialize(msg)); }
            catch (Exception ex) { Log.Error("post", ex); }
        }

        void SendState()
        {
            // "update" is an empty string when no newer version is known.
            Post(new Dictionary<string, object>
            {
                { "type", "state" },
                { "maximized", IsMaximized },
                { "version", ShellOptions.Version },
                { "update", update != null && update.VersionName != null ? update.VersionName : "" },
                { "autoStart", AutoStart.IsEnabled() },
                { "closeToTray", settings.CloseToTray },
            });
        }

        // --- window commands (from the page's own buttons) ---
        void OnWindowAction(string action)
        {
            // Goes through system commands, so the window behaves as if the native buttons were
            // pressed. Unknown actions are ignored.
            switch (action)
            {
                case "minimize":
                    NativeMethods.SysCommand(Handle, 0xF020 /* SC_MINIMIZE */);
                    break;
                case "maximize":
                    // The login window is fixed-size, so only the main mode maximizes.
                    if (mode == "main") NativeMethods.SysCommand(Handle, IsMaximized ? 0xF120 /* SC_RESTORE */ : 0xF030 /* SC_MAXIMIZE */);
                    break;
                // Goes through OnFormClosing, so in main mode with CloseToTray set, the window
                // hides instead of closing.
                case "close":
                    Close();
                    break;
            }
        }

        // --- notifications / tray ---
        void Notify(string title, string body, string route)
        {
            // For example, a 250-character body becomes 199 characters plus an ellipsis. A blank
            // body becomes a single space because NotifyIcon rejects empty balloon text.
            title = string.IsNullOrWhiteSpace(title) ? "星云竞技" : Clip(title, 60);
            body = string.IsNullOrWhiteSpace(body) ? " " : Clip(body, 200);

            Balloon(5000, title, body, route, false);

            // Flash the window too when it is shown but not active.
            if (Visible && Form.ActiveForm != this) NativeMethods.Flash(Handle);
        }

        void Balloon(int ms, string title, string body, string route = null, bool isUpdate = false)
        {
            // Each call replaces the stored route and update flag that the balloon click handler
            // reads.
            balloonRoute = route;
            balloonIsUpdate = isUpdate;
            tray.ShowBalloonTip(ms, title, body, ToolTipIcon.None);
        }

        // --- updates ---
        async void CheckUpdate(UpdateSource source)
        {
            // While the dialog is open, any further check request only brings it forward.
            if (updateForm != null)
            {
                updateForm.Activate();
                return;
            }
            // If a check is already running, the new request is dropped without a report.
            if (updateChecking) return;
            updateChecking = true;
            UpdateInfo info;
            try
            {
                info = await Updater.CheckAsync(options.Origin);
            }
            catch (Exception ex)
            {
                Log.Error("update check", ex);
                ReportUpdate(source, "error", null);
                return;
            }
            finally
            {
                // Runs before the catch block's return, so a failed check never leaves the flag
                // stuck.
                updateChecking = false;
            }

            // A null result clears any version found earlier, and the page is told either way.
            update = info;
            SendState();
            if (info == null)
            {
                ReportUpdate(source, "latest", null);
                return;
            }
            Log.Info(string.Format("update available v{0} code={1} force={2}", info.VersionName, info.VersionCode, info.Force));
            ReportUpdate(source, "available", info.VersionName);

            bool onScreen = Visible && !NativeMethods.IsIconic(Handle);
            // The dialog opens when a person asked for the check, when the update is forced, or
            // when an automatic check finds a code above updateDismissed while the window is on
            // screen. For example, with 42 dismissed, an automatic check that finds 42 does
            // nothing, and one that finds 43 opens the dialog.
            if (source != UpdateSource.Auto || info.Force || (onScreen && info.VersionCode > updateDismissed))
            {
                ShowUpdate();
            }
            else if (!onScreen && info.VersionCode > updateBalloonShown)
            {
                updateBalloonShown = info.VersionCode;
                Balloon(8000, "星云竞技有新版本 v" + info.VersionName, "点这里查看并更新。", null, true);
            }
        }

        void ReportUpdate(UpdateSource source, string status, string version)
        {
            // The page hears every outcome. The tray gets a balloon only for "latest" or "error",
            // because an available update already opens the dialog. Automatic checks report
            // nothing here.
            if (source == UpdateSource.Page)
            {
                Post(new Dictionary<string, object>
                {
                    { "type", "update" },
                    { "status", status },
                    { "version", version ?? "" },
                });
                return;
            }
            if (source == UpdateSource.Tray && status != "available")
            {
                Balloon(4000, "星云竞技",
                    status == "latest" ? "已是最新版本 v" + ShellOptions.Version : "检查更新失败，请检查网络后重试。",
                    null, false);
            }
        }

        void ShowUpdate()
        {
            if (update == null) return;
            if (updateForm != null)
            {
                updateForm.Activate();
                return;
            }
            DialogResult result;
            using (Stream s = OpenIcon())
            using (Icon icon = new Icon(s))
            using (UpdateForm form = updateForm = new UpdateForm(update, icon))
            {
                bool onScreen = Visible && !NativeMethods.IsIconic(Handle);
                // On screen, the dialog is centred over the form and owned by it. Otherwise it has
                // no owner.
                if (onScreen) form.StartPosition = FormStartPosition.CenterParent;
                result = onScreen ? form.ShowDialog(this) : form.ShowDialog();
            }
            updateForm = null;
            // OK means the user accepted the update, and Abort means a forced update was declined.
            // Both exit the app.
            if (result == DialogResult.OK || result == DialogResult.Abort)
            {
                Log.Info(result == DialogResult.OK ? "exit for update" : "exit: forced update declined");
                ExitApp();
                return;
            }
            // Any other result records the dismissed code, so automatic checks stay quiet until a
            // higher code appears.
            updateDismissed = update != null ? update.VersionCode : 0;
        }

        void AnnounceVersion()
        {
            // Compares against the version stored on the last run. On a first run the stored value
            // is empty, so the version is saved without a balloon.
            if (settings.LastVersion == ShellOptions.Version) return;
            bool isUpdate = !string.IsNullOrEmpty(settings.LastVersion);
            settings.LastVersion = ShellOptions.Version;
            settings.Save();
            if (isUpdate) Balloon(5000, "星云竞技已更新", "当前版本 v" + ShellOptions.Version, null, false);
        }

        static string Clip(string s, int max)
        {
            // Requires max of at least 1. For example, with max 60, a 61-character string becomes
            // 59 characters plus "…", which is 60 in total.
            return s.Length <= max ? s : s.Substring(0, max - 1) + "…";
        }

        static void OpenExternal(string url)
        {
            Uri u;
            // Only absolute http and https URLs reach the shell. Anything else, including null, is
            // logged and dropped.
            if (!Uri.TryCreate(url, UriKind.Absolute, out u) ||
                (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp))
            {
                Log.Info("blocked external " + url);
                return;
            }
            try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); }
            catch (Exception ex) { Log.Error("open external", ex); }
        }

        // --- modes ---
        void ApplyMode(string next, bool initial = false)
        {
            // Unknown mode strings, including null, are ignored.
            if (next != "login" && next != "main") return;
            if (next != mode)
            {
                // Main bounds are saved before the mode flips, because RememberMainBounds only
                // works while mode is "main".
                bool wasMain = mode == "main";
                if (wasMain) RememberMainBounds();
                mode = next;
                if (next == "login") badges.Set(0);
                if (settings.LastMode != next)
                {
                    settings.LastMode = next;
                    settings.Save();
                }

                // While the window is hidden or minimized, layout is deferred. OnResize or
                // ShowFromTray picks up layoutPending when the window comes back.
                if (!initial && IsHandleCreated && (!Visible || NativeMethods.IsIconic(Handle)))
                {
                    // Hidden or minimized: relayout once the window is shown again.
                    layoutPending = true;
                    // A drop from main to login while the app sits in the tray by the user's
                    // choice means the session ended, so the user is told.
                    if (next == "login" && wasMain && !startHidden)
                        Balloon(5000, "星云竞技", "登录已失效，点这里重新登录。", null, false);
                }
                else
                {
                    LayoutForMode(initial);
                }
            }
            // This runs even when the mode did not change.
            if (!initial && startHidden && next == "login")
            {
                // Nobody is logged in: there is nothing to wait in the tray for.
                ShowFromTray();
            }
        }

        void LayoutForMode(bool initial)
        {
            layoutPending = false;
            // On the initial layout the form has no useful bounds yet, so the screen under the
            // cursor is used instead.
            Rectangle screen = (initial ? Screen.FromPoint(Cursor.Position) : Screen.FromRectangle(Bounds)).WorkingArea;
            // Px and WindowSizeFor read dpi, so it must be set before any size below is computed.
            dpi = NativeMethods.DpiAt(Center(screen));

            // Restores first, so the new Bounds apply to a normal window.
            if (IsHandleCreated && Visible && IsMaximized) NativeMethods.SysCommand(Handle, 0xF120 /* SC_RESTORE */);
            // Limits from the previous mode are cleared, so they cannot clamp the Bounds assigned
            // below.
            MinimumSize = Size.Empty;
            MaximumSize = Size.Empty;

            if (mode == "login")
            {
                MaximizeBox = false;
                Bounds = Place(LoginSize, screen);
                MinimumSize = MaximumSize = Size;   // login is a fixed-size window
            }
            else
            {
                MaximizeBox = true;
                Rectangle? saved = settings.MainBounds;
                if (saved.HasValue && IsOnScreen(saved.Value))
                {
                    dpi = NativeMethods.DpiAt(Center(saved.Value));   // choose the min size first,
                    MinimumSize = WindowSizeFor(MainMinSize,           // or the clamp below gets
                        Screen.FromRectangle(saved.Value).WorkingArea); // applied at stale DPI
                    Bounds = saved.Value;                              // the last size the user chose
                }
                else
                {
                    MinimumSize = WindowSizeFor(MainMinSize, screen);
                    Bounds = Place(MainSize, screen);
                }
                // Maximizing after Bounds is set means a later restore returns to the saved
                // rectangle.
                if (settings.MainMaximized) WindowState = FormWindowState.Maximized;
            }
            UpdateBand();
        }

        bool IsMaximized
        {
            get
            {
                // Before the handle exists, it falls back to WindowState.
                return IsHandleCreated ? NativeMethods.IsZoomed(Handle) : WindowState == FormWindowState.Maximized;
            }
        }

        Rectangle NormalBounds()
        {
            // While maximized or minimized Bounds is not the size the user asked for.
            // The restored rectangle is in work-area coordinates; shift it to screen ones.
            if (!IsHandleCreated || (!NativeMethods.IsZoomed(Handle) && !NativeMethods.IsIconic(Handle)))
                return Bounds;
            // Example: with a 48 px taskbar on the left, the work area starts at X 48. A restored
            // left edge of 100 in work-area units becomes 148 on screen.
            NativeMethods.WINDOWPLACEMENT wp = new NativeMethods.WINDOWPLACEMENT { length = Marshal.SizeOf(typeof(NativeMethods.WINDOWPLACEMENT)) };
            if (!NativeMethods.GetWindowPlacement(Handle, ref wp)) return Bounds;
            NativeMethods.RECT r = wp.rcNormalPosition;
            Rectangle rect = Rectangle.FromLTRB(r.left, r.top, r.right, r.bottom);
            Screen s = Screen.FromRectangle(rect);
            rect.Offset(s.WorkingArea.X - s.Bounds.X, s.WorkingArea.Y - s.Bounds.Y);
            return rect;
        }

        void RememberMainBounds()
        {
            // While layoutPending is set, the window still has its previous mode's geometry, so
            // saving now would store the wrong rectangle.
            if (mode != "main" || layoutPending) return;
            settings.MainBounds = NormalBounds();
            // A minimized window reports not maximized, so the last state sent to the page is used
            // instead.
            settings.MainMaximized = IsHandleCreated && NativeMethods.IsIconic(Handle) ? lastMaximized : IsMaximized;
            settings.Save();
        }

        static bool IsOnScreen(Rectangle r)
        {
            // A saved rectangle counts as visible only if it overlaps some work area by at least
            // 200 × 100 pixels. A window left on a monitor that is no longer connected fails this
            // test and falls back to the default placement.
            foreach (Screen s in Screen.AllScreens)
            {
                Rectangle i = Rectangle.Intersect(s.WorkingArea, r);
                if (i.Width >= 200 && i.Height >= 100) return true;
            }
            return false;
        }

        static Point Center(Rectangle r) { return new Point(r.X + r.Width / 2, r.Y + r.Height / 2); }

        // A logical client size, clamped to the work area, plus the frame thickness at
        // the current monitor scale.
        Size WindowSizeFor(Size logicalClient, Rectangle work)
        {
            // Example at 144 dpi: 1180 × 760 logical becomes 1770 × 1140. On a 1040 px-high work
            // area the height clamps to 1040. Only one frame is added to the height because
            // WndProc removes the top frame.
            int frame = NativeMethods.FrameThickness(dpi);
            Size c = Scale(logicalClient);
            return new Size(
                Math.Min(c.Width, work.Width) + 2 * frame,
                Math.Min(c.Height, work.Height) + frame);
        }

        // The rectangle to occupy when logical-sized at this monitor's scale and centred
        // in that monitor's own work area.
        Rectangle Place(Size logicalClient, Rectangle work)
        {
            // The client area is centred, and the side frame sits outside it. Example at 96 dpi,
            // work area 1920 × 1040, login 900 × 580: x is 510 minus the frame and y is 230.
            int frame = NativeMethods.FrameThickness(dpi);
            Size client = WindowSizeFor(logicalClient, work);
            int cw = client.Width - 2 * frame, ch = client.Height - frame;   // the physical client area
            return new Rectangle(
                work.X + (work.Width - cw) / 2 - frame,
                work.Y + (work.Height - ch) / 2,
                client.Width, client.Height);
        }

        Size Scale(Size s) { return new Size(Px(s.Width), Px(s.Height)); }
        /// <summary>
        /// Example: 216 logical at 144 dpi is 324 px, and 4 at 120 dpi is 5.
        /// </summary>
        int Px(int logical) { return (int)Math.Round(logical * dpi / 96.0); }

        void UpdateBand()
        {
            // The top padding pushes the docked WebView down, so the strip shows above the page.
            int want = mode == "main" && !IsMaximized ? Px(TopBand) : 0;
            if (Padding.Top != want) Padding = new Padding(0, want, 0, 0);
            // Only the strip is repainted, because the rest of the client area is covered by the
            // WebView.
            if (want > 0) Invalidate(new Rectangle(0, 0, ClientSize.Width, want));
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            int band = Padding.Top;
            // With no strip, the default background is painted.
            if (band <= 0) { base.OnPaintBackground(e); return; }
            // The strip continues the sidebar colour on the left and white on the right.
            int sb = Px(SideWidth);
            using (SolidBrush side = new SolidBrush(SideColor))
                e.Graphics.FillRectangle(side, 0, 0, sb, band);
            e.Graphics.FillRectangle(Brushes.White, sb, 0, ClientSize.Width - sb, band);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Size changes while minimized are ignored, so neither layout nor state reacts to
            // them.
            if (IsHandleCreated && NativeMethods.IsIconic(Handle)) return;
            // The relayout is posted rather than run inside the resize. It checks layoutPending
            // again because ShowFromTray may already have done the layout.
            if (layoutPending && Visible)
            {
                BeginInvoke((Action)delegate
                {
                    if (layoutPending) LayoutForMode(false);
                });
                return;
            }
            UpdateBand();
            bool max = IsMaximized;
            // The page hears about maximize changes only when the state actually flips.
            if (max != lastMaximized)
            {
                lastMaximized = max;
                SendState();
            }
        }

        // --- startup / tray ---
        protected override void SetVisibleCore(bool value)
        {
            // When started hidden, create the handle but never show the window.
            if (value && startHidden)
            {
                // Creating the handle while hidden still starts OnHandleCreated, so the web view
                // loads and window messages arrive while the app sits in the tray.
                if (!IsHandleCreated) CreateHandle();
                value = false;
            }
            base.SetVisibleCore(value);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // A result of 0 leaves the previous dpi in place.
            int d = (int)NativeMethods.GetDpiForWindow(Handle);
            if (d > 0) dpi = d;
            // Make the custom frame take effect right away.
            NativeMethods.SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0,
                0x37 /* SWP_NOSIZE | SWP_NOMOVE | SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED */);
            if (!webStarted)
            {
                webStarted = true;
                // Both are queued once the handle exists, and webStarted keeps them to a single
                // run.
                BeginInvoke((Action)async delegate { await InitWebAsync(); });
                BeginInvoke((Action)AnnounceVersion);
            }
        }

        // --- native chrome ---
        protected override void WndProc(ref Message m)
        {
            // A non-zero wParam means lParam holds NCCALCSIZE_PARAMS.
            if (m.Msg == 0x0083 /* WM_NCCALCSIZE */ && m.WParam != IntPtr.Zero)
            {
                // Keep the native side and bottom frame but let the client area start at
                // the window's top edge (inset by the frame when maximized).
                NativeMethods.NCCALCSIZE_PARAMS req = (NativeMethods.NCCALCSIZE_PARAMS)Marshal.PtrToStructure(m.LParam, typeof(NativeMethods.NCCALCSIZE_PARAMS));
                base.WndProc(ref m);
                NativeMethods.NCCALCSIZE_PARAMS r = (NativeMethods.NCCALCSIZE_PARAMS)Marshal.PtrToStructure(m.LParam, typeof(NativeMethods.NCCALCSIZE_PARAMS));
                int inset = r.rgrc0.left - req.rgrc0.left;      // frame thickness, per monitor
                r.rgrc0.top = req.rgrc0.top + (NativeMethods.IsZoomed(m.HWnd) ? inset : 0);
                Marshal.StructureToPtr(r, m.LParam, false);
                m.Result = IntPtr.Zero;
                return;
            }
            if (m.Msg == 0x0047 /* WM_WINDOWPOSCHANGED */)
            {
                // Applies only when the previous position change left the window maximized or
                // minimized and it is now normal, meaning it has just been restored. The rectangle
                // in effect before base processing is captured first.
                bool pin = sizedByOs && !NativeMethods.IsZoomed(m.HWnd) && !NativeMethods.IsIconic(m.HWnd);
                Rectangle before = pin ? NativeMethods.WindowRect(m.HWnd) : Rectangle.Empty;
                base.WndProc(ref m);
                sizedByOs = NativeMethods.IsZoomed(m.HWnd) || NativeMethods.IsIconic(m.HWnd);
                // If base processing moved or resized the just-restored window, it is put back to
                // the captured rectangle.
                if (pin && NativeMethods.WindowRect(m.HWnd) != before)
                    NativeMethods.SetWindowPos(m.HWnd, IntPtr.Zero, before.X, before.Y, before.Width, before.Height,
                        0x14 /* SWP_NOZORDER | SWP_NOACTIVATE */);
                return;
            }
            if (m.Msg == 0x0084 /* WM_NCHITTEST */)
            {
                base.WndProc(ref m);
                m.Result = (IntPtr)HitTest(m.Result.ToInt32(), m.LParam);
                return;
            }
            if (m.Msg == 0x02E0 /* WM_DPICHANGED */)
            {
                // The low word of wParam is the new DPI.
                dpi = (int)(m.WParam.ToInt64() & 0xFFFF);
                NativeMethods.RECT r = (NativeMethods.RECT)Marshal.PtrToStructure(m.LParam, typeof(NativeMethods.RECT));
                MinimumSize = Size.Empty;
                MaximumSize = Size.Empty;               // the window's own suggestion
                // Windows' suggested rectangle is applied while the size limits are cleared, so
                // the limits cannot fight it. The limits are then rebuilt at the new DPI.
                NativeMethods.SetWindowPos(Handle, IntPtr.Zero, r.left, r.top,
                    r.right - r.left, r.bottom - r.top,
                    0x14 /* SWP_NOZORDER | SWP_NOACTIVATE */);
                if (mode == "login") MinimumSize = MaximumSize = Size;
                else MinimumSize = WindowSizeFor(MainMinSize, Screen.FromHandle(Handle).WorkingArea);
                UpdateBand();
                m.Result = IntPtr.Zero;
                return;
            }
            // Shows and activates the window, the same as a tray click.
            if (m.Msg == NativeMethods.ActivateMessage)
            {
                ShowFromTray();
                m.Result = IntPtr.Zero;
                return;
            }
            if (m.Msg == NativeMethods.TaskbarButtonCreated)
            {
                // The handler passes the message on to the badge helper. The message then still
                // reaches base.WndProc.
                if (badges != null) badges.OnTaskbarButtonCreated();
            }
            base.WndProc(ref m);
        }

        int HitTest(int ht, IntPtr lParam)
        {
            // Codes 10 to 17 are the resize edges and corners. In login mode they become HTBORDER,
            // so the fixed window shows no resize cursor.
            bool edge = ht >= 10 /* HTLEFT */ && ht <= 17 /* HTBOTTOMRIGHT */;
            if (mode != "main") return edge ? 18 /* HTBORDER */ : ht;
            // Only client hits inside the top strip are changed.
            if (ht != 1 /* HTCLIENT */ || Padding.Top <= 0) return ht;
            // The coordinates are signed 16-bit values, so positions on monitors left of or above
            // the primary stay negative. For example, a low word of 0xFFF6 is −10.
            long p = lParam.ToInt64(); short sx = (short)(p & 0xFFFF), sy = (short)((p >> 16) & 0xFFFF);
            Point c = PointToClient(new Point(sx, sy));
            if (c.Y >= Padding.Top) return ht;          // below our strip
            // The 16-logical-pixel ends of the strip act as diagonal resize corners, and the rest
            // acts as the top edge.
            int rim = Px(16);                           // resize handle wider than 1px
            if (c.X < rim) return 13 /* HTTOPLEFT */;
            if (c.X >= ClientSize.Width - rim) return 14 /* HTTOPRIGHT */;
            return 12 /* HTTOP */;
        }

        void ShowFromTray()
        {
            // Cleared first, so SetVisibleCore lets Show through.
            startHidden = false;
            if (!Visible) Show();
            if (NativeMethods.IsIconic(Handle)) NativeMethods.SysCommand(Handle, 0xF120);
            if (layoutPending) LayoutForMode(false);
            Activate();
            // Activate alone may not bring the window forward when the app is not in the
            // foreground, so SetForegroundWindow is also called.
            NativeMethods.SetForegroundWindow(Handle);
        }

        void HideToTray()
        {
            Hide();
            // The hint balloon shows only once, because the flag is saved to settings.
            if (settings.TrayHintShown) return;
            settings.TrayHintShown = true;
            settings.Save();
            Balloon(4000, "星云竞技仍在运行", "新订单和新消息会在这里提醒你。右键托盘图标可以退出。", null, false);
        }

        void ExitApp()
        {
            // Close runs through OnFormClosing, and this flag stops it being turned into
            // hide-to-tray.
            exiting = true;
            Close();
        }

        // --- shutdown ---
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a user close in main mode with CloseToTray set is cancelled. Login mode,
            // Windows shutdown and ExitApp all close for real.
            if (!exiting && e.CloseReason == CloseReason.UserClosing &&
                mode == "main" && settings.CloseToTray)
            {
                e.Cancel = true;
                HideToTray();
                return;
            }
            // Saves main bounds on a real close. RememberMainBounds does nothing in login mode.
            RememberMainBounds();
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            Log.Info(string.Format("exit reason={0} mode={1}", e.CloseReason, mode));
            updateTimer.Dispose();
            // The icon is hidden before it is disposed, so it does not linger in the notification
            // area.
            tray.Visible = false;
            badges.Dispose();
            tray.Dispose();
            base.OnFormClosed(e);
        }

        // --- tray menu ---
        ToolStripMenuItem miAutoStart;
        /// <summary>
        /// Kept as fields so the Opening handler can refresh their check marks and text.
        /// </summary>
        ToolStripMenuItem miCloseToTray;
        ToolStripMenuItem miUpdate;

        ContextMenuStrip BuildTrayMenu()
        {
            // Each toggle also calls SendState, so a page settings view reflects a change made
            // from the tray.
            miAutoStart = new ToolStripMenuItem("开机自动启动", null,
                delegate { AutoStart.Set(!AutoStart.IsEnabled()); SendState(); });
            miCloseToTray = new ToolStripMenuItem("关闭窗口时最小化到托盘", null,
                delegate { settings.CloseToTray = !settings.CloseToTray; settings.Save(); SendState(); });
            miUpdate = new ToolStripMenuItem("检查更新", null,
                delegate
                {
                    // Once an update is known, the item opens its dialog instead of checking
                    // again.
                    if (update != null) ShowUpdate();
                    else CheckUpdate(UpdateSource.Tray);
                });

            var m = new ContextMenuStrip();
            var open = new ToolStripMenuItem("打开星云竞技", null, delegate { ShowFromTray(); });
            // Bold marks the menu item that a left click on the icon also performs.
            open.Font = new Font(open.Font, FontStyle.Bold);
            m.Items.AddRange(new ToolStripItem[]
            {
                open,
                new ToolStripSeparator(),
                miAutoStart,
                miCloseToTray,
                new ToolStripSeparator(),
                miUpdate,
                new ToolStripMenuItem("退出", null, delegate { ExitApp(); }),
            });
            // Refreshed on each opening, because the page can change these settings and checks can
            // change the known update at any time.
            m.Opening += delegate
            {
                miAutoStart.Checked = AutoStart.IsEnabled();
                miCloseToTray.Checked = settings.CloseToTray;
                miUpdate.Text = update != null
                    ? "安装新版本 v" + update.VersionName
                    : "检查更新（当前 v" + ShellOptions.Version + "）";
            };
            return m;
        }
    }
}
