using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SipLine.WebSetup.Tests
{
    /// <summary>
    /// The update server of the tests, on 127.0.0.1: answers each path as the running test says
    /// (null: 404) and records the paths asked for. SIPLINE_UPDATE_URL points the form at it.
    /// </summary>
    static class TestServer
    {
        public static readonly byte[] Installer = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SipLineSetup.exe"));
        static readonly List<string> _requests = new List<string>();
        static readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Volatile because tests write it while the Serve thread reads it.
        /// </summary>
        static volatile Func<string, byte[]> _answer;

        static TestServer()
        {
            // Port 0 makes the OS pick a free loopback port. The probe is stopped so that the
            // HttpListener can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add(url + "/");
            _listener.Start();
            Environment.SetEnvironmentVariable("SIPLINE_UPDATE_URL", url);
            // stubs/msiexec.exe, copied to stubs/ beside the tests, stands in for Windows Installer.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            // A background thread, so the endless serve loop does not keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Serves the release JSON ("HASH" stands for the installer's SHA256) and the installer
        /// (the SipLineSetup stand-in unless another is given) under /files/setup.*.
        /// </summary>
        public static void Release(string json, byte[] installer = null)
        {
            installer = installer ?? Installer;
            string hash = Sha256(installer);
            Answer(path => path == "/api/updates/latest" ? (json == null ? null : Encoding.UTF8.GetBytes(json.Replace("HASH", hash)))
                : path.StartsWith("/files/setup.") ? installer : null);
        }

        public static string Sha256(byte[] bytes)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        public static void Answer(Func<string, byte[]> answer)
        {
            // Clearing here means Requests lists only the paths asked for since the last Release
            // or Answer.
            lock (_requests) _requests.Clear();
            _answer = answer;
        }

        public static string[] Requests
        {
            get { lock (_requests) return _requests.ToArray(); }
        }

        static void Serve()
        {
            while (true)
            {
                var ctx = _listener.GetContext();
                string path = ctx.Request.Url.AbsolutePath;
                lock (_requests) _requests.Add(path);
                byte[] body = _answer(path);
                if (body == null) ctx.Response.StatusCode = 404;
                else ctx.Response.OutputStream.Write(body, 0, body.Length);
                // Closing ends the response, so a 404 goes out with an empty body.
                ctx.Response.Close();
            }
        }
    }

    /// <summary>
    /// The setup window, started by the program's own Main, read and clicked through its
    /// controls as the user sees them. Every window runs on the same thread, since Mono's
    /// WinForms posts BackgroundWorker events to the thread that ran the first one.
    /// </summary>
    sealed class SetupWindow
    {
        /// <summary>
        /// Each Set lets the UI thread run Main exactly once.
        /// </summary>
        static readonly AutoResetEvent _start = new AutoResetEvent(false);
        /// <summary>
        /// Starts set so the first SetupWindow need not wait for an earlier window.
        /// </summary>
        static readonly ManualResetEvent _closed = new ManualResetEvent(true);
        readonly Form _form;

        static SetupWindow()
        {
            var ui = new Thread(() =>
            {
                // Every window's Main runs on this one thread in turn. _closed is set only after
                // Main returns.
                while (_start.WaitOne())
                {
                    typeof(WebSetupForm).Assembly.EntryPoint.Invoke(null, null);
                    _closed.Set();
                }
            });
            ui.IsBackground = true;
            // WinForms needs a single-threaded apartment.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
        }

        public SetupWindow()
        {
            // Waits up to 10 s for the previous window's Main to return. The Reset comes before
            // Set so that Closes waits for this window and not the last one.
            Assert.True(_closed.WaitOne(10000), "the last window is still open");
            _closed.Reset();
            _start.Set();
            // Invoke in Read needs a created handle, so opening is awaited up to the Until limit.
            Assert.True(Until(() => Application.OpenForms.Count > 0 && Application.OpenForms[0].IsHandleCreated), "the window did not open");
            // The _closed gate allows one window at a time, so the first open form is this one.
            _form = Application.OpenForms[0];
        }

        public string Text(string control)
        {
            return Read(control, c => c.Text);
        }

        public bool Visible(string control)
        {
            return Read(control, c => c.Visible);
        }

        public void Click(string button)
        {
            Read(button, c => { ((Button)c).PerformClick(); return true; });
        }

        public void WaitForStatus(string status)
        {
            // On timeout the message shows the status and error labels to explain the failure.
            Assert.True(Until(() => Text("_lblStatus") == status), "status: " + Text("_lblStatus") + " " + Text("_lblError"));
        }

        public bool Closes(int milliseconds)
        {
            return _closed.WaitOne(milliseconds);
        }

        public static bool Until(Func<bool> condition)
        {
            // Polls every 50 ms up to 400 times, about 20 s. The last check after the loop gives
            // the final state.
            for (int i = 0; i < 400 && !condition(); i++) Thread.Sleep(50);
            return condition();
        }

        T Read<T>(string control, Func<Control, T> read)
        {
            // Controls are found by WebSetupForm's private field name, for example "_lblStatus".
            var c = (Control)typeof(WebSetupForm).GetField(control, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_form);
            // Controls are read and clicked through Invoke, on the UI thread that created them.
            return (T)_form.Invoke(new Func<T>(() => read(c)));
        }
    }
}
