/*
 * Modal form that lets the user pick PDF, SVG or PNG, shows a summary of what the export will
 * produce, then asks for a target path and writes the file. The radio buttons live in separate
 * card panels, so FormatCard keeps them mutually exclusive by hand and triggers UpdateSummary. For
 * PDF, UpdateSummary gets page count, orientation and text size from DiagramExport.GetPdfPlan.
 * Export shows a SaveFileDialog and runs the matching DiagramExport call on the calling thread,
 * with the working flag blocking re-entry and summary refreshes meanwhile. On success it stores
 * ExportedPath and closes with DialogResult.OK; SafeFileName turns the diagram title into the
 * suggested file name.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Drasaza
{
    /// <summary>
    /// Callers read ExportedPath after the dialog closes with OK.
    /// </summary>
    internal sealed class ExportDialog : Form
    {
        /// <summary>
        /// Source of the diagram for the summary, the suggested file name and every export call;
        /// the constructor rejects null.
        /// </summary>
        private readonly FlowCanvas canvas;
        /// <summary>
        /// Each radio is placed in its own card panel, so WinForms does not group them;
        /// FormatCard's CheckedChanged handler clears the other two.
        /// </summary>
        private readonly RadioButton pdf = new FlowRadioButton();
        private readonly RadioButton svg = new FlowRadioButton();
        private readonly RadioButton png = new FlowRadioButton();
        /// <summary>
        /// Shown only while PDF is selected; its state feeds both GetPdfPlan and ExportPdf.
        /// </summary>
        private readonly CheckBox multipage = new FlowCheckBox();
        private readonly Label summary = Ui.Label("", 9.7F, Ui.Muted, false);
        private readonly FlowButton export;
        private readonly FlowButton cancel;
        /// <summary>
        /// True from the moment a save path is accepted until the finally block; it makes Export
        /// and UpdateSummary return at once.
        /// </summary>
        private bool working;

        /// <summary>
        /// Full path of the written file, set only after a successful export; otherwise it stays
        /// null.
        /// </summary>
        internal string ExportedPath { get; private set; }

        internal ExportDialog(FlowCanvas canvas)
        {
            SuspendLayout();
            if (canvas == null) throw new ArgumentNullException("canvas");
            this.canvas = canvas;
            Text = "Esporta il diagramma — Drasaza";
            Size = new System.Drawing.Size(650, 420);
            MinimumSize = new System.Drawing.Size(600, 380);
            // A 96 dpi baseline with Dpi scaling lets the fixed pixel sizes below grow on high-DPI
            // displays.
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            MaximizeBox = false;
            Font = Ui.Font(9.5F, FontStyle.Regular);
            BackColor = Ui.Paper;

            // Rows: header, format cards, page-split option, summary taking all spare height,
            // button bar.
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5,
                Padding = new Padding(24, 18, 24, 18)
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 67));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 87));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 35));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 39));
            Controls.Add(layout);

            Panel header = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
            Label title = Ui.Label("Porta il diagramma con te", 21F, null, true);
            title.Dock = DockStyle.Top;
            title.Height = 36;
            header.Controls.Add(title);
            Label subtitle = Ui.Label(
                "Scegli il formato, poi dove salvare la tua copia.", 9.8F, Ui.Muted, false);
            subtitle.Dock = DockStyle.Bottom;
            subtitle.Height = 26;
            header.Controls.Add(subtitle);
            layout.Controls.Add(header, 0, 0);

            TableLayoutPanel formats = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1,
                Margin = Padding.Empty
            };
            for (int column = 0; column < 3; column++)
                formats.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / 3F));
            formats.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            formats.Controls.Add(FormatCard(pdf, "PDF",
                "Pronto da stampare\nA4 · alta risoluzione", 0), 0, 0);
            formats.Controls.Add(FormatCard(svg, "SVG",
                "Grafica vettoriale\nQualità a ogni zoom", 1), 1, 0);
            formats.Controls.Add(FormatCard(png, "PNG",
                "Immagine da condividere\nSfondo bianco", 2), 2, 0);
            layout.Controls.Add(formats, 0, 1);

            multipage.Text = "Dividi in pagine A4";
            multipage.AutoSize = false;
            multipage.Dock = DockStyle.Fill;
            multipage.Margin = new Padding(0, 6, 0, 1);
            multipage.Font = Ui.Font(9.5F, FontStyle.Regular);
            multipage.ForeColor = Ui.Ink;
            // Toggling page splitting changes the PDF plan, so the summary is recomputed.
            multipage.CheckedChanged += delegate { UpdateSummary(); };
            layout.Controls.Add(multipage, 0, 2);

            summary.Dock = DockStyle.Fill;
            summary.Margin = new Padding(0, 8, 0, 6);
            layout.Controls.Add(summary, 0, 3);

            // Right-to-left flow puts the first-added export button at the far right and cancel to
            // its left, with cancel's right margin as the gap.
            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft, WrapContents = false,
                Margin = Padding.Empty
            };
            export = Ui.Button("Esporta…", 128, Export, true);
            export.Margin = Padding.Empty;
            cancel = Ui.Button("Annulla", 102, delegate
                {
                    DialogResult = DialogResult.Cancel;
                    Close();
                }, false);
            cancel.Margin = new Padding(0, 0, 10, 0);
            buttons.Controls.Add(export);
            buttons.Controls.Add(cancel);
            layout.Controls.Add(buttons, 0, 4);

            // Enter starts an export and Escape cancels.
            AcceptButton = export;
            CancelButton = cancel;
            // PDF is the initial format; Shown recomputes the summary and focuses that radio once
            // the form is visible.
            pdf.Checked = true;
            Shown += delegate
                {
                    UpdateSummary();
                    pdf.Focus();
                };
            Ui.ApplyTheme(this);
            ResumeLayout(true);
        }

        /// <summary>
        /// Builds one clickable card around a radio and its description; tab sets the radio's
        /// TabIndex, and tab 2, the last card, gets no right margin.
        /// </summary>
        private Panel FormatCard(RadioButton radio, string label, string description, int tab)
        {
            Panel card = new Panel
            {
                Dock = DockStyle.Fill, BackColor = Ui.Surface,
                Margin = new Padding(0, 0, tab == 2 ? 0 : 10, 3),
                Padding = new Padding(11, 7, 7, 6), Cursor = Cursors.Hand
            };
            radio.Text = label;
            radio.Font = Ui.Font(11F, FontStyle.Bold);
            radio.ForeColor = Ui.Ink;
            radio.Dock = DockStyle.Top;
            radio.Height = 26;
            radio.TabIndex = tab;
            radio.Cursor = Cursors.Hand;
            Label text = Ui.Label(description, 8.6F, Ui.Muted, false);
            text.Dock = DockStyle.Fill;
            text.Padding = new Padding(0, 3, 0, 0);
            text.Cursor = Cursors.Hand;
            // The Fill label is added before the Top radio so the radio docks first into the top
            // strip and the description fills what remains.
            card.Controls.Add(text);
            card.Controls.Add(radio);
            // The border path depends on the card size, so a resize must repaint it.
            card.Resize += delegate { card.Invalidate(); };
            card.Paint += delegate(object sender, PaintEventArgs e)
                {
                    // Below 5 px the inset rectangle would have little or negative size, so
                    // nothing is drawn.
                    if (card.Width < 5 || card.Height < 5) return;
                    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    // Insetting by 0.8 px keeps the pen stroke inside the card instead of clipped
                    // at its edge.
                    using (GraphicsPath path = Ui.Rounded(
                        new System.Drawing.RectangleF(0.8F, 0.8F,
                            card.Width - 1.7F, card.Height - 1.7F), 9F))
                    using (System.Drawing.Pen border = new System.Drawing.Pen(
                        radio.Checked ? Ui.Blue : Ui.Line,
                        radio.Checked ? 1.5F : 1F))
                    {
                        e.Graphics.DrawPath(border, path);
                    }
                };
            // Clicking the card or its description behaves like clicking the radio itself.
            Action choose = delegate
                {
                    radio.Checked = true;
                    radio.Focus();
                };
            card.Click += delegate { choose(); };
            text.Click += delegate { choose(); };
            // Unchecking the other radios fires their own handlers, which take the early branch
            // and only repaint their card, so the summary is updated once, by the newly chosen
            // card.
            radio.CheckedChanged += delegate
                {
                    if (!radio.Checked) { card.Invalidate(); return; }
                    if (radio != pdf) pdf.Checked = false;
                    if (radio != svg) svg.Checked = false;
                    if (radio != png) png.Checked = false;
                    card.Invalidate();
                    UpdateSummary();
                };
            return card;
        }

        private void UpdateSummary()
        {
            // Returns while the export button does not yet exist or an export is running, so the
            // progress message is not overwritten.
            if (export == null || working) return;
            multipage.Visible = pdf.Checked;
            // Colour and button state are reset on every call; the branches below only switch them
            // back to warning and disabled.
            summary.ForeColor = Ui.Muted;
            export.Enabled = true;
            // An empty or missing diagram disables export before any plan is computed.
            if (canvas.Diagram == null || canvas.Diagram.Nodes == null
                || canvas.Diagram.Nodes.Count == 0)
            {
                summary.Text = "Aggiungi almeno un blocco prima di esportare.";
                summary.ForeColor = Ui.Amber;
                export.Enabled = false;
                return;
            }
            // Any exception from GetPdfPlan is shown as the summary text and disables export.
            try
            {
                if (pdf.Checked)
                {
                    PdfExportPlan plan = DiagramExport.GetPdfPlan(
                        canvas, multipage.Checked);
                    if (!plan.CanExport)
                    {
                        summary.Text = plan.Problem;
                        summary.ForeColor = Ui.Amber;
                        export.Enabled = false;
                        return;
                    }
                    string orientation = plan.Landscape ? "orizzontale" : "verticale";
                    // Example: PageCount 3 with Landscape gives "3 pagine A4, orientamento
                    // orizzontale".
                    summary.Text = plan.PageCount == 1
                        ? ("Una pagina A4 " + orientation)
                        : (plan.PageCount + " pagine A4, orientamento " + orientation);
                    // Uses the user's culture with at most one decimal, e.g. 7.46 becomes "7.5" or
                    // "7,5" depending on the decimal separator.
                    summary.Text += ". Testo dei blocchi: circa "
                        + plan.BodyTextPoints.ToString("0.#", CultureInfo.CurrentCulture)
                        + " pt.";
                    // Multi-page output gets a reading hint; a single page whose text falls under
                    // 7.5 pt gets an amber suggestion to split it.
                    if (plan.PageCount > 1)
                        summary.Text += "\nLeggi le pagine per righe, da sinistra a destra. "
                            + "Una piccola sovrapposizione aiuta a seguire i collegamenti.";
                    else if (plan.BodyTextPoints < 7.5)
                    {
                        summary.Text += "\nIl disegno sarà piccolo: attiva la suddivisione in pagine "
                            + "per leggere meglio i blocchi.";
                        summary.ForeColor = Ui.Amber;
                    }
                    else
                        summary.Text += "\nPDF ad alta risoluzione, pronto per la stampa "
                            + "e la condivisione.";
                }
                else if (svg.Checked)
                    summary.Text = "Blocchi, frecce e testi vettoriali: puoi ingrandirli "
                        + "senza perdere nitidezza.\nApri il file in un browser o in un "
                        + "programma di grafica.";
                else
                    summary.Text = "Immagine PNG ad alta risoluzione su sfondo bianco.\n"
                        + "Ideale per inserire il diagramma in documenti, slide e messaggi.";
            }
            catch (Exception ex)
            {
                summary.Text = ex.Message;
                summary.ForeColor = Ui.Amber;
                export.Enabled = false;
            }
        }

        private void Export()
        {
            if (working) return;
            // The extension follows the checked radio and picks both the save filter and the
            // export call.
            string extension = pdf.Checked ? "pdf" : svg.Checked ? "svg" : "png";
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "Esporta il diagramma";
                dialog.AddExtension = true;
                dialog.DefaultExt = extension;
                // Example: "pdf" yields the filter "PDF (*.pdf)|*.pdf".
                dialog.Filter = extension.ToUpperInvariant()
                    + " (*." + extension + ")|*." + extension;
                // UpdateSummary disables this button when the diagram is missing or has no nodes.
                dialog.FileName = SafeFileName(canvas.Diagram.Title) + "." + extension;
                dialog.OverwritePrompt = true;
                dialog.RestoreDirectory = true;
                dialog.CheckPathExists = true;
                // Cancelling the save dialog leaves the form exactly as it was.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;

                working = true;
                UseWaitCursor = true;
                export.Enabled = false;
                cancel.Enabled = false;
                summary.ForeColor = Ui.Muted;
                summary.Text = "Esportazione in corso…";
                // Refresh paints the progress text now, because the export below runs on this
                // thread and blocks painting until it returns.
                summary.Refresh();
                try
                {
                    if (extension == "pdf") DiagramExport.ExportPdf(
                        canvas, dialog.FileName, multipage.Checked);
                    else if (extension == "svg") DiagramExport.ExportSvg(
                        canvas, dialog.FileName);
                    else DiagramExport.ExportPng(canvas, dialog.FileName);
                    // Recorded before Close so the caller can read it once the dialog returns.
                    ExportedPath = Path.GetFullPath(dialog.FileName);
                    DialogResult = DialogResult.OK;
                    Close();
                }
                catch (Exception ex)
                {
                    // On failure the dialog stays open and the user can pick another format or
                    // path.
                    FlowMessageDialog.Show(this,
                        "Non è stato possibile esportare il diagramma.\n\n" + ex.Message,
                        "Esportazione — Drasaza", MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
                finally
                {
                    // The export button is not re-enabled here; UpdateSummary decides that from
                    // the current selection.
                    working = false;
                    UseWaitCursor = false;
                    cancel.Enabled = true;
                    // Skipped when the form was disposed by Close, so disposed controls are never
                    // touched.
                    if (!IsDisposed) UpdateSummary();
                }
            }
        }

        /// <summary>
        /// Turns a title into a Windows file name without extension, falling back to "Diagramma".
        /// </summary>
        internal static string SafeFileName(string title)
        {
            // Drops control characters, reserved characters and the platform's invalid ones, then
            // trims and strips trailing dots, e.g. "  Flusso: v2?. " becomes "Flusso v2".
            string name = new string((title ?? "").Where(c =>
                    c >= 32 && "<>:\"/\\|?*".IndexOf(c) < 0
                    && !Path.GetInvalidFileNameChars().Contains(c))
                .ToArray()).Trim().TrimEnd('.');
            if (string.IsNullOrWhiteSpace(name)) name = "Diagramma";
            // Caps the name at 100 characters; the cut can expose trailing spaces or dots, so they
            // are trimmed again.
            if (name.Length > 100)
                name = name.Substring(0, 100).TrimEnd(' ', '.');
            // The cut can split a surrogate pair, leaving a lone high surrogate at the end, which
            // is removed.
            if (name.Length > 0 && char.IsHighSurrogate(name[name.Length - 1]))
                name = name.Substring(0, name.Length - 1);
            // Trimming or surrogate removal can still empty the name, e.g. when the first 100
            // characters are only dots and spaces.
            if (name.Length == 0) name = "Diagramma";
            // Reserved device names are checked on the part before the first dot, e.g. "nul.txt"
            // gives "NUL" and becomes "Diagramma-nul.txt"; COM0 and LPT0 are not matched.
            string device = name.Split('.')[0].TrimEnd(' ').ToUpperInvariant();
            if (device == "CON" || device == "PRN" || device == "AUX"
                || device == "NUL" || ((device.StartsWith("COM", StringComparison.Ordinal)
                    || device.StartsWith("LPT", StringComparison.Ordinal)) && device.Length == 4
                    && device[3] >= '1' && device[3] <= '9'))
                name = "Diagramma-" + name;
            return name;
        }
    }
}
