using System.Windows.Forms;
using Microsoft.Win32;

namespace VelnoRa
{
    /// <summary>
    /// Start with Windows: the app's value under the current user's Run key.
    /// </summary>
    static class AutoStart
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string ValueName = "VelnoRa";

        // ShellOptions reads --autostart, and MainForm then starts hidden in the tray.
        static string Command
        {
            get { return "\"" + Application.ExecutablePath + "\" --autostart"; }
        }

        public static bool IsEnabled()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
                return key != null && key.GetValue(ValueName) != null;
        }

        public static void Set(bool enabled)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (enabled) key.SetValue(ValueName, Command);
                else key.DeleteValue(ValueName, false);
            }
            Log.Info("autostart " + (enabled ? "on" : "off"));
        }

        /// <summary>
        /// Points an existing value at this exe when the app was moved or reinstalled elsewhere;
        /// a missing value stays missing.
        /// </summary>
        public static void Repair()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, true))
            {
                string value = key == null ? null : key.GetValue(ValueName) as string;
                if (value == null || value == Command) return;
                key.SetValue(ValueName, Command);
                Log.Info("autostart repaired, was " + value);
            }
        }
    }
}
