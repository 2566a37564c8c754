using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Drasaza
{
    /// <summary>
    /// Rounded card of the run panel, filled with its BackColor (the surface unless the caller
    /// sets another). A raised card also casts a soft shadow under its lower edge.
    /// </summary>
    internal sealed class RuntimeSurface : Panel
    {
        public RuntimeSurface()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Ui.Surface;
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        internal bool Raised { get; set; }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // The corners outside the rounded shape take the parent's colour.
            e.Graphics.Clear(Parent == null ? Ui.Paper : Parent.BackColor);
            if (Width < 4 || Height < 4) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            float p = e.Graphics.DpiX / 96F;
            if (Raised)
                using (GraphicsPath shadow = Ui.Rounded(new RectangleF(1, 2, Width - 2, Height - 2), 12 * p))
                using (SolidBrush shade = new SolidBrush(Color.FromArgb(Ui.IsDark ? 70 : 18, 0, 0, 0))) e.Graphics.FillPath(shade, shadow);
            using (GraphicsPath path = Ui.Rounded(new RectangleF(.5F, .5F, Width - 1.5F, Height - (Raised ? 2.5F : 1.5F)), 12 * p))
            using (SolidBrush fill = new SolidBrush(BackColor))
            using (Pen line = new Pen(Ui.Line)) { e.Graphics.FillPath(fill, path); e.Graphics.DrawPath(line, path); }
        }
    }
}
