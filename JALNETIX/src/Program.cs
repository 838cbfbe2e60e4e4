/*
 * Runs the application once per session: a named mutex in the Local namespace detects a second
 * instance, which shows a notice and exits. The first instance runs the main form, creates the
 * browser bridge after the form is first shown and disposes it when the message loop ends.
 */
using JALNETIX.Browser;
using System;
using System.Threading;
using System.Windows.Forms;
namespace JALNETIX
{
    static class Program
    {
        /// <summary>
        /// Application entry point.
        /// </summary>
        [STAThread]
        static void Main()
        {
            using (new Mutex(true, @"Local\FlowDownloadManager", out bool firstInstance))
            {
                if (!firstInstance)
                {
                    MessageBox.Show("MELVOLIN is already running. Use the existing window to manage your downloads.", "MELVOLIN",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                using (var form = new Form1())
                {
                    BrowserBridge bridge = null;
                    // If the form is never shown, bridge stays null and nothing is disposed.
                    form.Shown += (sender, e) => bridge = new BrowserBridge(form.ReceiveBrowserDownload);
                    try { Application.Run(form); }
                    finally { bridge?.Dispose(); }
                }
            }
        }
    }
}
