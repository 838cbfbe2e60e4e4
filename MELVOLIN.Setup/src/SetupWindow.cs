/*
 * A fixed-layout WinForms dialog that installs, updates or uninstalls MELVOLIN, chosen by the
 * constructor's uninstall flag. The main button works in two phases. The first click checks
 * preconditions, then runs the InstallEngine on a worker task and reports progress back to the UI
 * thread. On success it relabels the button "Finish", and the next click optionally launches the
 * app and closes. The installed release is shared between the install step, or the chromeOnly
 * start, and the Finish launch. The working flag keeps the window open while the worker runs.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MELVOLIN.Setup
{
    internal sealed class SetupWindow : Form
    {
        /// <summary>
        /// Fixed at construction; it picks every mode-specific text and which branch InstallClick
        /// runs.
        /// </summary>
        private readonly bool uninstall;
        /// <summary>
        /// True only while a worker task runs; the FormClosing handler reads it to refuse closing.
        /// </summary>
        private bool working;
        private readonly Label heading, description, status;
        private readonly Button mainButton, chromeButton, folderButton, copyButton;
        private readonly CheckBox desktop, launch;
        private readonly ProgressBar progress;
        /// <summary>
        /// Set from Install's result or from installation.json in chromeOnly mode; Finish uses it
        /// to find MELVOLIN.exe, and when it is null nothing is launched.
        /// </summary>
        private InstalledRelease installed;
        /// <summary>
        /// Read once, so the engine calls and the extension-folder buttons all use the same root.
        /// </summary>
        private readonly string root = InstallEngine.DefaultRoot;
        public SetupWindow(bool uninstall, bool chromeOnly)
        {
            this.uninstall = uninstall;
            Text = uninstall ? "Uninstall MELVOLIN" : "Secure Download Agent setup";
            ClientSize = new Size(680, 535);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
            // Bounds below are in 96-DPI pixels; at 144 DPI WinForms scales them by 1.5, so an x
            // of 110 lands near 165.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            Font = new Font("Segoe UI", 10F);
            BackColor = Color.FromArgb(252, 251, 246);
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("MELVOLIN.App.ico")) Icon = new Icon(s);

            var header = new Panel { BackColor = Color.FromArgb(48, 41, 20) };
            header.SetBounds(0, 0, 680, 112);
            var logo = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent };
            logo.SetBounds(28, 24, 64, 64);
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("MELVOLIN.Logo.png"))
            using (var image = Image.FromStream(s)) logo.Image = new Bitmap(image);
            var title = Label("Secure Download Agent", 21, Color.White, FontStyle.Bold); title.SetBounds(110, 22, 530, 42);
            var sub = Label("ONE SETUP. DESKTOP + CHROME + HLS SUPPORT.", 8, Color.FromArgb(209,197,158)); sub.SetBounds(113,65,530,25);
            header.Controls.AddRange(new Control[] { logo, title, sub }); Controls.Add(header);

            heading = Label(uninstall ? "Remove MELVOLIN from this computer" : "Install or update MELVOLIN", 20, Color.FromArgb(58,51,26), FontStyle.Bold);
            heading.SetBounds(30, 137, 625, 40);
            description = Label(uninstall ? "Removes the installed app, extension files, and browser connection. Your downloaded files and history are preserved." : "Installs the desktop app, video extension, and FFmpeg for this Windows user. Re-running this setup updates or repairs the installation and preserves your downloads.", 10, Color.FromArgb(138,129,99));
            description.SetBounds(32, 186, 616, 72);
            desktop = new CheckBox { Text = "Create a desktop shortcut", Checked = true, FlatStyle = FlatStyle.Flat, ForeColor = Color.FromArgb(45,40,28) };
            desktop.SetBounds(33, 269, 570, 28);
            launch = new CheckBox { Text = "Open MELVOLIN when setup finishes", Checked = true, FlatStyle = FlatStyle.Flat, ForeColor = Color.FromArgb(45,40,28) };
            launch.SetBounds(33, 301, 570, 28);
            desktop.FlatAppearance.CheckedBackColor = launch.FlatAppearance.CheckedBackColor = Color.FromArgb(255,221,85);
            progress = new ProgressBar { Minimum = 0, Maximum = 100 }; progress.SetBounds(33, 344, 614, 12);
            status = Label(uninstall ? "Close MELVOLIN before uninstalling." : "Close MELVOLIN before updating. No administrator access required.", 9, Color.FromArgb(138,129,99));
            status.SetBounds(33, 367, 614, 63);
            mainButton = Button(uninstall ? "Uninstall MELVOLIN" : "Install / update", true); mainButton.SetBounds(479, 461, 166, 42); mainButton.Click += InstallClick;
            // Each button action goes through Safe, so a failure shows a message box instead of
            // escaping the click handler.
            chromeButton = Button("Open Chrome"); chromeButton.SetBounds(33, 319, 162, 37); chromeButton.Click += (c, e) => { Safe(WindowsIntegration.OpenChrome); };
            folderButton = Button("Open extension folder"); folderButton.SetBounds(205, 319, 210, 37); folderButton.Click += (c, e) => { Safe(() => Process.Start(new ProcessStartInfo("explorer.exe", WindowsIntegration.Quote(Path.Combine(root, "ChromeExtension"))) { UseShellExecute = true })); };
            // The status text changes only after SetText returns, so a failed copy leaves it
            // untouched.
            copyButton = Button("Copy folder path"); copyButton.SetBounds(425, 319, 222, 37); copyButton.Click += (c, e) => { Safe(() => { Clipboard.SetText(Path.Combine(root, "ChromeExtension")); status.Text = "Extension folder path copied. Paste it into Chrome's Load unpacked folder chooser."; }); };
            // These buttons share the area used by the launch box (y 301–329) and the progress
            // bar, so they stay hidden until ShowChromeSteps moves launch and hides progress.
            chromeButton.Visible = folderButton.Visible = copyButton.Visible = false;
            Controls.AddRange(new Control[] { heading, description, desktop, launch, progress, status, mainButton, chromeButton, folderButton, copyButton });
            FormClosing += (sender, e) => { if (working) e.Cancel = true; };
            if (uninstall) desktop.Visible = launch.Visible = false;
            // chromeOnly skips straight to the Chrome page; if installation.json is absent,
            // installed stays null and Finish just closes.
            if (chromeOnly)
            {
                if (File.Exists(Path.Combine(root, "installation.json"))) installed = InstallEngine.ReadJson<InstalledRelease>(Path.Combine(root, "installation.json"));
                ShowChromeSteps();
            }
        }
        /// <summary>
        /// The button's text serves as the state: "Finish" means the work is done, and anything
        /// else starts the work.
        /// </summary>
        private async void InstallClick(object sender, EventArgs e)
        {
            if (mainButton.Text == "Finish")
            {
                if (launch.Checked && installed != null) Safe(() => Process.Start(new ProcessStartInfo(Path.Combine(installed.AppDirectory, "MELVOLIN.exe")) { UseShellExecute = true }));
                Close(); return;
            }
            // Both checks return before working is set or controls are disabled, so a refusal
            // leaves the form ready for another try.
            if (SetupProgram.AppIsRunning()) { status.Text = "MELVOLIN is running. Close its window so downloads are paused safely, then try again."; return; }
            // For example, a 32-bit system or any OS version whose major number is below 10 stops
            // here.
            if (!Environment.Is64BitOperatingSystem || Environment.OSVersion.Version.Major < 10) { status.Text = "This setup requires 64-bit Windows 10 or later for the bundled FFmpeg build."; return; }
            working = true; mainButton.Enabled = false; desktop.Enabled = launch.Enabled = false;
            // Progress is created on the UI thread, so reports from the worker run back on it;
            // values are clamped because ProgressBar rejects values outside 0–100, so 120 shows as
            // 100.
            var report = new Progress<Tuple<int, string>>(value => { progress.Value = Math.Max(0, Math.Min(100, value.Item1)); status.Text = value.Item2; });
            // Read on the UI thread before Task.Run so the worker never touches the checkbox.
            bool shortcut = desktop.Checked;
            try
            {
                if (uninstall)
                {
                    // After the await, the code continues on the UI thread, so the labels below
                    // can be set directly.
                    await Task.Run(() => new InstallEngine(new WindowsIntegration()).Uninstall(root));
                    heading.Text = "MELVOLIN was removed";
                    description.Text = "Your downloaded files and history were preserved. Remove MELVOLIN from chrome://extensions to remove its browser entry.";
                    // Returning inside try still runs finally, which re-enables the button now
                    // reading "Finish".
                    status.Text = "Uninstall complete."; progress.Value = 100; mainButton.Text = "Finish"; return;
                }
                await Task.Run(() =>
                {
                    using (var payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("MELVOLIN.Payload.zip"))
                    {
                        // A missing embedded payload throws here; the catch below shows this
                        // message in the status label.
                        if (payload == null) throw new FileNotFoundException("This is MELVOLIN maintenance. Run MELVOLIN-Setup.exe to install or update the app.");
                        // The cast is needed because Progress<T> implements Report explicitly;
                        // installed is assigned on the worker and read only after the await
                        // completes.
                        installed = new InstallEngine(new WindowsIntegration()).Install(payload, root, shortcut, (percent, text) => ((IProgress<Tuple<int, string>>)report).Report(Tuple.Create(percent, text)));
                    }
                });
                // Reached only when Install returned without throwing.
                ShowChromeSteps();
            }
            catch (Exception error)
            {
                status.Text = "Setup could not finish: " + error.Message;
                // The checkboxes come back so the user can change choices and retry; the button
                // keeps its install text and is re-enabled in finally.
                desktop.Enabled = launch.Enabled = true;
            }
            finally { working = false; mainButton.Enabled = true; }
        }
        private void ShowChromeSteps()
        {
            heading.Text = "MELVOLIN is ready — enable it in Chrome";
            description.Text = "First install: open chrome://extensions, turn on Developer mode, choose Load unpacked, and select the extension folder below.\n\nUpdating: click Reload on MELVOLIN's extension card, then refresh your video pages.";
            // Launch moves to 435 so it sits below the Chrome buttons at 319, and is enabled again
            // after an install, so it can still be cleared before Finish. The shortcut choice is
            // already applied, so that box is hidden.
            description.Height = 111; desktop.Visible = false; launch.SetBounds(33, 435, 400, 28); launch.Enabled = true; progress.Visible = false; chromeButton.Visible = folderButton.Visible = copyButton.Visible = true;
            status.Text = "Chrome requires you to approve local extensions. Setup has installed the app, browser connection, and extension files together."; mainButton.Text = "Finish";
        }
        /// <summary>
        /// The form is passed as owner so the message box stays in front of the setup window.
        /// </summary>
        private void Safe(Action action) { try { action(); } catch (Exception error) { MessageBox.Show(this, error.Message, "MELVOLIN setup", MessageBoxButtons.OK, MessageBoxIcon.Information); } }
        /// <summary>
        /// Each call builds a new Segoe UI font at the given size and style.
        /// </summary>
        static Label Label(string text, float size, Color color, FontStyle style = FontStyle.Regular) { return new Label { Text = text, Font = new Font("Segoe UI", size, style), ForeColor = color }; }
        /// <summary>
        /// The primary flag gives the yellow fill used by the main action; other buttons are white.
        /// </summary>
        static Button Button(string text, bool primary = false) { return new Button { Text = text, FlatStyle = FlatStyle.Flat, BackColor = primary ? Color.FromArgb(255,221,85) : Color.White, ForeColor = Color.FromArgb(45,40,28), Font = new Font("Segoe UI", 9F, FontStyle.Bold), Cursor = Cursors.Hand, FlatAppearance = { BorderColor = Color.FromArgb(242,238,225) } }; }
    }
}
