/*
 * Drives the real setup window end to end against TestServer. Each test publishes a release with
 * TestServer.Release or Answer, opens a SetupWindow that runs the program's own Main, waits for a
 * status text, and checks the result: processes ended, installer run, download removed, requests
 * made, window closed. Release and Answer clear the recorded requests, so they must be called
 * before the window opens. Failures share AssertFails, which checks the error label, the Retry
 * button and the Cancel button's caption.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.CSharp;
using Xunit;

namespace SipLine.WebSetup.Tests
{
    public class WebSetupFormTests
    {
        /// <summary>
        /// TestServer.Release swaps HASH for the served installer's SHA256, so the checksum matches
        /// whatever installer the test hands it.
        /// </summary>
        const string ExeRelease = "{\"version\": \"1.0\", \"exeUrl\": \"/files/setup.exe\", \"exeSha256\": \"HASH\"}";
        static readonly string TempDir = Path.GetTempPath();

        [Fact]
        public void ClosesSipLineInstallsTheExeRemovesTheDownloadAndClosesItself()
        {
            // A copy of /bin/sleep named SipLine plays a running SipLine for 60 seconds, so
            // HasExited being true right after the install shows the setup ended it.
            string sipLine = Path.Combine(TempDir, "sipline-running", "SipLine");
            Directory.CreateDirectory(Path.GetDirectoryName(sipLine));
            File.Copy("/bin/sleep", sipLine, true);
            var running = Process.Start(sipLine, "60");
            TestServer.Release(ExeRelease);
            var window = new SetupWindow();
            window.WaitForStatus("Installation complete!");
            Assert.True(running.HasExited);
            Assert.True(window.Closes(10000));
            // The download is saved in the temp folder as SipLine-WebSetup-VERSION.exe; with
            // version 1.0 that is SipLine-WebSetup-1.0.exe, and it must be gone after a successful
            // install.
            Assert.False(File.Exists(Path.Combine(TempDir, "SipLine-WebSetup-1.0.exe")));
        }

        [Fact]
        public void InstallsTheMsiThroughMsiexecQuietlyWithALog()
        {
            string log = Path.Combine(TempDir, "sipline-websetup.log");
            // Deleting first keeps a log left by an earlier run from passing the check below.
            File.Delete(log);
            TestServer.Release("{\"version\": \"1.0\", \"msiUrl\": \"/files/setup.msi\", \"sha256\": \"HASH\"}");
            var window = new SetupWindow();
            window.WaitForStatus("Installation complete!");
            Assert.Equal("msiexec /i " + Path.Combine(TempDir, "SipLine-WebSetup-1.0.msi") + " /qn /norestart /l*v " + log,
                File.ReadAllText(log).Trim());
            window.Click("_btnCancel");
            Assert.True(window.Closes(2000));
        }

        [Fact]
        public void CancelWhileWaitingToRetryClosesWithoutInstalling()
        {
            // With no release the latest-release request gets a 404 and the window waits to try
            // again; Cancel is clicked only after at least one request arrived.
            TestServer.Release(null);
            var window = new SetupWindow();
            Assert.True(SetupWindow.Until(() => TestServer.Requests.Length > 0));
            window.Click("_btnCancel");
            // Cancel during the wait only shows Cancelling...; publishing a valid release
            // afterwards proves that nothing under /files/ is fetched before the window closes.
            Assert.Equal("Cancelling...", window.Text("_lblStatus"));
            TestServer.Release(ExeRelease);
            Assert.True(window.Closes(10000));
            Assert.DoesNotContain(TestServer.Requests, path => path.StartsWith("/files/"));
        }

        [Fact]
        public void RetryAfterAFailureInstalls()
        {
            // Without exeSha256 the first attempt fails; the release is fixed before Retry, and a
            // successful retry hides the Retry button.
            TestServer.Release("{\"version\": \"1.0\", \"exeUrl\": \"/files/setup.exe\"}");
            var window = new SetupWindow();
            window.WaitForStatus("Installation failed.");
            TestServer.Release(ExeRelease);
            window.Click("_btnRetry");
            window.WaitForStatus("Installation complete!");
            Assert.False(window.Visible("_btnRetry"));
            Assert.True(window.Closes(10000));
        }

        /// <summary>
        /// Each bad release fails with its own reason: no release, no download URL, a version
        /// containing a slash, no checksum, or a checksum that does not match the file.
        /// </summary>
        [Theory]
        [InlineData(null, "No release is available on the server yet.")]
        [InlineData("{\"version\": \"1.0\"}", "Invalid response from server (download URL missing).")]
        [InlineData("{\"version\": \"1/0\", \"exeUrl\": \"/files/setup.exe\", \"exeSha256\": \"HASH\"}", "Invalid response from server (version).")]
        [InlineData("{\"version\": \"1.0\", \"exeUrl\": \"/files/setup.exe\"}", "Invalid response from server (checksum missing).")]
        [InlineData("{\"version\": \"1.0\", \"exeUrl\": \"/files/setup.exe\", \"exeSha256\": \"00\"}", "The downloaded file is corrupted (SHA256 mismatch).")]
        public void ABadReleaseFailsWithTheReasonRetryAndClose(string release, string reason)
        {
            TestServer.Release(release);
            AssertFails(reason);
        }

        [Fact]
        public void AnInstallerExitingNonZeroFailsWithItsExitCode()
        {
            // Compiles a program whose Main returns 3; Release hashes these bytes, so the checksum
            // passes and only the exit code fails.
            string failingSetup = Path.Combine(TempDir, "sipline-failing-setup.exe");
            var compiled = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { GenerateExecutable = true, OutputAssembly = failingSetup },
                "static class Setup { static int Main() { return 3; } }");
            Assert.Empty(compiled.Errors);
            TestServer.Release(ExeRelease, File.ReadAllBytes(failingSetup));
            AssertFails("Installation failed (exit code 3).");
        }

        [Fact]
        public void ADownloadNotFoundIsRetriedThroughTheRefreshedLink()
        {
            // The first fetch of the release points at gone.exe, which gets a 404; the second
            // points at setup.exe.
            int fetches = 0;
            TestServer.Answer(path => path == "/api/updates/latest"
                ? Encoding.UTF8.GetBytes(ExeRelease.Replace("HASH", TestServer.Sha256(TestServer.Installer))
                    .Replace("setup.exe", ++fetches == 1 ? "gone.exe" : "setup.exe"))
                : path == "/files/setup.exe" ? TestServer.Installer : null);
            var window = new SetupWindow();
            window.WaitForStatus("Installation complete!");
            // The request order shows that a 404 on the download leads to a fresh release fetch
            // and the new link, not a second try of the old URL.
            Assert.Equal(new[] { "/api/updates/latest", "/files/gone.exe", "/api/updates/latest", "/files/setup.exe" }, TestServer.Requests);
            Assert.True(window.Closes(10000));
        }

        static void AssertFails(string reason)
        {
            var window = new SetupWindow();
            window.WaitForStatus("Installation failed.");
            // Contains rather than Equal, so the error label may carry more text around the
            // reason.
            Assert.Contains(reason, window.Text("_lblError"));
            Assert.True(window.Visible("_lblError") && window.Visible("_btnRetry"));
            Assert.Equal("Close", window.Text("_btnCancel"));
            window.Click("_btnCancel");
            Assert.True(window.Closes(2000));
        }
    }
}
