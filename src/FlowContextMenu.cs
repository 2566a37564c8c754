using System.Windows.Forms;

namespace Drasaza
{
    /// <summary>
    /// Context menu drawn by FlowMenuRenderer in the palette colours. Its PopupMotion is hooked
    /// here, before the first opening, so that opening is animated too. Items are laid out by
    /// FlowMenus.Apply or Ui.StyleMenu before showing; the renderer draws the rounded border, so
    /// the square system shadow is off.
    /// </summary>
    internal class FlowContextMenu : ContextMenuStrip
    {
        public FlowContextMenu()
        {
            Renderer = new FlowMenuRenderer();
            BackColor = Ui.Surface;
            ForeColor = Ui.Ink;
            DropShadowEnabled = false;
            FlowMenus.Motion(this);
        }
    }
}
