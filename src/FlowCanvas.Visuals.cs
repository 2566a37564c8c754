/*
 * Provides the flow canvas's drawing helpers, event raisers and disposal, and the private types
 * that hold its cached visuals and offscreen frame. DrawCenteredText caches, for each text, font,
 * box size and DPI, whether the measured text is taller than its box, so repeated paints skip
 * MeasureString. FrameSurface is an offscreen 32-bit frame: on Windows NT its pixels sit in a GDI
 * DIB section, and otherwise in a managed bitmap; it can shift its own pixels and copy a clip
 * rectangle onto a target Graphics. GridPattern fills a rectangle with a GDI pattern brush and
 * returns false whenever a native step fails. NodeVisual and EdgeVisual build their GraphicsPath
 * objects on first use and free them in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Drasaza {
    public partial class FlowCanvas : Control {
        /// <summary>
        /// Draws text centred in bounds and clipped to them; when the text is taller than the box
        /// it is top-aligned instead, so its start stays visible and the ellipsis falls at the end.
        /// </summary>
        private void DrawCenteredText(Graphics graphics, string text, Font font, Color color, RectangleF bounds) {
            // A zero or negative box draws nothing, which also keeps empty sizes out of the cache.
            if(bounds.Width <= 0f || bounds.Height <= 0f) return;
            // The state is saved so that the finally block removes the intersected clip even if
            // drawing throws.
            var clip = graphics.Save();
            try {
                graphics.SetClip(bounds, CombineMode.Intersect);
                using(var format = new StringFormat())
                using(Brush brush = new SolidBrush(color)) {
                    format.Alignment = StringAlignment.Center;
                    format.LineAlignment = StringAlignment.Center;
                    format.Trimming = StringTrimming.EllipsisCharacter;
                    format.FormatFlags = StringFormatFlags.LineLimit;
                    var value = text ?? string.Empty;
                    // The key compares the font by reference, so an equal but separately created
                    // Font gets its own cache entry.
                    var key = new TextLayoutKey {
                        Text = value, Font = font,
                        Width = bounds.Width, Height = bounds.Height,
                        Dpi = graphics.DpiY
                    };
                    bool overflow;
                    if(!_textLayout.TryGetValue(key, out overflow)) {
                        // Measuring against a near-unbounded height gives the full wrapped height
                        // rather than one cut to the box.
                        var layout = graphics.MeasureString(
                            value, font,
                            new SizeF(bounds.Width, 100000f), format);
                        // Half a pixel of slack absorbs rounding: in a box 40 high, text measured
                        // at 40.3 still counts as fitting, but text at 40.6 overflows.
                        overflow = layout.Height > bounds.Height + 0.5f;
                        // The cache is bounded by dropping every entry once 2048 are held, rather
                        // than evicting them one at a time.
                        if(_textLayout.Count >= 2048) _textLayout.Clear();
                        _textLayout.Add(key, overflow);
                    }
                    // Overflowing text starts at the top; LineLimit and ellipsis trimming cut it
                    // off at the bottom.
                    if(overflow) format.LineAlignment = StringAlignment.Near;
                    graphics.DrawString(value, font, brush, bounds, format);
                }
            } finally { graphics.Restore(clip); }
        }

        /// <summary>
        /// Returns the axis-aligned box around the points, or RectangleF.Empty when there are none.
        /// </summary>
        private static RectangleF BoundsOf(IList<PointF> points) {
            if(points.Count == 0) return RectangleF.Empty;
            float left = points[0].X, top = points[0].Y, right = left, bottom = top;
            for(int i = 1; i < points.Count; i++) {
                left = Math.Min(left, points[i].X);
                top = Math.Min(top, points[i].Y);
                right = Math.Max(right, points[i].X);
                bottom = Math.Max(bottom, points[i].Y);
            }
            // Each side is at least 0.1 long, so a single point or a straight vertical or
            // horizontal run still gives a non-empty box; for example, points (5,2) and (5,9) give
            // left 5 and right 5.1.
            return RectangleF.FromLTRB(left, top,
                Math.Max(left + 0.1f, right), Math.Max(top + 0.1f, bottom));
        }

        private static float Distance(PointF a, PointF b) {
            var dx = a.X - b.X; var dy = a.Y - b.Y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// If min exceeds max, the result is min, because the inner Min can never return more than
        /// max.
        /// </summary>
        private static float Clamp(float value, float min, float max) {
            return Math.Max(min, Math.Min(max, value));
        }

        /// <summary>
        /// Raises statusChanged with the message, and does nothing when no handler is attached.
        /// </summary>
        private void Report(string message) {
            if(statusChanged != null) statusChanged(this, new StatusEventArgs(message));
        }

        private void RaiseSelectionChanged() {
            if(selectionChanged != null) selectionChanged(this, EventArgs.Empty);
        }

        private void RaiseDiagramChanging() {
            if(diagramChanging != null) diagramChanging(this, EventArgs.Empty);
        }

        /// <summary>
        /// The repaint is requested before listeners are notified, and it happens even when there
        /// are no subscribers.
        /// </summary>
        private void RaiseDiagramChanged() {
            RequestFrameRepaint();
            if(diagramChanged != null) diagramChanged(this, EventArgs.Empty);
        }

        private void RaiseViewChanged() {
            if(viewChanged != null) viewChanged(this, EventArgs.Empty);
        }

        private void RaiseConnectionStateChanged() {
            if(connectionStateChanged != null) connectionStateChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Copies the theme colours into the control and the context menu, then repaints; the call
        /// is ignored while the control is being disposed or after it has been.
        /// </summary>
        private void OnThemeChanged(object sender, EventArgs e) {
            if(IsDisposed || Disposing) return;
            BackColor = Paper;
            ForeColor = Ink;
            if(_menu != null) BlockPicker.ApplyMenuTheme(_menu);
            RequestFrameRepaint();
        }

        /// <summary>
        /// Runs only on an explicit Dispose, not from a finalizer, and releases the theme
        /// subscription, picker state, timer, tooltip, menu, scene, frame, grid, text cache and all
        /// seven fonts.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if(disposing) {
                ClearInsertPreview();
                // Detaching here stops later theme changes from calling back into a disposed
                // control.
                Ui.ThemeChanged -= OnThemeChanged;
                _pickerGeneration++;
                _pickerDocument = null;
                _pickerQueued = false;
                if(_blockPicker != null) _blockPicker.Dispose();
                // The timer is stopped before it is disposed, so no further tick reaches this
                // control.
                _pulseTimer.Stop();
                _pulseTimer.Dispose();
                _toolTip.Dispose();
                if(_menu != null) _menu.Dispose();
                ClearScene();
                if(_frame != null) { _frame.Dispose(); _frame = null; }
                DisposeGrid();
                // Clearing the cache drops its key references to the fonts disposed just below.
                _textLayout.Clear();
                _bodyFont.Dispose(); _bodyBoldFont.Dispose(); _decisionFont.Dispose();
                _labelFont.Dispose(); _smallFont.Dispose(); _smallBoldFont.Dispose();
                _emptyTitleFont.Dispose();
            }
            base.Dispose(disposing);
        }

        private sealed class SizeMotion {
            internal SizeF From;
            internal SizeF To;
            internal long At;
        }

        private sealed class InsertRoute : IDisposable {
            internal string Id;
            internal string From;
            internal string To;
            internal string Branch;
            internal PointF[] Points;
            internal GraphicsPath Path, ScenePath;
            public void Dispose() { if(Path != null) Path.Dispose(); }
        }

        /// <summary>
        /// A palette entry: a node kind, plus ChooseIo, which is false unless it is passed.
        /// </summary>
        internal sealed class PaletteBlock {
            internal NodeKind Kind;
            internal bool ChooseIo;
            internal PaletteBlock(NodeKind kind, bool chooseIo = false) {
                Kind = kind; ChooseIo = chooseIo;
            }
        }

        private sealed class PortMotion {
            internal float Value, From, To;
            internal long At;
        }

        /// <summary>
        /// Offscreen 32-bit premultiplied ARGB frame. On NT, a GDI+ Bitmap wraps the memory of a
        /// top-down DIB section selected into a memory DC, so GDI+ drawing and GDI BitBlt copies
        /// act on one buffer. If any native step fails, the handles are released and a plain
        /// managed bitmap is used instead.
        /// </summary>
        private sealed class FrameSurface : IDisposable {
            /// <summary>
            /// BitBlt raster operation that copies source pixels straight onto the target.
            /// </summary>
            private const uint SourceCopy = 0x00CC0020;
            internal readonly int Width, Height;
            internal readonly float DpiX, DpiY;
            internal Graphics Graphics;
            private IntPtr _dc = IntPtr.Zero, _bitmap = IntPtr.Zero,
                _previousBitmap = IntPtr.Zero;
            private Bitmap _portable;

            [DllImport("gdi32.dll")]
            private static extern IntPtr CreateCompatibleDC(IntPtr source);
            [DllImport("gdi32.dll")]
            private static extern IntPtr CreateDIBSection(IntPtr dc,
                ref BitmapInfo info, uint usage, out IntPtr bits,
                IntPtr section, uint offset);
            [DllImport("gdi32.dll")]
            private static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
            [DllImport("gdi32.dll")]
            private static extern bool DeleteObject(IntPtr obj);
            [DllImport("gdi32.dll")]
            private static extern bool DeleteDC(IntPtr dc);
            [DllImport("gdi32.dll")]
            private static extern bool BitBlt(IntPtr target, int x, int y, int width,
                int height, IntPtr source, int sx, int sy, uint operation);
            [DllImport("gdi32.dll")] private static extern bool GdiFlush();

            internal FrameSurface(int width, int height, Graphics reference) {
                Width = width; Height = height; DpiX = reference.DpiX; DpiY = reference.DpiY;
                if(Environment.OSVersion.Platform == PlatformID.Win32NT) {
                    IntPtr screen = IntPtr.Zero;
                    try {
                        screen = reference.GetHdc();
                        _dc = CreateCompatibleDC(screen);
                        // A negative height makes the DIB top-down, so its row 0 is the top row,
                        // as in the GDI+ Bitmap; Size 40 is the byte size of the bitmap header
                        // fields.
                        var info = new BitmapInfo { Size = 40, Width = width, Height = -height,
                            Planes = 1, Bits = 32 };
                        IntPtr bits = IntPtr.Zero;
                        if(_dc != IntPtr.Zero)
                            _bitmap = CreateDIBSection(screen, ref info, 0u, out bits, IntPtr.Zero, 0u);
                        if(_bitmap != IntPtr.Zero) {
                            _previousBitmap = SelectObject(_dc, _bitmap);
                            // SelectObject signals failure as either zero or -1, so in both cases
                            // no wrapper is built.
                            if(_previousBitmap != IntPtr.Zero && _previousBitmap != new IntPtr(-1)) {
                                // The stride is width times 4 bytes for 32 bits per pixel. A
                                // Bitmap built on a pointer does not own that memory, which stays
                                // with the DIB until ReleaseNative.
                                _portable = new Bitmap(width, height, width * 4,
                                    PixelFormat.Format32bppPArgb, bits);
                                _portable.SetResolution(DpiX, DpiY);
                                Graphics = Graphics.FromImage(_portable);
                            }
                        }
                    } catch(ExternalException) {
                    } catch(DllNotFoundException) {
                    } catch(EntryPointNotFoundException) {
                    } catch(OutOfMemoryException) {
                        // Out of memory is the only failure passed on to the caller, after the
                        // partly built surface is freed; the other caught failures fall through to
                        // the managed fallback.
                        Dispose(); throw;
                    } finally {
                        // The screen DC must be released even on failure, or the reference
                        // Graphics stays locked by GetHdc.
                        if(screen != IntPtr.Zero) reference.ReleaseHdc(screen);
                    }
                    // A missing Graphics means the native setup did not finish, so any wrapper and
                    // handles are dropped before falling back.
                    if(Graphics == null) {
                        if(_portable != null) { _portable.Dispose(); _portable = null; }
                        ReleaseNative();
                    }
                }
                // Managed fallback, used off NT or after a failed native setup; Scroll and Present
                // take this path when _dc is zero.
                if(Graphics == null) {
                    _portable = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
                    _portable.SetResolution(DpiX, DpiY);
                    Graphics = Graphics.FromImage(_portable);
                }
            }

            /// <summary>
            /// Shifts the frame contents by dx, dy and keeps the overlapping part, while the
            /// uncovered strip keeps its old pixels. With Width 800 and dx 30, w is 770 and columns
            /// 0..769 move to 30..799; dx -30 moves 30..799 to 0..769. Returns false when the shift
            /// covers the whole width or height.
            /// </summary>
            internal bool Scroll(int dx, int dy) {
                int w = Width - Math.Abs(dx), h = Height - Math.Abs(dy);
                if(w <= 0 || h <= 0) return false;
                int toX = Math.Max(0, dx), toY = Math.Max(0, dy);
                int fromX = Math.Max(0, -dx), fromY = Math.Max(0, -dy);
                // Pending GDI+ drawing is flushed first so that the copy includes it.
                Graphics.Flush(FlushIntention.Sync);
                if(_dc != IntPtr.Zero) {
                    bool moved = BitBlt(_dc, toX, toY, w, h, _dc, fromX, fromY, SourceCopy);
                    // Completes batched GDI work before GDI+ touches the shared memory again.
                    GdiFlush();
                    return moved;
                }
                // The overlap is first copied into a separate bitmap, so the image being drawn is
                // never the one being drawn into.
                using(var copy = _portable.Clone(new Rectangle(fromX, fromY, w, h),
                        PixelFormat.Format32bppPArgb)) {
                    var old = Graphics.Save();
                    // SourceCopy replaces pixels, alpha included, instead of blending them over
                    // the old content.
                    Graphics.CompositingMode = CompositingMode.SourceCopy;
                    Graphics.CompositingQuality = CompositingQuality.HighSpeed;
                    Graphics.DrawImageUnscaled(copy, toX, toY);
                    Graphics.Restore(old);
                }
                return true;
            }

            /// <summary>
            /// Copies the clip rectangle of the frame to the same position on target; returns
            /// BitBlt's result on the native path and true on the managed one.
            /// </summary>
            internal bool Present(Graphics target, Rectangle clip) {
                Graphics.Flush(FlushIntention.Sync);
                if(_dc != IntPtr.Zero) {
                    // GetHdc locks target until ReleaseHdc, so the release sits in finally.
                    IntPtr hdc = target.GetHdc();
                    try {
                        bool copied = BitBlt(hdc, clip.X, clip.Y, clip.Width,
                            clip.Height, _dc, clip.X, clip.Y, SourceCopy);
                        GdiFlush();
                        return copied;
                    } finally { target.ReleaseHdc(hdc); }
                }
                var old = target.Save();
                target.SetClip(clip, CombineMode.Intersect);
                target.CompositingMode = CompositingMode.SourceCopy;
                target.CompositingQuality = CompositingQuality.HighSpeed;
                // The whole frame is drawn at the origin, and the clip set above limits what is
                // written.
                target.DrawImageUnscaled(_portable, 0, 0);
                target.Restore(old);
                // libgdiplus restores the mode's value but keeps copying, so it is applied again
                // for the overlays that blend over the frame.
                target.CompositingMode = target.CompositingMode;
                return true;
            }

            /// <summary>
            /// The original bitmap is reselected before the DIB is deleted, because GDI does not
            /// delete an object still selected into a DC. The zeroed handles make a second call do
            /// nothing.
            /// </summary>
            private void ReleaseNative() {
                if(_dc != IntPtr.Zero && _previousBitmap != IntPtr.Zero && _previousBitmap != new IntPtr(-1))
                    SelectObject(_dc, _previousBitmap);
                if(_bitmap != IntPtr.Zero) DeleteObject(_bitmap);
                if(_dc != IntPtr.Zero) DeleteDC(_dc);
                _dc = _bitmap = _previousBitmap = IntPtr.Zero;
            }

            /// <summary>
            /// The GDI+ Graphics and Bitmap are freed before the native memory they point into.
            /// </summary>
            public void Dispose() {
                if(Graphics != null) { Graphics.Dispose(); Graphics = null; }
                if(_portable != null) { _portable.Dispose(); _portable = null; }
                ReleaseNative();
            }

            /// <summary>
            /// Mirrors the 40-byte GDI bitmap header followed by one colour entry; the field order
            /// must stay as declared for marshalling.
            /// </summary>
            private struct BitmapInfo {
                internal uint Size;
                internal int Width, Height;
                internal ushort Planes, Bits;
                internal uint Compression, ImageSize;
                internal int XPixelsPerMeter, YPixelsPerMeter;
                internal uint ColorsUsed, ImportantColors, Color;
            }
        }

        /// <summary>
        /// Owns a GDI pattern brush made from a tile bitmap. If construction fails, the brush stays
        /// zero and Fill returns false.
        /// </summary>
        private sealed class GridPattern : IDisposable {
            private IntPtr _bitmap = IntPtr.Zero, _brush = IntPtr.Zero;

            [DllImport("gdi32.dll")]
            private static extern IntPtr CreatePatternBrush(IntPtr bitmap);
            [DllImport("gdi32.dll")]
            private static extern bool DeleteObject(IntPtr obj);
            [DllImport("gdi32.dll")]
            private static extern int SaveDC(IntPtr dc);
            [DllImport("gdi32.dll")]
            private static extern bool RestoreDC(IntPtr dc, int saved);
            [DllImport("gdi32.dll")]
            private static extern bool SetBrushOrgEx(IntPtr dc, int x, int y, IntPtr previous);
            [DllImport("gdi32.dll")]
            private static extern int ExtSelectClipRgn(IntPtr dc, IntPtr region, int mode);
            [DllImport("user32.dll")]
            private static extern int FillRect(IntPtr dc, ref NativeRectangle rectangle, IntPtr brush);

            internal GridPattern(Bitmap tile) {
                try {
                    // GetHbitmap makes a GDI copy of the tile; that handle and the brush built
                    // from it are both owned here.
                    _bitmap = tile.GetHbitmap();
                    if(_bitmap != IntPtr.Zero) _brush = CreatePatternBrush(_bitmap);
                } catch(ExternalException) {
                    Dispose();
                } catch(DllNotFoundException) {
                    Dispose();
                } catch(EntryPointNotFoundException) {
                    Dispose();
                } catch(OutOfMemoryException) {
                    Dispose();
                }
                // Also covers a zero brush that came without an exception, so a half-built pattern
                // does not keep its bitmap handle.
                if(_brush == IntPtr.Zero) Dispose();
            }

            /// <summary>
            /// Fills clip with the tile, with the pattern origin at phaseX, phaseY, within the
            /// Graphics clip; returns false if any GDI step fails.
            /// </summary>
            internal bool Fill(Graphics graphics, Rectangle clip, int phaseX, int phaseY) {
                if(_brush == IntPtr.Zero) return false;
                IntPtr hdc = IntPtr.Zero, region = IntPtr.Zero;
                int saved = 0;
                try {
                    // The GDI+ clip is read and turned into a GDI region before GetHdc, which
                    // locks the Graphics; an infinite clip needs no region.
                    using(var clipRegion = graphics.Clip) {
                        if(!clipRegion.IsInfinite(graphics)) region = clipRegion.GetHrgn(graphics);
                    }
                    hdc = graphics.GetHdc();
                    // SaveDC lets the finally block undo the clip and brush-origin changes made
                    // below.
                    saved = SaveDC(hdc);
                    if(saved == 0) return false;
                    // Mode 1 intersects the region with the DC's existing clip.
                    if(region != IntPtr.Zero && ExtSelectClipRgn(hdc, region, 1) == 0) return false;
                    // Moves the tile's starting point by the phase, which shifts the whole
                    // pattern.
                    if(!SetBrushOrgEx(hdc, phaseX, phaseY, IntPtr.Zero)) return false;
                    var fill = new NativeRectangle { Left = clip.Left,
                        Top = clip.Top, Right = clip.Right,
                        Bottom = clip.Bottom };
                    return FillRect(hdc, ref fill, _brush) != 0;
                } catch(ExternalException) {
                    return false;
                } catch(DllNotFoundException) {
                    return false;
                } catch(EntryPointNotFoundException) {
                    return false;
                } catch(OutOfMemoryException) {
                    return false;
                } finally {
                    // Cleanup runs in reverse order: the DC state is restored, the HDC released,
                    // and then the region deleted, since selecting it into the DC copied it.
                    if(saved != 0) RestoreDC(hdc, saved);
                    if(hdc != IntPtr.Zero) graphics.ReleaseHdc(hdc);
                    if(region != IntPtr.Zero) DeleteObject(region);
                }
            }

            /// <summary>
            /// The brush is deleted before its bitmap, and the handles are zeroed so repeated calls
            /// do nothing.
            /// </summary>
            public void Dispose() {
                if(_brush != IntPtr.Zero) { DeleteObject(_brush); _brush = IntPtr.Zero; }
                if(_bitmap != IntPtr.Zero) { DeleteObject(_bitmap); _bitmap = IntPtr.Zero; }
            }

            private struct NativeRectangle {
                internal int Left, Top, Right, Bottom;
            }
        }

        /// <summary>
        /// Cached drawing state for one node; the shape, halo and shadow paths are built from Kind
        /// and Bounds on first use and kept until Dispose.
        /// </summary>
        private sealed class NodeVisual : IDisposable {
            internal FlowNode Model;
            internal int Index;
            internal string Id;
            internal NodeKind Kind;
            internal RectangleF Bounds;
            internal int Generation;
            internal string Text;
            internal int State;
            internal int PulseFrame;
            internal string TrueLabel, FalseLabel;
            internal string TrueColor, FalseColor;
            internal int BranchGeneration;
            private GraphicsPath _shape;
            private GraphicsPath _selectionHalo;
            private GraphicsPath[] _shadows;

            internal GraphicsPath Shape {
                get { return _shape ?? (_shape = NodeShape(Kind, Bounds)); }
            }

            internal GraphicsPath SelectionHalo {
                get {
                    if(_selectionHalo == null) {
                        var halo = Bounds;
                        // The halo is the node shape on bounds grown by 5 on every side, so a 100
                        // by 40 box becomes 110 by 50.
                        halo.Inflate(5f, 5f);
                        _selectionHalo = NodeShape(Kind, halo);
                    }
                    return _selectionHalo;
                }
            }

            /// <summary>
            /// offset must be 1 to 3, indexing a three-slot cache; the shadow is the shape moved
            /// down by offset plus 1, so offset 2 shifts it by 3.
            /// </summary>
            internal GraphicsPath Shadow(int offset) {
                if(_shadows == null) _shadows = new GraphicsPath[3];
                if(_shadows[offset - 1] == null) {
                    var shadow = Bounds;
                    shadow.Offset(0f, offset + 1f);
                    _shadows[offset - 1] = NodeShape(Kind, shadow);
                }
                return _shadows[offset - 1];
            }

            public void Dispose() {
                if(_shape != null) { _shape.Dispose(); _shape = null; }
                if(_selectionHalo != null) { _selectionHalo.Dispose(); _selectionHalo = null; }
                if(_shadows != null) {
                    foreach(var shadow in _shadows) if(shadow != null) shadow.Dispose();
                    _shadows = null;
                }
            }
        }

        /// <summary>
        /// Cached route for one edge; Path is built on first use by RoundedRoute from Points with
        /// 10f and freed in Dispose.
        /// </summary>
        private sealed class EdgeVisual : IDisposable {
            internal PointF[] HitPoints;
            private GraphicsPath _path;
            internal FlowEdge Model;
            internal int Index;
            internal string Id;
            internal string From;
            internal string To;
            internal string Branch;
            internal NodeVisual Source;
            internal NodeVisual Target;
            internal int SourceGeneration;
            internal int TargetGeneration;
            internal float LabelPadding = 36f;
            internal List<PointF> Points;
            internal RectangleF Bounds;
            internal bool UsesCorridor;
            internal float CorridorTop;
            internal float CorridorBottom;
            internal int State;
            internal int BranchGeneration;
            internal GraphicsPath Path {
                get { return _path ?? (_path = RoundedRoute(Points, 10f)); }
            }
            public void Dispose() {
                HitPoints = null;
                if(_path != null) { _path.Dispose(); _path = null; }
            }
        }

        /// <summary>
        /// Cache key for text overflow: keys are equal only for the same text, the same Font
        /// instance, and exactly equal width, height and DPI.
        /// </summary>
        private struct TextLayoutKey : IEquatable<TextLayoutKey> {
            internal string Text;
            internal Font Font;
            internal float Width, Height, Dpi;

            public bool Equals(TextLayoutKey other) {
                return Text == other.Text && ReferenceEquals(Font, other.Font)
                    && Width == other.Width && Height == other.Height
                    && Dpi == other.Dpi;
            }

            public override bool Equals(object obj) {
                return obj is TextLayoutKey && Equals((TextLayoutKey)obj);
            }

            public override int GetHashCode() {
                unchecked {
                    // Text is not null here because DrawCenteredText substitutes the empty string;
                    // unchecked lets the multiply-by-397 hash mixing wrap instead of throwing.
                    return (((Text.GetHashCode() * 397
                        ^ Font.GetHashCode()) * 397
                        ^ Width.GetHashCode()) * 397
                        ^ Height.GetHashCode()) * 397 ^ Dpi.GetHashCode();
                }
            }
        }
    }
}
