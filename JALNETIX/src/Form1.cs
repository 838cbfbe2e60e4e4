/*
 * Main window of a download manager, built entirely in code: a sidebar of view filters and queue
 * settings, stat cards, a search toolbar, a download grid, a details strip with per-item actions,
 * and a status line. A 500 ms timer drives it. Each tick pumps the shared DownloadManager's queue,
 * saves on every tenth tick, and calls RefreshView. RefreshView recomputes the stats, rebuilds
 * grid rows only when the filtered list changed, and updates the buttons that depend on the
 * selection. The filter string and the search text together decide which items appear. Buttons,
 * menu entries, keys, drag-drop and browser requests go through the manager and then refresh the
 * view. Closing waits until the manager has stopped.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using JALNETIX.Browser;

namespace JALNETIX
{
    public class Form1 : Form
    {
        /// <summary>
        /// Shared download source for every view. RefreshView, the filters and each action read or
        /// change manager.Library.Items through it.
        /// </summary>
        readonly DownloadManager manager;
        /// <summary>
        /// Maps each sidebar filter name to its button. RefreshView highlights the entry whose key
        /// equals filter, so the keys must be the same strings that Matches switches on.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<string, Button> navigation = new System.Collections.Generic.Dictionary<string, Button>();
        /// <summary>
        /// Drives the periodic pump, save and refresh. It is created in the components container,
        /// so it is disposed with the form.
        /// </summary>
        readonly Timer refreshTimer;
        DownloadGrid grid;
        EmptyView empty;
        Label title, countLabel, speedValue, activeValue, completeValue, totalValue, statusLabel, detailName, detailPath;
        TextBox search;
        Button pauseButton, resumeButton, openButton, removeButton;
        /// <summary>
        /// Name of the current sidebar view, also shown as the page title. Matches treats any value
        /// other than the four named states as "show everything".
        /// </summary>
        string filter = "All downloads";
        /// <summary>
        /// Counts timer ticks so Save runs only on every tenth tick. At a 500 ms interval that is
        /// about every 5 seconds, starting at tick 10.
        /// </summary>
        int ticks;
        /// <summary>
        /// closing is set on the first close request and blocks new work. canClose is set only
        /// after the manager has stopped, letting the final Close through.
        /// </summary>
        bool closing, canClose;
        System.ComponentModel.IContainer components;

        /// <summary>
        /// The parameterless constructor creates its own manager. The internal overload lets a
        /// caller pass in an existing one.
        /// </summary>
        public Form1() : this(new DownloadManager()) { }

        internal Form1(DownloadManager downloads)
        {
            manager = downloads;
            // Must run first because it creates components, which the timer and the grid's context
            // menu are registered in. The scale mode, size and title it sets are overwritten just
            // below.
            InitializeComponent();
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            Text = "Secure Download Agent (MELVOLIN)";
            Icon = Brand.CreateIcon();
            MinimumSize = new Size(1100, 690);
            ClientSize = new Size(1280, 820);
            StartPosition = FormStartPosition.CenterScreen;
            Font = Theme.Font(10);
            BackColor = Theme.Background;
            KeyPreview = true;
            // Controls must exist before the timer starts and before the final RefreshView, which
            // writes to the labels, grid and buttons created here.
            BuildInterface();
            refreshTimer = new Timer(components) { Interval = 500 };
            // The order matters: Pump first, so queue changes appear in the same refresh. ticks is
            // incremented before the modulo test, so the first save happens on tick 10, not tick
            // 0.
            refreshTimer.Tick += (c, e) => { manager.Pump(); if (++ticks % 10 == 0) manager.Save(); RefreshView(); };
            refreshTimer.Start();
            FormClosing += ClosingWindow;
            // KeyPreview lets the form see keys before the focused control. SuppressKeyPress stops
            // the handled key from also reaching that control.
            KeyDown += (sender, e) =>
            {
                // Ctrl+N always opens the add dialog. Ctrl+V does so only when the search box
                // lacks focus, so pasting into the search box still works.
                if (e.Control && (e.KeyCode == Keys.N || (e.KeyCode == Keys.V && !search.Focused))) { e.SuppressKeyPress = true; AddDownload(); }
                else if (e.KeyCode == Keys.F1) { OpenDocumentation(); e.SuppressKeyPress = true; }
                else if (e.Control && e.KeyCode == Keys.F) { search.Focus(); e.SuppressKeyPress = true; }
            };
            AllowDrop = true;
            // The Copy effect is set only when the dragged text parses as a URL through TryUrl.
            // Otherwise the effect stays None, and the drop is refused before DragDrop runs.
            DragEnter += (sender, e) => { if (e.Data.GetDataPresent(DataFormats.Text) && DownloadManager.TryUrl((string)e.Data.GetData(DataFormats.Text), out Uri _)) e.Effect = DragDropEffects.Copy; };
            // Passes the dropped text as given. Unlike the clipboard path in AddDownload, it is
            // neither trimmed nor converted to AbsoluteUri here.
            DragDrop += (sender, e) => AddDownload((string)e.Data.GetData(DataFormats.Text));
            // The initial refresh fills the stats, the grid and the empty view before the first
            // timer tick, 500 ms later.
            RefreshView();
        }

        /// <summary>
        /// Lays out a two-column shell: a fixed 222 px sidebar and a fill column. The fill column
        /// holds six rows: header 86, stats 118, toolbar 72, grid (takes the remaining height),
        /// details 84, status 26. Each Controls.Add below targets its row by index in that order.
        /// </summary>
        void BuildInterface()
        {
            var shell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
            shell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 222));
            shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(shell);
            BuildSidebar(shell);

            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(30, 24, 30, 16), RowCount = 6, ColumnCount = 1, Margin = Padding.Empty };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            foreach (int height in new[] { 86, 118, 72 }) root.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 84));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            shell.Controls.Add(root, 1, 0);

            var header = new Panel { Dock = DockStyle.Fill };
            title = Theme.Label("All downloads", 25, Theme.Ink, FontStyle.Bold);
            title.SetBounds(0, 0, 450, 46);
            var subtitle = Theme.Label("Your downloads. Managed with confidence.", 10, Theme.Muted);
            subtitle.SetBounds(2, 47, 530, 25);
            var add = Theme.Button("+   New download", true);
            add.Size = new Size(164, 43);
            add.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            header.Controls.AddRange(new Control[] { title, subtitle, add });
            // A plain Panel does no layout, so on each resize the add button is moved flush to the
            // header's right edge, 10 px from the top.
            header.Resize += (sender, e) => add.Location = new Point(header.Width - add.Width, 10);
            add.Click += (sender, e) => AddDownload();
            root.Controls.Add(header, 0, 0);

            var stats = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, Margin = new Padding(0, 8, 0, 8) };
            for (int column = 0; column < 4; column++) stats.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            // Stat returns only the large value label. These four labels are the ones RefreshView
            // rewrites on every refresh.
            speedValue = Stat(stats, 0, "DOWNLOAD SPEED", "0 B/s", "Across active downloads", Theme.AccentInk);
            activeValue = Stat(stats, 1, "IN PROGRESS", "0", "Files on the move", Theme.Ink);
            completeValue = Stat(stats, 2, "COMPLETED", "0", "Ready when you are", Theme.Green);
            totalValue = Stat(stats, 3, "DOWNLOADED", "0 B", "In your library", Theme.Ink);
            root.Controls.Add(stats, 0, 1);

            var toolbar = new Panel { Dock = DockStyle.Fill };
            var searchBox = new Panel { BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Size = new Size(270, 36), Location = new Point(0, 19) };
            var icon = Theme.Label("⌕", 18, Theme.Muted);
            icon.SetBounds(8, 0, 28, 33);
            search = new TextBox { BorderStyle = BorderStyle.None, Font = Theme.Font(10), BackColor = Color.White, ForeColor = Theme.Ink };
            search.SetBounds(40, 8, 216, 25);
            search.AccessibleName = "Search downloads";
            // Filtering is live: every change to the search text re-runs RefreshView, including
            // the Clear calls made after adding a download.
            search.TextChanged += (sender, e) => RefreshView();
            searchBox.Controls.AddRange(new Control[] { icon, search });
            var searchHint = Theme.Label("Search files or URLs  ·  Ctrl+F", 9, Theme.Muted);
            searchHint.SetBounds(40, 8, 218, 22);
            searchHint.Click += (sender, e) => search.Focus();
            searchBox.Controls.Add(searchHint);
            // The hint label sits on top of the text box as a placeholder. It comes back only when
            // the box is empty and unfocused: on focus loss, or when an add clears the search.
            searchHint.BringToFront();
            search.GotFocus += (sender, e) => searchHint.Visible = false;
            search.LostFocus += (sender, e) => searchHint.Visible = search.Text.Length == 0;
            // Covers text changes made while the box is unfocused, such as search.Clear after an
            // add, so the placeholder returns once the box is empty.
            search.TextChanged += (sender, e) => { if (!search.Focused) searchHint.Visible = search.Text.Length == 0; };
            var pauseAll = Theme.Button("Pause all");
            pauseAll.Width = 102; pauseAll.Top = 18; pauseAll.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            var resumeAll = Theme.Button("Resume all");
            resumeAll.Width = 112; resumeAll.Top = 18; resumeAll.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            pauseAll.Click += (c, e) =>
            {
                // Only Queued and Downloading items are paused. The loop runs over a ToList copy,
                // so changes Pause makes to item states cannot disturb the enumeration.
                foreach (var item in manager.Library.Items.Where(i => i.State == DownloadState.Queued || i.State == DownloadState.Downloading).ToList()) manager.Pause(item);
                RefreshView();
            };
            resumeAll.Click += (c, e) =>
            {
                // Failed items are resumed together with paused ones, so this button also retries
                // every failed download.
                foreach (var item in manager.Library.Items.Where(i => i.State == DownloadState.Paused || i.State == DownloadState.Failed).ToList()) manager.Resume(item);
                RefreshView();
            };
            countLabel = Theme.Label("0 files", 9, Theme.Muted);
            countLabel.Top = 24; countLabel.Width = 100;
            toolbar.Controls.AddRange(new Control[] { searchBox, countLabel, pauseAll, resumeAll });
            // Keeps both buttons right-aligned with a 10 px gap, and puts the count 335 px from
            // the right edge but never left of 285, past the 270 px search box. Example: width 900
            // puts resumeAll at 788, pauseAll at 676 and the count at 565.
            toolbar.Resize += (c, e) => { resumeAll.Left = toolbar.Width - 112; pauseAll.Left = toolbar.Width - 224; countLabel.Left = Math.Max(285, toolbar.Width - 335); };
            root.Controls.Add(toolbar, 0, 2);

            // The card holds both the grid and the empty view, each docked to fill. RefreshView
            // toggles the empty view's visibility so it covers the grid when no rows match.
            var panel = new Card { Dock = DockStyle.Fill, Padding = new Padding(1), Margin = Padding.Empty };
            grid = new DownloadGrid
            {
                Dock = DockStyle.Fill, BackgroundColor = Color.White, BorderStyle = BorderStyle.None,
                AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
                ReadOnly = true, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false, AutoGenerateColumns = false, EnableHeadersVisualStyles = false,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None, GridColor = Color.FromArgb(248, 246, 240),
                RowTemplate = { Height = 68 }, ColumnHeadersHeight = 42,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing
            };
            grid.DefaultCellStyle = new DataGridViewCellStyle
            {
                Font = Theme.Font(10), ForeColor = Theme.Ink, BackColor = Color.White,
                SelectionBackColor = Color.FromArgb(255, 251, 239), SelectionForeColor = Theme.Ink,
                Padding = new Padding(12, 0, 4, 0)
            };
            grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                Font = Theme.Font(8, FontStyle.Bold), ForeColor = Theme.Muted,
                BackColor = Color.FromArgb(254, 253, 251), Padding = new Padding(12, 0, 0, 0),
                SelectionBackColor = Color.FromArgb(254, 253, 251)
            };
            // Fill weights 38, 13, 24, 13, 12 and 25 (125 in total) share the free width
            // proportionally, so the file name column gets about 30%. Each column has a minimum
            // width.
            AddColumn("File", "FILE NAME", 38, 195);
            AddColumn("Size", "SIZE", 13, 85);
            AddColumn("Progress", "PROGRESS", 24, 150);
            AddColumn("Speed", "SPEED", 13, 90);
            AddColumn("Eta", "TIME LEFT", 12, 80);
            AddColumn("Security", "SECURITY", 25, 180);
            // Only the progress column is custom-drawn. PaintCell ignores every other cell and
            // header.
            grid.CellPainting += PaintCell;
            grid.SelectionChanged += (sender, e) => RefreshSelection();
            grid.CellDoubleClick += (sender, e) => { if (e.RowIndex >= 0) OpenSelected(); };
            // The tooltip shows the error if there is one, otherwise the URL, followed by the
            // security summary and message.
            grid.CellToolTipTextNeeded += (sender, e) => { if (e.RowIndex >= 0 && grid.Rows[e.RowIndex].Tag is DownloadItem item) e.ToolTipText = (item.Error ?? item.Url) + "\n" + FileSecurity.Summary(item) + "\n" + item.SecurityMessage; };
            var menu = new ContextMenuStrip(components);
            menu.Items.Add("Pause", null, (c, e) => ApplySelected(manager.Pause));
            menu.Items.Add("Resume / retry", null, (c, e) => ApplySelected(manager.Resume));
            menu.Items.Add("Open file", null, (c, e) => OpenSelected());
            // The using block disposes the dialog after its modal run. Nothing happens when no row
            // is selected.
            menu.Items.Add("Security details / verify SHA-256", null, (c, e) => { var selected = Selected(); if (selected != null) using (var dialog = new SecurityDetailsDialog(manager, selected)) dialog.ShowDialog(this); });
            menu.Items.Add("Show in folder", null, (c, e) => RevealSelected());
            menu.Items.Add("Copy download URL", null, (c, e) => { var item = Selected(); if (item != null) SafeAction(() => Clipboard.SetText(item.Url)); });
            menu.Items.Add("Remove from list", null, (c, e) => ApplySelected(manager.Remove));
            grid.ContextMenuStrip = menu;
            // Menu actions act on CurrentRow through Selected. Moving the current cell on
            // right-click makes them apply to the row that was clicked rather than the previous
            // selection.
            grid.CellMouseDown += (sender, e) => { if (e.Button == MouseButtons.Right && e.RowIndex >= 0) grid.CurrentCell = grid.Rows[e.RowIndex].Cells[0]; };
            panel.Controls.Add(grid);
            // Clicking the empty view opens the add dialog.
            empty = new EmptyView { Dock = DockStyle.Fill, Cursor = Cursors.Hand };
            empty.Click += (c, e) => AddDownload();
            panel.Controls.Add(empty);
            root.Controls.Add(panel, 0, 3);

            var details = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0, 12, 0, 0) };
            detailName = Theme.Label("Everything in one place", 10, Theme.Ink, FontStyle.Bold);
            detailName.SetBounds(0, 3, 400, 25);
            detailPath = Theme.Label("Select a file to see its details.", 9, Theme.Muted);
            detailPath.SetBounds(0, 29, 400, 25);
            detailPath.AutoEllipsis = true;
            pauseButton = Theme.Button("Pause");
            resumeButton = Theme.Button("Resume");
            openButton = Theme.Button("Open file");
            removeButton = Theme.Button("Remove");
            // The width of 372 fits four buttons of 86 px, each with a 7 px right margin: 4 × 93 =
            // 372.
            var actions = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Size = new Size(372, 44), Top = 10, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            foreach (var button in new[] { pauseButton, resumeButton, openButton, removeButton })
            {
                button.Width = 86;
                button.Margin = new Padding(0, 0, 7, 0);
                actions.Controls.Add(button);
            }
            details.Controls.AddRange(new Control[] { detailName, detailPath, actions });
            // Keeps the actions pinned right and gives both detail labels the remaining width
            // minus an 18 px gap, but never less than 140 px.
            details.Resize += (c, e) => { actions.Left = details.Width - actions.Width; detailName.Width = detailPath.Width = Math.Max(140, details.Width - actions.Width - 18); };
            pauseButton.Click += (c, e) => ApplySelected(manager.Pause);
            resumeButton.Click += (c, e) => ApplySelected(manager.Resume);
            openButton.Click += (c, e) => OpenSelected();
            removeButton.Click += (c, e) => ApplySelected(manager.Remove);
            root.Controls.Add(details, 0, 4);
            // Filled by RefreshView with either the manager's storage error or a one-line queue
            // summary.
            statusLabel = Theme.Label("", 8, Theme.Muted);
            statusLabel.Dock = DockStyle.Fill;
            root.Controls.Add(statusLabel, 0, 5);
        }

        /// <summary>
        /// Builds the dark sidebar: logo and wordmark, five filter buttons stacked 54 px apart from
        /// y = 155, and a footer docked at the bottom with the concurrency picker, the folder
        /// button and the help button.
        /// </summary>
        void BuildSidebar(TableLayoutPanel shell)
        {
            var sidebar = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(48, 41, 20), Margin = Padding.Empty };
            shell.Controls.Add(sidebar, 0, 0);
            var badge = new PictureBox { Image = Brand.Logo, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent };
            badge.SetBounds(22, 25, 54, 54);
            var wordmark = Theme.Label("MELVOLIN", 26, Color.White, FontStyle.Bold);
            wordmark.SetBounds(84, 24, 125, 50);
            var tagline = Theme.Label("SECURE DOWNLOAD AGENT", 7, Color.FromArgb(181, 171, 139), FontStyle.Bold);
            tagline.SetBounds(26, 91, 185, 24);
            sidebar.Controls.AddRange(new Control[] { badge, wordmark, tagline });
            int y = 155;
            // These names are the filter keys. They must match the cases in Matches and the
            // default "All downloads" used for filter.
            string[] names = { "All downloads", "In progress", "Completed", "Paused", "Failed" };
            foreach (var name in names)
            {
                var button = new Button
                {
                    Text = name, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(14, 0, 0, 0),
                    FlatStyle = FlatStyle.Flat, ForeColor = Color.FromArgb(198, 189, 159), BackColor = sidebar.BackColor,
                    Font = Theme.Font(10), Cursor = Cursors.Hand
                };
                button.FlatAppearance.BorderSize = 0;
                button.FlatAppearance.MouseOverBackColor = Color.FromArgb(72, 64, 38);
                button.SetBounds(14, y, 194, 46);
                y += 54;
                // Each button captures its own name, because the foreach variable is fresh on each
                // iteration. A click sets the filter and redraws.
                button.Click += (c, e) => { filter = name; RefreshView(); };
                // Dictionary.Add throws on a repeated key, so the names must stay unique.
                navigation.Add(name, button);
                sidebar.Controls.Add(button);
            }
            var footer = new Panel { Height = 226, Dock = DockStyle.Bottom, Padding = new Padding(24), BackColor = Color.FromArgb(56, 49, 24) };
            var queueHeader = Theme.Label("YOUR QUEUE, YOUR PACE", 8, Color.FromArgb(192, 182, 149), FontStyle.Bold);
            queueHeader.SetBounds(24, 16, 185, 25);
            var queueCaption = Theme.Label("Simultaneous downloads", 9, Color.FromArgb(232, 226, 205));
            queueCaption.SetBounds(24, 48, 185, 25);
            var concurrency = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Font(10), BackColor = Color.White };
            concurrency.SetBounds(24, 80, 172, 30);
            // Produces eight entries, "1 file at a time" through "8 files at a time". Entry i - 1
            // stands for i parallel downloads.
            concurrency.Items.AddRange(Enumerable.Range(1, 8).Select(i => i + (i == 1 ? " file at a time" : " files at a time")).ToArray());
            // Maps the stored count to an index, for example 3 to index 2. The stored value must
            // lie between 1 and 8, or the setter throws.
            concurrency.SelectedIndex = manager.Library.ParallelDownloads - 1;
            // Saves the new limit, then pumps at once, so a raised limit starts queued downloads
            // without waiting for the next tick.
            concurrency.SelectedIndexChanged += (sender, e) => { manager.Library.ParallelDownloads = concurrency.SelectedIndex + 1; manager.Save(); manager.Pump(); };
            var choose = Theme.Button("Download folder  ↗");
            choose.SetBounds(24, 130, 172, 37);
            choose.BackColor = Color.FromArgb(73, 64, 36);
            choose.ForeColor = Color.FromArgb(243, 236, 214);
            choose.FlatAppearance.BorderSize = 0;
            // Creates the folder first so explorer opens an existing path. The quotes keep paths
            // with spaces as one argument.
            choose.Click += (c, e) => SafeAction(() => { System.IO.Directory.CreateDirectory(manager.Library.Folder); Process.Start("explorer.exe", "\"" + manager.Library.Folder + "\""); });
            var help = Theme.Button("Documentation (F1)");
            help.SetBounds(24, 177, 172, 32);
            help.AccessibleName = "Open documentation";
            help.Click += (c, e) => OpenDocumentation();
            footer.Controls.AddRange(new Control[] { queueHeader, queueCaption, concurrency, choose, help });
            sidebar.Controls.Add(footer);
        }

        /// <summary>
        /// Searches from the application base directory upward, through at most six directories
        /// (the base and five parents), stopping early at the root. At each level it tries two
        /// relative paths and returns the first that exists. If none exists it throws
        /// FileNotFoundException, which OpenDocumentation shows through SafeAction.
        /// </summary>
        internal static string FindDocumentation()
        {
            var directory = new System.IO.DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            for (int level = 0; directory != null && level < 6; level++, directory = directory.Parent)
            {
                foreach (string relative in new[] { "Documentation/index.html", "Documentation/site/index.html" })
                {
                    // The relative paths are written with '/'; this swaps in the platform's
                    // separator before combining.
                    string path = System.IO.Path.Combine(directory.FullName, relative.Replace('/', System.IO.Path.DirectorySeparatorChar));
                    if (System.IO.File.Exists(path)) return path;
                }
            }
            throw new System.IO.FileNotFoundException("Offline documentation is missing. Run the current MELVOLIN setup to repair the installation.");
        }
        void OpenDocumentation()
        {
            // UseShellExecute lets the shell open the HTML file with its registered handler. A
            // missing file surfaces as a message box.
            SafeAction(() => Process.Start(new ProcessStartInfo(FindDocumentation()) { UseShellExecute = true }));
        }

        /// <summary>
        /// Builds one stat card in the given column. Outer edges get no margin and inner edges get
        /// 7 px, so neighbouring cards sit 14 px apart. It returns the value label so the caller
        /// can update it later.
        /// </summary>
        Label Stat(TableLayoutPanel parent, int column, string caption, string value, string hint, Color color)
        {
            var card = new Card { Dock = DockStyle.Fill, Margin = new Padding(column == 0 ? 0 : 7, 0, column == 3 ? 0 : 7, 0) };
            var top = Theme.Label(caption, 8, Theme.Muted, FontStyle.Bold);
            top.SetBounds(17, 10, 165, 23);
            top.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            var number = Theme.Label(value, 23, color, FontStyle.Bold);
            number.SetBounds(15, 31, 170, 39);
            number.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            var note = Theme.Label(hint, 8, Theme.Muted);
            note.SetBounds(17, 74, 165, 20);
            note.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            card.Controls.AddRange(new Control[] { top, number, note });
            parent.Controls.Add(card, column, 0);
            return number;
        }
        /// <summary>
        /// Columns are not sortable, so row order stays the filtered library order. RefreshView's
        /// index-by-index comparison of rows to items depends on that.
        /// </summary>
        void AddColumn(string name, string caption, int weight, int minimum)
        {
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = name, HeaderText = caption, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                FillWeight = weight, MinimumWidth = minimum, SortMode = DataGridViewColumnSortMode.NotSortable
            });
        }
        /// <summary>
        /// With no URL given, it pre-fills from the clipboard, but only when the trimmed text
        /// parses as a URL, and then in AbsoluteUri form. An ExternalException from a busy
        /// clipboard is ignored and the dialog opens empty.
        /// </summary>
        void AddDownload(string url = null)
        {
            if (url == null)
            {
                try
                {
                    if (Clipboard.ContainsText() && DownloadManager.TryUrl(Clipboard.GetText().Trim(), out Uri parsed)) url = parsed.AbsoluteUri;
                }
                catch (System.Runtime.InteropServices.ExternalException) { }
            }
            using (var add = new AddDownloadDialog(manager, url))
            {
                // After a confirmed add, it switches to "All downloads" and clears the search so
                // the new item is visible. The Clear raises TextChanged and refreshes too.
                if (add.ShowDialog(this) == DialogResult.OK) { filter = "All downloads"; search.Clear(); RefreshView(); }
            }
        }
        /// <summary>
        /// Search is checked first: an empty box passes; otherwise the text must occur, ignoring
        /// case, in the file name or the URL. Then the filter is applied. "In progress" covers
        /// Downloading and Queued but not Checking, so an item being checked appears only under
        /// "All downloads".
        /// </summary>
        bool Matches(DownloadItem item)
        {
            if (search.Text.Length > 0 && item.FileName.IndexOf(search.Text, StringComparison.OrdinalIgnoreCase) < 0 && item.Url.IndexOf(search.Text, StringComparison.OrdinalIgnoreCase) < 0) return false;
            switch (filter)
            {
                case "In progress": return item.State == DownloadState.Downloading || item.State == DownloadState.Queued;
                case "Completed": return item.State == DownloadState.Completed;
                case "Paused": return item.State == DownloadState.Paused;
                case "Failed": return item.State == DownloadState.Failed;
                default: return true;
            }
        }
        void RefreshView()
        {
            var items = manager.Library.Items;
            title.Text = filter;
            foreach (var pair in navigation)
            {
                bool selected = pair.Key == filter;
                pair.Value.BackColor = selected ? Theme.Accent : Color.FromArgb(48, 41, 20);
                pair.Value.ForeColor = selected ? Theme.Ink : Color.FromArgb(198, 189, 159);
            }
            // Speed is summed over all items, not only the visible ones.
            speedValue.Text = Theme.Bytes(items.Sum(i => i.Speed)) + "/s";
            // This counts Downloading and Checking, unlike the "In progress" filter. The "00"
            // format pads to two digits: 3 shows as "03", while 120 stays "120".
            activeValue.Text = items.Count(i => i.State == DownloadState.Downloading || i.State == DownloadState.Checking).ToString("00");
            completeValue.Text = items.Count(i => i.State == DownloadState.Completed).ToString("00");
            totalValue.Text = Theme.Bytes(items.Sum(i => i.Received));
            var visible = items.Where(Matches).ToList();
            // Rows are rebuilt only when the count differs or a row at the same index holds a
            // different item. Otherwise only the cell values change, which keeps the current row
            // and scroll position steady between ticks.
            if (grid.Rows.Count != visible.Count || visible.Where((item, index) => index < grid.Rows.Count && grid.Rows[index].Tag != item).Any())
            {
                // The selected item is taken before Rows.Clear and restored by reference
                // afterwards, so the selection survives a rebuild when the item is still visible.
                var selected = Selected();
                grid.Rows.Clear();
                foreach (var item in visible) grid.Rows[grid.Rows.Add()].Tag = item;
                if (selected != null)
                    foreach (DataGridViewRow row in grid.Rows)
                        if (row.Tag == selected) { grid.CurrentCell = row.Cells[0]; break; }
            }
            // The progress cell's value is only the state name. PaintCell draws over it by reading
            // the item directly.
            foreach (DataGridViewRow row in grid.Rows)
            {
                var item = (DownloadItem)row.Tag;
                row.Cells[0].Value = item.FileName;
                row.Cells[1].Value = Theme.Bytes(item.Total);
                row.Cells[2].Value = item.State.ToString();
                // Shows a dash unless the item is downloading at a positive speed.
                row.Cells[3].Value = item.State == DownloadState.Downloading && item.Speed > 0 ? Theme.Bytes(item.Speed) + "/s" : "—";
                row.Cells[4].Value = Eta(item);
                row.Cells[5].Value = FileSecurity.Summary(item);
            }
            // Forces a repaint so progress bars update even when no cell value changed.
            grid.Invalidate();
            empty.Visible = visible.Count == 0;
            if (empty.Visible)
            {
                // Tells apart an empty library and a library whose items are all filtered out.
                empty.Heading = items.Count == 0 ? "Your next download starts here" : "All clear here";
                empty.Description = items.Count == 0 ? "Click here or use New download to add a link.\nYou can also drop a download URL into this window." : "No files match this view. Try another filter or add a new download.";
                empty.Invalidate();
            }
            countLabel.Text = visible.Count + (visible.Count == 1 ? " file" : " files");
            statusLabel.ForeColor = manager.StorageError == null ? Theme.Muted : Color.Firebrick;
            // A storage error replaces the whole status line and turns it red.
            statusLabel.Text = manager.StorageError ?? "●  " + (manager.ActiveCount > 0 ? "Downloading" : "Ready") + "    ·    " + items.Count(i => i.State == DownloadState.Queued) + " queued    ·    HTTP / HTTPS    ·    Ctrl+N to add a link";
            // Runs after the rows are updated, since state changes this tick can change which
            // action buttons are enabled.
            RefreshSelection();
        }
        /// <summary>
        /// Returns a dash unless the item is downloading at a positive speed and either has a known
        /// total or is HLS with positive progress. These checks also rule out a zero divisor.
        /// Example: total 100 MB, received 40 MB, speed 2 MB/s gives 30 s, shown as "0m 30s". For
        /// HLS with an unknown total, 30 MB received at fraction 0.25 means 90 MB remain.
        /// </summary>
        static string Eta(DownloadItem item)
        {
            if (item.State != DownloadState.Downloading || item.Speed <= 0 || (item.Total < 0 && (!item.IsHls || item.ProgressFraction <= 0))) return "—";
            double remaining = Math.Max(0, item.Total >= 0
                ? (item.Total - item.Received) / item.Speed
                : item.Received * (1 / item.ProgressFraction - 1) / item.Speed);
            // Values above 86400 s are capped as text. That keeps the "h" hour component, which
            // only covers 0 to 23, meaningful. Example: 5400 s shows as "1h 30m".
            if (remaining > 86400) return "> 1 day";
            var time = TimeSpan.FromSeconds(remaining);
            return time.TotalHours >= 1 ? time.ToString("h\\h\\ mm\\m") : time.ToString("m\\m\\ ss\\s");
        }
        /// <summary>
        /// Draws only progress cells in data rows: background, then the state with a percentage in
        /// the state's colour, then a 4 px track with a fill proportional to ProgressFraction.
        /// Handled suppresses the default text.
        /// </summary>
        void PaintCell(object sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex != 2 || !(grid.Rows[e.RowIndex].Tag is DownloadItem item)) return;
            e.PaintBackground(e.ClipBounds, true);
            var accent = item.State == DownloadState.Completed ? Theme.Green : item.State == DownloadState.Failed ? Color.FromArgb(208, 74, 85) : item.State == DownloadState.Paused ? Color.FromArgb(187, 134, 50) : Theme.Accent;
            var bounds = e.CellBounds;
            // A percentage appears only when there is a positive total, or an HLS stream with a
            // known duration. Example: fraction 0.456 shows as "  46%".
            string percent = item.Total > 0 || (item.IsHls && item.StreamDurationSeconds > 0) ? "  " + (item.ProgressFraction * 100).ToString("0") + "%" : "";
            using (var regular = Theme.Font(9))
                TextRenderer.DrawText(e.Graphics, item.State + percent, regular, new Rectangle(bounds.X + 12, bounds.Y + 12, bounds.Width - 20, 22), accent, TextFormatFlags.EndEllipsis);
            var bar = new Rectangle(bounds.X + 13, bounds.Y + 42, bounds.Width - 28, 4);
            using (var track = new SolidBrush(Theme.Border)) e.Graphics.FillRectangle(track, bar);
            // The fill width is truncated to whole pixels. Example: a 120 px bar at fraction 0.5
            // fills 60 px.
            using (var fill = new SolidBrush(accent)) e.Graphics.FillRectangle(fill, bar.X, bar.Y, (int)(bar.Width * item.ProgressFraction), 4);
            e.Handled = true;
        }
        /// <summary>
        /// Returns null while the grid is not yet built or no row is current.
        /// </summary>
        DownloadItem Selected() => grid == null || grid.CurrentRow == null ? null : grid.CurrentRow.Tag as DownloadItem;
        /// <summary>
        /// The early return covers calls that arrive before the detail buttons exist.
        /// </summary>
        void RefreshSelection()
        {
            if (pauseButton == null) return;
            var item = Selected();
            pauseButton.Enabled = item != null && (item.State == DownloadState.Downloading || item.State == DownloadState.Queued);
            resumeButton.Enabled = item != null && (item.State == DownloadState.Paused || item.State == DownloadState.Failed);
            resumeButton.Text = item != null && item.State == DownloadState.Failed ? "Retry" : "Resume";
            openButton.Enabled = item != null && item.State == DownloadState.Completed;
            // Removal is blocked while an item is Downloading or Checking.
            removeButton.Enabled = item != null && item.State != DownloadState.Downloading && item.State != DownloadState.Checking;
            detailName.Text = item == null ? "Everything in one place" : item.FileName;
            // The detail line takes the first available of these: error, then security summary for
            // Completed or Checking items, then stream status, then the paused-HLS note, then
            // received bytes with the path.
            detailPath.Text = item == null ? "Select a file to see its details." : item.Error ?? (item.State == DownloadState.Completed || item.State == DownloadState.Checking ? FileSecurity.Summary(item) : null) ?? item.StreamStatus ?? (item.IsHls && item.State == DownloadState.Paused ? "HLS video paused. Resume restarts playlist assembly." : Theme.Bytes(item.Received) + "  ·  " + item.FilePath);
            detailPath.ForeColor = item != null && item.Error != null ? Color.Firebrick : Theme.Muted;
        }
        /// <summary>
        /// Runs the action on the selected item and shows any exception. It then saves and
        /// refreshes whether or not the action succeeded.
        /// </summary>
        void ApplySelected(Action<DownloadItem> action)
        {
            var item = Selected(); if (item == null) return;
            SafeAction(() => action(item)); manager.Save(); RefreshView();
        }
        /// <summary>
        /// Security is re-checked before opening. Because the await can outlast the window, it
        /// checks closing and IsDisposed afterwards. All exceptions are caught and shown here, so
        /// none escape this async void method.
        /// </summary>
        async void OpenSelected()
        {
            var item = Selected();
            if (item == null || item.State != DownloadState.Completed) return;
            try
            {
                await manager.RecheckSecurityAsync(item);
                if (closing || IsDisposed) return;
                RefreshView();
                // When CanOpen rejects the file, the security message or summary is shown and
                // nothing is launched.
                if (!FileSecurity.CanOpen(item))
                {
                    MessageBox.Show(this, item.SecurityMessage ?? FileSecurity.Summary(item), "Open file blocked", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Checking existence first gives a plain message when the file was moved or
                // deleted after completing.
                if (!System.IO.File.Exists(item.FilePath)) throw new System.IO.FileNotFoundException("This file has been moved or deleted.");
                Process.Start(new ProcessStartInfo(item.FilePath) { UseShellExecute = true });
            }
            catch (Exception failure) { MessageBox.Show(this, failure.Message, "MELVOLIN", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
        /// <summary>
        /// If the file exists, explorer opens with it selected. Otherwise explorer opens the file's
        /// directory.
        /// </summary>
        void RevealSelected()
        {
            var item = Selected(); if (item == null) return;
            SafeAction(() => Process.Start("explorer.exe", System.IO.File.Exists(item.FilePath) ? "/select,\"" + item.FilePath + "\"" : "\"" + System.IO.Path.GetDirectoryName(item.FilePath) + "\""));
        }
        /// <summary>
        /// Runs the action and turns any exception into an informational message box instead of
        /// letting it propagate.
        /// </summary>
        void SafeAction(Action action)
        {
            try { action(); }
            catch (Exception failure) { MessageBox.Show(this, failure.Message, "MELVOLIN", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        }
        /// <summary>
        /// Closing runs in two passes. The first pass cancels the close, disables the window, stops
        /// the timer and awaits the manager's shutdown, then enables the window and calls Close
        /// again, since a disabled window may ignore Close. That second call gets past the check
        /// below because canClose is now set. The closing flag makes any extra
        /// close requests during the wait return without starting a second shutdown.
        /// </summary>
        async void ClosingWindow(object sender, FormClosingEventArgs e)
        {
            if (canClose) return;
            e.Cancel = true;
            if (closing) return;
            closing = true;
            Enabled = false;
            // Stopping the timer keeps ticks from pumping new downloads, saving or refreshing
            // while the manager shuts down.
            refreshTimer.Stop();
            await manager.StopAsync();
            canClose = true;
            Enabled = true;
            Close();
        }

        /// <summary>
        /// Handles a download request from the browser. Work is marshalled onto the UI thread with
        /// BeginInvoke, and the returned task completes there. If the window is closing or
        /// disposed, the task completes at once with an error.
        /// </summary>
        internal Task<BrowserReply> ReceiveBrowserDownload(BrowserDownloadRequest request)
        {
            var result = new TaskCompletionSource<BrowserReply>();
            if (IsDisposed || closing)
            {
                result.SetResult(new BrowserReply { error = "MELVOLIN is closing. Try again after it exits." });
                return result.Task;
            }
            try
            {
                // BeginInvoke throws InvalidOperationException when the window handle is
                // unavailable. The outer catch turns that into an error reply.
                BeginInvoke((Action)(() =>
                {
                    try
                    {
                        // closing is checked again because the window may start closing between
                        // queuing this work and running it.
                        if (closing) throw new InvalidOperationException("MELVOLIN is closing. Try again.");
                        request.Validate(); string risk = FileSecurity.LinkWarnings(request.Url, request.SafeFileName());
                        // A risky link that is not yet approved is answered with the warnings and
                        // requiresApproval, and nothing is added. The same request can return with
                        // RiskApproved set.
                        if (risk.Length > 0 && !request.RiskApproved)
                            result.TrySetResult(new BrowserReply { requiresApproval = true, warnings = risk, error = "Confirm this download in the MELVOLIN extension toolbar." });
                        else
                        {
                            // The HLS flag is set only when the request's action is exactly
                            // "downloadHls". The expected SHA-256 and the approval flag are passed
                            // through to the manager.
                            var item = manager.Add(request.Url, manager.Library.Folder, request.SafeFileName(), true, request.Referrer, request.UserAgent, request.Action == "downloadHls", request.ExpectedSha256, request.RiskApproved);
                            // The view is reset to "All downloads" with an empty search so the new
                            // item shows, and the window is restored if minimized.
                            filter = "All downloads"; search.Clear(); RefreshView();
                            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                            result.TrySetResult(new BrowserReply { ok = true, fileName = item.FileName });
                        }
                    }
                    catch (Exception failure) { result.TrySetResult(new BrowserReply { error = failure.Message }); }
                }));
            }
            catch (InvalidOperationException)
            {
                result.TrySetResult(new BrowserReply { error = "MELVOLIN is unavailable. Reopen it and try again." });
            }
            return result.Task;
        }

        /// <summary>
        /// Disposing components also disposes the refresh timer and the grid's context menu
        /// registered in it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the components container used by the timer and the context menu. The other
        /// values set here are overwritten by the constructor.
        /// </summary>
        void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(800, 450);
            Text = "Form1";
        }
    }
}
