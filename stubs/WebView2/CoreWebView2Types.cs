// Stand-in for the Microsoft.Web.WebView2 package (see CoreWebView2.cs): the environment, the
// settings, the event arguments and the enums that VelnoRa uses, with the real package's names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        /// <summary>
        /// CreateAsync never throws in this stub and ignores the browser folder and the options.
        /// The real method looks for an installed WebView2 runtime and throws
        /// WebView2RuntimeNotFoundException when it finds none.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2EnvironmentOptions
    {
        // The stand-in has no browser process to pass the arguments to.
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null)
        {
        }
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// Every flag here starts false. The real settings start with dev tools, accelerator keys,
        /// zoom control, pinch zoom, swipe navigation, the status bar and the built-in error page
        /// enabled.
        /// </summary>
        public bool IsNonClientRegionSupportEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsPinchZoomEnabled { get; set; }
        public bool IsSwipeNavigationEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsBuiltInErrorPageEnabled { get; set; }
        /// <summary>
        /// This stub starts with a fixed string, whereas the real property starts with the
        /// browser's own default user agent.
        /// </summary>
        public string UserAgent { get; set; } = "Mozilla/5.0 (X11; Linux x86_64) WebView2StandIn/1.0";
    }

    public class WebView2RuntimeNotFoundException : Exception
    {
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, ulong navigationId)
        {
            Uri = uri;
            NavigationId = navigationId;
        }

        public string Uri { get; private set; }
        public ulong NavigationId { get; private set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(ulong navigationId)
        {
            NavigationId = navigationId;
        }

        public ulong NavigationId { get; private set; }
        public bool IsSuccess { get; internal set; }
        public int HttpStatusCode { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json)
        {
            Source = source;
            WebMessageAsJson = json;
        }

        public string Source { get; private set; }
        public string WebMessageAsJson { get; private set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; private set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2ContextMenuRequestedEventArgs : EventArgs
    {
        internal CoreWebView2ContextMenuRequestedEventArgs(IList<CoreWebView2ContextMenuItem> items)
        {
            MenuItems = items;
        }

        public IList<CoreWebView2ContextMenuItem> MenuItems { get; private set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2ContextMenuItem
    {
        // "name|label", or "-" for a separator.
        internal CoreWebView2ContextMenuItem(string entry)
        {
            string[] parts = entry.Split('|');
            Kind = entry == "-" ? CoreWebView2ContextMenuItemKind.Separator : CoreWebView2ContextMenuItemKind.Command;
            Name = entry == "-" ? "separator" : parts[0];
            Label = parts[parts.Length - 1];
        }

        public string Name { get; private set; }
        public string Label { get; private set; }
        public CoreWebView2ContextMenuItemKind Kind { get; private set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; private set; }
        public CoreWebView2ProcessFailedReason Reason { get; private set; }
        public int ExitCode { get; private set; }
    }

    public enum CoreWebView2ContextMenuItemKind
    {
        Command, CheckBox, Radio, Separator, Submenu,
    }

    public enum CoreWebView2ProcessFailedKind
    {
        BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive,
    }

    public enum CoreWebView2ProcessFailedReason
    {
        Unexpected, Unresponsive, Terminated, Crashed, LaunchFailed, OutOfMemory,
    }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown, CertificateCommonNameIsIncorrect, CertificateExpired, ClientCertificateContainsErrors,
        CertificateRevoked, CertificateIsInvalid, ServerUnreachable, Timeout, ErrorHttpInvalidServerResponse,
        ConnectionAborted, ConnectionReset, Disconnected, CannotConnect, HostNameNotResolved, OperationCanceled,
    }
}
