using System;
using System.Drawing;
using System.Windows.Forms;

namespace Drasaza
{
    /// <summary>
    /// Combo box whose items are drawn in the palette colours. NativeTheme paints its frame and,
    /// through GetComboBoxInfo, the drop-down list's border and scrollbars.
    /// </summary>
    internal sealed class FlowComboBox : ComboBox
    {
        public FlowComboBox()
        {
            DrawMode = DrawMode.OwnerDrawFixed;
            FlatStyle = FlatStyle.Flat;
            BackColor = Ui.Raised;
            ForeColor = Ui.Ink;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            NativeTheme.Apply(this);
            if (!NativeTheme.IsWindows) return;
            NativeTheme.ComboInfo info = new NativeTheme.ComboInfo();
            info.Size = System.Runtime.InteropServices.Marshal.SizeOf(info);
            if (NativeTheme.GetComboBoxInfo(Handle, ref info)) NativeTheme.AttachAuxiliary(this, info.List, false);
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            bool selected = (e.State & DrawItemState.Selected) != 0;
            using (Brush fill = new SolidBrush(selected ? Ui.Hover : Ui.Raised)) e.Graphics.FillRectangle(fill, e.Bounds);
            if (e.Index >= 0)
                TextRenderer.DrawText(e.Graphics, GetItemText(Items[e.Index]), Font, Rectangle.Inflate(e.Bounds, -4, 0), Ui.Ink,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
    }
}
