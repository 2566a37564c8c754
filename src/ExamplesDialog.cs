/*
 * Shows a modal picker of the built-in example diagrams, with an owner-drawn list on the left and
 * a read-only canvas preview on the right. The list items, the drawn level labels and the
 * description texts are all looked up by the same position in diagrams. Changing the selection
 * runs UpdatePreview. The Open button, Enter and double-click all go through OpenSelected, which
 * sets Selected and closes with OK; Cancel and Escape close without setting it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Drasaza
{
    internal sealed class ExamplesDialog : Form
    {
        /// <summary>
        /// Stays null unless OpenSelected runs, so callers check DialogResult before reading it.
        /// </summary>
        internal Diagram Selected { get; private set; }

        /// <summary>
        /// Filled once in the constructor; its order fixes the index used by every per-item lookup
        /// in this dialog.
        /// </summary>
        private readonly List<Diagram> diagrams;
        private readonly ListBox list;
        private readonly FlowCanvas preview;
        private readonly Label caption;
        private readonly Label description;

        internal ExamplesDialog()
        {
            diagrams = Examples.All();
            list = new ListBox();
            preview = new FlowCanvas();
            caption = Ui.Label("", 12.0f, null, true);
            description = Ui.Label("", 9.5f, Ui.Muted, false);

            SuspendLayout();
            Text = "Esempi — Drasaza";
            Size = new Size(930, 686);
            MinimumSize = new Size(850, 630);
            StartPosition = FormStartPosition.CenterParent;
            Font = Ui.Font(9.5f, FontStyle.Regular);
            BackColor = Ui.Paper;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96.0f, 96.0f);

            Panel header = new Panel { Dock = DockStyle.Top, Height = 96, BackColor = Ui.Surface };
            Controls.Add(header);
            Label title = Ui.Label("Scegli da dove partire", 21.0f, null, true);
            title.SetBounds(25, 15, 850, 36);
            header.Controls.Add(title);
            Label subtitle = Ui.Label("Esplora un algoritmo, cambia i valori e osserva cosa succede.", 10.0f, Ui.Muted, false);
            subtitle.SetBounds(26, 59, 820, 25);
            header.Controls.Add(subtitle);

            Panel buttons = new Panel { Dock = DockStyle.Bottom, Height = 67, BackColor = Ui.Surface };
            Controls.Add(buttons);
            // RightToLeft flow puts the first added control at the right edge, so Open ends up
            // rightmost with Cancel to its left.
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(20, 16, 20, 0) };
            buttons.Controls.Add(actions);
            FlowButton cancel = Ui.Button("Annulla", 100, delegate { DialogResult = DialogResult.Cancel; Close(); }, false);
            FlowButton open = Ui.Button("Apri esempio", 150, OpenSelected, true);
            actions.Controls.Add(open);
            actions.Controls.Add(cancel);
            AcceptButton = open;
            CancelButton = cancel;

            TableLayoutPanel main = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(20, 17, 20, 17) };
            main.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 280.0f));
            main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100.0f));
            Controls.Add(main);
            // Docking is resolved from the back of the z-order, so bringing the fill panel to the
            // front makes it take only the space left between header and button bar instead of
            // sliding under them.
            main.BringToFront();

            list.Dock = DockStyle.Fill;
            list.BorderStyle = BorderStyle.None;
            list.BackColor = Ui.Paper;
            // With owner drawing, the Items strings only supply the count and selection; the
            // visible text comes from the DrawItem handler below.
            list.DrawMode = DrawMode.OwnerDrawFixed;
            list.ItemHeight = 80;
            list.IntegralHeight = false;
            list.Font = Ui.Font(10.0f, FontStyle.Regular);
            list.DrawItem += delegate(object s, DrawItemEventArgs e)
            {
                // Index is -1 when the list draws with no items, so it is checked before diagrams
                // is indexed.
                if (e.Index < 0 || e.Index >= diagrams.Count) return;
                // Sizes are written in 96-DPI pixels and scaled; at 144 DPI, px(9) gives 14 and
                // px(3) gives 4, because Math.Round sends 13.5 and 4.5 to the even neighbour.
                float scale = e.Graphics.DpiX / 96.0f;
                Func<int, int> px = delegate(int v) { return (int)Math.Round(v * scale); };
                bool selected = (e.State & DrawItemState.Selected) != 0;
                Rectangle r = e.Bounds;
                // Shrinks each item by 3 px per side horizontally and 4 vertically, leaving gaps
                // between cards; the rounded card is narrowed by a further 3 px on the right.
                r.Inflate(-px(3), -px(4));
                using (GraphicsPath path = Ui.Rounded(new RectangleF(r.Left, r.Top, r.Width - px(3), r.Height), px(9))) using (SolidBrush b = new SolidBrush(selected ? Ui.Hover : Ui.Surface)) e.Graphics.FillPath(b, path);
                using (Font titleFont = Ui.Font(10.0f, FontStyle.Bold)) TextRenderer.DrawText(e.Graphics, diagrams[e.Index].Title, titleFont, new Rectangle(r.Left + px(14), r.Top + px(12), r.Width - px(24), px(28)), selected ? Ui.Blue : Ui.Ink, TextFormatFlags.EndEllipsis);
                string[] levels = { "01  ·  Calcoli e variabili", "02  ·  Decisioni e rami", "03  ·  Cicli e contatori", "04  ·  Confronti", "05  ·  Trova e ripara" };
                using (Font f = Ui.Font(8.8f, FontStyle.Regular)) TextRenderer.DrawText(e.Graphics, levels[e.Index], f, new Rectangle(r.Left + px(14), r.Top + px(43), r.Width - px(24), px(21)), Ui.Muted);
            };
            foreach (Diagram diagram in diagrams) list.Items.Add(diagram.Title);
            list.SelectedIndexChanged += delegate { UpdatePreview(); };
            list.DoubleClick += delegate { OpenSelected(); };
            main.Controls.Add(list, 0, 0);

            TableLayoutPanel right = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(17, 0, 0, 0) };
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 35.0f));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 57.0f));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 100.0f));
            main.Controls.Add(right, 1, 0);
            caption.Dock = DockStyle.Fill;
            description.Dock = DockStyle.Fill;
            right.Controls.Add(caption, 0, 0);
            right.Controls.Add(description, 0, 1);
            preview.Dock = DockStyle.Fill;
            // A disabled control receives no mouse or keyboard input, so the preview cannot be
            // edited.
            preview.Enabled = false;
            right.Controls.Add(preview, 0, 2);

            // Selecting the first example raises SelectedIndexChanged, so the preview is filled
            // before the dialog first appears.
            list.SelectedIndex = 0;
            Shown += delegate
            {
                // ItemHeight was first set before the window existed; once the dialog is shown it
                // is rescaled from the real DPI, e.g. 80 × 120 / 96 = 100 at 120 DPI. The preview
                // is then refitted at its final size.
                using (Graphics graphics = CreateGraphics()) list.ItemHeight = (int)Math.Round(80.0f * graphics.DpiX / 96.0f);
                UpdatePreview();
            };
            preview.Resize += delegate { preview.FitToView(); };
            Ui.ApplyTheme(this);
            ResumeLayout(true);
        }

        /// <summary>
        /// Does nothing when there is no selection. It hands the canvas the result of
        /// DiagramIO.Clone rather than the instance kept in diagrams.
        /// </summary>
        private void UpdatePreview()
        {
            if (list.SelectedIndex < 0) return;
            Diagram diagram = diagrams[list.SelectedIndex];
            caption.Text = diagram.Title;
            description.Text = new[]
            {
                "Chiedi due numeri, sommali e mostra il risultato.",
                "Leggi un intero e segui il ramo Sì o No in base al resto della divisione.",
                "Ripeti i passaggi finché il contatore raggiunge lo zero.",
                "Confronta due valori e mostra quello maggiore. Prova anche due numeri uguali.",
                "C'è un collegamento mancante. Usa Verifica per scoprirlo e poi ripara il diagramma."
            }[list.SelectedIndex];
            preview.Diagram = DiagramIO.Clone(diagram);
            preview.FitToView();
        }

        /// <summary>
        /// Leaves the dialog open when nothing is selected. Selected also receives the result of
        /// DiagramIO.Clone, not the list's own instance.
        /// </summary>
        private void OpenSelected()
        {
            if (list.SelectedIndex < 0) return;
            Selected = DiagramIO.Clone(diagrams[list.SelectedIndex]);
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
