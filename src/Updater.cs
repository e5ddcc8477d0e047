using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace VelnoRa
{
    static class Updater
    {
        /// <summary>
        /// Where UpdateForm downloads installers; emptied at the next start.
        /// </summary>
        public static string Dir
        {
            get { return Path.Combine(Log.Dir, "update"); }
        }

        /// <summary>
        /// Reads {origin}/pc/update.json. Returns the release when it is newer than this shell and
        /// null when it is not; throws when the manifest can't be had or read.
        /// </summary>
        public static async Task<UpdateInfo> CheckAsync(Uri origin)
        {
            string text;
            using (WebClient web = new WebClient { Encoding = Encoding.UTF8 })
            {
                web.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                text = await web.DownloadStringTaskAsync(new Uri(origin, "/pc/update.json"));
            }
            Dictionary<string, object> m = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
            UpdateInfo info = new UpdateInfo
            {
                VersionName = (string)m["versionName"],
                VersionCode = (int)m["versionCode"],
                Force = (bool)m["force"],
                // The installer's address may be relative to the origin.
                Installer = new Uri(origin, (string)m["url"]),
                Notes = m["notes"] as string,
            };
            // Compared as versions, so 1.10.0 is newer than 1.9.0.
            return new Version(info.VersionName) > new Version(ShellOptions.Version) ? info : null;
        }

        /// <summary>
        /// Deletes the installers that earlier updates left behind.
        /// </summary>
        public static void Cleanup()
        {
            if (!Directory.Exists(Dir)) return;
            foreach (string file in Directory.GetFiles(Dir))
            {
                try
                {
                    File.Delete(file);
                    Log.Info("removed old installer " + Path.GetFileName(file));
                }
                catch (Exception ex) { Log.Error("cleanup " + file, ex); }
            }
        }
    }
}
