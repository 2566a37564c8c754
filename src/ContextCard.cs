/*
 * Paints a panel as a rounded card: the whole area is first cleared to the parent's background so
 * the corners blend in, then a rounded path is filled with the card's BackColor and outlined, blue
 * when Emphasized is set, otherwise in the line color.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Drasaza
{
    internal sealed class ContextCard : Panel
    {
        public ContextCard()
        {
            SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer,
                true);
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        internal bool Emphasized { get; set; }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            e.Graphics.Clear(Parent == null ? Ui.Paper : Parent.BackColor);
            // Cards narrower or shorter than 3 pixels get only the cleared background.
            if (Width < 3 || Height < 3)
                return;

            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The corner radius follows DPI: 11 pixels at 96 DPI, 16.5 at 144.
            using (GraphicsPath path = Ui.Rounded(
                new RectangleF(0, 0, Width - 1, Height - 1),
                11f * e.Graphics.DpiX / 96f))
            using (SolidBrush fill = new SolidBrush(BackColor))
            using (Pen stroke = new Pen(Emphasized ? Ui.Blue : Ui.Line))
            {
                e.Graphics.FillPath(fill, path);
                e.Graphics.DrawPath(stroke, path);
            }
        }
    }
}
