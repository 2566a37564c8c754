using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Drasaza
{
    /// <summary>
    /// Drives one drop-down's entrance (fade plus a 10 px upward slide) and eases each item's hover
    /// highlight. It also spawns a fading snapshot when the menu closes, and unhooks itself when
    /// the menu is disposed.
    /// </summary>
    internal sealed class PopupMotion : IDisposable
    {
        private sealed class Hover
        {
            internal float Value, From, Target;
            internal long Started;
        }

        private readonly ToolStripDropDown menu;
        private readonly Dictionary<ToolStripItem, Hover> items = new Dictionary<ToolStripItem, Hover>();
        private readonly Timer timer = new Timer { Interval = 16 };
        private readonly Stopwatch watch = Stopwatch.StartNew();
        private Point anchor;
        private long opened;
        private bool entering, disposed;

        internal PopupMotion(ToolStripDropDown menu)
        {
            this.menu = menu;
            timer.Tick += Tick;
            menu.Opened += Opened;
            menu.Closing += Closing;
            menu.Closed += Closed;
            menu.Disposed += Disposed;
            UiMotion.Changed += PolicyChanged;
        }

        private void Opened(object sender, EventArgs e)
        {
            // Hover state from the previous showing is dropped so items start unhighlighted.
            items.Clear();
            // anchor is the final position. The slide starts 10 px below it and settles onto it.
            anchor = menu.Location;
            entering = UiMotion.Enabled;
            opened = watch.ElapsedMilliseconds;
            if (entering)
            {
                menu.Opacity = .06;
                menu.Location = new Point(anchor.X, anchor.Y + 10);
                timer.Start();
            }
            else menu.Opacity = 1;
        }

        internal float HoverValue(ToolStripItem item)
        {
            float target = item.Selected && item.Enabled ? 1 : 0;
            // With motion off, the plain target is returned and no per-item state is stored.
            if (!UiMotion.Enabled) return target;
            Hover chip;
            if (!items.TryGetValue(item, out chip)) items[item] = chip = new Hover();
            // A new target restarts the ease from the current value, so reversing mid-transition
            // does not jump.
            if (chip.Target != target)
            {
                chip.From = chip.Value;
                chip.Target = target;
                chip.Started = watch.ElapsedMilliseconds;
                // The timer only runs while the menu is shown. Tick stops it otherwise.
                if (menu.Visible) timer.Start();
            }
            return chip.Value;
        }

        internal bool Running { get { return timer.Enabled; } }

        private void Tick(object sender, EventArgs e)
        {
            if (disposed || !menu.Visible) { timer.Stop(); return; }
            bool running = false;
            long now = watch.ElapsedMilliseconds;
            if (entering)
            {
                // Entrance lasts 320 ms. At 160 ms raw is 0.5.
                float raw = Math.Min(1, (now - opened) / 320f);
                float eased = UiMotion.Ease(raw);
                menu.Opacity = .06 + .94 * eased;
                menu.Location = new Point(anchor.X, anchor.Y + (int)Math.Round(10 * (1 - UiMotion.Spring(raw))));
                entering = raw < 1; running |= entering;
            }
            foreach (Hover chip in items.Values)
            {
                // Hover transitions last 115 ms. Going 0 to 1, raw is 0.5 at about 58 ms.
                float raw = Math.Min(1, (now - chip.Started) / 115f);
                chip.Value = chip.From + (chip.Target - chip.From) * UiMotion.Ease(raw);
                // An item stops keeping the timer alive once its time is up or it is within .002
                // of its target.
                running |= raw < 1 && Math.Abs(chip.Value - chip.Target) > .002;
            }
            // Repainting every tick makes the renderer read fresh HoverValue results.
            menu.Invalidate();
            if (!running) timer.Stop();
        }

        private void Closing(object sender, ToolStripDropDownClosingEventArgs e)
        {
            // No snapshot when the close was cancelled, motion is off, the menu is hidden or has
            // no area, or three ghosts are already on screen. The close itself always proceeds.
            if (e.Cancel || !UiMotion.Enabled || !menu.Visible || menu.Width <= 0 || menu.Height <= 0
                || PopupGhost.ActiveCount >= 3) return;
            Bitmap image = null;
            try
            {
                image = new Bitmap(menu.Width, menu.Height);
                menu.DrawToBitmap(image, new Rectangle(Point.Empty, menu.Size));
                // PopupGhost disposes the bitmap it is given, so image is nulled to keep finally
                // from disposing it twice. If the constructor throws first, finally still releases
                // it.
                PopupGhost ghost = new PopupGhost(image, new Rectangle(menu.Location, menu.Size),
                    menu.Opacity, 14, 160);
                image = null;
                // Walks up through parent drop-downs so a submenu's ghost is owned by the form
                // that hosts the root context menu. With no such form the ghost is shown unowned.
                ToolStripDropDown root = menu;
                while (root.OwnerItem != null && root.OwnerItem.Owner is ToolStripDropDown)
                    root = (ToolStripDropDown)root.OwnerItem.Owner;
                ContextMenuStrip context = root as ContextMenuStrip;
                Form host = context == null || context.SourceControl == null ? null : context.SourceControl.FindForm();
                if (host != null && !host.IsDisposed) ghost.Show(host);
                else ghost.Show();
            }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
            finally { if (image != null) image.Dispose(); }
        }

        private void Closed(object sender, ToolStripDropDownClosedEventArgs e)
        {
            timer.Stop(); entering = false; items.Clear();
            menu.Opacity = 1;
        }

        private void PolicyChanged(object sender, EventArgs e)
        {
            // Switching motion off mid-entrance snaps the menu to full opacity and back to its
            // anchor.
            if (!UiMotion.Enabled) { timer.Stop(); entering = false;
                if (!menu.IsDisposed) { menu.Opacity = 1; if (menu.Visible) menu.Location = anchor; menu.Invalidate(); } }
        }

        private void Disposed(object sender, EventArgs e) { Dispose(); }
        public void Dispose()
        {
            // Runs both from the menu's Disposed event and from direct calls, so repeat calls must
            // do nothing.
            if (disposed) return; disposed = true;
            // UiMotion.Changed is static and would keep this instance reachable, so it must be
            // detached here.
            timer.Stop(); timer.Dispose(); items.Clear();
            menu.Opened -= Opened; menu.Closing -= Closing; menu.Closed -= Closed; menu.Disposed -= Disposed;
            UiMotion.Changed -= PolicyChanged;
        }
    }

    /// <summary>
    /// Layered window showing a rounded snapshot of a closed menu. It fades from the menu's opacity
    /// to zero, then destroys itself.
    /// </summary>
    internal sealed class PopupGhost : NativeWindow, IDisposable
    {
        /// <summary>
        /// Counts ghosts that were shown successfully. Each instance increments it once and
        /// decrements it once, guarded by counted.
        /// </summary>
        internal static int ActiveCount;
        private struct NativePoint { internal int X, Y; }
        private struct NativeSize { internal int Width, Height; }
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct Blend { internal byte Operation, Flags, Alpha, Format; }
        [DllImport("user32.dll", SetLastError = true)] private static extern bool UpdateLayeredWindow(IntPtr hwnd,
            IntPtr dc, ref NativePoint destination, ref NativeSize size, IntPtr source, ref NativePoint origin,
            uint key, ref Blend blend, uint flags);
        [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hwnd);
        [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
        [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr value);
        [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr value);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hwnd, int command);
        private readonly Bitmap bitmap;
        private readonly Rectangle bounds;
        private readonly byte initialAlpha;
        private readonly int duration;
        private readonly Timer timer = new Timer { Interval = 16 };
        private readonly Stopwatch watch = new Stopwatch();
        private bool counted, disposed;
        private IntPtr screenDc, memoryDc, nativeBitmap, previousBitmap;
        private Form owner;
        internal bool SurfaceReady { get; private set; }
        internal byte CurrentAlpha { get; private set; }
        internal PopupGhost(Bitmap source, Rectangle bounds, double opacity = 1, float cornerRadius = 14,
            int durationMs = 160)
        {
            // Fades are never shorter than 80 ms.
            this.bounds = bounds; duration = Math.Max(80, durationMs);
            // Opacity is clamped to 0..1 first. For example, 0.5 gives 127.
            initialAlpha = (byte)(255 * Math.Max(0, Math.Min(1, opacity)));
            // Premultiplied ARGB is the pixel format UpdateLayeredWindow expects for per-pixel
            // alpha.
            bitmap = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppPArgb);
            // Pixels outside the rounded clip stay transparent. The radius follows the source DPI:
            // 14 at 144 DPI becomes 21.
            using (Graphics g = Graphics.FromImage(bitmap))
            using (GraphicsPath clip = Ui.Rounded(new RectangleF(0, 0, source.Width, source.Height),
                Math.Max(.01f, cornerRadius * source.HorizontalResolution / 96)))
            { g.Clear(Color.Transparent); g.SetClip(clip); g.DrawImageUnscaled(source, 0, 0); }
            // Takes ownership of source, so the caller must not use it afterwards.
            source.Dispose();
            timer.Tick += Tick;
            UiMotion.Changed += MotionChanged;
        }
        internal void Show() { Show(null); }
        private void MotionChanged(object sender, EventArgs e) { if (!UiMotion.Enabled) Dispose(); }
        private void OwnerClosed(object sender, EventArgs e) { Dispose(); }
        internal void Show(Form owner, bool beginFade = true)
        {
            // A disposed owner, or a host other than Windows, means the ghost is discarded unshown.
            if (!NativeTheme.IsWindows || owner != null && owner.IsDisposed) { Dispose(); return; }
            this.owner = owner;
            if (owner != null) { owner.FormClosed += OwnerClosed; owner.Disposed += OwnerClosed; }
            try
            {
                CreateParams p = new CreateParams
                {
                    ClassName = "STATIC", Style = unchecked((int)0x80000000),
                    ExStyle = 0x00080000 | 0x80 | 0x20 | 0x08000000,
                    X = bounds.X, Y = bounds.Y, Width = bounds.Width, Height = bounds.Height,
                    Parent = owner == null ? IntPtr.Zero : owner.Handle
                };
                CreateHandle(p);
                screenDc = GetDC(IntPtr.Zero); memoryDc = CreateCompatibleDC(screenDc);
                nativeBitmap = bitmap.GetHbitmap(Color.FromArgb(0));
                previousBitmap = SelectObject(memoryDc, nativeBitmap);
                // If the first present fails, everything is released and the ghost is neither
                // shown nor counted.
                SurfaceReady = Present(initialAlpha);
                if (!SurfaceReady) { Dispose(); return; }
                // With beginFade false the ghost stays at its initial alpha until BeginFade is
                // called.
                ShowWindow(Handle, 4); counted = true; ActiveCount++; if (beginFade) BeginFade();
            }
            catch { Dispose(); throw; }
        }
        internal void BeginFade()
        {
            // After disposal this does nothing, so a late call cannot restart a released timer.
            if (disposed) return;
            watch.Restart(); timer.Start();
        }
        private bool Present(byte alpha)
        {
            NativePoint destination = new NativePoint { X = bounds.X, Y = bounds.Y };
            NativePoint origin = new NativePoint();
            NativeSize size = new NativeSize { Width = bounds.Width, Height = bounds.Height };
            Blend blend = new Blend { Operation = 0, Alpha = alpha, Format = 1 };
            // Records the alpha requested, whether or not the update succeeded.
            CurrentAlpha = alpha;
            return UpdateLayeredWindow(Handle, screenDc, ref destination, ref size, memoryDc, ref origin,
                0, ref blend, 2);
        }
        private void Tick(object sender, EventArgs e)
        {
            // Alpha is initialAlpha * (1 - Ease(raw)). With 240 and Ease = 0.5 that is 120.
            float raw = Math.Min(1, (float)watch.ElapsedMilliseconds / duration);
            // The ghost is removed when the fade ends or motion is switched off.
            if (!UiMotion.Enabled || raw >= 1) { Dispose(); return; }
            Present((byte)(initialAlpha * (1 - UiMotion.Ease(raw))));
        }
        protected override void WndProc(ref Message m)
        { if (m.Msg == 0x0014) m.Result = new IntPtr(1); else if (m.Msg == 0x0084) m.Result = new IntPtr(-1);
            else if (m.Msg == 0x0021) m.Result = new IntPtr(3); else base.WndProc(ref m); }
        public void Dispose()
        {
            // The window goes first. The original bitmap is then reselected into the memory DC
            // before deleting ours, since GDI objects should not be deleted while selected.
            if (disposed) return; disposed = true; UiMotion.Changed -= MotionChanged;
            if (owner != null) { owner.FormClosed -= OwnerClosed; owner.Disposed -= OwnerClosed; owner = null; }
            timer.Stop(); timer.Dispose();
            if (Handle != IntPtr.Zero) DestroyHandle();
            if (memoryDc != IntPtr.Zero && previousBitmap != IntPtr.Zero) SelectObject(memoryDc, previousBitmap);
            if (nativeBitmap != IntPtr.Zero) DeleteObject(nativeBitmap);
            if (memoryDc != IntPtr.Zero) DeleteDC(memoryDc);
            if (screenDc != IntPtr.Zero) ReleaseDC(IntPtr.Zero, screenDc);
            bitmap.Dispose();
            if (counted) { counted = false; ActiveCount--; }
        }
    }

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
            int textWidth = (int)arrowSpace + badgeWidth + (badgeWidth > 0 ? (int)(8 * scale) : 0);
            using (Font font = Ui.Font(10F, FontStyle.Regular))
                TextRenderer.DrawText(e.Graphics, parts[0], font, new Rectangle((int)(44 * scale), 0, Math.Max(1,
                    item.Width - (int)(44 * scale) - textWidth), item.Height), color,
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
