/*
 * Shows the guide in a read-only rich text box, using the embedded resource Drasaza.Guide.txt or a
 * one-sentence fallback when that resource is absent. The constructor records where each all-caps
 * line sits, and ApplyTextTheme recolours the whole text in ink and those headings in bold blue.
 * That repaint runs after loading, again when the form is shown, and on each Ui.ThemeChanged until
 * disposal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Drasaza
{
    internal sealed class GuideDialog : Form
    {
        private readonly RichTextBox text;
        /// <summary>
        /// Each entry is the character start and length of one heading line; the list is built once
        /// and reused by every repaint.
        /// </summary>
        private readonly List<Tuple<int, int>> headings;

        internal GuideDialog()
        {
            text = new FlowRichTextBox();
            headings = new List<Tuple<int, int>>();
            SuspendLayout();
            Text = "Guida — Drasaza";
            Size = new System.Drawing.Size(865, 740);
            MinimumSize = new System.Drawing.Size(640, 480);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Ui.Surface;
            Font = Ui.Font(9.5f, System.Drawing.FontStyle.Regular);
            ShowInTaskbar = false;
            MinimizeBox = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new System.Drawing.SizeF(96.0f, 96.0f);

            Panel header = new Panel { Dock = DockStyle.Top, Height = 85 };
            Label title = Ui.Label("Impara facendo", 22.0f, null, true);
            title.SetBounds(26, 14, 700, 41);
            header.Controls.Add(title);
            Label subtitle = Ui.Label("Una prova concreta, un passaggio alla volta.", 10.0f, Ui.Muted, false);
            subtitle.SetBounds(27, 57, 700, 23);
            header.Controls.Add(subtitle);
            Controls.Add(header);

            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 58 };
            FlowButton close = Ui.Button("Ho capito", 118, Close, true);
            close.SetBounds(26, 10, 118, 35);
            footer.Controls.Add(close);
            Controls.Add(footer);
            AcceptButton = close;
            CancelButton = close;

            text.Dock = DockStyle.Fill;
            text.ReadOnly = true;
            text.BorderStyle = BorderStyle.None;
            text.BackColor = Ui.Surface;
            text.ForeColor = Ui.Ink;
            text.Font = Ui.Font(10.5f, System.Drawing.FontStyle.Regular);
            text.DetectUrls = false;
            text.WordWrap = true;
            Panel content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(27, 12, 23, 10) };
            content.Controls.Add(text);
            Controls.Add(content);
            // Bringing the fill panel to the front makes it dock last, into the space left between
            // header and footer.
            content.BringToFront();
            Ui.ApplyTheme(this);
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Drasaza.Guide.txt"))
            {
                if (stream != null) using (StreamReader reader = new StreamReader(stream)) text.Text = reader.ReadToEnd(); else text.Text = "Aggiungi i blocchi, collegali e premi Verifica. Usa Un passo per seguire il percorso. Salva conserva il diagramma modificabile.";
            }
            int offset = 0;
            foreach (string line in text.Lines)
            {
                // A heading is a line longer than three characters that upper-casing leaves
                // unchanged and that holds a letter: "PRIMI PASSI" qualifies, "OK" is too short
                // and "1234" has no letter.
                if (line.Length > 3 && line == line.ToUpperInvariant() && line.Any(char.IsLetter))
                {
                    // Find searches from the start of this line, so a heading whose text appears
                    // earlier in the guide is still recorded at its own line.
                    int start = text.Find(line, offset, RichTextBoxFinds.MatchCase);
                    if (start >= 0) headings.Add(Tuple.Create(start, line.Length));
                }
                // Skips the line plus one line-break character, so offset lands at the start of
                // the next line.
                offset += line.Length + 1;
            }
            ApplyTextTheme();
            text.Select(0, 0);
            text.ScrollToCaret();
            Shown += delegate { ApplyTextTheme(); };
            Ui.ThemeChanged += OnThemeChanged;
            ResumeLayout(true);
        }

        private void OnThemeChanged(object sender, EventArgs e) { ApplyTextTheme(); }

        private void ApplyTextTheme()
        {
            // SelectAll and the heading selections below move the selection, so it is saved here
            // and restored at the end.
            int selectionStart = text.SelectionStart;
            int selectionLength = text.SelectionLength;
            text.ForeColor = Ui.Ink;
            text.SelectAll();
            text.SelectionColor = Ui.Ink;
            // Creates a new bold font on each repaint and ties its disposal to the text box.
            System.Drawing.Font boldFont = Ui.Font(11.0f, System.Drawing.FontStyle.Bold); text.Disposed += delegate { boldFont.Dispose(); };
                foreach (Tuple<int, int> heading in headings)
                {
                    text.Select(heading.Item1, heading.Item2);
                    text.SelectionFont = boldFont;
                    text.SelectionColor = Ui.Blue;
                }
            // Restores the saved selection, clamped to the current text: with 100 characters, a
            // saved start of 95 and length of 10 come back as 95 and 5.
            text.Select(Math.Min(selectionStart, text.TextLength), Math.Min(selectionLength, Math.Max(0, text.TextLength - selectionStart)));
        }

        protected override void Dispose(bool disposing)
        {
            // Ui.ThemeChanged is static, so an attached handler would keep the closed dialog
            // referenced and repainting.
            if (disposing) Ui.ThemeChanged -= OnThemeChanged;
            base.Dispose(disposing);
        }
    }
}
