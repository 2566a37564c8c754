/*
 * Shows a fading, click-through copy of a bitmap on screen at fixed bounds. The constructor copies
 * the source into a premultiplied-alpha bitmap clipped to rounded corners, and it takes ownership
 * of the source. Show creates a native window and puts that bitmap into a memory device context.
 * It then presents the bitmap through UpdateLayeredWindow. BeginFade lowers the alpha on a 16 ms
 * timer until Dispose, which may run several times without effect.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Drasaza
{
    internal sealed class PopupGhost : NativeWindow, IDisposable
    {
        /// <summary>
        /// Counts the ghosts on screen. It goes up only after a successful Show and down once in
        /// Dispose, which the counted flag guards. PopupMotion stops creating ghosts at three.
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
            // Durations below 80 ms are raised to 80, so a 50 ms request fades over 80 ms and Tick
            // never divides by zero.
            this.bounds = bounds; duration = Math.Max(80, durationMs);
            // Opacity is clamped to 0..1 and then truncated: 0.5 gives 127 and 1.7 gives 255.
            initialAlpha = (byte)(255 * Math.Max(0, Math.Min(1, opacity)));
            bitmap = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppPArgb);
            // The corner radius is scaled by the source's horizontal DPI, so 14 at 144 DPI becomes
            // 21 pixels. The .01 floor keeps the path valid for a zero radius. Pixels outside the
            // clip stay transparent.
            using (Graphics g = Graphics.FromImage(bitmap))
            using (GraphicsPath clip = Ui.Rounded(new RectangleF(0, 0, source.Width, source.Height),
                Math.Max(.01f, cornerRadius * source.HorizontalResolution / 96)))
            { g.Clear(Color.Transparent); g.SetClip(clip); g.DrawImageUnscaled(source, 0, 0); }
            // From here on the ghost owns the source, so callers must not use or dispose it after
            // construction.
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
            // Hooking the owner's close and dispose events removes the ghost together with its
            // owner.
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
                // GetHbitmap makes a separate GDI copy, which is selected into the memory DC. The
                // handle it replaces is kept so that Dispose can select it back.
                nativeBitmap = bitmap.GetHbitmap(Color.FromArgb(0));
                previousBitmap = SelectObject(memoryDc, nativeBitmap);
                // If the first presentation fails, the window is never shown and the ghost
                // disposes itself, which callers can see through SurfaceReady.
                SurfaceReady = Present(initialAlpha);
                if (!SurfaceReady) { Dispose(); return; }
                // With beginFade false, the ghost stays at its initial alpha until BeginFade is
                // called.
                ShowWindow(Handle, 4); counted = true; ActiveCount++; if (beginFade) BeginFade();
            }
            catch { Dispose(); throw; }
        }
        internal void BeginFade()
        {
            if (disposed) return;
            // Restart resets the clock, so a second call starts the fade again from the initial
            // alpha.
            watch.Restart(); timer.Start();
        }
        private bool Present(byte alpha)
        {
            NativePoint destination = new NativePoint { X = bounds.X, Y = bounds.Y };
            NativePoint origin = new NativePoint();
            NativeSize size = new NativeSize { Width = bounds.Width, Height = bounds.Height };
            Blend blend = new Blend { Operation = 0, Alpha = alpha, Format = 1 };
            CurrentAlpha = alpha;
            return UpdateLayeredWindow(Handle, screenDc, ref destination, ref size, memoryDc, ref origin,
                0, ref blend, 2);
        }
        private void Tick(object sender, EventArgs e)
        {
            // Progress is elapsed time over duration, capped at 1. With 160 ms, 40 ms gives 0.25
            // and an alpha of initialAlpha * (1 - Ease(0.25)).
            float raw = Math.Min(1, (float)watch.ElapsedMilliseconds / duration);
            // Reaching the end, or motion being switched off mid-fade, removes the ghost instead
            // of drawing a last frame.
            if (!UiMotion.Enabled || raw >= 1) { Dispose(); return; }
            Present((byte)(initialAlpha * (1 - UiMotion.Ease(raw))));
        }
        protected override void WndProc(ref Message m)
        { if (m.Msg == 0x0014) m.Result = new IntPtr(1); else if (m.Msg == 0x0084) m.Result = new IntPtr(-1);
            else if (m.Msg == 0x0021) m.Result = new IntPtr(3); else base.WndProc(ref m); }
        public void Dispose()
        {
            if (disposed) return; disposed = true; UiMotion.Changed -= MotionChanged;
            if (owner != null) { owner.FormClosed -= OwnerClosed; owner.Disposed -= OwnerClosed; owner = null; }
            timer.Stop(); timer.Dispose();
            // The window goes first. The previous bitmap is then selected back before the copy is
            // deleted, because a bitmap still selected into a DC cannot be deleted.
            if (Handle != IntPtr.Zero) DestroyHandle();
            if (memoryDc != IntPtr.Zero && previousBitmap != IntPtr.Zero) SelectObject(memoryDc, previousBitmap);
            if (nativeBitmap != IntPtr.Zero) DeleteObject(nativeBitmap);
            if (memoryDc != IntPtr.Zero) DeleteDC(memoryDc);
            if (screenDc != IntPtr.Zero) ReleaseDC(IntPtr.Zero, screenDc);
            bitmap.Dispose();
            if (counted) { counted = false; ActiveCount--; }
        }
    }
}
