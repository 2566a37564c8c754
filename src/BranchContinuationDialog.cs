using System;
using System.Drawing;
using System.Windows.Forms;

namespace Drasaza
{
    /// <summary>
    /// Asks which exit of a decision carries on the path when the decision goes into an arrow or
    /// comes out of one. Each available branch is a button in its own colour, then "none" (both
    /// exits stay free) and, when allowed, "skip" (the block is placed without joining the arrow).
    /// </summary>
    internal sealed class BranchContinuationDialog : Form
    {
        private readonly Label heading;
        private readonly Label message;
        private readonly FlowLayoutPanel choices;
        private readonly FlowButton cancel;
        private string choice;

        /// <summary>
        /// Layout here uses 96-DPI numbers. OnLoad redoes it with the real scale and the measured
        /// text height.
        /// </summary>
        private BranchContinuationDialog(FlowNode decision, string text, string title, bool detaching, bool trueAvailable, bool falseAvailable, bool allowSkip)
        {
            SuspendLayout();
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96, 96);
            Font = Ui.Font(9.5f, FontStyle.Regular);
            Text = title + " — Drasaza";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(548, 360);
            BackColor = Ui.Surface;
            ForeColor = Ui.Ink;

            heading = Ui.Label(title, 16, Ui.Ink, true);
            heading.SetBounds(24, 23, 500, 45); Controls.Add(heading);
            message = Ui.Label(text, 10, Ui.Ink, false);
            message.SetBounds(24, 77, 500, 60); Controls.Add(message);

            choices = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Margin = Padding.Empty };
            Controls.Add(choices);
            // Detaching rejoins the earlier path through the chosen branch; inserting sends the
            // chosen branch on to the arrow's old target.
            string verb = detaching ? "Ricuci con il ramo «" : "Continua con il ramo «";
            if (trueAvailable) AddChoice(verb + decision.GetBranchLabel("true") + "»", "true", ColorTranslator.FromHtml(decision.GetBranchColor("true")));
            if (falseAvailable) AddChoice(verb + decision.GetBranchLabel("false") + "»", "false", ColorTranslator.FromHtml(decision.GetBranchColor("false")));
            AddChoice(detaching ? "Stacca senza ricucire il percorso" : "Lascia libere entrambe le uscite", "none", null);
            if (allowSkip) AddChoice("Posa il blocco senza inserirlo nella freccia", "skip", null);

            cancel = Ui.Button("Annulla", 120, delegate { DialogResult = DialogResult.Cancel; Close(); }, false);
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(cancel);
            CancelButton = cancel;
            Ui.ApplyTheme(this);
            Ui.ThemeChanged += ThemeChanged;
            ResumeLayout(true);
        }

        /// <summary>
        /// The first choice added is the primary one and answers Enter.
        /// </summary>
        private void AddChoice(string text, string value, Color? accent)
        {
            var button = Ui.Button(text, 500, delegate { choice = value; DialogResult = DialogResult.OK; Close(); }, choices.Controls.Count == 0);
            button.Accent = accent;
            // Branch labels are the user's own text, so an ampersand must not become a mnemonic.
            button.UseMnemonic = false;
            button.Height = 40;
            button.Margin = new Padding(0, 0, 0, 8);
            choices.Controls.Add(button);
            if (choices.Controls.Count == 1) AcceptButton = button;
        }

        private void ThemeChanged(object sender, EventArgs e) { if (!IsDisposed) Invalidate(true); }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            float scale;
            using (Graphics g = CreateGraphics()) scale = g.DpiX / 96;
            int left = (int)Math.Round(24 * scale), contentW = (int)Math.Round(500 * scale);
            Size textSize = TextRenderer.MeasureText(message.Text, message.Font, new Size(contentW, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
            heading.SetBounds(left, (int)(23 * scale), contentW, (int)(45 * scale));
            message.SetBounds(left, (int)(77 * scale), contentW, textSize.Height + (int)Math.Round(8 * scale));
            foreach (Control button in choices.Controls) button.Size = new Size(contentW, (int)Math.Round(40 * scale));
            choices.Location = new Point(left, message.Bottom + (int)Math.Round(12 * scale));
            // 72 scaled pixels leave room under the choices for the cancel row.
            ClientSize = new Size((int)Math.Round(548 * scale), choices.Top + choices.PreferredSize.Height + (int)Math.Round(72 * scale));
            cancel.Location = new Point(ClientSize.Width - cancel.Width - left, ClientSize.Height - (int)Math.Round(48 * scale));
        }

        protected override void Dispose(bool disposing)
        {
            // Ui.ThemeChanged is static, so unsubscribing here stops it from keeping closed
            // dialogs alive.
            if (disposing) Ui.ThemeChanged -= ThemeChanged;
            base.Dispose(disposing);
        }

        /// <summary>
        /// Returns "true", "false", "none" or "skip", or null when the dialog is cancelled or
        /// closed.
        /// </summary>
        internal static string Choose(IWin32Window owner, FlowNode decision, string message, string title, bool detaching, bool trueAvailable, bool falseAvailable, bool allowSkip)
        {
            using (var dialog = new BranchContinuationDialog(decision, message, title, detaching, trueAvailable, falseAvailable, allowSkip))
                return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.choice : null;
        }
    }
}
