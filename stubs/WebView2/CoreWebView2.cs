// Stand-in for the Microsoft.Web.WebView2 package, whose Edge WebView2 runtime exists only on
// Windows. It is a browser without a screen or a script engine: it fetches pages over HTTP,
// following redirects hop by hop and raising the browser's navigation events, and its page's side
// of the web message bridge is this process's standard input (one message a line) and output.
// Only the types and members that VelnoRa uses are here, with the real package's names.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        // The standard input serves the newest browser, and one navigation id runs through all.
        static CoreWebView2 current;
        static long lastNavigationId;

        static readonly string[] DefaultMenu =
        {
            "back|返回", "forward|前进", "reload|重新加载", "-", "cut|剪切", "copy|复制", "paste|粘贴", "-",
            "selectAll|全选", "-", "saveAs|另存为", "print|打印", "-", "inspectElement|检查",
        };

        readonly Control view;
        // Set while no navigation is in flight: a page posts messages only once it has loaded.
        readonly ManualResetEvent idle = new ManualResetEvent(false);
        int pending;
        string html = "";

        internal CoreWebView2(Control view)
        {
            this.view = view;
            Settings = new CoreWebView2Settings();
            Source = "about:blank";
            Text = "";
            if (Interlocked.Exchange(ref current, this) == null) new Thread(ReadPage) { IsBackground = true }.Start();
        }

        public CoreWebView2Settings Settings { get; private set; }
        public string Source { get; private set; }
        internal string Text { get; private set; }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2ContextMenuRequestedEventArgs> ContextMenuRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        public void Navigate(string uri)
        {
            ulong id = Begin();
            Task.Run(() => Fetch(id, uri));
        }

        public void NavigateToString(string htmlContent)
        {
            ulong id = Begin();
            view.BeginInvoke((Action)delegate
            {
                CoreWebView2NavigationCompletedEventArgs done = new CoreWebView2NavigationCompletedEventArgs(id);
                if (Starting("data:text/html;charset=utf-8,", id)) done.IsSuccess = true;
                else done.WebErrorStatus = CoreWebView2WebErrorStatus.OperationCanceled;
                Complete(done, "about:blank", htmlContent);
            });
        }

        public void Reload()
        {
            if (Source.StartsWith("http", StringComparison.OrdinalIgnoreCase)) Navigate(Source);
            else NavigateToString(html);
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Console.Out.WriteLine(webMessageAsJson);
            Console.Out.Flush();
        }

        ulong Begin()
        {
            pending++;
            idle.Reset();
            return (ulong)Interlocked.Increment(ref lastNavigationId);
        }

        bool Starting(string uri, ulong id)
        {
            CoreWebView2NavigationStartingEventArgs e = new CoreWebView2NavigationStartingEventArgs(uri, id);
            Raise(NavigationStarting, this, e);
            return !e.Cancel;
        }

        // Runs off the UI thread; each hop of a redirect is a new NavigationStarting with the same id.
        void Fetch(ulong id, string url)
        {
            CoreWebView2NavigationCompletedEventArgs done = new CoreWebView2NavigationCompletedEventArgs(id);
            string body = null;
            try
            {
                while (true)
                {
                    if (!(bool)view.Invoke(new Func<string, ulong, bool>(Starting), url, id))
                    {
                        done.WebErrorStatus = CoreWebView2WebErrorStatus.OperationCanceled;
                        break;
                    }
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    request.AllowAutoRedirect = false;
                    request.UserAgent = Settings.UserAgent;
                    HttpWebResponse response;
                    try { response = (HttpWebResponse)request.GetResponse(); }
                    catch (WebException ex)
                    {
                        // HTTP error statuses still load their page, as in the browser.
                        response = ex.Response as HttpWebResponse;
                        if (response == null)
                        {
                            done.WebErrorStatus = StatusOf(ex.Status);
                            break;
                        }
                    }
                    using (response)
                    {
                        int code = (int)response.StatusCode;
                        string location = response.Headers["Location"];
                        if (code >= 300 && code < 400 && location != null)
                        {
                            url = new Uri(new Uri(url), location).AbsoluteUri;
                            continue;
                        }
                        // StreamReader detects UTF-8 and byte-order marks only and ignores the
                        // charset the response declares, whereas a browser decodes by that
                        // charset.
                        using (StreamReader reader = new StreamReader(response.GetResponseStream())) body = reader.ReadToEnd();
                        done.IsSuccess = true;
                        done.HttpStatusCode = code;
                        break;
                    }
                }
            }
            catch (Exception)
            {
                done.WebErrorStatus = CoreWebView2WebErrorStatus.Unknown;
            }
            view.BeginInvoke((Action)delegate { Complete(done, url, body); });
        }

        static CoreWebView2WebErrorStatus StatusOf(WebExceptionStatus status)
        {
            switch (status)
            {
                case WebExceptionStatus.NameResolutionFailure: return CoreWebView2WebErrorStatus.HostNameNotResolved;
                case WebExceptionStatus.ConnectFailure: return CoreWebView2WebErrorStatus.CannotConnect;
                case WebExceptionStatus.Timeout: return CoreWebView2WebErrorStatus.Timeout;
                case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.KeepAliveFailure: return CoreWebView2WebErrorStatus.ConnectionAborted;
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.SendFailure: return CoreWebView2WebErrorStatus.ConnectionReset;
                case WebExceptionStatus.TrustFailure:
                case WebExceptionStatus.SecureChannelFailure: return CoreWebView2WebErrorStatus.CertificateIsInvalid;
                default: return CoreWebView2WebErrorStatus.Unknown;
            }
        }

        void Complete(CoreWebView2NavigationCompletedEventArgs done, string source, string content)
        {
            if (done.IsSuccess)
            {
                Source = source;
                html = content;
                // What the control shows: the text with tags, scripts and styles removed.
                string text = Regex.Replace(content, @"<(script|style)\b.*?</\1>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                Text = Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", " ")), @"\s+", " ").Trim();
                view.Invalidate();
            }
            Raise(NavigationCompleted, this, done);
            if (--pending == 0) idle.Set();
        }

        static void ReadPage()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                string json = line;
                CoreWebView2 w = current;
                w.idle.WaitOne();
                try
                {
                    w.view.BeginInvoke((Action)delegate
                    {
                        Raise(w.WebMessageReceived, w, new CoreWebView2WebMessageReceivedEventArgs(w.Source, json));
                    });
                }
                catch (InvalidOperationException) { }   // the window is gone
            }
        }

        internal void ShowContextMenu(Point location)
        {
            List<CoreWebView2ContextMenuItem> items = new List<CoreWebView2ContextMenuItem>();
            foreach (string entry in DefaultMenu) items.Add(new CoreWebView2ContextMenuItem(entry));
            CoreWebView2ContextMenuRequestedEventArgs e = new CoreWebView2ContextMenuRequestedEventArgs(items);
            Raise(ContextMenuRequested, this, e);
            if (e.Handled) return;
            // The menu shows only the labels and no item gets a click handler, so choosing an
            // entry does nothing; in WebView2 the default items carry out their commands.
            ContextMenuStrip menu = new ContextMenuStrip();
            foreach (CoreWebView2ContextMenuItem it in items)
            {
                menu.Items.Add(it.Kind == CoreWebView2ContextMenuItemKind.Separator
                    ? (ToolStripItem)new ToolStripSeparator() : new ToolStripMenuItem(it.Label));
            }
            menu.Show(view, location);
        }

        static void Raise<T>(EventHandler<T> handler, object sender, T e)
        {
            if (handler != null) handler(sender, e);
        }
    }
}
