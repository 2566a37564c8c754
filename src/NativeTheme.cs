/*
 * Themes native Windows controls and forms by subclassing their handles and painting over the
 * non-client area. The static Apply and AttachAuxiliary entry points keep one ThemeState per
 * control in a weak table, and that state creates, replaces and disposes ChromeWindow subclasses
 * as the control's handle is created and destroyed. Each ChromeWindow repaints the border and
 * scrollbars after the messages it lists have had default processing. It also does its own
 * scrollbar hit-testing, thumb dragging and auto-repeat, and turns scroll positions into
 * control-specific scroll calls. Forms instead get their title bar coloured through the
 * window-manager attribute calls.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Linq;

namespace Drasaza
{
    // Paints palette-aware non-client chrome (borders and scrollbars) over
    // native controls and colours the title bars of forms.
    internal static class NativeTheme
    {
        /// <summary>
        /// Matches the native four-int rectangle layout so it can be passed by reference or out to
        /// the imported calls; Right and Bottom are exclusive edges, as Rectangle.FromLTRB expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct NativeRect
        {
            internal int Left;
            internal int Top;
            internal int Right;
            internal int Bottom;

            internal NativeRect(int left, int top, int right, int bottom)
            {
                Left = left;
                Top = top;
                Right = right;
                Bottom = bottom;
            }

            internal Rectangle ToRectangle()
            {
                return Rectangle.FromLTRB(Left, Top, Right, Bottom);
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct NativePoint
        {
            internal int X;
            internal int Y;

            internal NativePoint(int x, int y)
            {
                X = x;
                Y = y;
            }
        }

        /// <summary>
        /// Filled by GetScrollBarInfo. Size must hold the marshalled size and States must be a
        /// six-element array before the call, as Geometry sets them. States[0] describes the bar as
        /// a whole.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ScrollBarInfo
        {
            internal int Size;
            internal NativeRect Rectangle;
            internal int LineButton;
            internal int ThumbTop;
            internal int ThumbBottom;
            internal int Reserved;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            internal int[] States;
        }

        /// <summary>
        /// Filled by GetScrollInfo; the caller sets Size and a Mask that selects which of the
        /// remaining fields are filled.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ScrollInfo
        {
            internal int Size;
            internal int Mask;
            internal int Minimum;
            internal int Maximum;
            internal uint Page;
            internal int Position;
            internal int TrackPosition;
        }

        /// <summary>
        /// A snapshot of one scrollbar: its screen bounds, arrow length and thumb extent along the
        /// bar, measured from the bar's start, plus the scroll info it was computed from. It is
        /// rebuilt for each event rather than kept, so it reflects the current scroll state.
        /// </summary>
        private sealed class ScrollGeometry
        {
            internal bool Horizontal;
            internal Rectangle Bounds;
            internal int Arrow;
            internal int ThumbStart;
            internal int ThumbEnd;
            internal ScrollInfo Info;

            internal int Maximum
            {
                // Highest reachable position once a full page is visible, never below Minimum.
                // With Minimum 0, Maximum 99 and Page 10 it gives 90; Page 0 is treated as 1,
                // giving 99.
                get { return Math.Max(Info.Minimum, Info.Maximum - (int)Math.Max(1U, Info.Page) + 1); }
            }

            internal bool Enabled
            {
                // A bar whose content fits on one page has Maximum equal to Minimum and counts as
                // disabled; it is drawn without a thumb and ignores presses.
                get { return Maximum > Info.Minimum; }
            }

            /// <summary>
            /// Expects a screen point, because Bounds is in screen coordinates, and returns its
            /// offset along the bar's axis.
            /// </summary>
            internal int Coordinate(Point point)
            {
                return Horizontal ? point.X - Bounds.Left : point.Y - Bounds.Top;
            }

            internal int Length
            {
                get { return Horizontal ? Bounds.Width : Bounds.Height; }
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct ComboInfo
        {
            internal int Size;
            internal NativeRect Item;
            internal NativeRect Button;
            internal int ButtonState;
            internal IntPtr Combo;
            internal IntPtr Edit;
            internal IntPtr List;
        }

        /// <summary>
        /// Weakly keyed, so an entry does not keep its control alive, and GetValue creates at most
        /// one ThemeState per control.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, ThemeState> states =
            new ConditionalWeakTable<Control, ThemeState>();

        /// <summary>
        /// Owns the up to three ChromeWindow subclasses for one control: the main window, an
        /// optional list header and an optional popup. For forms it also remembers which handle and
        /// which dark setting the title bar was last themed for.
        /// </summary>
        private sealed class ThemeState
        {
            private readonly Control control;
            private ChromeWindow chrome;
            private ChromeWindow header;
            private ChromeWindow popup;
            private IntPtr themedHandle = IntPtr.Zero;
            private bool? dark;

            internal ThemeState(Control control)
            {
                this.control = control;
                control.HandleCreated += Created;
                control.HandleDestroyed += Destroyed;
                control.Disposed += Disposed;
            }

            private void Created(object sender, EventArgs e) { Apply(); }

            /// <summary>
            /// Handle destruction disposes every subclass and clears the cached handle and dark
            /// flag, so the next Apply on a recreated handle builds new subclasses and re-themes
            /// the title bar.
            /// </summary>
            private void Destroyed(object sender, EventArgs e)
            {
                if (chrome != null) chrome.Dispose();
                if (header != null) header.Dispose();
                if (popup != null) popup.Dispose();
                chrome = header = popup = null;
                themedHandle = IntPtr.Zero;
                dark = null;
            }

            /// <summary>
            /// Also detaches all three handlers, so a disposed control no longer calls back into
            /// this state.
            /// </summary>
            private void Disposed(object sender, EventArgs e)
            {
                Destroyed(sender, e);
                control.HandleCreated -= Created;
                control.HandleDestroyed -= Destroyed;
                control.Disposed -= Disposed;
            }

            internal void Apply()
            {
                if (!control.IsHandleCreated || control.IsDisposed) return;
                if (control is Form)
                {
                    // The title bar is re-themed only when the handle is new or the palette has
                    // switched between dark and light since the last call; repeated calls
                    // otherwise do nothing.
                    if (themedHandle != control.Handle || dark != Ui.IsDark)
                    {
                        ApplyTitleBar((Form)control);
                        themedHandle = control.Handle;
                        dark = Ui.IsDark;
                    }
                    return;
                }

                // A subclass bound to an older handle is disposed and replaced, because
                // NativeWindow follows one handle. An existing header or popup subclass is only
                // repainted here, not re-created.
                if (chrome == null || chrome.Handle != control.Handle)
                {
                    if (chrome != null) chrome.Dispose();
                    if (control is TextBox) SetWindowTheme(control.Handle, "", "");
                    chrome = new ChromeWindow(control, control.Handle, false, false);
                }
                chrome.RefreshChrome();
                if (header != null) header.RefreshChrome();
                if (popup != null) popup.RefreshChrome();
            }

            /// <summary>
            /// Keeps one header and one popup subclass. Passing a new handle for the same role
            /// disposes the old subclass first; passing the same handle only repaints it.
            /// </summary>
            internal void AttachAuxiliary(IntPtr handle, bool isHeader)
            {
                ChromeWindow existing = isHeader ? header : popup;
                if (existing == null || existing.Handle != handle)
                {
                    if (existing != null) existing.Dispose();
                    // A header window gets header set and popup clear, any other auxiliary window
                    // the reverse; header windows skip the scroll handling in WndProc and paint
                    // only PaintHeaderRemainder.
                    existing = new ChromeWindow(control, handle, isHeader, !isHeader);
                    if (isHeader) header = existing; else popup = existing;
                }
                existing.RefreshChrome();
            }
        }

        private sealed class ChromeWindow : NativeWindow, IDisposable
        {
            /// <summary>
            /// Auto-repeat timer for arrow and track presses: the first tick waits 350 ms, and
            /// RepeatTick shortens the interval to 65 ms for the ticks after it.
            /// </summary>
            private readonly Timer repeat = new Timer { Interval = 350 };
            private readonly Control owner;
            private readonly bool header;
            private readonly bool popup;
            /// <summary>
            /// Re-entry guard for PaintChrome, cleared in its finally block.
            /// </summary>
            private bool painting;
            private bool dragging;
            private bool held;
            /// <summary>
            /// The bar under a held press. Only its Horizontal flag is read later, to fetch fresh
            /// geometry for the same bar.
            /// </summary>
            private ScrollGeometry active;
            /// <summary>
            /// dragOffset is the distance from the thumb start to the press point, so the thumb
            /// does not jump under the pointer. repeatDirection is -1 or 1 and repeatStep is in
            /// scroll units.
            /// </summary>
            private int dragOffset, repeatDirection, repeatStep;

            internal ChromeWindow(Control owner, IntPtr handle, bool header, bool popup)
            {
                this.owner = owner;
                this.header = header;
                this.popup = popup;
                AssignHandle(handle);
                repeat.Tick += RepeatTick;
            }

            /// <summary>
            /// Stops and frees the timer before releasing the handle, so no tick can arrive for a
            /// window that is no longer subclassed.
            /// </summary>
            public void Dispose()
            {
                repeat.Stop();
                repeat.Tick -= RepeatTick;
                repeat.Dispose();
                if (Handle != IntPtr.Zero) ReleaseHandle();
            }

            internal void RefreshChrome()
            {
                if (Handle == IntPtr.Zero || owner.IsDisposed) return;
                PaintChrome(IntPtr.Zero);
            }

            private void RepeatTick(object sender, EventArgs e)
            {
                // A tick after the press ended, after the handle went away or with no active bar
                // stops the timer instead of scrolling.
                if (!held || Handle == IntPtr.Zero || active == null) { repeat.Stop(); return; }
                repeat.Interval = 65;
                ScrollGeometry geometry = Geometry(active.Horizontal);
                // Each tick re-reads the geometry, so the step applies to the current position;
                // MoveTo clamps it to the valid range.
                if (geometry != null) MoveTo(geometry, geometry.Info.Position + repeatDirection * repeatStep);
            }

            protected override void WndProc(ref Message m)
            {
                if (!header)
                {
                    // Scrollbar areas are reported as client area so that mouse
                    // input over them arrives as the client messages handled below.
                    if (m.Msg == 0x0084)
                    {
                        base.WndProc(ref m);
                        if (At(PointFrom(m.LParam)) != null) m.Result = new IntPtr(1);
                        return;
                    }
                    // A press whose point falls on a bar starts the custom scroll and is consumed.
                    // This happens even on a disabled bar, so native handling never receives it.
                    if (m.Msg == 0x0201)
                    {
                        Point point = ClientPoint(m.LParam);
                        ScrollGeometry bar = At(point);
                        if (bar != null)
                        {
                            if (bar.Enabled) BeginScroll(bar, point);
                            m.Result = IntPtr.Zero;
                            return;
                        }
                    }
                    // While a press is held, pointer movement is consumed here so the control does
                    // not also act on it.
                    if (m.Msg == 0x0200 && held)
                    {
                        if (dragging && active != null)
                        {
                            ScrollGeometry bar = Geometry(active.Horizontal);
                            if (bar != null)
                            {
                                // Travel is the track length left for the thumb start. Example
                                // with a 200px bar, 17px arrows and a 17px thumb: travel 149; a
                                // pointer at 150 with dragOffset 5 gives 128, and with Minimum 0
                                // and Maximum 90 the position is round(128*90/149) = 77.
                                int travel = Math.Max(1, bar.Length - 2 * bar.Arrow - (bar.ThumbEnd - bar.ThumbStart));
                                int pointer = bar.Coordinate(ClientPoint(m.LParam)) - bar.Arrow - dragOffset;
                                int position = bar.Info.Minimum + (int)Math.Round(
                                    (double)Math.Max(0, Math.Min(travel, pointer)) * (bar.Maximum - bar.Info.Minimum) / travel);
                                MoveTo(bar, position);
                            }
                        }
                        m.Result = IntPtr.Zero;
                        return;
                    }
                    if (m.Msg == 0x0202 && held) { EndScroll(); m.Result = IntPtr.Zero; return; }
                    // Capture was taken away; end the scroll without releasing it again.
                    if (m.Msg == 0x0215) EndScroll(false);
                }

                // The message id is saved first because base.WndProc may change the message.
                // Repainting after default processing puts the chrome back over whatever the
                // native control drew for these messages.
                int msg = m.Msg;
                base.WndProc(ref m);
                if (msg == 0x0085 || msg == 0x000F || msg == 0x0005 || msg == 0x000C ||
                    msg == 0x0114 || msg == 0x0115 || msg == 0x020A || msg == 0x0100 ||
                    msg == 0x0102 || msg == 0x00B6 || msg == 0x031A || msg == 0x007D ||
                    msg == 0x0007 || msg == 0x0008 || msg == 0x02A2)
                {
                    PaintChrome(IntPtr.Zero);
                }
                else if (msg == 0x0317 && !owner.IsDisposed)
                {
                    // WM_PRINT: paint the chrome into the supplied device context.
                    PaintChrome(m.WParam);
                }
            }

            /// <summary>
            /// Unpacks the message's client point and converts it to screen coordinates, matching
            /// the screen-based bar bounds used by At and ScrollGeometry.Coordinate.
            /// </summary>
            private Point ClientPoint(IntPtr packed)
            {
                Point local = PointFrom(packed);
                NativePoint point = new NativePoint(local.X, local.Y);
                ClientToScreen(Handle, ref point);
                return new Point(point.X, point.Y);
            }

            private static Point PointFrom(IntPtr packed)
            {
                long raw = packed.ToInt64();
                // Each 16-bit half is cast to short so coordinates left of or above the origin
                // come out negative rather than as large positive numbers.
                return new Point((short)(raw & 0xffff), (short)((raw >> 16) & 0xffff));
            }

            /// <summary>
            /// A press inside the thumb starts a drag. A press elsewhere moves one step at once
            /// toward the press and starts the repeat timer. Capture is taken in both cases so
            /// moves and the release arrive even outside the bar.
            /// </summary>
            private void BeginScroll(ScrollGeometry bar, Point screen)
            {
                active = bar;
                held = true;
                dragging = false;
                int coordinate = bar.Coordinate(screen);
                if (coordinate >= bar.ThumbStart && coordinate < bar.ThumbEnd)
                {
                    dragging = true;
                    dragOffset = coordinate - bar.ThumbStart;
                }
                else
                {
                    repeatDirection = coordinate < bar.ThumbStart ? -1 : 1;
                    // Presses within an arrow length of either end step by one unit; presses on
                    // the track step by a page, at least one. With Page 10 a track click below the
                    // thumb moves by +10.
                    repeatStep = coordinate < bar.Arrow || coordinate >= bar.Length - bar.Arrow
                        ? 1
                        : Math.Max(1, (int)bar.Info.Page);
                    MoveTo(bar, bar.Info.Position + repeatDirection * repeatStep);
                    repeat.Interval = 350;
                    repeat.Start();
                }
                SetCapture(Handle);
                PaintChrome(IntPtr.Zero);
            }

            /// <summary>
            /// Passing false skips ReleaseCapture, for the case where capture was already taken
            /// away; only releases capture this window still holds.
            /// </summary>
            private void EndScroll(bool release = true)
            {
                if (!held) return;
                held = dragging = false;
                repeat.Stop();
                active = null;
                if (release && GetCapture() == Handle) ReleaseCapture();
                PaintChrome(IntPtr.Zero);
            }

            private void MoveTo(ScrollGeometry bar, int requested)
            {
                // Clamps to the range of ScrollGeometry.Maximum and returns when nothing would
                // change, so repeated ticks at an end send no messages.
                int position = Math.Max(bar.Info.Minimum, Math.Min(bar.Maximum, requested));
                if (position == bar.Info.Position) return;
                ScrollableControl scrollable = owner as ScrollableControl;
                RichTextBox rich = owner as RichTextBox;
                TextBoxBase text = owner as TextBoxBase;
                ListBox list = owner as ListBox;
                ListView listView = owner as ListView;
                // Each control kind is scrolled in its own way; only the first matching branch
                // runs, and the popup case is checked before any type test.
                if (popup) SendMessage(Handle, 0x0197, new IntPtr(position), IntPtr.Zero);
                else if (rich != null)
                {
                    // Read the current absolute scroll position, replace the
                    // scrolled axis and write it back.
                    NativePoint point = new NativePoint();
                    SendPoint(Handle, 0x04DD, IntPtr.Zero, ref point);
                    if (bar.Horizontal) point.X = position; else point.Y = position;
                    SendPoint(Handle, 0x04DE, IntPtr.Zero, ref point);
                }
                else if (text != null)
                {
                    // EM_LINESCROLL takes amounts relative to the current view. The vertical delta
                    // is measured from the first visible line and the horizontal one from the
                    // current position in pixels, so it is turned into characters, at least one.
                    int firstLine = SendMessage(Handle, 0x00CE, IntPtr.Zero, IntPtr.Zero).ToInt32();
                    int delta = position - bar.Info.Position;
                    SendMessage(Handle, 0x00B6, new IntPtr(bar.Horizontal ? Math.Sign(delta) * Math.Max(1, Math.Abs(delta) / Math.Max(1, TextRenderer.MeasureText("x", owner.Font, Size.Empty, TextFormatFlags.NoPadding).Width)) : 0),
                        new IntPtr(bar.Horizontal ? 0 : position - firstLine));
                }
                else if (list != null && !bar.Horizontal) list.TopIndex = Math.Max(0, Math.Min(list.Items.Count - 1, position));
                else if (listView != null)
                {
                    // Vertical list-view scrolling is given in pixels, so the delta in rows is
                    // multiplied by a row height taken from the top item. For example 3 rows at
                    // 17px scroll 51px. An empty list falls back to the font height plus 4.
                    int rowHeight = listView.Items.Count > 0
                        ? Math.Max(1, listView.GetItemRect(Math.Max(0, Math.Min(listView.Items.Count - 1,
                            listView.TopItem == null ? 0 : listView.TopItem.Index))).Height)
                        : owner.Font.Height + 4;
                    SendMessage(Handle, 0x1014, new IntPtr(bar.Horizontal ? position - bar.Info.Position : 0),
                        new IntPtr(bar.Horizontal ? 0 : (position - bar.Info.Position) * rowHeight));
                }
                else if (scrollable != null) scrollable.AutoScrollPosition = bar.Horizontal
                    ? new Point(position, -scrollable.AutoScrollPosition.Y)
                    : new Point(-scrollable.AutoScrollPosition.X, position);
                else SendMessage(Handle, bar.Horizontal ? 0x0114 : 0x0115, new IntPtr(4 | ((position & 0xffff) << 16)), IntPtr.Zero);
                PaintChrome(IntPtr.Zero);
            }

            /// <summary>
            /// The vertical bar is tested first, so a point inside both bounds resolves to the
            /// vertical bar.
            /// </summary>
            private ScrollGeometry At(Point screen)
            {
                ScrollGeometry vertical = Geometry(false);
                if (vertical != null && vertical.Bounds.Contains(screen)) return vertical;
                ScrollGeometry horizontal = Geometry(true);
                return horizontal != null && horizontal.Bounds.Contains(screen) ? horizontal : null;
            }

            /// <summary>
            /// Returns null when there is no handle, the bar is hidden or offscreen, its bounds are
            /// under 2px thick or long, or either native query fails; callers treat null as no bar.
            /// </summary>
            private ScrollGeometry Geometry(bool horizontal)
            {
                if (Handle == IntPtr.Zero) return null;
                ScrollBarInfo info = new ScrollBarInfo { Size = Marshal.SizeOf(typeof(ScrollBarInfo)), States = new int[6] };
                if (!GetScrollBarInfo(Handle, horizontal ? -6 : -5, ref info)) return null;
                const int unavailable = 0x00008000 | 0x00010000;
                // An invisible or offscreen bar has no chrome to draw.
                if ((info.States[0] & unavailable) != 0) return null;
                Rectangle bounds = info.Rectangle.ToRectangle();
                if (bounds.Width < 2 || bounds.Height < 2) return null;
                ScrollInfo si = new ScrollInfo { Size = Marshal.SizeOf(typeof(ScrollInfo)), Mask = 0x0007 | 0x0010 };
                if (!GetScrollInfo(Handle, horizontal ? 0 : 1, ref si)) return null;
                int length = horizontal ? bounds.Width : bounds.Height;
                int breadth = horizontal ? bounds.Height : bounds.Width;
                // Arrows are square up to half the bar length each, and the remaining track is at
                // least 1px.
                int arrow = Math.Min(breadth, Math.Max(0, length / 2));
                int track = Math.Max(1, length - arrow * 2);
                // Example for a 17x200 vertical bar with Minimum 0, Maximum 99, Page 10 and
                // Position 45: arrow 17, track 166, maximum 90, range 100, thumb max(12,
                // round(16.6)) = 17, offset round(149*45/90) = 74, so the thumb spans 91 to 108.
                int maximum = Math.Max(si.Minimum, si.Maximum - (int)Math.Max(1U, si.Page) + 1);
                int range = Math.Max(1, si.Maximum - si.Minimum + 1);
                // The 12px floor never exceeds the real track; otherwise the
                // thumb would be drawn outside the geometry it hit-tests.
                int thumb = Math.Max(Math.Min(12, track),
                    Math.Min(track, (int)Math.Round(track * Math.Min(range, si.Page) / (double)range)));
                // With no scrollable range the thumb stays at the track start, which also avoids
                // dividing by zero.
                int offset = maximum <= si.Minimum
                    ? 0 : (int)Math.Round((track - thumb) * (double)(si.Position - si.Minimum) / (maximum - si.Minimum));
                return new ScrollGeometry
                {
                    Horizontal = horizontal,
                    Bounds = bounds,
                    Arrow = arrow,
                    ThumbStart = arrow + offset,
                    ThumbEnd = arrow + offset + thumb,
                    Info = si
                };
            }

            /// <summary>
            /// A zero target means paint through a window DC obtained and released here; a non-zero
            /// target is a DC supplied by the caller, which is drawn into but not released.
            /// </summary>
            private void PaintChrome(IntPtr target)
            {
                if (painting || Handle == IntPtr.Zero || owner.IsDisposed || !IsWindowVisible(Handle)) return;
                NativeRect native, client;
                if (!GetWindowRect(Handle, out native) || !GetClientRect(Handle, out client)) return;
                if (native.Right <= native.Left || native.Bottom <= native.Top) return;
                // Every return after this point still passes through the finally block, so the
                // guard is cleared and an obtained DC is released even when no DC was available.
                painting = true;
                IntPtr dc = target == IntPtr.Zero ? GetWindowDC(Handle) : target;
                try
                {
                    if (dc == IntPtr.Zero) return;
                    using (Graphics graphics = Graphics.FromHdc(dc))
                    {
                        graphics.SmoothingMode = SmoothingMode.AntiAlias;
                        if (header) { PaintHeaderRemainder(graphics, native); return; }
                        NativePoint clientOrigin = new NativePoint(0, 0);
                        ClientToScreen(Handle, ref clientOrigin);
                        // The client rectangle in window coordinates; excluding it limits the
                        // background fill to the frame so the client content is not overdrawn.
                        Rectangle clientArea = new Rectangle(clientOrigin.X - native.Left,clientOrigin.Y - native.Top,client.Right, client.Bottom);
                        GraphicsState state = graphics.Save();
                        graphics.ExcludeClip(clientArea);
                        Color back = owner.BackColor.A == 0 ? Ui.Surface : owner.BackColor;
                        using (Brush brush = new SolidBrush(back)) graphics.FillRectangle(brush, 0, 0, native.Right - native.Left, native.Bottom - native.Top);
                        bool bordered = popup || (owner is TextBoxBase && ((TextBoxBase)owner).BorderStyle != BorderStyle.None)
                            || (owner is ListBox && ((ListBox)owner).BorderStyle != BorderStyle.None)
                            || (owner is ListView && ((ListView)owner).BorderStyle != BorderStyle.None);
                        // The clip is restored before drawing the bars and border because the
                        // scrollbar rectangles lie outside the client area.
                        graphics.Restore(state);
                        DrawScrollbar(graphics, Geometry(false), native);
                        DrawScrollbar(graphics, Geometry(true), native);
                        // Only popups and bordered text, list and list-view controls get the
                        // outline, drawn in the accent colour while the control has focus.
                        if (bordered) using (Pen pen = new Pen(owner.Focused ? Ui.Blue : Ui.Line))
                                graphics.DrawRectangle(pen, 0, 0, native.Right - native.Left - 1, native.Bottom - native.Top - 1);
                    }
                }
                finally
                {
                    if (target == IntPtr.Zero && dc != IntPtr.Zero) ReleaseDC(Handle, dc);
                    painting = false;
                }
            }

            /// <summary>
            /// Fills the header strip to the right of the last column and draws a bottom rule. With
            /// columns of 100 and 150 px in a 400px window the fill covers x 250 to 400; when the
            /// columns are at least as wide, only the rule is drawn.
            /// </summary>
            private void PaintHeaderRemainder(Graphics graphics, NativeRect window)
            {
                ListView list = owner as ListView;
                if (list == null) return;
                int used = list.Columns.Cast<ColumnHeader>().Sum(c => c.Width);
                int nonClientWidth = window.Right - window.Left;
                int height = window.Bottom - window.Top;
                if (used < nonClientWidth) using (Brush brush = new SolidBrush(Ui.Raised))
                        graphics.FillRectangle(brush, used, 0, nonClientWidth - used, height);
                using (Pen pen = new Pen(Ui.Line)) graphics.DrawLine(pen, 0, height - 1, nonClientWidth, height - 1);
            }

            private void DrawScrollbar(Graphics graphics, ScrollGeometry bar, NativeRect window)
            {
                if (bar == null) return;
                Rectangle bounds = bar.Bounds;
                // The bar bounds are in screen coordinates; move them into
                // window coordinates.
                bounds.Offset(-window.Left,-window.Top);
                Color back = owner.BackColor.A == 0 ? Ui.Surface : owner.BackColor;
                using (Brush bg = new SolidBrush(back)) graphics.FillRectangle(bg, bounds);
                // The thumb is inset across the bar by a quarter of its breadth, at least 3px:
                // about 4.25px on a 17px bar. A corner radius of half the smaller side makes it
                // pill-shaped.
                float inset = Math.Max(3, (bar.Horizontal ? bounds.Height : bounds.Width) * 0.25f);
                if (bar.Enabled && bar.ThumbEnd > bar.ThumbStart)
                {
                    RectangleF thumb = bar.Horizontal
                        ? new RectangleF(bounds.Left + bar.ThumbStart, bounds.Top + inset, bar.ThumbEnd - bar.ThumbStart, bounds.Height - inset * 2)
                        : new RectangleF(bounds.Left + inset, bounds.Top + bar.ThumbStart, bounds.Width - inset * 2, bar.ThumbEnd - bar.ThumbStart);
                    using (GraphicsPath path = Ui.Rounded(thumb, Math.Min(thumb.Width, thumb.Height) / 2))
                    using (Brush brush = new SolidBrush(held ? Ui.Muted : Ui.Line))
                        graphics.FillPath(brush, path);
                }
                if (bar.Arrow <= 0) return;
                // Chevrons are centred in the arrow segment at each end and sized at 19% of the
                // breadth, at least 2px, so about 3.2px on a 17px bar.
                float size = Math.Max(2, (bar.Horizontal ? bounds.Height : bounds.Width) * 0.19f);
                using (Pen pen = new Pen(bar.Enabled ? Ui.Muted : Ui.Line, 1.3f))
                {
                    if (bar.Horizontal)
                    {
                        float cy = bounds.Top + bounds.Height / 2f;
                        Chevron(graphics, pen, bounds.Left + bar.Arrow / 2f, cy, size, true, false);
                        Chevron(graphics, pen, bounds.Right - bar.Arrow / 2f, cy, size, true, true);
                    }
                    else
                    {
                        float cx = bounds.Left + bounds.Width / 2f;
                        Chevron(graphics, pen, cx, bounds.Top + bar.Arrow / 2f, size, false, false);
                        Chevron(graphics, pen, cx, bounds.Bottom - bar.Arrow / 2f, size, false, true);
                    }
                }
            }
        }

        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr window, string subAppName, string subIdList);
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
        [DllImport("user32.dll")]
        private static extern IntPtr GetWindowDC(IntPtr window);
        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr window, IntPtr dc);
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr window, out NativeRect rectangle);
        [DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr window, out NativeRect rectangle);
        [DllImport("user32.dll")]
        private static extern bool ClientToScreen(IntPtr window, ref NativePoint point);
        [DllImport("user32.dll")]
        private static extern bool GetScrollBarInfo(IntPtr window, int objectId, ref ScrollBarInfo info);
        [DllImport("user32.dll")]
        private static extern bool GetScrollInfo(IntPtr window, int bar, ref ScrollInfo info);
        [DllImport("user32.dll")]
        internal static extern bool GetComboBoxInfo(IntPtr window, ref ComboInfo info);
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr window);
        [DllImport("user32.dll")]
        private static extern IntPtr SetCapture(IntPtr window);
        [DllImport("user32.dll")]
        private static extern IntPtr GetCapture();
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();
        [DllImport("user32.dll")]
        private static extern bool RedrawWindow(IntPtr window, IntPtr updateRectangle, IntPtr updateRegion, int flags);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", EntryPoint = "SendMessageW")]
        private static extern IntPtr SendRect(IntPtr window, int message, IntPtr wParam, ref NativeRect rectangle);
        [DllImport("user32.dll", EntryPoint = "SendMessageW")]
        private static extern IntPtr SendPoint(IntPtr window, int message, IntPtr wParam, ref NativePoint point);

        /// <summary>
        /// True on NT-based Windows; every native entry point below returns early otherwise.
        /// </summary>
        internal static bool IsWindows { get { return Environment.OSVersion.Platform == PlatformID.Win32NT; } }

        /// <summary>
        /// Ignores null or disposed controls and any type outside the listed ones. A state is
        /// created on first call and reused after, and it applies at once if the handle already
        /// exists or waits for HandleCreated.
        /// </summary>
        internal static void Apply(Control control)
        {
            if (control == null || control.IsDisposed || !IsWindows) return;
            // Only forms and controls with native borders or scrollbars are themed.
            if (!(control is Form) && !(control is TextBoxBase) && !(control is ListBox)
                && !(control is ListView) && !(control is ComboBox) && !(control is FlowScrollPanel))
                return;
            states.GetValue(control, c => new ThemeState(c)).Apply();
        }

        /// <summary>
        /// Uses the same table as Apply, so an owner gets a state here even if Apply was never
        /// called for it.
        /// </summary>
        internal static void AttachAuxiliary(Control owner, IntPtr handle, bool header)
        {
            if (!IsWindows || owner == null || owner.IsDisposed || handle == IntPtr.Zero) return;
            states.GetValue(owner, c => new ThemeState(c)).AttachAuxiliary(handle, header);
        }

        /// <summary>
        /// Packs the colour as red in the low byte, then green, then blue, ignoring alpha:
        /// RGB(0x12, 0x34, 0x56) becomes 0x563412.
        /// </summary>
        private static int ColorRef(Color color) { return color.R | (color.G << 8) | (color.B << 16); }

        // Win32 composes the caption, icon and caption buttons from separate
        // system colours.  Request immersive dark mode for the legacy buttons,
        // and on Windows 11 paint the whole non-client surface from the palette.
        private static void ApplyTitleBar(Form form)
        {
            Version version = Environment.OSVersion.Version;
            if (version.Major < 10) return;
            try
            {
                int dark = Ui.IsDark ? 1 : 0;
                DwmSetWindowAttribute(form.Handle, 20, ref dark, 4);
                // The caption, text and border colour attributes are set only on builds from
                // 22000; earlier Windows 10 builds get only the dark-mode request.
                if (version.Build >= 22000)
                {
                    int caption = ColorRef(Ui.Surface), text = ColorRef(Ui.Ink), border = ColorRef(Ui.Line);
                    DwmSetWindowAttribute(form.Handle, 35, ref caption, 4);
                    DwmSetWindowAttribute(form.Handle, 36, ref text, 4);
                    DwmSetWindowAttribute(form.Handle, 34, ref border, 4);
                }
                RedrawWindow(form.Handle, IntPtr.Zero, IntPtr.Zero, 0x0001 | 0x0400);
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }

        /// <summary>
        /// Returns the horizontal DPI relative to 96, for example 1.5 at 144 DPI, and 1 when the
        /// control has no handle yet.
        /// </summary>
        internal static float DpiScale(Control control)
        {
            if (control == null || !control.IsHandleCreated) return 1F;
            using (Graphics graphics = control.CreateGraphics()) return graphics.DpiX / 96F;
        }

        /// <summary>
        /// Sets equal left and right margins of 7px scaled, at least 4, packed as left in the low
        /// word and right in the high word. Multiline edits also get a formatting rectangle inset
        /// vertically by 5px scaled, at least 3. Edits whose client area is smaller than 20x10 are
        /// left unchanged.
        /// </summary>
        internal static void PadEdit(TextBoxBase edit)
        {
            if (!IsWindows || !edit.IsHandleCreated || edit.ClientSize.Width < 20 || edit.ClientSize.Height < 10) return;
            const int ecLeftMargin = 1, ecRightMargin = 2, emSetMargins = 211, emSetRectangle = 180;
            int horizontal = Math.Max(4, (int)Math.Round(7 * DpiScale(edit)));
            SendMessage(edit.Handle, emSetMargins, new IntPtr(ecLeftMargin | ecRightMargin),
                new IntPtr(horizontal | (horizontal << 16)));
            if (edit.Multiline)
            {
                int vertical = Math.Max(3, (int)Math.Round(5 * DpiScale(edit)));
                // The Math.Max calls keep the rectangle at least 1px wide and tall when the insets
                // meet. At scale 1.5 the insets are round(10.5) = 10 and round(7.5) = 8, because
                // Math.Round rounds halves to even.
                NativeRect formatting = new NativeRect(horizontal, vertical,
                    Math.Max(horizontal + 1, edit.ClientSize.Width - horizontal),
                    Math.Max(vertical + 1, edit.ClientSize.Height - vertical));
                SendRect(edit.Handle, emSetRectangle, IntPtr.Zero, ref formatting);
            }
        }

        /// <summary>
        /// Draws an open V with its tip at (x, y) pointing along the chosen axis, toward positive
        /// coordinates when positive is true. For x 10, y 10, size 4, horizontal and positive, the
        /// points are (8,6), (12,10) and (8,14).
        /// </summary>
        internal static void Chevron(Graphics graphics, Pen pen, float x, float y, float size, bool horizontal, bool positive)
        {
            float direction = positive ? 1 : -1;
            PointF[] points = horizontal
                ? new[] {
                    new PointF(x - direction * size / 2, y - size),
                    new PointF(x + direction * size / 2, y),
                    new PointF(x - direction * size / 2, y + size) }
                : new[] {
                    new PointF(x - size, y - direction * size / 2),
                    new PointF(x, y + direction * size / 2),
                    new PointF(x + size, y - direction * size / 2) };
            graphics.DrawLines(pen, points);
        }
    }
}
