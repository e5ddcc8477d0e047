using System;
using System.IO;

namespace VelnoRa
{
    static class Log
    {
        static readonly object Gate = new object();

        /// <summary>
        /// %LOCALAPPDATA%\VelnoRa: the log, the settings, the web view's data and downloaded
        /// installers live here.
        /// </summary>
        public static string Dir
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelnoRa");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static void Info(string text)
        {
            Write(text);
        }

        public static void Error(string what, Exception ex)
        {
            Write(what + " failed: " + ex);
        }

        static void Write(string text)
        {
            // Locked because Updater.Cleanup logs from a background thread.
            lock (Gate)
            {
                File.AppendAllText(Path.Combine(Dir, "shell.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + text + Environment.NewLine);
            }
        }
    }
}
