using System;

namespace VelnoRa
{
    /// <summary>
    /// A release newer than the running shell, as the update manifest describes it.
    /// </summary>
    sealed class UpdateInfo
    {
        public string VersionName { get; set; }
        /// <summary>
        /// Grows with every release; MainForm compares it with the versions it already offered.
        /// </summary>
        public int VersionCode { get; set; }
        /// <summary>
        /// A forced update cannot be put off: declining it quits the app.
        /// </summary>
        public bool Force { get; set; }
        public Uri Installer { get; set; }
        public string Notes { get; set; }
    }
}
