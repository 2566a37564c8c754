using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Drasaza
{
    /// <summary>
    /// Title and detail at the top of a menu, in the style of the block picker's header. It is
    /// disabled, so it is never highlighted or clicked; FlowMenus.Apply gives it its size.
    /// </summary>
    internal sealed class FlowMenuHeading : ToolStripLabel
    {
        private readonly Font titleFont = Ui.Font(10.5F, FontStyle.Bold);
        private readonly Font detailFont = Ui.Font(8.5F, FontStyle.Regular);
        private readonly string detail;
        private string title;

        internal FlowMenuHeading(string title, string detail)
        {
            this.title = title; this.detail = detail;
            AutoSize = false;
            Size = new Size(220, 52);
            Enabled = false;
            AccessibleName = title;
        }

        internal string Title { set { title = value; AccessibleName = value; Invalidate(); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            float scale = Owner == null ? 1 : FlowMenus.Scale(Owner);
            e.Graphics.Clear(Ui.Surface);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath panel = Ui.Rounded(new RectangleF(scale, scale, Width - 3 * scale, Height - 6 * scale), 10 * scale))
            using (Brush brush = new SolidBrush(Ui.Raised)) e.Graphics.FillPath(brush, panel);
            TextRenderer.DrawText(e.Graphics, title, titleFont, new Rectangle((int)(12 * scale), (int)(6 * scale), Width - (int)(24 * scale), (int)(22 * scale)),
                Ui.Ink, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(e.Graphics, detail, detailFont, new Rectangle((int)(12 * scale), (int)(27 * scale), Width - (int)(24 * scale), (int)(18 * scale)),
                Ui.Muted, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        }

        protected override void Dispose(bool disposing)
        { if (disposing) { titleFont.Dispose(); detailFont.Dispose(); } base.Dispose(disposing); }
    }
}
