/*
 * Entry point: it parses the command line, lets one instance run per user name, and in that
 * instance logs every unhandled exception from the UI thread or elsewhere before running MainForm.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace VelnoRa
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            ShellOptions options = new ShellOptions(args);
            bool first;
            // One instance per user: a second launch only brings the running window forward.
            using (new Mutex(true, "VelnoRa.Shell." + Environment.UserName, out first))
            {
                if (!first)
                {
                    // HWND_BROADCAST posts to every top-level window; the message id is registered
                    // by name, so other applications do not know it.
                    NativeMethods.PostMessage((IntPtr)0xFFFF /* HWND_BROADCAST */, NativeMethods.ActivateMessage, IntPtr.Zero, IntPtr.Zero);
                    return;
                }
                Application.ThreadException += delegate (object s, ThreadExceptionEventArgs e) { Log.Error("ui thread", e.Exception); };
                AppDomain.CurrentDomain.UnhandledException += delegate (object s, UnhandledExceptionEventArgs e)
                {
                    Log.Error("unhandled", e.ExceptionObject as Exception);
                };
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Log.Info("start v" + ShellOptions.Version + " " + options.Url);
                // The mutex stays held until Run returns, so a launch during the whole session
                // counts as a second one.
                Application.Run(new MainForm(options));
            }
        }
    }
}
