using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Drasaza
{
    /// <summary>
    /// The Drasaza mark: a rounded tile in the accent colour holding a small white flowchart, a
    /// start capsule over a diamond, joined by a line.
    /// </summary>
    internal static class BrandArtwork
    {
        internal static void Draw(Graphics graphics, RectangleF bounds, Color accent)
        {
            GraphicsState state = graphics.Save();
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Drawn on a 40 x 40 grid scaled into the largest square that fits, centred.
            float side = Math.Min(bounds.Width, bounds.Height);
            graphics.TranslateTransform(bounds.X + (bounds.Width - side) / 2, bounds.Y + (bounds.Height - side) / 2);
            graphics.ScaleTransform(side / 40F, side / 40F);
            using (GraphicsPath tile = Ui.Rounded(new RectangleF(0, 0, 40, 40), 11))
            using (SolidBrush fill = new SolidBrush(accent)) graphics.FillPath(fill, tile);
            Color mark = Ui.IsDark ? Color.FromArgb(15, 22, 32) : Color.White;
            using (Pen pen = new Pen(mark, 2.4F) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            using (SolidBrush brush = new SolidBrush(mark))
            using (GraphicsPath start = Ui.Rounded(new RectangleF(11, 7, 18, 8), 4))
            {
                graphics.FillPath(brush, start);
                graphics.DrawLine(pen, 20, 15, 20, 20);
                graphics.DrawPolygon(pen, new[] { new PointF(20, 20), new PointF(28, 26.5F), new PointF(20, 33), new PointF(12, 26.5F) });
            }
            graphics.Restore(state);
        }
    }
}
