using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Drasaza
{
    /// <summary>
    /// Icons, check marks and submenu arrows are all drawn in the text pass, so the default image,
    /// check and arrow passes are left empty.
    /// </summary>
    internal sealed class FlowMenuRenderer : ToolStripRenderer
    {
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e) { e.Graphics.Clear(Ui.Surface); }
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The half-pixel inset puts the 1 px pen on pixel centres, so the border is not
            // clipped.
            using (GraphicsPath path = Ui.Rounded(new RectangleF(0.5F, 0.5F,
                e.ToolStrip.Width - 1.5F, e.ToolStrip.Height - 1.5F), 14 * FlowMenus.Scale(e.ToolStrip)))
            using (Pen pen = new Pen(Ui.Line)) e.Graphics.DrawPath(pen, path);
        }
        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e) { }
        protected override void OnRenderItemImage(ToolStripItemImageRenderEventArgs e) { }
        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e) { }
        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e) { }
        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            float scale = FlowMenus.Scale(e.ToolStrip);
            using (Pen pen = new Pen(Ui.Line))
                e.Graphics.DrawLine(pen, 14 * scale, e.Item.Height / 2F, e.Item.Width - 14 * scale, e.Item.Height / 2F);
        }
        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            ToolStripDropDown menu = e.ToolStrip as ToolStripDropDown; if (menu == null) return;
            // Reading HoverValue also registers the item and starts its transition. A value of 0
            // draws no background.
            float hover = FlowMenus.Motion(menu).HoverValue(e.Item); if (hover <= 0) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            float scale = FlowMenus.Scale(e.ToolStrip);
            using (GraphicsPath path = Ui.Rounded(new RectangleF(0, 1, e.Item.Width - 1, e.Item.Height - 2), 9 * scale))
            using (SolidBrush brush = new SolidBrush(UiMotion.Blend(Ui.Surface, Ui.Hover, hover))) e.Graphics.FillPath(brush, path);
        }
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            ToolStripMenuItem item = e.Item as ToolStripMenuItem; if (item == null) { base.OnRenderItemText(e); return; }
            float scale = FlowMenus.Scale(e.ToolStrip); string[] parts = FlowMenus.TextParts(item);
            // Captions starting with Elimina or Rimuovi (any case) are drawn red unless the item
            // is disabled.
            bool destructive = parts[0].StartsWith("Elimina", StringComparison.OrdinalIgnoreCase) || parts[0].StartsWith("Rimuovi", StringComparison.OrdinalIgnoreCase);
            Color color = !item.Enabled ? Ui.Muted : destructive ? Ui.Red : Ui.Ink;
            float hover = FlowMenus.Motion((ToolStripDropDown)e.ToolStrip).HoverValue(item);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // A checked item shows a blue tick in place of its caption icon.
            DrawIcon(e.Graphics, parts[0], new RectangleF(13 * scale, (item.Height - 18 * scale) / 2F, 18 * scale, 18 * scale), item.Checked ? Ui.Blue : color, item.Checked);
            int badgeWidth = 0;
            if (parts[1].Length > 0)
            {
                using (Font small = Ui.Font(8.3F, FontStyle.Regular))
                {
                    // Badge width is the shortcut text plus 16 px of padding. Its right edge sits
                    // 14 px in from the item's edge (both times scale).
                    badgeWidth = TextRenderer.MeasureText(parts[1], small).Width + (int)(16 * scale);
                    Rectangle badge = new Rectangle(item.Width - badgeWidth - (int)(14 * scale), (item.Height - (int)(24 * scale)) / 2, badgeWidth, (int)(24 * scale));
                    using (GraphicsPath path = Ui.Rounded(badge, 5 * scale)) using (SolidBrush brush = new SolidBrush(UiMotion.Blend(Ui.Paper, Ui.Tint, hover)))
                        e.Graphics.FillPath(brush, path);
                    TextRenderer.DrawText(e.Graphics, parts[1], small, badge, Ui.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                }
            }
            float arrowSpace = (item.HasDropDownItems ? 34 : 16) * scale;
            // Space reserved right of the caption. At scale 1, with a submenu and a 60 px badge,
            // that is 34 + 60 + 8 = 102 px, and the caption starts at 44.
            int reserved = (int)arrowSpace + badgeWidth + (badgeWidth > 0 ? (int)(8 * scale) : 0);
            using (Font font = Ui.Font(10F, FontStyle.Regular))
                TextRenderer.DrawText(e.Graphics, parts[0], font, new Rectangle((int)(44 * scale), 0, Math.Max(1,
                    item.Width - (int)(44 * scale) - reserved), item.Height), color,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            if (item.HasDropDownItems) using (Pen pen = new Pen(UiMotion.Blend(Ui.Muted, Ui.Blue, hover), 1.7F * scale) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                // The arrow shifts right by up to one scaled pixel as the hover reaches 1.
                float cx = item.Width - 19 * scale + hover * scale, cy = item.Height / 2F;
                e.Graphics.DrawLines(pen, new[] { new PointF(cx - 3 * scale, cy - 4 * scale),
                    new PointF(cx + 1 * scale, cy), new PointF(cx - 3 * scale, cy + 4 * scale) });
            }
        }
        /// <summary>
        /// Icons are drawn on a 20x20 grid scaled into r. For example, an 18x18 rect scales by 0.9.
        /// </summary>
        internal static void DrawIcon(Graphics g, string caption, RectangleF r, Color color, bool check = false)
        {
            GraphicsState state = g.Save(); g.TranslateTransform(r.X, r.Y);
            g.ScaleTransform(r.Width / 20F, r.Height / 20F);
            // Caption matching is by lower-case prefix.
            string c = caption.ToLowerInvariant();
            using (Pen p = new Pen(color, 1.6F) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            {
                // Branches are tried in order and the first match wins. An unrecognised caption
                // gets a circled "i".
                if (check) g.DrawLines(p, new[] { new PointF(3,10), new PointF(8,15), new PointF(17,5) });
                else if (c.StartsWith("aggiungi")) { g.DrawLine(p,10,3,10,17); g.DrawLine(p,3,10,17,10); }
                else if (c.StartsWith("elimina") || c.StartsWith("rimuovi")) { g.DrawLine(p,3,5,17,5); g.DrawLines(p,new[]{new PointF(5,5),new PointF(6,17),new PointF(14,17),new PointF(15,5)}); g.DrawLine(p,8,2,12,2); g.DrawLine(p,8,8,8,14); g.DrawLine(p,12,8,12,14); }
                else if (c.StartsWith("duplica")) { g.DrawRectangle(p,7,7,10,10); g.DrawLines(p,new[]{new PointF(12,3),new PointF(3,3),new PointF(3,12)}); }
                else if (c.StartsWith("modifica") || c.StartsWith("rinomina")) { g.DrawLines(p,new[]{new PointF(3,17),new PointF(4,12),new PointF(14,2),new PointF(18,6),new PointF(8,16),new PointF(3,17)}); g.DrawLine(p,12,4,16,8); }
                else if (c.StartsWith("collega")) { g.DrawRectangle(p,2,2,6,5); g.DrawRectangle(p,12,13,6,5); g.DrawLines(p,new[]{new PointF(5,7),new PointF(5,10),new PointF(15,10),new PointF(15,13)}); }
                else if (c.StartsWith("seleziona")) { p.DashStyle=System.Drawing.Drawing2D.DashStyle.Dash; g.DrawRectangle(p,3,3,14,14); p.DashStyle=System.Drawing.Drawing2D.DashStyle.Solid; }
                else if (c.StartsWith("adatta")) { g.DrawLines(p,new[]{new PointF(7,3),new PointF(3,3),new PointF(3,7)}); g.DrawLines(p,new[]{new PointF(13,3),new PointF(17,3),new PointF(17,7)}); g.DrawLines(p,new[]{new PointF(3,13),new PointF(3,17),new PointF(7,17)}); g.DrawLines(p,new[]{new PointF(17,13),new PointF(17,17),new PointF(13,17)}); g.DrawEllipse(p,8,8,4,4); }
                else if (c.StartsWith("zoom")) { g.DrawEllipse(p,2,2,11,11); g.DrawLine(p,12,12,18,18); g.DrawLine(p,5,7.5F,10,7.5F); }
                else if (c.StartsWith("salva")) { g.DrawLines(p,new[]{new PointF(3,2),new PointF(15,2),new PointF(18,5),new PointF(18,18),new PointF(2,18),new PointF(2,2),new PointF(3,2)}); g.DrawRectangle(p,6,2,7,6); g.DrawRectangle(p,6,12,8,6); }
                else if (c.StartsWith("esporta")) { g.DrawLines(p,new[]{new PointF(3,10),new PointF(3,17),new PointF(17,17),new PointF(17,10)}); g.DrawLine(p,10,12,10,2); g.DrawLines(p,new[]{new PointF(6,6),new PointF(10,2),new PointF(14,6)}); }
                else if (c.StartsWith("home")) { g.DrawLines(p,new[]{new PointF(2,9),new PointF(10,2),new PointF(18,9)}); g.DrawLines(p,new[]{new PointF(4,8),new PointF(4,18),new PointF(16,18),new PointF(16,8)}); }
                else if (c.StartsWith("annulla") || c.StartsWith("ripeti")) { if (c.StartsWith("ripeti")) { g.TranslateTransform(20,0); g.ScaleTransform(-1,1); } g.DrawArc(p,3,6,14,11,205,235); g.DrawLines(p,new[]{new PointF(3,3),new PointF(3,9),new PointF(9,9)}); }
                else if (c.StartsWith("input") || c.StartsWith("leggi un valore")) Ui.Shape(g,NodeKind.Input,new RectangleF(1,3,18,14),color);
                else if (c.StartsWith("output") || c.StartsWith("mostra un risultato")) Ui.Shape(g,NodeKind.Output,new RectangleF(1,3,18,14),color);
                else if (c.StartsWith("decisione") || c.StartsWith("condizione")) Ui.Shape(g,NodeKind.Decision,new RectangleF(1,1,18,18),color);
                else if (c.StartsWith("operazione")) Ui.Shape(g,NodeKind.Process,new RectangleF(1,3,18,14),color);
                else if (c.StartsWith("inizio") || c.StartsWith("fine")) Ui.Shape(g,c.StartsWith("inizio")?NodeKind.Start:NodeKind.End,new RectangleF(1,4,18,12),color);
                else if (c.StartsWith("animazioni")) { g.DrawLine(p,3,5,17,5); g.DrawLine(p,3,10,17,10); g.DrawLine(p,3,15,17,15); g.DrawEllipse(p,6,3,4,4); g.DrawEllipse(p,11,8,4,4); g.DrawEllipse(p,5,13,4,4); }
                else if (c.StartsWith("suoni")) { g.DrawLines(p,new[]{new PointF(3,8),new PointF(6,8),new PointF(11,4),new PointF(11,16),new PointF(6,12),new PointF(3,12),new PointF(3,8)}); g.DrawArc(p,9,4,8,12,-55,110); }
                else { g.DrawEllipse(p,2,2,16,16); g.DrawLine(p,10,9,10,14); g.DrawEllipse(p,9.5F,5.5F,1,1); }
            }
            // Restores the transforms, including the mirror applied for "ripeti", so later drawing
            // on g is unaffected.
            g.Restore(state);
        }
    }
}
