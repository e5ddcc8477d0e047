using System;

namespace VelnoRa
{
    sealed class ShellOptions
    {
        // The production web app; --url=ADDRESS points the shell at another server, such as a test
        // site on this machine.
        const string ProductionUrl = "https://www.velnora.com/";

        public static readonly string Version = typeof(ShellOptions).Assembly.GetName().Version.ToString(3);

        public string Url { get; private set; }
        /// <summary>
        /// Scheme, host and port of Url: only pages from here may talk to the shell.
        /// </summary>
        public Uri Origin { get; private set; }
        public bool DevTools { get; private set; }
        /// <summary>
        /// Set by the Run entry that AutoStart writes, so a start with Windows stays in the tray.
        /// </summary>
        public bool AutoStart { get; private set; }

        public ShellOptions(string[] args)
        {
            Url = ProductionUrl;
            foreach (string a in args)
            {
                if (a.StartsWith("--url=", StringComparison.Ordinal)) Url = a.Substring(6);
                else if (a == "--devtools") DevTools = true;
                else if (a == "--autostart") AutoStart = true;
            }
            Origin = new Uri(new Uri(Url).GetLeftPart(UriPartial.Authority));
        }
    }
}
