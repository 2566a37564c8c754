/*
 * Replaces the standard message box with a themed modal dialog. It shows a heading, a scrollable
 * message body and a row of buttons derived from the MessageBoxButtons value. The constructor
 * builds the controls at 96-DPI design sizes, and OnLoad re-measures the message and resizes
 * everything for the real DPI. Closing without pressing a button yields the negative or neutral
 * result stored in closeResult. The static Show and Choose create, show and dispose one instance
 * each, and disposal drops the Ui.ThemeChanged subscription made in the constructor.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Drasaza
{
    internal sealed class FlowMessageDialog : Form
    {
        private readonly Label heading;
        private readonly Label message;
        private readonly FlowScrollPanel body;
        private readonly FlowLayoutPanel actions;
        private readonly DialogResult closeResult;
        private float scale = 1;

        private FlowMessageDialog(string text, string title, MessageBoxButtons buttons, MessageBoxIcon icon, string yesLabel = null, string noLabel = null)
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
            ClientSize = new Size(548, 300);
            BackColor = Ui.Surface;
            ForeColor = Ui.Ink;
            // If extracting the icon throws, the error is swallowed and the dialog opens without
            // an icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // Hand and Exclamation are also the values behind MessageBoxIcon.Error/Stop and
            // Warning, so those icons get the amber heading too.
            heading = Ui.Label(title, 16, icon == MessageBoxIcon.Exclamation || icon == MessageBoxIcon.Hand ? Ui.Amber : Ui.Ink, true);
            heading.SetBounds(24, 23, 500, 45); Controls.Add(heading);

            body = new FlowScrollPanel { AutoScroll = true, BackColor = Ui.Surface };
            body.SetBounds(24, 77, 500, 145); Controls.Add(body);
            message = Ui.Label(text, 10, Ui.Ink, false);
            body.Controls.Add(message);

            actions = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = true, Margin = Padding.Empty };
            Controls.Add(actions);
            bool hasNo = buttons == MessageBoxButtons.YesNo || buttons == MessageBoxButtons.YesNoCancel;
            bool hasCancel = buttons == MessageBoxButtons.YesNoCancel || buttons == MessageBoxButtons.OKCancel;
            // YesNo gives No; YesNoCancel and OKCancel give Cancel; every other value, including
            // OK, gives OK.
            closeResult = (DialogResult)(hasNo && !hasCancel ? DialogResult.No : hasCancel ? DialogResult.Cancel : DialogResult.OK);
            // Buttons flow left to right in the order added, so Cancel sits leftmost and the
            // primary button rightmost.
            if (hasCancel) AddAction("Annulla", DialogResult.Cancel, false);
            if (hasNo)
            {
                // An explicit label wins; otherwise the label depends on an exact title match,
                // falling back to plain No/Yes.
                AddAction(noLabel ?? (title == "Modifiche da salvare" ? "Non salvare" : title == "Recupera il lavoro" ? "Non ora" : "No"), DialogResult.No, false);
                AddAction(yesLabel ?? (title == "Modifiche da salvare" ? "Salva" : title == "Recupera il lavoro" ? "Recupera" : "Sì"), DialogResult.Yes, true);
            }
            else AddAction("OK", DialogResult.OK, true);
            Ui.ApplyTheme(this);
            // This handler is removed in Dispose; otherwise the Ui event would keep a reference to
            // the closed dialog.
            Ui.ThemeChanged += ThemeChanged;
            ResumeLayout(true);
        }

        private void AddAction(string text, DialogResult result, bool primary)
        {
            // Width is the measured text plus 30, clamped to 100–168; e.g. a 50-px label gives 80,
            // raised to 100.
            var button = Ui.Button(text, Math.Max(100, Math.Min(168, TextRenderer.MeasureText(text, Font).Width + 30)), delegate { DialogResult = result; Close(); }, primary);
            button.DialogResult = result;
            button.Margin = new Padding(8, 0, 0, 0);
            actions.Controls.Add(button);
            if (primary) AcceptButton = button;
            // Escape triggers the button whose result equals closeResult; with OK only, the same
            // button is both accept and cancel.
            if (result == closeResult) CancelButton = button;
        }

        private void ThemeChanged(object sender, EventArgs e) { if (!IsDisposed) Invalidate(true); }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Scale is the DPI ratio to 96, e.g. 144 DPI gives 1.5; every design size below is
            // multiplied by it.
            using (Graphics g = CreateGraphics()) scale = g.DpiX / 96;
            int contentW = (int)Math.Round(500 * scale);
            Size textSize = TextRenderer.MeasureText(message.Text, message.Font, new Size(contentW, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
            int messageH = textSize.Height + (int)Math.Round(8 * scale);
            // Body height is the text height clamped to 70–350 scaled pixels; longer text scrolls
            // inside the body.
            int bodyH = Math.Max((int)Math.Round(70 * scale), Math.Min((int)Math.Round(350 * scale), messageH));
            // When the text overflows the body, 20 scaled pixels are left for the vertical
            // scrollbar. The text is then measured again because the narrower width can wrap to
            // more lines.
            int messageW = messageH > bodyH ? contentW - (int)(20 * scale) : contentW;
            if (messageW < contentW)
            {
                Size newMessageSize = TextRenderer.MeasureText(message.Text, message.Font, new Size(messageW, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
                messageH = newMessageSize.Height + (int)Math.Round(8 * scale);
            }
            // The extra 147 covers the 77 pixels above the body plus 70 below it for the button
            // row.
            ClientSize = new Size((int)Math.Round(548 * scale), bodyH + (int)Math.Round(147 * scale));
            heading.SetBounds((int)(24 * scale), (int)(23 * scale), contentW, (int)(45 * scale));
            body.SetBounds((int)(24 * scale), (int)(77 * scale), contentW, bodyH);
            // AutoScrollMinSize tells the panel how far it can scroll to reveal the whole message.
            message.SetBounds(0, 0, messageW, messageH); body.AutoScrollMinSize = new Size(0, messageH);
            // The button row is right-aligned with a 24-pixel margin; PreferredSize is used
            // because the row auto-sizes.
            actions.Location = new Point(ClientSize.Width - actions.PreferredSize.Width - (int)(24 * scale), ClientSize.Height - (int)(48 * scale));
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing from the title bar or with Alt+F4 leaves the result None, so it is replaced
            // by closeResult.
            if (DialogResult == DialogResult.None) DialogResult = closeResult;
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Ui.ThemeChanged -= ThemeChanged;
            base.Dispose(disposing);
        }

        internal static DialogResult Show(IWin32Window owner, string text, string title, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            using (var dialog = new FlowMessageDialog(text, title, buttons, icon)) return dialog.ShowDialog(owner);
        }

        internal static DialogResult Choose(IWin32Window owner, string text, string title, string yes, string no, bool cancel)
        {
            // Choose always uses the question icon; cancel picks YesNoCancel over YesNo.
            using (var dialog = new FlowMessageDialog(text, title, cancel ? MessageBoxButtons.YesNoCancel : MessageBoxButtons.YesNo, MessageBoxIcon.Question, yes, no))
                return dialog.ShowDialog(owner);
        }
    }
}
