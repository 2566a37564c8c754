/*
 * Keeps an editable list of test cases for one diagram and checks the diagram against all of them.
 * The cases list and the ListBox items hold the same objects in the same order, so a list index is
 * also an index into cases, and the dialog never drops below one case. Choosing a row loads that
 * case into the two editors through ShowCase, and edits flow back into the selected case, dropping
 * its stale result. RunAll fills every case's Result in one blocking pass, after which
 * UpdateSummary, the owner-drawn rows and the result panel all read those results.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Drasaza
{
    /// <summary>
    /// "Prova dati": each test case pairs the inputs with the output the user expects. Running
    /// feeds every case to its own TestSession and shows, case by case, whether it passed or where
    /// the output first differed.
    /// </summary>
    internal sealed class TestDialog : Form
    {
        /// <summary>
        /// One row of the dialog: Number is its 1-based position, rewritten whenever a case is
        /// removed, and Result is null until a run and again after any edit.
        /// </summary>
        private sealed class TestCase
        {
            internal int Number;
            internal string Inputs = "";
            internal string Expected = "";
            internal TestResult Result;

            // The list is owner-drawn; this text is what accessibility tools read for each row.
            public override string ToString()
            {
                return "Prova " + Number + ": " + (Result == null ? "da eseguire" : Result.Title);
            }
        }

        /// <summary>
        /// The diagram every run executes; each TestSession is built from it together with the
        /// case's raw input and expected text.
        /// </summary>
        private readonly Diagram document;
        /// <summary>
        /// Parallel to list.Items: both are added to and removed from at the same index, so
        /// list.SelectedIndex addresses this list too.
        /// </summary>
        private readonly List<TestCase> cases = new List<TestCase>();
        private readonly ListBox list = new ListBox();
        private readonly TextBox inputs = Ui.TextBox(true);
        private readonly TextBox expected = Ui.TextBox(true);
        private readonly TextBox actual = Ui.TextBox(true);
        private readonly Label resultTitle = Ui.Label("", 12.0f, null, true);
        private readonly Label resultMessage = Ui.Label("", 9.5f, Ui.Muted, false);
        private readonly Label summary = Ui.Label("", 9.5f, Ui.Muted, false);
        /// <summary>
        /// Kept as a field so ShowCase can disable it while only one case remains.
        /// </summary>
        private readonly FlowButton remove;
        /// <summary>
        /// Setting inputs.Text raises TextChanged before expected.Text is loaded, so without this
        /// flag the new inputs would be stored beside the previous case's expected text.
        /// </summary>
        private bool loading;

        internal TestDialog(Diagram document)
        {
            this.document = document;
            SuspendLayout();
            Text = "Prova dati — Drasaza";
            Size = new Size(900, 660);
            MinimumSize = new Size(780, 560);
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
            Label title = Ui.Label("Prova dati", 21.0f, null, true);
            title.SetBounds(25, 15, 820, 36);
            header.Controls.Add(title);
            Label subtitle = Ui.Label("Scrivi gli input e l'output che ti aspetti: il diagramma viene eseguito e i risultati confrontati riga per riga.", 10.0f, Ui.Muted, false);
            subtitle.SetBounds(26, 59, 840, 25);
            header.Controls.Add(subtitle);

            Panel buttons = new Panel { Dock = DockStyle.Bottom, Height = 67, BackColor = Ui.Surface };
            Controls.Add(buttons);
            // With right-to-left flow the first control added, run, sits at the far right and
            // close lands to its left.
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 330, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0, 16, 20, 0) };
            buttons.Controls.Add(actions);
            FlowButton run = Ui.Button("Esegui le prove", 160, RunAll, true);
            run.Name = "TestRun";
            // Sets Cancel before closing, so a caller reading DialogResult sees the same value
            // whether the button or Escape closed the dialog.
            FlowButton close = Ui.Button("Chiudi", 100, delegate { DialogResult = DialogResult.Cancel; Close(); }, false);
            actions.Controls.Add(run);
            actions.Controls.Add(close);
            summary.Dock = DockStyle.Fill;
            summary.Padding = new Padding(26, 0, 0, 0);
            summary.TextAlign = ContentAlignment.MiddleLeft;
            summary.AutoEllipsis = true;
            buttons.Controls.Add(summary);
            // Brought to the front so it is docked last and fills only the width the right-docked
            // button strip leaves free.
            summary.BringToFront();
            // Enter outside the multiline editors runs the tests, and Escape presses close.
            AcceptButton = run;
            CancelButton = close;

            // A fixed 230-pixel column holds the case list; the editors and result take the rest
            // of the width.
            TableLayoutPanel main = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(20, 17, 20, 17) };
            main.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 230.0f));
            main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100.0f));
            Controls.Add(main);
            // As in the examples dialog, the fill table goes to the front so docking lays out the
            // header and the button bar first.
            main.BringToFront();

            // The list spans both columns of the stretching first row; the fixed 46-pixel second
            // row splits evenly between the add and remove buttons.
            TableLayoutPanel left = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Margin = Padding.Empty };
            left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50.0f));
            left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50.0f));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 100.0f));
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 46.0f));
            main.Controls.Add(left, 0, 0);
            list.Name = "TestCases";
            list.AccessibleName = "Prove";
            list.Dock = DockStyle.Fill;
            list.BorderStyle = BorderStyle.None;
            list.BackColor = Ui.Paper;
            list.DrawMode = DrawMode.OwnerDrawFixed;
            list.ItemHeight = 62;
            list.IntegralHeight = false;
            list.DrawItem += DrawCase;
            list.SelectedIndexChanged += delegate { ShowCase(); };
            left.Controls.Add(list, 0, 0);
            left.SetColumnSpan(list, 2);
            FlowButton add = Ui.Button("Nuova prova", 108, AddCase, false);
            add.Name = "TestAdd";
            add.Dock = DockStyle.Fill;
            add.Margin = new Padding(0, 8, 4, 0);
            left.Controls.Add(add, 0, 1);
            remove = Ui.Button("Elimina", 108, RemoveCase, false);
            remove.Name = "TestRemove";
            remove.Dock = DockStyle.Fill;
            remove.Margin = new Padding(4, 8, 0, 0);
            left.Controls.Add(remove, 1, 1);

            // Seven rows: headings, the two editors (55% of the spare height), the hint, result
            // title, result message, the obtained-output heading and the obtained output (45%).
            TableLayoutPanel right = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 7, Padding = new Padding(17, 0, 0, 0), Margin = Padding.Empty };
            right.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50.0f));
            right.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50.0f));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 26.0f));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 55.0f));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 24.0f));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 36.0f));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 50.0f));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 22.0f));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 45.0f));
            main.Controls.Add(right, 1, 0);
            right.Controls.Add(Heading("INPUT, UNO PER RIGA"), 0, 0);
            right.Controls.Add(Heading("OUTPUT ATTESO, UNO PER RIGA"), 1, 0);
            Editor(inputs, "TestInputs", "Input della prova, uno per riga", new Padding(0, 0, 6, 0));
            Editor(expected, "TestExpected", "Output atteso, uno per riga", new Padding(6, 0, 0, 0));
            right.Controls.Add(inputs, 0, 1);
            right.Controls.Add(expected, 1, 1);
            Label hint = Ui.Label("Scrivi \"\" per una riga vuota. Spazi e maiuscole contano.", 8.6f, Ui.Muted, false);
            hint.Dock = DockStyle.Fill;
            right.Controls.Add(hint, 0, 2);
            right.SetColumnSpan(hint, 2);
            resultTitle.Name = "TestResultTitle";
            resultTitle.Dock = DockStyle.Fill;
            resultTitle.TextAlign = ContentAlignment.BottomLeft;
            right.Controls.Add(resultTitle, 0, 3);
            right.SetColumnSpan(resultTitle, 2);
            resultMessage.Name = "TestResultMessage";
            resultMessage.Dock = DockStyle.Fill;
            right.Controls.Add(resultMessage, 0, 4);
            right.SetColumnSpan(resultMessage, 2);
            Label obtained = Heading("OUTPUT OTTENUTO");
            right.Controls.Add(obtained, 0, 5);
            right.SetColumnSpan(obtained, 2);
            actual.Name = "TestActual";
            actual.AccessibleName = "Output ottenuto dal diagramma";
            actual.Dock = DockStyle.Fill;
            // Filled only by ShowResult from the last run, so the user cannot edit it.
            actual.ReadOnly = true;
            actual.Font = Ui.Mono(11f);
            actual.ScrollBars = ScrollBars.Vertical;
            // Lifts the TextBox default length limit so long run output is not cut short.
            actual.MaxLength = int.MaxValue;
            right.Controls.Add(actual, 0, 6);
            right.SetColumnSpan(actual, 2);

            // Starts with one empty case; selecting it runs ShowCase, so the editors and result
            // panel already show case 1 when the form appears.
            AddCase();
            Shown += delegate
            {
                // Item height is rescaled once the real DPI is known, as in the examples dialog.
                using (Graphics graphics = CreateGraphics()) list.ItemHeight = (int)Math.Round(62.0f * graphics.DpiX / 96.0f);
                inputs.Focus();
            };
            Ui.ApplyTheme(this);
            ResumeLayout(true);
        }

        private static Label Heading(string text)
        {
            Label label = Ui.Label(text, 8.4f, Ui.Muted, true);
            label.Dock = DockStyle.Fill;
            return label;
        }

        /// <summary>
        /// Both editors share this setup and handler: every change copies both boxes into the
        /// selected case, so it does not matter which box raised the event.
        /// </summary>
        private void Editor(TextBox box, string name, string accessibleName, Padding margin)
        {
            box.Name = name;
            box.AccessibleName = accessibleName;
            box.Dock = DockStyle.Fill;
            box.Margin = margin;
            box.Font = Ui.Mono(11f);
            // Enter writes a new line here instead of pressing the accept button.
            box.AcceptsReturn = true;
            box.ScrollBars = ScrollBars.Vertical;
            box.WordWrap = false;
            box.MaxLength = int.MaxValue;
            box.TextChanged += delegate
            {
                TestCase current = Selected;
                if (loading || current == null) return;
                current.Inputs = inputs.Text;
                current.Expected = expected.Text;
                // An edited case no longer matches its last run, so its result is dropped.
                if (current.Result != null) { current.Result = null; list.Invalidate(); ShowResult(current); }
            };
        }

        /// <summary>
        /// Null when nothing is selected or the index runs past cases, which happens in RemoveCase
        /// between removing from cases and removing from list.Items.
        /// </summary>
        private TestCase Selected
        {
            get { return list.SelectedIndex >= 0 && list.SelectedIndex < cases.Count ? cases[list.SelectedIndex] : null; }
        }

        private void AddCase()
        {
            // Numbers follow the count, so with cases 1 and 2 present the new one is 3.
            TestCase created = new TestCase { Number = cases.Count + 1 };
            cases.Add(created);
            list.Items.Add(created);
            // Selecting the new row raises SelectedIndexChanged, so ShowCase loads blank editors,
            // shows it as still to run and enables remove once there are two cases.
            list.SelectedIndex = cases.Count - 1;
            inputs.Focus();
        }

        private void RemoveCase()
        {
            int index = list.SelectedIndex;
            // The last case stays, so there is always one to edit.
            if (index < 0 || cases.Count <= 1) return;
            cases.RemoveAt(index);
            list.Items.RemoveAt(index);
            // Renumbers the survivors: removing case 2 of 3 makes the old case 3 read as 2.
            for (int i = 0; i < cases.Count; i++) cases[i].Number = i + 1;
            // Keeps the same position, or steps back one when the last row went: removing index 2
            // of 3 selects index 1.
            list.SelectedIndex = Math.Min(index, cases.Count - 1);
            // Renumbered rows repaint with their new numbers even though the items themselves did
            // not change.
            list.Invalidate();
            // The removed case's result no longer counts toward the summary.
            UpdateSummary();
        }

        private void ShowCase()
        {
            TestCase current = Selected;
            if (current == null) return;
            // loading keeps the text boxes' change events from writing one case into another.
            loading = true;
            inputs.Text = TutorTextDialog.Lines(current.Inputs);
            expected.Text = TutorTextDialog.Lines(current.Expected);
            loading = false;
            // Mirrors the guard in RemoveCase so the button is greyed exactly when removal would
            // do nothing.
            remove.Enabled = cases.Count > 1;
            ShowResult(current);
        }

        private void ShowResult(TestCase current)
        {
            TestResult result = current.Result;
            // A case not run yet, or edited since, clears the obtained output as well as the
            // title.
            if (result == null)
            {
                resultTitle.Text = "Prova " + current.Number + " da eseguire";
                resultTitle.ForeColor = Ui.Ink;
                resultMessage.Text = "Premi Esegui le prove per confrontare l'output del diagramma con quello atteso.";
                actual.Text = "";
                return;
            }
            resultTitle.Text = (result.Passed ? "✓ " : "✗ ") + result.Title;
            resultTitle.ForeColor = result.Passed ? Ui.Green : Ui.Red;
            resultMessage.Text = result.Message;
            // Each line the run produced becomes one line of the box; an empty result shows a
            // placeholder instead of a blank box.
            actual.Text = result.Actual.Length == 0 ? "(nessun output)" : string.Join(Environment.NewLine, result.Actual);
        }

        /// <summary>
        /// Runs every case to its result. Each TestSession is ticked until it reports one; the
        /// interpreter's own 10000-step cap ends any loop that would never stop.
        /// </summary>
        private void RunAll()
        {
            UseWaitCursor = true;
            try
            {
                foreach (TestCase item in cases)
                {
                    // A fresh session per case, so no variables or output carry over from one case
                    // to the next.
                    TestSession session = new TestSession(document, item.Inputs, item.Expected);
                    // Ticks until the session reports it has finished; the dialog stays
                    // unresponsive meanwhile, so the wait cursor is the only feedback.
                    while (!session.Tick(500)) { }
                    item.Result = session.Result;
                }
            }
            finally { UseWaitCursor = false; }
            // Redraws every row's status line from the new results.
            list.Invalidate();
            UpdateSummary();
            // Refreshes the right-hand panel, which otherwise still shows the selected case's
            // previous state.
            if (Selected != null) ShowResult(Selected);
        }

        private void UpdateSummary()
        {
            int run = 0, passed = 0;
            foreach (TestCase item in cases)
            {
                if (item.Result == null) continue;
                run++;
                if (item.Result.Passed) passed++;
            }
            // With no case run the summary is blank and its colour is left as it was.
            if (run == 0) { summary.Text = ""; return; }
            // Green only when every run case passed: with three cases, two run and both passing,
            // the text is green and reads "2 prove superate su 2."; the "Tutte le" wording needs
            // all cases, run and passed.
            summary.ForeColor = passed == run ? Ui.Green : Ui.Muted;
            summary.Text = passed == cases.Count ? (cases.Count == 1 ? "La prova è superata." : "Tutte le " + cases.Count + " prove sono superate.")
                : passed + (passed == 1 ? " prova superata su " : " prove superate su ") + run + ".";
        }

        private void DrawCase(object sender, DrawItemEventArgs e)
        {
            // Skips the -1 index the ListBox may pass, and any row whose case has already been
            // removed.
            if (e.Index < 0 || e.Index >= cases.Count) return;
            float scale = e.Graphics.DpiX / 96.0f;
            // Scales design pixels to the device DPI: at 144 DPI, scale is 1.5, so px(14) is 21
            // and a 62-pixel row becomes 93.
            Func<int, int> px = delegate(int v) { return (int)Math.Round(v * scale); };
            TestCase item = cases[e.Index];
            bool selected = (e.State & DrawItemState.Selected) != 0;
            // Paper behind the whole row first, so the card's rounded corners and the gap around
            // it do not keep the previous paint.
            using (SolidBrush back = new SolidBrush(Ui.Paper)) e.Graphics.FillRectangle(back, e.Bounds);
            Rectangle r = e.Bounds;
            // Insets the card from the row edges so neighbouring cards show a gap between them.
            r.Inflate(-px(3), -px(4));
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The selected row's card takes the hover colour; the others take the surface colour.
            using (GraphicsPath path = Ui.Rounded(new RectangleF(r.Left, r.Top, r.Width - px(3), r.Height), px(9))) using (SolidBrush b = new SolidBrush(selected ? Ui.Hover : Ui.Surface)) e.Graphics.FillPath(b, path);
            // Ui.Font returns a new font on every call, so each one drawn here is disposed
            // straight away.
            using (Font titleFont = Ui.Font(10.0f, FontStyle.Bold)) TextRenderer.DrawText(e.Graphics, "Prova " + item.Number, titleFont, new Rectangle(r.Left + px(14), r.Top + px(8), r.Width - px(24), px(22)), selected ? Ui.Blue : Ui.Ink, TextFormatFlags.EndEllipsis);
            // Same wording and colours as ShowResult, so the row and the result panel agree.
            string status = item.Result == null ? "Da eseguire" : (item.Result.Passed ? "✓ " : "✗ ") + item.Result.Title;
            Color color = item.Result == null ? Ui.Muted : item.Result.Passed ? Ui.Green : Ui.Red;
            using (Font f = Ui.Font(8.8f, FontStyle.Regular)) TextRenderer.DrawText(e.Graphics, status, f, new Rectangle(r.Left + px(14), r.Top + px(31), r.Width - px(24), px(20)), color, TextFormatFlags.EndEllipsis);
        }
    }
}
