/*
 * Collects a link, an optional file name, a folder and an optional expected SHA-256, and passes
 * them to DownloadManager.Add as a download that starts at once. Clicking Add builds the same
 * BrowserDownloadRequest a browser would send and has it validate the input and name the file. It
 * then asks FileSecurity for link warnings and asks the user about any it finds. A failure shows
 * in the red label and leaves the dialog open; only a successful add closes it with OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using JALNETIX.Browser;

namespace JALNETIX
{
    /// <summary>
    /// Asks for a link, and adds it through the manager under the rules a browser request meets.
    /// </summary>
    public class AddDownloadDialog : Form
    {
        readonly DownloadManager manager;
        readonly TextBox url, name, folder, sha256;
        readonly Label error;

        public AddDownloadDialog(DownloadManager manager, string url)
        {
            this.manager = manager;
            Theme.Dialog(this, "New download", new Size(560, 390));
            this.url = Field("DOWNLOAD URL", url, 20);
            name = Field("FILE NAME (OPTIONAL)", null, 88);
            folder = Field("SAVE TO FOLDER", manager.Library.Folder, 156);
            sha256 = Field("EXPECTED SHA-256 (OPTIONAL)", null, 224);
            error = Theme.Label("", 9, Color.Firebrick);
            error.SetBounds(24, 288, 512, 44);
            var add = Theme.Button("Add download", true);
            add.SetBounds(396, 336, 140, 38);
            add.Click += AddClick;
            var cancel = Theme.Button("Cancel");
            cancel.SetBounds(276, 336, 110, 38);
            cancel.DialogResult = DialogResult.Cancel;
            AcceptButton = add;
            CancelButton = cancel;
            Controls.AddRange(new Control[] { error, add, cancel });
        }

        /// <summary>
        /// Puts a bold caption at the given top and its text box 24 pixels below it. The
        /// constructor's tops of 20, 88, 156 and 224 step by 68, so each field gets its own band.
        /// </summary>
        TextBox Field(string caption, string text, int top)
        {
            var label = Theme.Label(caption, 8, Theme.Muted, FontStyle.Bold);
            label.SetBounds(24, top, 512, 22);
            var box = new TextBox { Text = text ?? "", Font = Theme.Font(10), ForeColor = Theme.Ink };
            box.SetBounds(24, top + 24, 512, 28);
            Controls.Add(label);
            Controls.Add(box);
            return box;
        }

        void AddClick(object sender, EventArgs e)
        {
            error.Text = "";
            try
            {
                // The typed link meets the same rules as a browser request. A playlist path makes
                // it an HLS stream.
                string link = url.Text.Trim();
                bool hls = DownloadManager.TryUrl(link, out Uri parsed) && parsed.AbsolutePath.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase);
                var request = new BrowserDownloadRequest { Action = hls ? "downloadHls" : "download", Url = link, FileName = name.Text.Trim(), ExpectedSha256 = sha256.Text.Trim() };
                request.Validate();
                if (folder.Text.Trim().Length == 0) throw new ArgumentException("Choose a folder to save the file in.");
                string fileName = request.SafeFileName(), risk = FileSecurity.LinkWarnings(link, fileName);
                // A risky link is added only once the user confirms it, and the answer is kept as
                // the approval.
                bool approved = risk.Length > 0 && MessageBox.Show(this, risk + "\n\nDownload it anyway?", "Check this download", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
                // With no warnings no message box appears and approved stays false, so Add
                // receives riskApproved as false. A No answer returns and keeps the dialog open.
                if (risk.Length > 0 && !approved) return;
                manager.Add(link, folder.Text.Trim(), fileName, true, null, null, hls, request.ExpectedSha256, approved);
                DialogResult = DialogResult.OK;
            }
            catch (Exception failure) { error.Text = failure.Message; }
        }
    }
}
