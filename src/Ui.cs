using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Drasaza
{
    /// <summary>
    /// Palette of the light and dark themes, the theme switch and the factories every screen
    /// builds its controls with.
    /// </summary>
    internal static class Ui
    {
        // One colour per role, in the order of Roles: blue, ink, muted, line, surface, raised,
        // hover, tint, paper, green, amber, red. No colour appears twice in either theme, so
        // ThemedColor can tell a colour's role from the colour alone.
        private static readonly Color[] Light =
        {
            Color.FromArgb(52, 110, 230), Color.FromArgb(28, 28, 33), Color.FromArgb(112, 114, 124),
            Color.FromArgb(226, 226, 231), Color.FromArgb(255, 255, 255), Color.FromArgb(251, 251, 252),
            Color.FromArgb(238, 240, 245), Color.FromArgb(233, 240, 253), Color.FromArgb(245, 245, 247),
            Color.FromArgb(32, 146, 101), Color.FromArgb(196, 128, 20), Color.FromArgb(214, 64, 69)
        };
        private static readonly Color[] Dark =
        {
            Color.FromArgb(104, 158, 255), Color.FromArgb(236, 236, 241), Color.FromArgb(152, 152, 164),
            Color.FromArgb(62, 62, 71), Color.FromArgb(30, 30, 35), Color.FromArgb(38, 38, 44),
            Color.FromArgb(50, 50, 58), Color.FromArgb(31, 43, 66), Color.FromArgb(22, 22, 26),
            Color.FromArgb(80, 200, 150), Color.FromArgb(236, 176, 80), Color.FromArgb(240, 110, 115)
        };
        /// <summary>
        /// The Tag names a control may carry to take a palette role on ApplyTheme.
        /// </summary>
        private static readonly string[] Roles = { "blue", "ink", "muted", "line", "surface", "raised", "hover", "tint", "paper", "green", "amber", "red" };

        private static string Preference => Path.Combine(Environment.GetEnvironmentVariable("DRASAZA_DATA_DIR") is string directory && !string.IsNullOrWhiteSpace(directory)
            ? directory : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Drasaza"), "theme.txt");

        /// <summary>
        /// Read once at start-up. A missing or unreadable preference means the light theme; only
        /// the exact text "dark" chooses the dark one.
        /// </summary>
        internal static bool IsDark { get; private set; } = Saved();

        internal static event EventHandler ThemeChanged;

        private static bool Saved()
        {
            try { return File.ReadAllText(Preference).Trim() == "dark"; }
            catch { return false; }
        }

        private static Color[] Palette => IsDark ? Dark : Light;
        internal static Color Blue => Palette[0];
        internal static Color Ink => Palette[1];
        internal static Color Muted => Palette[2];
        internal static Color Line => Palette[3];
        internal static Color Surface => Palette[4];
        internal static Color Raised => Palette[5];
        internal static Color Hover => Palette[6];
        internal static Color Tint => Palette[7];
        internal static Color Paper => Palette[8];
        internal static Color Green => Palette[9];
        internal static Color Amber => Palette[10];
        internal static Color Red => Palette[11];

        /// <summary>
        /// Switches the theme, re-themes every open form and then tells the subscribers. With
        /// remember the choice is saved; the result is false, instead of an exception, when it
        /// cannot be saved (the theme still changes for this session).
        /// </summary>
        internal static bool SetDarkMode(bool dark, bool remember = false)
        {
            bool saved = true;
            if (remember)
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Preference));
                    File.WriteAllText(Preference, dark ? "dark" : "light");
                }
                catch { saved = false; }
            if (dark == IsDark) return saved;
            IsDark = dark;
            foreach (Form form in Application.OpenForms.Cast<Form>().ToArray()) ApplyTheme(form);
            EventHandler handler = ThemeChanged;
            if (handler != null) handler(null, EventArgs.Empty);
            return saved;
        }

        /// <summary>
        /// Sets IoInstruction.Separate; with persist it is also saved. The caller refreshes the
        /// palette, the inspector and the canvas. False when it could not be saved.
        /// </summary>
        internal static bool SetSeparateIo(bool separate, bool persist)
        {
            IoInstruction.Separate = separate;
            return !persist || IoInstruction.Remember();
        }

        /// <summary>
        /// A palette colour of either theme becomes the same role's colour in the current theme;
        /// any other colour is returned unchanged.
        /// </summary>
        internal static Color ThemedColor(Color color)
        {
            int index = Array.FindIndex(Palette, c => c.ToArgb() == color.ToArgb());
            if (index >= 0) return color;
            index = Array.FindIndex(IsDark ? Light : Dark, c => c.ToArgb() == color.ToArgb());
            return index < 0 ? color : Palette[index];
        }

        /// <summary>
        /// Colours a control and everything inside it for the current theme. A Tag naming a role
        /// ("paper", "surface", "raised", "tint", "line"...) sets the background to that role;
        /// otherwise palette colours are carried over to the current theme, and system colours left
        /// by the framework become the surface (forms, tab pages), the raised colour (editors and
        /// lists) and ink (text).
        /// </summary>
        internal static void ApplyTheme(Control control)
        {
            if (control == null || control.IsDisposed) return;
            int role = Array.IndexOf(Roles, control.Tag as string);
            Color back = role >= 0 ? Palette[role]
                : !control.BackColor.IsSystemColor ? ThemedColor(control.BackColor)
                : control is Form || control is TabPage ? Surface
                : control is TextBoxBase || control is ListBox || control is ListView || control is TreeView || control is ComboBox ? Raised
                : control.BackColor;
            // Inherited colours already read as the parent's new colour, so they are left unset
            // and keep following the parent.
            if (back != control.BackColor) control.BackColor = back;
            Color fore = control.ForeColor.IsSystemColor ? Ink : ThemedColor(control.ForeColor);
            if (fore != control.ForeColor) control.ForeColor = fore;
            NativeTheme.Apply(control);
            foreach (Control child in control.Controls) ApplyTheme(child);
            control.Invalidate();
        }

        /// <summary>
        /// Gives a context menu the themed renderer, colours and item layout. A menu not built yet
        /// (null) or already disposed is skipped.
        /// </summary>
        internal static void StyleMenu(ContextMenuStrip menu)
        {
            if (menu != null && !menu.IsDisposed) FlowMenus.Apply(menu);
        }

        internal static FlowButton Button(string text, int width, Action click = null, bool primary = false)
        {
            FlowButton button = new FlowButton { Text = text, Width = width, Height = 36, Primary = primary };
            if (click != null) button.Click += delegate { click(); };
            return button;
        }

        /// <summary>
        /// Labels wrap inside the bounds their caller gives them, show ampersands as written and
        /// take the background of their parent.
        /// </summary>
        internal static Label Label(string text, float size, Color? color = null, bool bold = false)
        {
            return new Label { Text = text, Font = Font(size, bold ? FontStyle.Bold : FontStyle.Regular), ForeColor = color ?? Ink, AutoSize = false, UseMnemonic = false };
        }

        /// <summary>
        /// A multiline box scrolls vertically. The native border and scrollbars are themed and the
        /// text is padded once the window exists.
        /// </summary>
        internal static TextBox TextBox(bool multiline = false)
        {
            TextBox box = new TextBox { Multiline = multiline, ScrollBars = multiline ? ScrollBars.Vertical : ScrollBars.None, BorderStyle = BorderStyle.FixedSingle, BackColor = Raised, ForeColor = Ink, Font = Font(10) };
            box.HandleCreated += delegate { NativeTheme.Apply(box); NativeTheme.PadEdit(box); };
            if (multiline) box.Resize += delegate { NativeTheme.PadEdit(box); };
            return box;
        }

        /// <summary>
        /// A new font on every call: the caller owns and disposes it.
        /// </summary>
        internal static Font Font(float size, FontStyle style = FontStyle.Regular)
        {
            return new Font("Segoe UI", size, style);
        }

        /// <summary>
        /// Consolas where it is installed, otherwise the system's monospaced family.
        /// </summary>
        internal static Font Mono(float size)
        {
            Font font = new Font("Consolas", size);
            if (font.Name == "Consolas") return font;
            font.Dispose();
            return new Font(FontFamily.GenericMonospace, size);
        }

        /// <summary>
        /// The radius is capped at half the shorter side, so a large radius gives a capsule.
        /// </summary>
        internal static GraphicsPath Rounded(RectangleF bounds, float radius)
        {
            GraphicsPath path = new GraphicsPath();
            float diameter = Math.Max(.1F, Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height)));
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }

        internal static string KindName(NodeKind kind)
        {
            switch (kind)
            {
                case NodeKind.Start: return "Inizio";
                case NodeKind.End: return "Fine";
                case NodeKind.Input: return "Input";
                case NodeKind.Output: return "Output";
                case NodeKind.Decision: return "Decisione";
                default: return "Operazione";
            }
        }

        /// <summary>
        /// In the light theme these are the colours the canvas gives each kind (FlowCanvas
        /// TypeColor); the dark theme lightens them.
        /// </summary>
        internal static Color KindColor(NodeKind kind)
        {
            switch (kind)
            {
                case NodeKind.Start: return Green;
                case NodeKind.End: return IsDark ? Color.FromArgb(152, 163, 184) : Color.FromArgb(102, 115, 138);
                case NodeKind.Input: return IsDark ? Color.FromArgb(94, 178, 228) : Color.FromArgb(50, 133, 186);
                case NodeKind.Output: return IsDark ? Color.FromArgb(174, 134, 242) : Color.FromArgb(129, 75, 206);
                case NodeKind.Decision: return IsDark ? Color.FromArgb(228, 170, 74) : Color.FromArgb(173, 118, 30);
                default: return Blue;
            }
        }

        /// <summary>
        /// Draws a small block symbol in bounds: a capsule for Start and End, a diamond for a
        /// Decision, a parallelogram for Input and Output and a rounded box for an operation,
        /// outlined in color over a faint fill of it.
        /// </summary>
        internal static void Shape(Graphics graphics, NodeKind kind, RectangleF bounds, Color color)
        {
            SmoothingMode smoothing = graphics.SmoothingMode;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath path = kind == NodeKind.Start || kind == NodeKind.End ? Rounded(bounds, bounds.Height / 2)
                : kind == NodeKind.Process ? Rounded(bounds, bounds.Height / 5) : new GraphicsPath())
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(40, color)))
            using (Pen pen = new Pen(color, 1.6F) { LineJoin = LineJoin.Round })
            {
                float skew = bounds.Width * .22F, middleX = bounds.X + bounds.Width / 2, middleY = bounds.Y + bounds.Height / 2;
                if (kind == NodeKind.Decision)
                    path.AddPolygon(new[] { new PointF(middleX, bounds.Top), new PointF(bounds.Right, middleY), new PointF(middleX, bounds.Bottom), new PointF(bounds.Left, middleY) });
                else if (kind == NodeKind.Input || kind == NodeKind.Output)
                    path.AddPolygon(new[] { new PointF(bounds.Left + skew, bounds.Top), new PointF(bounds.Right, bounds.Top), new PointF(bounds.Right - skew, bounds.Bottom), new PointF(bounds.Left, bounds.Bottom) });
                graphics.FillPath(fill, path);
                graphics.DrawPath(pen, path);
            }
            graphics.SmoothingMode = smoothing;
        }

        /// <summary>
        /// Keeps a window that opens larger than its screen, or partly off it, inside the working
        /// area. Maximised and minimised windows are left alone.
        /// </summary>
        internal static void FitStartupToScreen(Form form)
        {
            if (form.WindowState != FormWindowState.Normal) return;
            Rectangle area = Screen.FromControl(form).WorkingArea;
            int width = Math.Min(form.Width, area.Width), height = Math.Min(form.Height, area.Height);
            Rectangle bounds = new Rectangle(Math.Max(area.Left, Math.Min(form.Left, area.Right - width)),
                Math.Max(area.Top, Math.Min(form.Top, area.Bottom - height)), width, height);
            if (bounds != form.Bounds) form.Bounds = bounds;
        }
    }
}
