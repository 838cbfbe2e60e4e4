/*
 * Shows an item's path, hash, integrity and scan results, its summary and the scan message in
 * selectable text. Verify checks the pasted hash, saves it on the item and runs every check again
 * through the manager. It then saves the library and refreshes the text. The dialog writes only
 * ExpectedSha256 itself; FileSecurity.Check sets all the results.
 */
using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace JALNETIX
{
    /// <summary>
    /// Shows what the checks found, and runs them again against a pasted SHA-256.
    /// </summary>
    public class SecurityDetailsDialog : Form
    {
        readonly DownloadManager manager;
        readonly DownloadItem item;
        readonly TextBox details, expected;
        readonly Label error;
        readonly Button verify;

        public SecurityDetailsDialog(DownloadManager manager, DownloadItem item)
        {
            this.manager = manager;
            this.item = item;
            Theme.Dialog(this, "Security details", new Size(620, 430));
            var heading = Theme.Label(item.FileName, 14, Theme.Ink, FontStyle.Bold);
            heading.SetBounds(24, 18, 572, 32);
            heading.AutoEllipsis = true;
            // Read-only text, so the path and the hash can be selected and copied.
            details = new TextBox { Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Theme.Background, ForeColor = Theme.Ink, Font = Theme.Font(9) };
            details.SetBounds(24, 60, 572, 200);
            var caption = Theme.Label("EXPECTED SHA-256", 8, Theme.Muted, FontStyle.Bold);
            caption.SetBounds(24, 272, 572, 22);
            expected = new TextBox { Text = item.ExpectedSha256 ?? "", Font = Theme.Font(9), ForeColor = Theme.Ink };
            expected.SetBounds(24, 296, 572, 28);
            error = Theme.Label("", 9, Color.Firebrick);
            error.SetBounds(24, 330, 572, 40);
            verify = Theme.Button("Verify", true);
            verify.SetBounds(476, 376, 120, 38);
            verify.Click += VerifyClick;
            var close = Theme.Button("Close");
            close.SetBounds(346, 376, 120, 38);
            close.DialogResult = DialogResult.Cancel;
            CancelButton = close;
            Controls.AddRange(new Control[] { heading, details, caption, expected, error, verify, close });
            ActiveControl = expected;
            ShowResults();
        }

        void ShowResults()
        {
            // Integrity and Scan print by their enum names, such as "Mismatch" or "Unavailable".
            details.Text = "Path: " + item.FilePath + "\r\nSHA-256: " + (item.Sha256 ?? "not computed") + "\r\nIntegrity: " + item.Integrity +
                "\r\nMalware scan: " + item.Scan + "\r\n\r\n" + FileSecurity.Summary(item) + "\r\n" + item.SecurityMessage;
        }

        async void VerifyClick(object sender, EventArgs e)
        {
            string text = expected.Text.Trim();
            // A hash of 63 characters, or one with spaces inside it, is refused; surrounding
            // spaces are trimmed first.
            if (!Regex.IsMatch(text, @"\A[0-9a-fA-F]{64}\z")) { error.Text = "Paste a SHA-256 of exactly 64 hexadecimal characters."; return; }
            // The checks would mark an unfinished download Completed.
            if (item.State != DownloadState.Completed) { error.Text = "The file can be verified once its download has completed."; return; }
            error.Text = "";
            // Turned off for the whole check, so a second click can't start a second hash and scan
            // of the same file.
            verify.Enabled = false;
            item.ExpectedSha256 = text.ToLowerInvariant();
            // While this runs, the item is Checking and the main list shows "Checking…"; the whole
            // scan repeats, not only the hash comparison.
            await manager.RecheckSecurityAsync(item);
            manager.Save();
            // The dialog may be closed during the check, and its controls are gone by then; the
            // new result is saved either way.
            if (IsDisposed) return;
            verify.Enabled = true;
            ShowResults();
        }
    }
}
