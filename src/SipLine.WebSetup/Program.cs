/*
 * Entry point: sets process-wide HTTP defaults, then runs the setup window on an STA thread until
 * that window closes.
 */
using System;
using System.Net;
using System.Windows.Forms;

namespace SipLine.WebSetup
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            // Force TLS 1.2 — older Windows versions may default to SSL3/TLS1.0
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Allows up to four simultaneous connections per host.
            ServicePointManager.DefaultConnectionLimit = 4;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new WebSetupForm());
        }
    }
}
