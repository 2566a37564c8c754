/*
 * Hosts panels as pages under a segmented tab bar drawn along the top, showing only the selected
 * page. Pages are added with AddPage, which also selects the first one, and OnLayout places them
 * below a bar whose height follows SetScale. SelectedIndex is the single path for switching pages:
 * mouse clicks, arrow keys and accessibility actions in the nested bar all set it, and it updates
 * visibility, z-order, focus and the bar's indicator, then raises SelectedIndexChanged. The bar
 * reads the owner's pages, scale and selection directly rather than keeping copies.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Drasaza
{
    internal sealed class SidebarTabs : ContainerControl
    {
        /// <summary>
        /// The tab strip, a child control kept at the front of the z-order so pages never cover it.
        /// </summary>
        private readonly SegmentBar segments;
        private readonly List<Panel> pages = new List<Panel>();
        /// <summary>
        /// -1 means nothing is selected; the setter only accepts indices inside pages.
        /// </summary>
        private int selectedIndex = -1;
        /// <summary>
        /// Display scale factor, kept at 1 or more by SetScale; the bar and its metrics multiply
        /// their base pixel sizes by it.
        /// </summary>
        private float scale = 1;

        internal event EventHandler SelectedIndexChanged;

        public SidebarTabs()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Ui.Surface;
            Margin = Padding.Empty;
            // 52 is the bar's height at scale 1; OnLayout recomputes it from scale.
            segments = new SegmentBar(this)
            {
                Height = 52
            };
            Controls.Add(segments);
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        internal Panel SelectedTab
        {
            get
            {
                // Returns null while no page is selected.
                return selectedIndex >= 0 && selectedIndex < pages.Count
                    ? pages[selectedIndex]
                    : null;
            }

            // A panel not in pages, or null, gives -1 from IndexOf, which the SelectedIndex setter
            // ignores, so the selection stays unchanged.
            set { SelectedIndex = pages.IndexOf(value); }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        internal int SelectedIndex
        {
            get { return selectedIndex; }
            set
            {
                // Out-of-range and repeated values are dropped silently, so no event fires for
                // them.
                if (value < 0 || value >= pages.Count || value == selectedIndex)
                    return;

                SuspendLayout();
                FlowTransitions.Change(this, false);
                // Focus must be checked before visibility changes, because hiding the old page
                // moves focus away from it.
                Panel formerVisiblePage = SelectedTab;
                bool focusWasInside = formerVisiblePage != null && formerVisiblePage.ContainsFocus;
                selectedIndex = value;

                // Exactly one page stays visible: the one at the new index.
                foreach (Panel page in pages)
                    page.Visible = page == SelectedTab;

                // The new page comes forward, then the bar is brought in front of it so the strip
                // stays on top.
                SelectedTab.BringToFront();
                segments.BringToFront();
                ResumeLayout(true);
                segments.Invalidate();
                segments.NotifySelection();

                // Only when focus was inside the old page does it move into the new page's first
                // tab stop; focus on the bar itself stays on the bar.
                if (focusWasInside)
                    SelectedTab.SelectNextControl(null, true, true, true, false);

                // Raised last, after layout, painting and focus are settled.
                EventHandler handler = SelectedIndexChanged;
                if (handler != null) handler(this, EventArgs.Empty);
            }
        }

        internal void AddPage(Panel page, string title)
        {
            page.Text = title;
            page.AccessibleName = title;
            // Docking is turned off because OnLayout positions every page with SetBounds.
            page.Dock = DockStyle.None;
            page.Margin = Padding.Empty;
            page.Visible = false;
            pages.Add(page);
            Controls.Add(page);
            segments.BringToFront();

            // The first page added becomes selected; later pages stay hidden until chosen.
            if (selectedIndex < 0)
                SelectedIndex = 0;

            PerformLayout();
        }

        internal void SetScale(float value)
        {
            // Values below 1 are clamped: 0.8 gives 1 and a 52-pixel bar, while 1.25 gives 65
            // pixels.
            scale = Math.Max(1, value);
            segments.Height = (int)Math.Round(52 * scale);
            PerformLayout();
            segments.Invalidate();
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // Layout may be requested before the constructor has assigned segments; nothing is
            // placed until it exists.
            if (segments == null) return;

            int height = (int)Math.Round(52 * scale);
            segments.SetBounds(0, 0, ClientSize.Width, height);

            // Each page sits under the bar, starting at x = 1 so the separator drawn at x = 0
            // stays visible. With a 300 x 600 client at scale 1.5 the bar is 78 high and each page
            // gets (1, 78, 299, 522).
            foreach (Panel page in pages)
            {
                page.SetBounds(
                    1,
                    height,
                    Math.Max(0, ClientSize.Width - 1),
                    Math.Max(0, ClientSize.Height - height));
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // A one-pixel line down the left edge.
            using (Pen separator = new Pen(Ui.Line))
                e.Graphics.DrawLine(separator, 0, 0, 0, Height);
        }

        /// <summary>
        /// Paints the tab strip and turns mouse, keyboard and accessibility input into
        /// SelectedIndex changes on the owner.
        /// </summary>
        private sealed class SegmentBar : Control
        {
            private readonly SidebarTabs owner;
            private Font normalFont;
            private Font selectedFont;
            /// <summary>
            /// Index of the item under the mouse, or -1 when none; that item gets the hover fill.
            /// </summary>
            private int hover = -1;
            /// <summary>
            /// Selected pill's horizontal position measured in item widths; NotifySelection sets it
            /// from the selected index and OnPaint converts it to pixels.
            /// </summary>
            private readonly MotionValue position;

            internal SegmentBar(SidebarTabs owner)
            {
                this.owner = owner;
                position = new MotionValue(this, 0f);
                SetStyle(
                    ControlStyles.UserPaint |
                    ControlStyles.Selectable |
                    ControlStyles.AllPaintingInWmPaint |
                    ControlStyles.OptimizedDoubleBuffer,
                    true);
                // TabStop together with the Selectable style lets the bar take keyboard focus, so
                // OnKeyDown receives the arrow keys.
                TabStop = true;
                Cursor = Cursors.Hand;
                AccessibleName = "Pannelli del diagramma";
                AccessibleRole = AccessibleRole.PageTabList;
                normalFont = Ui.Font(9, FontStyle.Regular);
                selectedFont = Ui.Font(9, FontStyle.Bold);
            }

            /// <summary>
            /// Converts a size at scale 1 to rounded pixels; at scale 1.5, S(12) is 18.
            /// </summary>
            private int S(float value)
            {
                return (int)Math.Round(value * owner.scale);
            }

            private Rectangle Track
            {
                // The rounded background strip, inset 12 at the sides and 9 at the top and 34 high
                // at scale 1; its width is kept at least 1 so a very narrow bar still yields a
                // valid rectangle.
                get { return new Rectangle(S(12), S(9), Math.Max(1, Width - S(24)), S(34)); }
            }

            internal Rectangle ItemBounds(int index)
            {
                Rectangle track = Track;
                // With no pages the count is treated as 1 to avoid dividing by zero.
                int count = Math.Max(1, owner.pages.Count);
                // The track, less a 3-pixel inset on each side, is split into slots by integer
                // division of the product, so rounding leftovers spread across items and the last
                // right edge meets the inset exactly. With Width 300 at scale 1 and three pages
                // the track is (12, 9, 276, 34) and items span x 15-105, 105-195 and 195-285, each
                // at y 12 and 28 high.
                int left = track.Left + S(3) + (track.Width - S(6)) * index / count;
                int right = track.Left + S(3) + (track.Width - S(6)) * (index + 1) / count;
                return new Rectangle(left, track.Top + S(3), right - left, track.Height - S(6));
            }

            /// <summary>
            /// Returns the first item whose rectangle contains the point, or -1 for points in the
            /// margins around the items.
            /// </summary>
            private int Hit(Point point)
            {
                for (int index = 0; index < owner.pages.Count; index++)
                {
                    if (ItemBounds(index).Contains(point))
                        return index;
                }
                return -1;
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                int item = Hit(e.Location);
                // Repaints only when the hovered item changes, and only the track area.
                if (item != hover)
                {
                    hover = item;
                    Invalidate(Track);
                }

                base.OnMouseMove(e);
            }

            protected override void OnMouseLeave(EventArgs e)
            {
                hover = -1;
                Invalidate(Track);
                base.OnMouseLeave(e);
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left)
                {
                    int item = Hit(e.Location);
                    // Clicks outside every item are ignored; a hit focuses the bar first so
                    // keyboard navigation continues from it.
                    if (item >= 0)
                    {
                        Focus();
                        owner.SelectedIndex = item;
                    }
                }

                base.OnMouseDown(e);
            }

            protected override void OnGotFocus(EventArgs e)
            {
                // Focus changes the selected pill's outline color, so the track is repainted; the
                // same holds when focus is lost.
                Invalidate(Track);
                base.OnGotFocus(e);
            }

            protected override void OnLostFocus(EventArgs e)
            {
                Invalidate(Track);
                base.OnLostFocus(e);
            }

            protected override bool IsInputKey(Keys keyData)
            {
                // Modifiers are masked off, so Shift+Left is also treated as an input key rather
                // than left to dialog navigation.
                Keys key = keyData & Keys.KeyCode;
                if (key == Keys.Left || key == Keys.Right ||
                    key == Keys.Home || key == Keys.End)
                {
                    return true;
                }

                return base.IsInputKey(keyData);
            }

            protected override void OnKeyDown(KeyEventArgs e)
            {
                int count = owner.pages.Count;
                if (count > 0)
                {
                    int index = owner.SelectedIndex;
                    // Left and Right wrap around: with three pages, Left from 0 gives (0 + 3 - 1)
                    // % 3 = 2 and Right from 2 gives 0. Home and End jump to the ends.
                    if (e.KeyCode == Keys.Left)
                        index = (index + count - 1) % count;
                    else if (e.KeyCode == Keys.Right)
                        index = (index + 1) % count;
                    else if (e.KeyCode == Keys.Home)
                        index = 0;
                    else if (e.KeyCode == Keys.End)
                        index = count - 1;
                    else
                    {
                        // Other keys go straight to the base handler without changing the
                        // selection.
                        base.OnKeyDown(e);
                        return;
                    }

                    owner.SelectedIndex = index;
                    // Marked handled before the base call, so KeyDown subscribers see the key as
                    // consumed.
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }

                // With no pages every key reaches the base handler unchanged.
                base.OnKeyDown(e);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics graphics = e.Graphics;
                graphics.Clear(Ui.Surface);
                graphics.SmoothingMode = SmoothingMode.AntiAlias;

                using (GraphicsPath track = Ui.Rounded(Track, S(10)))
                using (SolidBrush fill = new SolidBrush(Ui.Paper))
                    graphics.FillPath(fill, track);

                for (int index = 0; index < owner.pages.Count; index++)
                {
                    Rectangle item = ItemBounds(index);
                    bool selected = index == owner.SelectedIndex;
                    if (selected || hover == index)
                    {
                        // The selected pill's x is the first item's left edge plus Value item
                        // widths, using the current item's width. When Value equals the index this
                        // matches ItemBounds: index 2 with 90-pixel items gives 15 + 2 * 90 = 195;
                        // a fractional Value places the pill between two slots. A hovered item
                        // uses its own x.
                        float selectedX = ItemBounds(0).X + position.Value * item.Width;
                        using (GraphicsPath itemPath = Ui.Rounded(new RectangleF(
                            selected ? selectedX : item.X,
                            item.Y,
                            item.Width - 1,
                            item.Height - 1), S(7)))
                        using (SolidBrush itemFill = new SolidBrush(selected ? Ui.Raised : Ui.Hover))
                        {
                            graphics.FillPath(itemFill, itemPath);
                            if (selected)
                            {
                                // The outline turns blue only while the bar has focus and focus
                                // cues are shown.
                                using (Pen outline = new Pen(Focused && ShowFocusCues
                                    ? Ui.Blue
                                    : Ui.Line))
                                    graphics.DrawPath(outline, itemPath);
                            }
                        }
                    }

                    // Labels are drawn for every page in each slot's fixed bounds, with an
                    // ellipsis when the title is too wide.
                    TextRenderer.DrawText(
                        graphics,
                        owner.pages[index].Text,
                        selected ? selectedFont : normalFont,
                        item,
                        selected ? Ui.Ink : Ui.Muted,
                        TextFormatFlags.EndEllipsis |
                        TextFormatFlags.HorizontalCenter |
                        TextFormatFlags.VerticalCenter);
                }

                using (Pen separator = new Pen(Ui.Line))
                    graphics.DrawLine(separator, 0, 0, 0, Height);
            }

            internal void NotifySelection()
            {
                // A selection of -1 is mapped to position 0; clients are told the selection using
                // the page index as child id.
                position.Set(Math.Max(0, owner.SelectedIndex), 170);
                if (IsHandleCreated)
                    AccessibilityNotifyClients(AccessibleEvents.Selection, owner.SelectedIndex);
            }

            protected override AccessibleObject CreateAccessibilityInstance()
            {
                return new SegmentAccessibility(this);
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    // Both fonts were created by the bar in its constructor and are released with
                    // it.
                    normalFont.Dispose();
                    selectedFont.Dispose();
                }
                base.Dispose(disposing);
            }

            /// <summary>
            /// Exposes the bar to accessibility tools as a page-tab list with one child per page.
            /// </summary>
            private sealed class SegmentAccessibility : ControlAccessibleObject
            {
                private readonly SegmentBar bar;

                internal SegmentAccessibility(SegmentBar bar)
                    : base(bar)
                {
                    this.bar = bar;
                }

                public override AccessibleRole Role
                {
                    get { return AccessibleRole.PageTabList; }
                }

                public override int GetChildCount()
                {
                    return bar.owner.pages.Count;
                }

                public override AccessibleObject GetChild(int index)
                {
                    // A new TabAccessibility is built on each call; out-of-range indices,
                    // including -1 when nothing is selected, return null.
                    return index >= 0 && index < bar.owner.pages.Count
                        ? new TabAccessibility(bar, index, this)
                        : null;
                }

                public override AccessibleObject GetSelected()
                {
                    return GetChild(bar.owner.SelectedIndex);
                }

                public override AccessibleObject GetFocused()
                {
                    // Reports the selected tab as focused only while the bar has keyboard focus.
                    return bar.Focused ? GetSelected() : null;
                }
            }

            /// <summary>
            /// One tab of the list; it stores only its index and reads title, bounds and state from
            /// the owner on each access.
            /// </summary>
            private sealed class TabAccessibility : AccessibleObject
            {
                private readonly SegmentBar bar;
                private readonly int index;
                private readonly AccessibleObject parent;

                internal TabAccessibility(
                    SegmentBar bar,
                    int index,
                    AccessibleObject parent)
                {
                    this.bar = bar;
                    this.index = index;
                    this.parent = parent;
                }

                public override string Name
                {
                    get { return bar.owner.pages[index].Text; }
                    // Renaming through accessibility is ignored; the name always comes from the
                    // page's Text.
                    set { }
                }

                public override string DefaultAction
                {
                    get { return "Apri pannello"; }
                }

                public override AccessibleRole Role
                {
                    get { return AccessibleRole.PageTab; }
                }

                public override AccessibleObject Parent
                {
                    get { return parent; }
                }

                public override Rectangle Bounds
                {
                    // Slot bounds are converted from bar coordinates to screen coordinates.
                    get { return bar.RectangleToScreen(bar.ItemBounds(index)); }
                }

                public override AccessibleStates State
                {
                    get
                    {
                        AccessibleStates result = AccessibleStates.Focusable | AccessibleStates.Selectable;
                        if (bar.owner.SelectedIndex == index)
                            result |= AccessibleStates.Selected;
                        // Focused is reported only for the selected tab and only while the bar
                        // holds focus, matching GetFocused.
                        if (bar.Focused && bar.owner.SelectedIndex == index)
                            result |= AccessibleStates.Focused;
                        return result;
                    }
                }

                public override void DoDefaultAction()
                {
                    bar.owner.SelectedIndex = index;
                }

                public override void Select(AccessibleSelection flags)
                {
                    // Selecting a tab also switches the page; with TakeFocus the bar is focused
                    // afterwards.
                    bar.owner.SelectedIndex = index;
                    if ((flags & AccessibleSelection.TakeFocus) != 0)
                        bar.Focus();
                }
            }
        }
    }
}
