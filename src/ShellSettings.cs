using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Web.Script.Serialization;

namespace VelnoRa
{
    sealed class ShellSettings
    {
        static string FilePath
        {
            get { return Path.Combine(Log.Dir, "settings.json"); }
        }

        public string LastMode { get; set; }
        public bool TrayHintShown { get; set; }
        /// <summary>
        /// On for a new user: closing the main window keeps the app in the tray, as the hint
        /// balloon tells.
        /// </summary>
        public bool CloseToTray { get; set; }
        public Rectangle? MainBounds { get; set; }
        public bool MainMaximized { get; set; }
        public string LastVersion { get; set; }

        public static ShellSettings Load()
        {
            // A first start and a damaged file both start from the defaults, in login mode.
            try
            {
                if (File.Exists(FilePath))
                {
                    Dictionary<string, object> m = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(FilePath));
                    IList b = m["mainBounds"] as IList;
                    return new ShellSettings
                    {
                        LastMode = (string)m["lastMode"],
                        TrayHintShown = (bool)m["trayHintShown"],
                        CloseToTray = (bool)m["closeToTray"],
                        MainBounds = b == null ? (Rectangle?)null : new Rectangle((int)b[0], (int)b[1], (int)b[2], (int)b[3]),
                        MainMaximized = (bool)m["mainMaximized"],
                        LastVersion = (string)m["lastVersion"],
                    };
                }
                Log.Info("no settings yet, using the defaults");
            }
            catch (Exception ex) { Log.Error("settings load", ex); }
            return new ShellSettings { CloseToTray = true };
        }

        public void Save()
        {
            // Only x, y, width and height of the bounds are stored; a Rectangle's own serialized
            // form would also carry Location, Size, IsEmpty and the rest.
            Rectangle r = MainBounds.GetValueOrDefault();
            File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(new Dictionary<string, object>
            {
                { "lastMode", LastMode },
                { "trayHintShown", TrayHintShown },
                { "closeToTray", CloseToTray },
                { "mainBounds", MainBounds.HasValue ? new[] { r.X, r.Y, r.Width, r.Height } : null },
                { "mainMaximized", MainMaximized },
                { "lastVersion", LastVersion },
            }));
        }
    }
}
