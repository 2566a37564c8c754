using System;
using System.Windows.Forms;

namespace Drasaza
{
    /// <summary>
    /// Rich text box in the palette colours whose native border and scrollbars NativeTheme paints.
    /// </summary>
    internal sealed class FlowRichTextBox : RichTextBox
    {
        public FlowRichTextBox()
        {
            BackColor = Ui.Surface;
            ForeColor = Ui.Ink;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Runs again whenever the handle is recreated.
            NativeTheme.Apply(this);
        }
    }
}
