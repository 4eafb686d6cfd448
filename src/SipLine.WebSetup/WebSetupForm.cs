/*
 * Runs the whole online install in one dialog. When the window is shown, a background worker asks
 * the update server for the latest release, downloads the installer to the temp folder and checks
 * its SHA-256. It then ends running SipLine processes and runs the installer, waiting for its exit
 * code. The worker reaches the window only through progress reports (percent plus status text) and
 * its result, which is an exception on failure. The completion handler then shows the error with
 * Retry, or closes the window. BeginInstall resets all state so Retry can rerun the same worker.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace SipLine.WebSetup
{
    sealed class WebSetupForm : Form
    {
        /// <summary>
        /// The SIPLINE_UPDATE_URL environment variable can override the server root. Both the
        /// release query and relative download URLs are appended to it.
        /// </summary>
        static readonly string BaseUrl = Environment.GetEnvironmentVariable("SIPLINE_UPDATE_URL") ?? "https://updates.example";
        const string LatestEndpoint = "/api/updates/latest";

        private Label _lblTitle, _lblSubtitle, _lblStatus;
        private ProgressBar _progressBar;
        private Label _lblPercent;
        private Label _lblError;
        private Button _btnRetry, _btnCancel;
        private Panel _separator;
        private BackgroundWorker _worker;
        /// <summary>
        /// Set on the UI thread when the user cancels and read on the worker thread in DoWork's
        /// catch block. It keeps a failure that follows a cancel from being reported.
        /// </summary>
        private volatile bool _cancelled;

        public WebSetupForm()
        {
            BuildUI();

            // One worker is reused for every run. RunWorkerAsync may only be called once the
            // previous run has completed; Retry becomes visible only in OnCompleted.
            _worker = new BackgroundWorker();
            _worker.WorkerReportsProgress = true;
            _worker.WorkerSupportsCancellation = true;
            _worker.DoWork += DoWork;
            _worker.ProgressChanged += OnProgress;
            _worker.RunWorkerCompleted += OnCompleted;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Starting here rather than in the constructor means the window is already on screen
            // when the first progress reports arrive.
            BeginInstall();
        }

        /// <summary>
        /// Shared by the first run and by Retry. It clears any earlier error state and button
        /// wiring before starting the worker.
        /// </summary>
        private void BeginInstall()
        {
            _btnRetry.Visible = false;
            _lblError.Visible = false;
            _lblError.Text = "";
            _progressBar.Value = 0;
            _lblPercent.Text = "0%";
            _lblStatus.Text = "Checking for latest version...";
            _btnCancel.Text = "Cancel";
            _btnCancel.Enabled = true;
            // Both handlers are removed before OnCancel is added, so the button carries exactly
            // one handler whatever the previous run left attached. Removing a handler that is not
            // attached does nothing.
            _btnCancel.Click -= OnClose;
            _btnCancel.Click -= OnCancel;
            _btnCancel.Click += OnCancel;
            _cancelled = false;
            _worker.RunWorkerAsync();
        }

        private void OnCancel(object s, EventArgs e)
        {
            // Both steps are needed. The worker polls CancellationPending between steps, while
            // DoWork's catch checks this flag.
            _cancelled = true;
            _worker.CancelAsync();
            _btnCancel.Enabled = false;
            _lblStatus.Text = "Cancelling...";
        }

        private void OnClose(object s, EventArgs e) { Close(); }
        private void OnRetry(object s, EventArgs e) { BeginInstall(); }

        // -- Background install worker --------------------------------------
        private void DoWork(object sender, DoWorkEventArgs e)
        {
            var worker = (BackgroundWorker)sender;
            // Declared outside the try so the finally block can delete whatever file was written.
            string destPath = null;

            try
            {
                Report(worker, 0, "Checking for latest version...");

                // Try fetching release info with up to 3 attempts to ride out
                // transient network errors.
                ReleaseInfo info = null;
                Exception lastFetchError = null;
                // Indexed by attempt number: no wait before the first try, then 2 s and 4 s. Three
                // failures therefore cost about 6 s of waiting plus up to three 15 s request
                // timeouts.
                int[] fetchDelays = { 0, 2000, 4000 };
                for (int attempt = 0; attempt < fetchDelays.Length; attempt++)
                {
                    // Returning with e.Cancel set makes OnCompleted see Cancelled and close the
                    // window.
                    if (worker.CancellationPending) { e.Cancel = true; return; }
                    if (attempt > 0) Thread.Sleep(fetchDelays[attempt]);
                    try
                    {
                        info = FetchLatestRelease();
                        break;
                    }
                    catch (Exception fetchEx)
                    {
                        lastFetchError = fetchEx;
                    }
                }
                // Info is still null here only when all three attempts threw. The last error's
                // message is appended to the text shown to the user.
                if (info == null)
                    throw new Exception(
                        "Could not reach the server.\n" +
                        "Please check your internet connection and try again.\n\n" +
                        (lastFetchError != null ? lastFetchError.Message : ""));
                Report(worker, 4, "Version " + info.Version + " found. Preparing download...");

                if (worker.CancellationPending) { e.Cancel = true; return; }

                // Download to %TEMP%
                string ext = info.IsExe ? ".exe" : ".msi";
                string fileName = "SipLine-WebSetup-" + info.Version + ext;
                // The version comes from the server and becomes part of a file name, so any
                // character that is invalid in file names rejects the response.
                if (fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    throw new Exception("Invalid response from server (version).");
                destPath = Path.Combine(Path.GetTempPath(), fileName);
                // Deletion failures are ignored here; FileMode.Create in DownloadFile overwrites
                // the file anyway.
                try { if (File.Exists(destPath)) File.Delete(destPath); } catch { }

                // Download with server-driven retry: on failure, refresh release info
                // and retry, up to 3 attempts.
                bool downloaded = false;
                // Any exception on the first two attempts leads to another pass. That pass waits 2
                // s, then 4 s, re-queries the release (keeping the old info if the query fails)
                // and removes the partial file. On the third attempt the exception goes to the
                // outer catch.
                for (int attempt = 0; attempt < 3 && !downloaded; attempt++)
                {
                    if (worker.CancellationPending) { e.Cancel = true; return; }
                    if (attempt > 0)
                    {
                        Report(worker, 5, "Refreshing download link...");
                        Thread.Sleep(attempt * 2000);
                        try
                        {
                            var refreshed = FetchLatestRelease();
                            if (refreshed != null) info = refreshed;
                        }
                        catch { }
                        // Clean up any partial file from previous attempt
                        try { if (File.Exists(destPath)) File.Delete(destPath); } catch { }
                    }
                    try
                    {
                        DownloadFile(worker, info, destPath);
                        downloaded = true;
                    }
                    catch (WebException wex)
                    {
                        // 403 and 404 are the statuses singled out for retrying with a refreshed
                        // link.
                        var resp = wex.Response as HttpWebResponse;
                        if (resp != null && (resp.StatusCode == HttpStatusCode.Forbidden ||
                            resp.StatusCode == HttpStatusCode.NotFound) &&
                            attempt < 2)
                        {
                            // Retry with refreshed info on 403/404
                            continue;
                        }
                        if (attempt >= 2) throw;
                    }
                    catch (Exception)
                    {
                        if (attempt >= 2) throw;
                    }
                }

                // DownloadFile returns normally when cancelled mid-transfer, which leaves
                // downloaded true. This check is what stops a partial file from being verified or
                // run.
                if (worker.CancellationPending) { e.Cancel = true; return; }

                // Progress steps: 0 checking, 4 found, 5 to 80 downloading, 82 verifying, 91
                // preparing, 94 installing, 100 done.
                Report(worker, 82, "Verifying installer integrity...");
                VerifySha256(destPath, info.DownloadHash);

                if (worker.CancellationPending) { e.Cancel = true; return; }

                // Before running the installer, make sure the user isn't running
                // SipLine (would cause "Failed to remove file" mid-install).
                Report(worker, 91, "Preparing installation...");
                KillProcess("SipLine");

                Report(worker, 94, "Installing SipLine " + info.Version + "...");

                int exitCode;
                if (info.IsExe)
                {
                    // EXE installer, started without arguments.
                    exitCode = RunSetupExe(destPath);
                }
                else
                {
                    // MSI fallback.
                    exitCode = RunMsiExec(destPath);
                }

                // 3010 is the Windows Installer code for success with a restart required, so it is
                // reported as success. Any nonzero code other than 3010 and 1638 becomes an error.
                if (exitCode == 3010)
                {
                    Report(worker, 100, "Installation complete! A restart is recommended.");
                }
                else if (exitCode == 1638)
                {
                    // 1638 — another version is already installed
                    Report(worker, 100, "SipLine " + info.Version + " is already installed.");
                }
                else if (exitCode != 0)
                {
                    // The log named here is the one RunMsiExec asks msiexec to write; RunSetupExe
                    // passes no log argument.
                    throw new Exception("Installation failed (exit code " + exitCode + ").\nLog: %TEMP%\\sipline-websetup.log");
                }
                else
                {
                    Report(worker, 100, "Installation complete!");
                }
            }
            catch (Exception ex)
            {
                // Errors reach the UI thread as e.Result instead of being rethrown. After a cancel
                // they are dropped.
                if (!_cancelled) e.Result = ex;
            }
            finally
            {
                // Cleanup temp file
                try { if (destPath != null && File.Exists(destPath)) File.Delete(destPath); } catch { }
            }
        }

        private void Report(BackgroundWorker w, int pct, string status)
        {
            w.ReportProgress(pct, status);
        }

        private void OnProgress(object sender, ProgressChangedEventArgs e)
        {
            // The download percentage can pass 80, and even 100, when the expected size is smaller
            // than what arrives. For example, receiving twice the expected size gives 155, which
            // is clamped to 100. ProgressBar.Value throws outside its Minimum..Maximum range.
            int v = Math.Min(100, Math.Max(0, e.ProgressPercentage));
            _progressBar.Value = v;
            _lblPercent.Text = v + "%";
            // Reports without a string keep the previous status text.
            if (e.UserState is string)
                _lblStatus.Text = (string)e.UserState;
        }

        private void OnCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Cancelled runs close the window at once. Result is not read here, because
            // RunWorkerCompleted throws on Result when Cancelled is set.
            if (e.Cancelled) { Close(); return; }

            var ex = e.Result as Exception;
            // On failure, show the message, offer Retry and turn the second button into Close.
            if (ex != null)
            {
                _progressBar.Value = 0;
                _lblPercent.Text = "";
                _lblError.Text = ex.Message;
                _lblError.Visible = true;
                _btnRetry.Visible = true;
                _lblStatus.Text = "Installation failed.";
                _btnCancel.Text = "Close";
                _btnCancel.Click -= OnCancel;
                _btnCancel.Click += OnClose;
                return;
            }

            _btnRetry.Visible = false;
            _btnCancel.Text = "Close";
            _btnCancel.Click -= OnCancel;
            _btnCancel.Click += OnClose;

            // On success, the window closes itself after 3 s unless the user clicks Close first.
            // The tick handler stops the timer so Close runs once.
            var timer = new System.Windows.Forms.Timer { Interval = 3000 };
            timer.Tick += (s, ev) => { ((System.Windows.Forms.Timer)s).Stop(); Close(); };
            timer.Start();
        }

        // -- Network functions ---------------------------------------------

        private ReleaseInfo FetchLatestRelease()
        {
            // Reads the release description. A 404 becomes a readable message; other network
            // errors propagate for the caller to retry.
            var req = (HttpWebRequest)WebRequest.Create(BaseUrl + LatestEndpoint);
            req.Method = "GET";
            req.Timeout = 15000;
            req.UserAgent = "SipLine-WebSetup/1.0";
            // no-store asks intermediate caches not to serve a stored reply, so each retry sees
            // the current release.
            req.Headers["Cache-Control"] = "no-store";

            HttpWebResponse resp;
            try
            {
                resp = (HttpWebResponse)req.GetResponse();
            }
            catch (WebException wex)
            {
                var errResp = wex.Response as HttpWebResponse;
                if (errResp != null && errResp.StatusCode == HttpStatusCode.NotFound)
                    throw new Exception("No release is available on the server yet.");
                throw;
            }

            using (resp)
            using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                // The whole body is read and scanned by key with Json; absent keys become null or
                // 0.
                string json = reader.ReadToEnd();
                var info = new ReleaseInfo
                {
                    Version    = Json.GetString(json, "version"),
                    ExeUrl     = Json.GetString(json, "exeUrl"),
                    ExeSha256  = Json.GetString(json, "exeSha256"),
                    ExeSize    = Json.GetLong(json, "exeSize"),
                    MsiUrl     = Json.GetString(json, "msiUrl"),
                    Sha256     = Json.GetString(json, "sha256"),
                    Changelog  = Json.GetString(json, "changelog"),
                    MsiSize    = Json.GetLong(json, "msiSize")
                };

                // Requires a version and at least one download URL. A missing hash is only caught
                // later by VerifySha256.
                if (string.IsNullOrEmpty(info.Version) ||
                    (string.IsNullOrEmpty(info.ExeUrl) && string.IsNullOrEmpty(info.MsiUrl)))
                    throw new Exception("Invalid response from server (download URL missing).");
                return info;
            }
        }

        private void DownloadFile(BackgroundWorker w, ReleaseInfo info, string destPath)
        {
            // The download URL may be absolute or relative to BaseUrl
            string url = info.DownloadUrl;
            // A URL that begins with http (in either case) is used as it is; anything else is
            // appended to BaseUrl, so /files/app.exe becomes BaseUrl + /files/app.exe.
            string fullUrl = url.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? url
                : BaseUrl + url;

            var req = (HttpWebRequest)WebRequest.Create(fullUrl);
            req.Method = "GET";
            // Ten minutes, well above the 15 s used for the small release query.
            req.Timeout = 600000;
            req.UserAgent = "SipLine-WebSetup/1.0";

            using (var resp = (HttpWebResponse)req.GetResponse())
            {
                // ContentLength is -1 when the server sends no length, so the size from the
                // release info is used instead. If both are 0, no progress is reported during the
                // download.
                long total = resp.ContentLength > 0 ? resp.ContentLength : info.DownloadSize;
                long received = 0;
                byte[] buf = new byte[81920];

                using (var src = resp.GetResponseStream())
                using (var dst = new FileStream(destPath, FileMode.Create, FileAccess.Write))
                {
                    int read;
                    while ((read = src.Read(buf, 0, buf.Length)) > 0)
                    {
                        // Returns without an error; DoWork sees CancellationPending right after.
                        if (w.CancellationPending) return;
                        dst.Write(buf, 0, read);
                        received += read;
                        if (total > 0)
                        {
                            // Maps the download onto 5..80 with integer math. For example, 30 MB
                            // of 60 MB gives 5 + 37 = 42, because 37.5 truncates.
                            int pct = 5 + (int)(received * 75 / total); // 5% -> 80%
                            string msg = "Downloading SipLine " + info.Version +
                                         " " + (info.IsExe ? "installer" : "MSI") +
                                         "... (" + FormatSize(received) + " / " + FormatSize(total) + ")";
                            Report(w, pct, msg);
                        }
                    }
                }
            }
        }

        private void VerifySha256(string path, string expected)
        {
            // An empty hash fails the run instead of skipping the check.
            if (string.IsNullOrEmpty(expected))
                throw new Exception("Invalid response from server (checksum missing).");

            // Retry on sharing violations (file may be briefly locked by an AV
            // scanner right after download in %TEMP%).
            int[] waits = { 0, 1000, 2000, 3000, 5000, 8000 };
            string actual = null;
            for (int i = 0; i < waits.Length; i++)
            {
                // Six tries with growing waits, about 19 s in total. Only IOException is retried,
                // and the last one is rethrown.
                if (i > 0) Thread.Sleep(waits[i]);
                try
                {
                    using (var sha = SHA256.Create())
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // Lowercase hex without dashes. The expected value is lowercased too, so
                        // the server may send either case.
                        actual = BitConverter.ToString(sha.ComputeHash(fs))
                            .Replace("-", "").ToLowerInvariant();
                        break;
                    }
                }
                catch (IOException)
                {
                    if (i == waits.Length - 1) throw;
                }
            }
            if (actual != null && !actual.Equals(expected.ToLowerInvariant(), StringComparison.Ordinal))
                throw new Exception("The downloaded file is corrupted (SHA256 mismatch).\nPlease try again.");
        }

        private int RunSetupExe(string exePath)
        {
            // Start the installer through the shell so it can handle elevation itself.
            var psi = new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = "",
                UseShellExecute = true
            };
            using (var p = Process.Start(psi))
            {
                // Blocks the worker thread, not the UI, until the installer exits; its exit code
                // drives the messages in DoWork.
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        private int RunMsiExec(string msiPath)
        {
            // /i installs, /qn hides all UI, /norestart leaves any reboot to the user (reported as
            // 3010), and /l*v writes a verbose log to %TEMP%\sipline-websetup.log.
            var psi = new ProcessStartInfo
            {
                FileName = "msiexec.exe",
                Arguments = "/i \"" + msiPath + "\" /qn /norestart /l*v \"" +
                            Path.Combine(Path.GetTempPath(), "sipline-websetup.log") + "\"",
                UseShellExecute = false
            };
            using (var p = Process.Start(psi))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        /// <summary>
        /// Kill the named process if running so the upcoming install can replace its files.
        /// Safe to call even if the process isn't running.
        /// </summary>
        private static void KillProcess(string name)
        {
            try
            {
                // Every process with that name is ended and given up to 5 s to exit. A failure on
                // one process does not stop the others.
                foreach (var p in Process.GetProcessesByName(name))
                {
                    try { p.Kill(); p.WaitForExit(5000); } catch { }
                    p.Dispose();
                }
            }
            catch { }
        }

        private static string FormatSize(long bytes)
        {
            // Non-positive sizes show as ?. Sizes of 1 MiB and up are shown in MB, smaller ones in
            // KB, with one decimal: 1536 gives 1.5 KB and 5242880 gives 5.0 MB, using the current
            // culture's decimal separator.
            if (bytes <= 0) return "?";
            if (bytes >= 1024L * 1024)
                return (bytes / (1024.0 * 1024)).ToString("0.0") + " MB";
            return (bytes / 1024.0).ToString("0.0") + " KB";
        }

        // -- UI build -----------------------------------------------------------

        private void BuildUI()
        {
            SuspendLayout();
            Text = "SipLine Setup";
            ClientSize = new Size(460, 268);
            // The window size is pinned by making the minimum and maximum the same outer size, and
            // FixedDialog stops border resizing.
            MinimumSize = new Size(ClientSize.Width + 16, ClientSize.Height + 39);
            MaximumSize = MinimumSize;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = true;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9f);

            _lblTitle = new Label
            {
                Text = "SipLine",
                Font = new Font("Segoe UI", 17f, FontStyle.Bold),
                ForeColor = Color.FromArgb(41, 128, 185),
                Location = new Point(24, 18),
                AutoSize = true
            };

            _lblSubtitle = new Label
            {
                Text = "Online Installer",
                Font = new Font("Segoe UI", 9f),
                ForeColor = Color.FromArgb(110, 110, 110),
                Location = new Point(26, 52),
                AutoSize = true
            };

            _separator = new Panel
            {
                BackColor = Color.FromArgb(214, 214, 214),
                Location = new Point(24, 74),
                Size = new Size(412, 1)
            };

            _lblStatus = new Label
            {
                Text = "Initializing...",
                Font = new Font("Segoe UI", 9f),
                ForeColor = Color.FromArgb(50, 50, 50),
                Location = new Point(24, 86),
                Size = new Size(412, 48),
                AutoSize = false
            };

            _progressBar = new ProgressBar
            {
                Location = new Point(24, 146),
                Size = new Size(358, 18),
                Minimum = 0,
                Maximum = 100,
                Value = 0
            };

            _lblPercent = new Label
            {
                Text = "0%",
                Font = new Font("Segoe UI", 9f),
                ForeColor = Color.FromArgb(50, 50, 50),
                Location = new Point(390, 147),
                Size = new Size(46, 18),
                TextAlign = ContentAlignment.MiddleLeft
            };

            _lblError = new Label
            {
                Text = "",
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(196, 43, 28),
                Location = new Point(24, 172),
                Size = new Size(412, 44),
                AutoSize = false,
                Visible = false
            };

            _btnRetry = new Button
            {
                Text = "Retry",
                Location = new Point(252, 228),
                Size = new Size(90, 28),
                FlatStyle = FlatStyle.System,
                Visible = false
            };
            // Retry's handler is attached once here; BeginInstall and OnCompleted manage the
            // Cancel button's handler.
            _btnRetry.Click += OnRetry;

            _btnCancel = new Button
            {
                Text = "Cancel",
                Location = new Point(350, 228),
                Size = new Size(90, 28),
                FlatStyle = FlatStyle.System
            };

            Controls.AddRange(new Control[] { _lblTitle, _lblSubtitle, _separator, _lblStatus, _progressBar, _lblPercent, _lblError, _btnRetry, _btnCancel });
            ResumeLayout(false);
        }
    }
}
