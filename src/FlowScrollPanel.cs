/*
 * A double-buffered panel that repaints fully on resize and calls NativeTheme.Apply once its
 * window handle exists.
 */
using System;
using System.Windows.Forms;

namespace Drasaza
{
    internal class FlowScrollPanel : Panel
    {
        internal FlowScrollPanel()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            NativeTheme.Apply(this);
        }
    }
}
