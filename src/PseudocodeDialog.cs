/*
 * The constructor builds a header, a button strip and a two-column body holding the editor, a
 * read-only help pane and a status line. It then fills the editor while the loading flag keeps
 * that fill from being reported. Generate decodes the editor text. A parse error is shown in red
 * with its line selected, and other decoding failures show only their message. Success updates the
 * status and passes the diagram on. All messages go to the status label.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Drasaza
{
    /// <summary>
    /// Shows the document as pseudocode, or the draft kept from an earlier visit, and turns the
    /// edited text into a new diagram. Every edit is reported through draftChanged; a decoded
    /// diagram goes to generated, which decides whether the dialog closes.
    /// </summary>
    internal sealed class PseudocodeDialog : Form
    {
        /// <summary>
        /// Receives each diagram that decodes successfully. It is called without a null check, so
        /// it must be supplied.
        /// </summary>
        private readonly Action<Diagram> generated;
        /// <summary>
        /// May be null, in which case edits are not reported.
        /// </summary>
        private readonly Action<string> draftChanged;
        private readonly TextBox editor = Ui.TextBox(true);
        private readonly Label status = Ui.Label("", 9.5f, Ui.Muted, false);
        /// <summary>
        /// True only while the constructor fills the editor, so the initial text is not reported as
        /// a draft edit.
        /// </summary>
        private bool loading;

        internal PseudocodeDialog(Diagram document, string draft, Action<Diagram> generated, Action<string> draftChanged)
        {
            this.generated = generated;
            this.draftChanged = draftChanged;
            SuspendLayout();
            Text = "Pseudocodice — Drasaza";
            Size = new Size(960, 690);
            MinimumSize = new Size(820, 560);
            StartPosition = FormStartPosition.CenterParent;
            Font = Ui.Font(9.5f, FontStyle.Regular);
            BackColor = Ui.Paper;
            MinimizeBox = false;
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96.0f, 96.0f);

            Panel header = new Panel { Dock = DockStyle.Top, Height = 96, BackColor = Ui.Surface };
            Controls.Add(header);
            Label title = Ui.Label("Dal testo al diagramma", 21.0f, null, true);
            title.SetBounds(25, 15, 880, 36);
            header.Controls.Add(title);
            Label subtitle = Ui.Label("Modifica il pseudocodice e crea un nuovo diagramma che lo segue passo per passo.", 10.0f, Ui.Muted, false);
            subtitle.SetBounds(26, 59, 880, 25);
            header.Controls.Add(subtitle);

            Panel buttons = new Panel { Dock = DockStyle.Bottom, Height = 67, BackColor = Ui.Surface };
            Controls.Add(buttons);
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(20, 16, 20, 0) };
            buttons.Controls.Add(actions);
            FlowButton create = Ui.Button("Crea diagramma", 160, Generate, true);
            create.Name = "PseudocodeGenerate";
            FlowButton close = Ui.Button("Chiudi", 100, delegate { DialogResult = DialogResult.Cancel; Close(); }, false);
            // Loading the example sets the text outside the loading window, so draftChanged
            // reports it like a typed edit.
            FlowButton example = Ui.Button("Usa l'esempio", 130, delegate
            {
                editor.Text = TutorTextDialog.Lines(FlowPseudocode.Example);
                status.ForeColor = Ui.Muted;
                status.Text = "Esempio caricato: premi Crea diagramma per vederlo come schema.";
                editor.Focus();
            }, false);
            example.Name = "PseudocodeExample";
            // In a right-to-left flow the first control added sits at the right edge. Crea
            // diagramma is rightmost, then Chiudi, then the example button.
            actions.Controls.Add(create);
            actions.Controls.Add(close);
            actions.Controls.Add(example);
            // No accept button: Enter writes a new line in the editor.
            CancelButton = close;

            // The editor column takes the width left after the fixed 320-pixel help column. The
            // bottom 48-pixel row holds the status line across both columns.
            TableLayoutPanel main = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new Padding(20, 17, 20, 12) };
            main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100.0f));
            main.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 320.0f));
            main.RowStyles.Add(new RowStyle(SizeType.Percent, 100.0f));
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 48.0f));
            Controls.Add(main);
            // Docking runs in reverse z-order, so bringing the fill panel to the front lays it out
            // last, in the space the header and button strip leave.
            main.BringToFront();

            editor.Name = "PseudocodeEditor";
            editor.AccessibleName = "Pseudocodice";
            editor.Dock = DockStyle.Fill;
            editor.Font = Ui.Mono(11f);
            editor.AcceptsReturn = true;
            editor.AcceptsTab = true;
            editor.WordWrap = false;
            editor.ScrollBars = ScrollBars.Both;
            // Typed input is capped at FlowPseudocode.MaxText characters.
            editor.MaxLength = FlowPseudocode.MaxText;
            editor.TextChanged += delegate { if (!loading && this.draftChanged != null) this.draftChanged(editor.Text); };
            main.Controls.Add(editor, 0, 0);
            status.Name = "PseudocodeStatus";
            status.Dock = DockStyle.Fill;
            status.Padding = new Padding(0, 8, 0, 0);
            status.AutoEllipsis = true;
            main.Controls.Add(status, 0, 1);
            main.SetColumnSpan(status, 2);

            TableLayoutPanel help = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(17, 0, 0, 0), Margin = Padding.Empty };
            help.RowStyles.Add(new RowStyle(SizeType.Absolute, 26.0f));
            help.RowStyles.Add(new RowStyle(SizeType.Percent, 100.0f));
            main.Controls.Add(help, 1, 0);
            Label heading = Ui.Label("COME SI SCRIVE", 8.4f, Ui.Muted, true);
            heading.Dock = DockStyle.Fill;
            help.Controls.Add(heading, 0, 0);
            TextBox helpText = Ui.TextBox(true);
            helpText.AccessibleName = "Guida al pseudocodice";
            helpText.Dock = DockStyle.Fill;
            helpText.ReadOnly = true;
            helpText.Font = Ui.Font(9.2f, FontStyle.Regular);
            helpText.ScrollBars = ScrollBars.Vertical;
            helpText.Text = TutorTextDialog.Lines(FlowPseudocode.Help);
            help.Controls.Add(helpText, 0, 1);

            // The kept draft wins over the document, so an unfinished edit survives closing the
            // dialog. A document that cannot be written as pseudocode leaves the editor empty
            // and says why.
            loading = true;
            if (draft != null) editor.Text = draft;
            else
            {
                try
                {
                    // Only argument and invalid-data errors from encoding are caught here. The
                    // editor is then left empty with an amber explanation, and any other exception
                    // leaves the constructor.
                    editor.Text = TutorTextDialog.Lines(FlowPseudocode.Encode(document));
                }
                catch (Exception ex) when (ex is ArgumentException || ex is InvalidDataException)
                {
                    status.ForeColor = Ui.Amber;
                    status.Text = "Il diagramma aperto non si può scrivere come pseudocodice: " + ex.Message
                        + " Scrivi il tuo testo o parti dall'esempio.";
                }
            }
            loading = false;
            // Once the dialog is shown, the caret goes to the start with nothing selected.
            Shown += delegate
            {
                editor.Select(0, 0);
                editor.Focus();
            };
            Ui.ApplyTheme(this);
            ResumeLayout(true);
        }

        /// <summary>
        /// Decodes the whole editor text. Nothing reaches generated unless decoding succeeds.
        /// </summary>
        private void Generate()
        {
            Diagram diagram;
            try
            {
                diagram = FlowPseudocode.Decode(editor.Text);
            }
            catch (FlowPseudocode.ParseError error)
            {
                status.ForeColor = Ui.Red;
                status.Text = error.Message;
                // The error's line counts every line of the text, blank ones included, just like
                // the editor; the whole line is selected so the user sees where to look.
                int line = Math.Max(0, Math.Min(error.Line, editor.Lines.Length) - 1);
                int start = editor.GetFirstCharIndexFromLine(line);
                // A negative start skips the selection. In an empty editor, Lines has no entry, so
                // an empty range is selected.
                if (start >= 0)
                {
                    editor.Select(start, editor.Lines.Length > line ? editor.Lines[line].Length : 0);
                    editor.ScrollToCaret();
                }
                editor.Focus();
                return;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidDataException)
            {
                status.ForeColor = Ui.Red;
                status.Text = ex.Message;
                return;
            }
            // The status is set before the callback runs, so it is already right if the dialog
            // stays open.
            status.ForeColor = Ui.Muted;
            status.Text = "Diagramma creato: " + diagram.Nodes.Count + " blocchi.";
            generated(diagram);
        }
    }
}
