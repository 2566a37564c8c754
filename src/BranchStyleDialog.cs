/*
 * Edits a decision's two branch labels and colours in a modal form. The constructor copies the
 * decision's current values into the four public properties and fills two rows of boxes from them;
 * Accept replaces the properties only after both colour boxes parse, then closes with OK.
 * Cancelling, or a rejected Applica, leaves the properties equal to the decision's own values.
 * Each colour swatch paints whatever its hex box currently parses to, and picking a colour on the
 * swatch writes the hex back into that box.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Drasaza
{
    /// <summary>
    /// Edits the names and colours of a decision's two exits. On OK the four properties hold the
    /// values to store: labels of 1 to 60 characters (a blank one falls back to "Sì" or "No") and
    /// colours as #RRGGBB, the limits DiagramIO.CheckDocument enforces.
    /// </summary>
    internal sealed class BranchStyleDialog : Form
    {
        // DiagramIO.CheckDocument refuses branch labels longer than this.
        private const int MaxLabel = 60;

        /// <summary>
        /// Only Accept assigns these after construction, and it does so only once both colours are
        /// valid, so a caller reading them after a cancel gets the decision's original values.
        /// </summary>
        internal string TrueLabel { get; private set; }
        internal string FalseLabel { get; private set; }
        internal string TrueColor { get; private set; }
        internal string FalseColor { get; private set; }

        /// <summary>
        /// A decision with nothing set but its kind, read only for the fallback labels and the
        /// example colour in the error message.
        /// </summary>
        private readonly FlowNode defaults = new FlowNode { Kind = NodeKind.Decision };
        private readonly TextBox trueLabel = Ui.TextBox();
        private readonly TextBox falseLabel = Ui.TextBox();
        private readonly TextBox trueColor = Ui.TextBox();
        private readonly TextBox falseColor = Ui.TextBox();
        private readonly Label error = Ui.Label("", 9.2f, Ui.Amber, false);

        internal BranchStyleDialog(FlowNode decision)
        {
            // Read before the layout is built, because Row fills the boxes from these properties.
            TrueLabel = decision.GetBranchLabel("true");
            FalseLabel = decision.GetBranchLabel("false");
            TrueColor = decision.GetBranchColor("true");
            FalseColor = decision.GetBranchColor("false");
            SuspendLayout();
            Text = "Rami della condizione — Drasaza";
            Size = new Size(600, 370);
            MinimumSize = new Size(540, 350);
            StartPosition = FormStartPosition.CenterParent;
            Font = Ui.Font(9.5f, FontStyle.Regular);
            BackColor = Ui.Paper;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96.0f, 96.0f);

            // Rows are title, subtitle, the true row, the false row, the error line that takes the
            // spare height, and the buttons; columns are caption, label box, swatch and hex box.
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 6, Padding = new Padding(24, 18, 24, 18) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104.0f));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100.0f));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 44.0f));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104.0f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40.0f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44.0f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44.0f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44.0f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100.0f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 39.0f));
            Controls.Add(layout);

            Label title = Ui.Label("Nomi e colori dei rami", 17.0f, null, true);
            title.Dock = DockStyle.Fill;
            layout.Controls.Add(title, 0, 0);
            layout.SetColumnSpan(title, 4);
            // Line breaks become spaces and a long condition is cut to 47 characters plus "…", so
            // a 60-character condition shows its first 47 characters and then the ellipsis.
            string condition = (decision.Text ?? "").Trim().Replace("\r", " ").Replace("\n", " ");
            if (condition.Length > 48) condition = condition.Substring(0, 47) + "…";
            Label subtitle = Ui.Label(condition.Length == 0 ? "Le due uscite della condizione." : "Le due uscite di «" + condition + "».", 9.8f, Ui.Muted, false);
            subtitle.Dock = DockStyle.Fill;
            subtitle.AutoEllipsis = true;
            layout.Controls.Add(subtitle, 0, 1);
            layout.SetColumnSpan(subtitle, 4);
            Row(layout, 2, "Ramo vero", "BranchTrue", trueLabel, trueColor, TrueLabel, TrueColor);
            Row(layout, 3, "Ramo falso", "BranchFalse", falseLabel, falseColor, FalseLabel, FalseColor);
            error.Name = "BranchError";
            error.Dock = DockStyle.Fill;
            error.Padding = new Padding(0, 6, 0, 0);
            layout.Controls.Add(error, 0, 4);
            layout.SetColumnSpan(error, 4);

            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = Padding.Empty };
            // The flow runs right to left, so Applica, added first, sits at the far right with
            // Annulla to its left.
            FlowButton apply = Ui.Button("Applica", 118, Accept, true);
            apply.Name = "BranchApply";
            apply.Margin = Padding.Empty;
            FlowButton cancel = Ui.Button("Annulla", 102, delegate { DialogResult = DialogResult.Cancel; Close(); }, false);
            cancel.Margin = new Padding(0, 0, 10, 0);
            actions.Controls.Add(apply);
            actions.Controls.Add(cancel);
            layout.Controls.Add(actions, 0, 5);
            layout.SetColumnSpan(actions, 4);
            AcceptButton = apply;
            CancelButton = cancel;
            // Focus is set once the form is shown, so the caret starts in the true label with its
            // text selected and typing replaces it.
            Shown += delegate { trueLabel.Focus(); trueLabel.SelectAll(); };
            Ui.ApplyTheme(this);
            ResumeLayout(true);
        }

        /// <summary>
        /// One branch: its caption, the label box, a swatch that opens the colour picker and the
        /// colour written as #RRGGBB; the swatch follows the colour as it is typed.
        /// </summary>
        private void Row(TableLayoutPanel layout, int row, string caption, string name, TextBox label, TextBox color, string labelValue, string colorValue)
        {
            Label text = Ui.Label(caption, 9.5f, null, true);
            text.Dock = DockStyle.Fill;
            text.TextAlign = ContentAlignment.MiddleLeft;
            layout.Controls.Add(text, 0, row);
            label.Name = name + "Label";
            label.AccessibleName = "Etichetta: " + caption;
            // The box itself stops typing or pasting past MaxLabel characters.
            label.MaxLength = MaxLabel;
            label.Dock = DockStyle.Fill;
            label.Margin = new Padding(0, 7, 8, 7);
            label.Text = labelValue;
            layout.Controls.Add(label, 1, row);
            Panel swatch = new Panel { Dock = DockStyle.Fill, Margin = new Padding(4, 6, 8, 6), Cursor = Cursors.Hand, AccessibleName = "Scegli il colore: " + caption };
            swatch.Paint += delegate(object sender, PaintEventArgs e)
            {
                // Nothing is drawn while the panel is too small to hold the rounded shape.
                if (swatch.Width < 5 || swatch.Height < 5) return;
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (SolidBrush back = new SolidBrush(Ui.Paper)) e.Graphics.FillRectangle(back, swatch.ClientRectangle);
                // Text that does not parse leaves the swatch filled with the paper colour, so an
                // invalid entry shows as an empty swatch.
                Color? parsed = Parse(color.Text);
                using (GraphicsPath path = Ui.Rounded(new RectangleF(0.8F, 0.8F, swatch.Width - 1.7F, swatch.Height - 1.7F), 7F))
                {
                    using (SolidBrush fill = new SolidBrush(parsed ?? Ui.Paper)) e.Graphics.FillPath(fill, path);
                    using (Pen border = new Pen(Ui.Line)) e.Graphics.DrawPath(border, path);
                }
            };
            swatch.Click += delegate
            {
                using (ColorDialog picker = new ColorDialog { FullOpen = true, AnyColor = true })
                {
                    // The picker opens on the typed colour, or on gray when the box does not
                    // parse.
                    picker.Color = Parse(color.Text) ?? Color.Gray;
                    if (picker.ShowDialog(this) == DialogResult.OK)
                        color.Text = "#" + picker.Color.R.ToString("X2") + picker.Color.G.ToString("X2") + picker.Color.B.ToString("X2");
                }
            };
            layout.Controls.Add(swatch, 2, row);
            color.Name = name + "Color";
            color.AccessibleName = "Colore: " + caption + ", formato #RRGGBB";
            // Seven characters fit "#" and six hex digits.
            color.MaxLength = 7;
            color.Dock = DockStyle.Fill;
            color.Margin = new Padding(0, 7, 0, 7);
            color.Font = Ui.Mono(10f);
            color.Text = colorValue;
            color.TextChanged += delegate { swatch.Invalidate(); };
            layout.Controls.Add(color, 3, row);
        }

        /// <summary>
        /// Reads "#RRGGBB", also without the "#", in either case; anything else gives null.
        /// </summary>
        private static Color? Parse(string text)
        {
            // TrimStart removes every leading "#", so "##A0B1C2" is read the same as "A0B1C2".
            string value = (text ?? "").Trim().TrimStart('#');
            // The \A and \z anchors require exactly six hex digits and nothing else, so "A0B1C"
            // and "A0B1C2F" both give null.
            if (!Regex.IsMatch(value, "\\A[0-9A-Fa-f]{6}\\z")) return null;
            int rgb = int.Parse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            // Example: "#A0B1C2" gives 0xA0B1C2, split into red 160, green 177 and blue 194, with
            // full alpha.
            return Color.FromArgb((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
        }

        private void Accept()
        {
            string yes = trueLabel.Text.Trim(), no = falseLabel.Text.Trim();
            Color? yesColor = Parse(trueColor.Text), noColor = Parse(falseColor.Text);
            // A bad colour shows the message, moves focus to the first box that failed and keeps
            // the dialog open.
            if (yesColor == null || noColor == null)
            {
                error.Text = "Scrivi i colori nel formato #RRGGBB, per esempio " + defaults.GetBranchColor("true") + ".";
                (yesColor == null ? trueColor : falseColor).Focus();
                return;
            }
            // A label that is blank after trimming takes the default decision's label instead of
            // being stored empty.
            TrueLabel = yes.Length == 0 ? defaults.GetBranchLabel("true") : yes;
            FalseLabel = no.Length == 0 ? defaults.GetBranchLabel("false") : no;
            // The colour keeps the case it was written in, so an untouched one compares equal.
            TrueColor = "#" + trueColor.Text.Trim().TrimStart('#');
            FalseColor = "#" + falseColor.Text.Trim().TrimStart('#');
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
