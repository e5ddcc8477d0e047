/*
 * Starts the real VelnoRa.exe under mono as a child process, with HOME and XDG_DATA_HOME pointing
 * into a fresh temporary home. Page messages go in on its standard input through Send. Each
 * standard-output line is queued as it arrives, and Next consumes the queue. Standard error is
 * collected under a lock, because the event handlers run on other threads, and Err reads it.
 * Static helpers find the shell's files under a home, list X windows through xwininfo and run
 * other programs. Dispose kills the process if it is still running.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace VelnoRa.Tests
{
    /// <summary>
    /// VelnoRa.exe started as the README does, in a fresh home; the stand-in browser's page channel
    /// is its standard input and output, the user32 stand-in writes to its standard error.
    /// </summary>
    sealed class Shell : IDisposable
    {
        public static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VelnoRa.exe");

        readonly Process process;
        /// <summary>
        /// Written by the output event thread and taken by Next on the test thread.
        /// </summary>
        readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        readonly StringBuilder err = new StringBuilder();
        public readonly string Home;

        public Shell(string url, string args = "", string home = null)
        {
            Home = home ?? NewHome();
            // The arguments are joined without quoting, so the address and the extra arguments
            // must not contain spaces. Only the exe path is quoted.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Exe + "\" --url=" + url + " " + args)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // Both variables point into the same home, so the log, the settings and Mono's
            // registry all stay inside it.
            info.EnvironmentVariables["HOME"] = Home;
            info.EnvironmentVariables["XDG_DATA_HOME"] = DataHome(Home);
            process = Process.Start(info);
            // A null line marks the end of the stream and is not queued.
            process.OutputDataReceived += delegate (object s, DataReceivedEventArgs e) { if (e.Data != null) lines.Add(e.Data); };
            process.ErrorDataReceived += delegate (object s, DataReceivedEventArgs e) { lock (err) err.AppendLine(e.Data); };
            // The handlers are attached before reading begins, so no line arrives before there is
            // a handler to take it.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public static string NewHome()
        {
            string home = Path.Combine(Path.GetTempPath(), "velnora-" + Guid.NewGuid().ToString("N"));
            // The data directory is created up front, so a test can write a settings file before
            // the shell starts.
            Directory.CreateDirectory(DataDir(home));
            return home;
        }

        /// <summary>
        /// The XDG_DATA_HOME of this home, which Mono takes as LocalApplicationData.
        /// </summary>
        public static string DataHome(string home)
        {
            return Path.Combine(home, ".local", "share");
        }

        /// <summary>
        /// Where the shell keeps its log, settings and installers under this home.
        /// </summary>
        public static string DataDir(string home)
        {
            return Path.Combine(DataHome(home), "VelnoRa");
        }

        public string Dir
        {
            get { return DataDir(Home); }
        }

        public string Err
        {
            get { lock (err) return err.ToString(); }
        }

        public string Log
        {
            get { return Read(Path.Combine(Dir, "shell.log")); }
        }

        public Dictionary<string, object> Settings
        {
            // The settings file is read anew on every access.
            get { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Read(Path.Combine(Dir, "settings.json"))); }
        }

        public string RunEntry
        {
            get { return Read(RunEntryFile(Home)); }
        }

        /// <summary>
        /// Where Mono keeps the current user's Run key.
        /// </summary>
        public static string RunEntryFile(string home)
        {
            return Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "run", "values.xml");
        }

        public void Send(string json)
        {
            process.StandardInput.WriteLine(json);
            // Flushed right away, so the message reaches the child now and does not wait in the
            // pipe buffer.
            process.StandardInput.Flush();
        }

        /// <summary>
        /// The next line the shell posts to the page that contains the text.
        /// </summary>
        public string Next(string text, int ms = 20000)
        {
            string line;
            // Lines without the text are taken and dropped, so a later Next cannot find them. The
            // wait restarts for each line, so a stream of unrelated lines can make the total wait
            // longer than ms.
            while (lines.TryTake(out line, ms))
            {
                if (line.Contains(text)) return line;
            }
            throw new TimeoutException("no page message with " + text);
        }

        public bool Exited(int ms = 20000)
        {
            return process.WaitForExit(ms);
        }

        public static bool WaitFor(Func<bool> condition, int ms = 20000)
        {
            // Polls every 100 ms, then checks one last time after the deadline. A condition that
            // becomes true right at the end still counts.
            for (Stopwatch w = Stopwatch.StartNew(); w.ElapsedMilliseconds < ms; Thread.Sleep(100))
            {
                if (condition()) return true;
            }
            return condition();
        }

        static string Read(string path)
        {
            // A file that does not exist yet reads as an empty string.
            if (!File.Exists(path)) return "";
            // The sharing flags let the running shell keep writing to the file, or replace it,
            // while the test reads it.
            using (StreamReader r = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                return r.ReadToEnd();
        }

        /// <summary>
        /// Where the X windows of this name are on the screen, as xwininfo lists them.
        /// </summary>
        public static Rectangle[] Windows(string name)
        {
            // Groups 1 and 2 are the window's width and height. Groups 3 and 4 are the absolute
            // position that xwininfo prints after the relative one. For a line ending in
            // 900x600+10+20  +100+50, the result is Rectangle(100, 50, 900, 600).
            Regex line = new Regex("^\\s*0x[0-9a-f]+ \"" + Regex.Escape(name) + "\":.*?(\\d+)x(\\d+)\\+-?\\d+\\+-?\\d+\\s+\\+(-?\\d+)\\+(-?\\d+)$", RegexOptions.Multiline);
            return line.Matches(Run("xwininfo", "-root -tree")).Cast<Match>().Select(m => new Rectangle(
                int.Parse(m.Groups[3].Value), int.Parse(m.Groups[4].Value), int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value))).ToArray();
        }

        public static string Run(string program, string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo(program, args) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // All output is read before waiting, so a child that fills the pipe cannot block
                // while WaitForExit waits for it.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        public void Dispose()
        {
            if (!process.HasExited) process.Kill();
            // Waits in both cases, so the process has really ended before the test moves on.
            process.WaitForExit();
        }
    }
}
