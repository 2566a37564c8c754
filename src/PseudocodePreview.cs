using System;
using System.IO;
using System.Windows.Forms;

namespace Drasaza
{
    /// <summary>
    /// Live, read-only pseudocode of the diagram beside the canvas. Schedule asks for a refresh;
    /// the text is rebuilt from source() once edits pause for a moment, so typing stays quick.
    /// </summary>
    internal sealed class PseudocodePreview : Control
    {
        private readonly Func<Diagram> source;
        private readonly Timer timer = new Timer { Interval = 350 };
        private readonly Label heading = Ui.Label("PSEUDOCODICE", 8.4f, Ui.Muted, true);
        private readonly Label note = Ui.Label("", 8.6f, Ui.Muted, false);
        private readonly TextBox text = Ui.TextBox(true);

        internal PseudocodePreview(Func<Diagram> source)
        {
            this.source = source;
            Name = "PseudocodePreview";
            Dock = DockStyle.Fill;
            Margin = Padding.Empty;
            BackColor = Ui.Surface;
            Tag = "surface";

            // A table lays out the heading, the text and the note; the note's row takes no room
            // while the note is hidden.
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(16, 10, 12, 10), Margin = Padding.Empty };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100.0f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24.0f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100.0f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(layout);
            heading.Dock = DockStyle.Fill;
            heading.Margin = Padding.Empty;
            layout.Controls.Add(heading, 0, 0);
            text.Name = "PseudocodePreviewText";
            text.AccessibleName = "Pseudocodice del diagramma, solo lettura";
            text.Dock = DockStyle.Fill;
            text.Margin = Padding.Empty;
            text.ReadOnly = true;
            text.BorderStyle = BorderStyle.None;
            text.WordWrap = false;
            text.ScrollBars = ScrollBars.Both;
            text.MaxLength = int.MaxValue;
            text.Font = Ui.Mono(9.5f);
            layout.Controls.Add(text, 0, 1);
            note.Dock = DockStyle.Fill;
            note.Height = 40;
            note.Margin = new Padding(0, 6, 0, 0);
            note.AutoEllipsis = true;
            note.Visible = false;
            layout.Controls.Add(note, 0, 2);
            ApplyColors();

            timer.Tick += delegate
            {
                timer.Stop();
                RefreshText();
            };
            Ui.ThemeChanged += OnThemeChanged;
            Schedule();
        }

        /// <summary>
        /// Restarts the short wait, so a burst of changes gives one refresh after the last one.
        /// </summary>
        internal void Schedule()
        {
            timer.Stop();
            timer.Start();
        }

        private void RefreshText()
        {
            if (IsDisposed) return;
            Diagram diagram = source();
            string value = "", problem = null;
            if (diagram != null)
            {
                try
                {
                    value = TutorTextDialog.Lines(FlowPseudocode.Encode(diagram));
                }
                catch (Exception ex) when (ex is ArgumentException || ex is InvalidDataException)
                {
                    // While the diagram cannot be written (no Inizio yet, a doubled arrow, a block
                    // still being typed), the preview says why instead of showing stale text.
                    problem = ex.Message;
                }
            }
            note.Text = problem ?? "";
            note.Visible = problem != null;
            if (text.Text != value) text.Text = value;
        }

        private void ApplyColors()
        {
            BackColor = Ui.Surface;
            text.BackColor = Ui.Surface;
            text.ForeColor = Ui.Ink;
            heading.ForeColor = Ui.Muted;
            note.ForeColor = Ui.Amber;
        }

        private void OnThemeChanged(object sender, EventArgs e) { if (!IsDisposed) ApplyColors(); }

        protected override void Dispose(bool disposing)
        {
            // Ui.ThemeChanged is static: unsubscribing keeps it from holding a disposed preview.
            if (disposing)
            {
                Ui.ThemeChanged -= OnThemeChanged;
                timer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
