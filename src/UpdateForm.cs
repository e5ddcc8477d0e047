/*
 * A dialog that downloads a release's installer into Updater.Dir with WebClient and starts it
 * through the shell. The form closes only after the installer has started; a failed download
 * leaves the dialog open with its buttons enabled again. Closing the dialog while a download is
 * under way cancels it, and for a forced update any close without a started installer becomes
 * Abort.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace VelnoRa
{
    /// <summary>
    /// Offers a release: OK once its installer has started, Abort when a forced update was
    /// refused, Cancel when the update was put off.
    /// </summary>
    sealed class UpdateForm : Form
    {
        readonly UpdateInfo update;
        readonly Label status;
        readonly ProgressBar progress;
        readonly Button install;
        readonly Button later;
        /// <summary>
        /// The running download's WebClient, kept so OnFormClosing can cancel it; set back to null
        /// when a download fails.
        /// </summary>
        WebClient download;

        public UpdateForm(UpdateInfo update, Icon icon)
        {
            this.update = update;
            Text = "星云竞技更新";
            Icon = icon;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = true;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(420, 300);

            Controls.Add(new Label
            {
                Text = "发现新版本 v" + update.VersionName + (update.Force ? "（需要更新后才能继续使用）" : ""),
                Font = new Font(Font.FontFamily, 12f, FontStyle.Bold),
                Bounds = new Rectangle(20, 16, 380, 28),
            });
            // CRLF is first turned into LF so the second Replace does not double it: "a\nb\r\nc"
            // becomes "a\r\nb\r\nc", the line ending a multiline TextBox breaks on.
            Controls.Add(new TextBox
            {
                Text = (update.Notes ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n"),
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Bounds = new Rectangle(20, 52, 380, 150),
            });
            progress = new ProgressBar { Bounds = new Rectangle(20, 212, 380, 14), Visible = false };
            status = new Label { Bounds = new Rectangle(20, 230, 380, 20) };
            install = new Button { Text = "立即更新", Bounds = new Rectangle(300, 256, 100, 30) };
            install.Click += delegate { Install(); };
            // DialogResult Cancel closes the dialog without a handler; for a forced update the
            // button is hidden, so only closing the window refuses.
            later = new Button { Text = "以后再说", Bounds = new Rectangle(190, 256, 100, 30), DialogResult = DialogResult.Cancel, Visible = !update.Force };
            Controls.AddRange(new Control[] { progress, status, install, later });
            AcceptButton = install;
        }

        async void Install()
        {
            // Both buttons are disabled so neither a second download nor Cancel can start
            // mid-download; closing the window is still possible and is handled in OnFormClosing.
            install.Enabled = later.Enabled = false;
            progress.Value = 0;
            progress.Visible = true;
            status.Text = "正在下载…";
            // The file name is the last segment of the installer's URL path: .../pc/Setup.exe
            // gives Setup.exe, while a path ending in a slash gives an empty name and so
            // setup.exe.
            string name = Path.GetFileName(update.Installer.LocalPath);
            string file = Path.Combine(Updater.Dir, string.IsNullOrEmpty(name) ? "setup.exe" : name);
            try
            {
                Directory.CreateDirectory(Updater.Dir);
                using (download = new WebClient())
                {
                    // ProgressPercentage runs from 0 to 100, the progress bar's default range.
                    download.DownloadProgressChanged += delegate (object s, DownloadProgressChangedEventArgs e) { progress.Value = e.ProgressPercentage; };
                    await download.DownloadFileTaskAsync(update.Installer, file);
                }
                Log.Info("update downloaded " + file);
                // UseShellExecute lets Windows open the file as Explorer would, instead of
                // creating the process directly.
                Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Log.Error("update install", ex);
                download = null;
                // A window closed during the download ends up here through the cancelled download,
                // and its controls are gone.
                if (IsDisposed) return;
                // The button stays, so the download can be tried again.
                status.Text = "下载失败，请检查网络后重试。";
                progress.Visible = false;
                install.Enabled = later.Enabled = true;
                return;
            }
            // Setting DialogResult on a modal form closes it; this is reached only after the
            // installer has started.
            DialogResult = DialogResult.OK;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A download is cancelled only when closing is not the result of a started installer.
            if (download != null && DialogResult != DialogResult.OK) download.CancelAsync();
            // A forced update that is closed without installing is refused, and the app quits.
            if (update.Force && DialogResult != DialogResult.OK) DialogResult = DialogResult.Abort;
            base.OnFormClosing(e);
        }
    }
}
