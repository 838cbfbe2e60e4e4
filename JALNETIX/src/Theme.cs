using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace JALNETIX
{
    /// <summary>
    /// The brand's fonts and colours, the same as the setup window's.
    /// </summary>
    static class Theme
    {
        public static readonly Color Background = Color.FromArgb(252, 251, 246);
        public static readonly Color Ink = Color.FromArgb(45, 40, 28);
        public static readonly Color Muted = Color.FromArgb(138, 129, 99);
        public static readonly Color Accent = Color.FromArgb(255, 221, 85);
        public static readonly Color AccentInk = Color.FromArgb(150, 112, 0);
        public static readonly Color Green = Color.FromArgb(46, 125, 80);
        public static readonly Color Border = Color.FromArgb(242, 238, 225);

        public static Font Font(float size, FontStyle style = FontStyle.Regular) => new Font("Segoe UI", size, style);

        public static Label Label(string text, float size, Color color, FontStyle style = FontStyle.Regular) => new Label { Text = text, Font = Font(size, style), ForeColor = color };

        public static Button Button(string text, bool primary = false) => new Button
        {
            Text = text, FlatStyle = FlatStyle.Flat, BackColor = primary ? Accent : Color.White, ForeColor = Ink,
            Font = Font(9, FontStyle.Bold), Cursor = Cursors.Hand, FlatAppearance = { BorderColor = Border }
        };

        /// <summary>
        /// A fixed dialog in the brand's look, laid out in 96-DPI units like the main window.
        /// </summary>
        public static void Dialog(Form form, string title, Size size)
        {
            form.Text = title;
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = form.MinimizeBox = form.ShowInTaskbar = false;
            form.StartPosition = FormStartPosition.CenterParent;
            form.AutoScaleMode = AutoScaleMode.Dpi;
            form.AutoScaleDimensions = new SizeF(96F, 96F);
            form.ClientSize = size;
            form.Font = Font(10);
            form.BackColor = Background;
        }

        /// <summary>
        /// Binary units with at most one decimal, e.g. "0 B" or "1.5 MB". A negative count is an
        /// unknown size.
        /// </summary>
        public static string Bytes(long count)
        {
            if (count < 0) return "—";
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double value = count;
            int unit = 0;
            for (; value >= 1024 && unit < units.Length - 1; unit++) value /= 1024;
            return value.ToString(unit == 0 ? "0" : "0.#") + " " + units[unit];
        }
    }

    /// <summary>
    /// The placeholder art embedded from Brand/, shared with the setup.
    /// </summary>
    static class Brand
    {
        static Image logo;

        public static Icon CreateIcon()
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("MELVOLIN.App.ico")) return new Icon(stream);
        }

        /// <summary>
        /// Copied into a new Bitmap, because GDI+ needs the source stream for the image's lifetime.
        /// </summary>
        public static Image Logo
        {
            get
            {
                if (logo == null)
                    using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("MELVOLIN.Logo.png"))
                    using (var image = Image.FromStream(stream)) logo = new Bitmap(image);
                return logo;
            }
        }
    }

    /// <summary>
    /// A white panel with a one-pixel border, for the stats and the list.
    /// </summary>
    class Card : Panel
    {
        public Card()
        {
            BackColor = Color.White;
            ResizeRedraw = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var pen = new Pen(Theme.Border)) e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
    }

    /// <summary>
    /// Double-buffered, so the 500 ms refresh doesn't flicker.
    /// </summary>
    class DownloadGrid : DataGridView
    {
        public DownloadGrid() { DoubleBuffered = true; }
    }

    /// <summary>
    /// Covers the grid when no rows match, with a heading and a description in its centre.
    /// </summary>
    class EmptyView : Control
    {
        public string Heading { get; set; }
        public string Description { get; set; }

        public EmptyView()
        {
            BackColor = Color.White;
            DoubleBuffered = true;
            ResizeRedraw = true;
        }

        /// <summary>
        /// It shares its parent with the grid and has to lie on top of it.
        /// </summary>
        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            BringToFront();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            int middle = Height / 2;
            using (var heading = Theme.Font(16, FontStyle.Bold))
                TextRenderer.DrawText(e.Graphics, Heading, heading, new Rectangle(0, middle - 44, Width, 36), Theme.Ink, TextFormatFlags.HorizontalCenter | TextFormatFlags.Bottom);
            using (var description = Theme.Font(10))
                TextRenderer.DrawText(e.Graphics, Description, description, new Rectangle(0, middle, Width, 60), Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak);
        }
    }
}
