/*
 * Draws validation issues as a scrollable, owner-painted column of cards that can be clicked,
 * navigated with the keyboard and reached through accessibility. SetIssues replaces the list,
 * resets selection and scroll, and ArrangeEntries measures each card's wrapped text to store its
 * top and height in unscrolled content coordinates. Tops increase with index, which lets FindAt
 * and FirstVisible binary-search for hit testing and painting. Mouse, keys and the accessible
 * children share the selected and hover indices, and activating a card raises IssueActivated with
 * its issue. An empty list after a completed check shows a success note instead of cards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Drasaza
{
    internal sealed class ValidationIssuesView : FlowScrollPanel
    {
        /// <summary>
        /// Layout cache for one card: Top is in content coordinates (unaffected by scrolling), and
        /// all heights are already scaled pixels.
        /// </summary>
        private sealed class Entry
        {
            internal ValidationIssue Issue;
            internal int Top;
            internal int Height;
            internal int MessageHeight;
            internal int SuggestionHeight;
        }

        private readonly List<Entry> entries = new List<Entry>();
        private readonly Font titleFont = Ui.Font(9.3f, FontStyle.Bold);
        private readonly Font detailFont = Ui.Font(8.8f, FontStyle.Regular);
        private readonly Font kindFont = Ui.Font(8f, FontStyle.Bold);
        private readonly Font emptyFont = Ui.Font(10f, FontStyle.Regular);
        private float scale = 1;
        private int cardWidth;
        /// <summary>
        /// Indices into entries; -1 means none.
        /// </summary>
        private int selected = -1;
        private int hover = -1;
        /// <summary>
        /// Re-entrancy guard: setting AutoScrollMinSize can toggle the scrollbar and resize the
        /// control, which calls ArrangeEntries again.
        /// </summary>
        private bool arranging;
        private bool showSuccess;

        internal event Action<ValidationIssue> IssueActivated;

        public ValidationIssuesView()
        {
            AutoScroll = true;
            TabStop = true;
            Cursor = Cursors.Default;
            SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            AccessibleRole = AccessibleRole.List;
            AccessibleName = "Segnalazioni della verifica";
        }

        /// <summary>
        /// Converts a 96-DPI design value to pixels with rounding, e.g. at scale 1.25 S(15) is
        /// 18.75, giving 19.
        /// </summary>
        private int S(float value) { return (int)Math.Round(value * scale); }

        internal int IssueCount { get { return entries.Count; } }

        /// <summary>
        /// A null list is treated as empty. completed only decides whether the success note appears
        /// when there are no issues.
        /// </summary>
        internal void SetIssues(IList<ValidationIssue> value, bool completed)
        {
            entries.Clear();
            selected = hover = -1;
            showSuccess = completed;
            if (value != null) foreach (var issue in value) entries.Add(new Entry { Issue = issue });
            // Scrolling returns to the top so cards from an earlier list never leave the view
            // offset.
            AutoScrollPosition = Point.Empty;
            ArrangeEntries();
            Invalidate();
            if (IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.Reorder, -1);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Layout done before this point used scale 1, so it is redone at the measured DPI.
            using (Graphics g = CreateGraphics()) scale = g.DpiX / 96;
            ArrangeEntries();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            ArrangeEntries();
        }

        private void ArrangeEntries()
        {
            if (arranging || entries == null || titleFont == null || Width < 30) return;
            arranging = true;
            try
            {
                // The scrollbar width is always reserved; e.g. width 400 at scale 1 with a 17-px
                // scrollbar gives 400 - 30 - 17 = 353.
                cardWidth = Math.Max(S(100), Width - S(30) - SystemInformation.VerticalScrollBarWidth);
                // Text width inside the card after 11 pixels of padding on each side.
                int width = Math.Max(1, cardWidth - S(22));
                int y = S(6);
                foreach (var entry in entries)
                {
                    entry.MessageHeight = Math.Max(S(35), TextRenderer.MeasureText(entry.Issue.Message, titleFont, new Size(width, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height + S(5));
                    entry.SuggestionHeight = Math.Max(S(24), TextRenderer.MeasureText(entry.Issue.Suggestion ?? "", detailFont, new Size(width, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height + S(5));
                    entry.Top = y;
                    // The 43 covers the severity label and padding. The message starts at 34 and
                    // the suggestion at 35 + MessageHeight, leaving 8 pixels below the suggestion.
                    entry.Height = S(43) + entry.MessageHeight + entry.SuggestionHeight;
                    // The 10-pixel gap keeps Tops strictly increasing, which both binary searches
                    // rely on.
                    y += entry.Height + S(10);
                }
                // Scroll extent is the last card's bottom plus 15. With no cards it is 190 for the
                // success note, or 0.
                AutoScrollMinSize = new Size(0, entries.Count > 0 ? y + S(15) : (showSuccess ? S(190) : 0));
            }
            finally { arranging = false; }
        }

        private Rectangle BoundsFor(int index)
        {
            Entry entry = entries[index];
            // AutoScrollPosition.Y is zero or negative, so adding it converts content coordinates
            // into client coordinates.
            return new Rectangle(S(15), entry.Top + AutoScrollPosition.Y, cardWidth, entry.Height);
        }

        /// <summary>
        /// Binary search for the card containing worldY. A Y in the gap between cards returns -1;
        /// e.g. with a card spanning 6–105 and the next starting at 116, Y 110 misses both.
        /// </summary>
        private int FindAt(int worldY)
        {
            int low = 0, high = entries.Count - 1;
            while (low <= high)
            {
                int middle = (low + high) / 2;
                Entry entry = entries[middle];
                if (worldY < entry.Top) high = middle - 1;
                else if (worldY >= entry.Top + entry.Height) low = middle + 1;
                else return middle;
            }
            return -1;
        }

        private int Hit(Point point)
        {
            // Points left or right of the card column never hit, even at a card's height.
            if (point.X < S(15) || point.X > S(15) + cardWidth) return -1;
            return FindAt(point.Y - AutoScrollPosition.Y);
        }

        /// <summary>
        /// Lower-bound search for the first card whose bottom reaches top; returns Count when every
        /// card lies above it.
        /// </summary>
        private int FirstVisible(int top)
        {
            int low = 0, high = entries.Count;
            while (low < high)
            {
                int middle = (low + high) / 2;
                if (entries[middle].Top + entries[middle].Height < top) low = middle + 1;
                else high = middle;
            }
            return low;
        }

        private void InvalidateEntry(int index)
        {
            if (index >= 0 && index < entries.Count) Invalidate(BoundsFor(index));
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int newHover = Hit(e.Location);
            if (newHover != hover)
            {
                int previous = hover;
                hover = newHover;
                InvalidateEntry(previous);
                InvalidateEntry(newHover);
                Cursor = newHover < 0 ? Cursors.Default : Cursors.Hand;
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            int previous = hover;
            hover = -1;
            InvalidateEntry(previous);
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                int hit = Hit(e.Location);
                if (hit >= 0)
                {
                    // Focus comes first so the selected card gets the focused border. Reveal is
                    // false because the clicked card is already visible.
                    Focus();
                    SelectIssue(hit, false);
                    Activate(hit);
                }
            }
            base.OnMouseDown(e);
        }

        private void SelectIssue(int index, bool reveal)
        {
            if (index < 0 || index >= entries.Count) return;
            int previous = selected;
            selected = index;
            InvalidateEntry(previous); InvalidateEntry(index);
            if (reveal)
            {
                Rectangle bounds = BoundsFor(index);
                int viewportTop = -AutoScrollPosition.Y;
                // A card above the view is scrolled to its own top. A card below is scrolled so
                // its bottom sits 8 pixels above the edge, e.g. view top 200, height 300 and
                // bottom 350 give 258.
                if (bounds.Top < 0) AutoScrollPosition = new Point(0, entries[index].Top);
                else if (bounds.Bottom > ClientSize.Height) AutoScrollPosition = new Point(0, viewportTop + bounds.Bottom - ClientSize.Height + S(8));
            }
            if (IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.Selection, index);
        }

        private void Activate(int index)
        {
            if (index >= 0 && index < entries.Count && IssueActivated != null) IssueActivated(entries[index].Issue);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            Keys key = keyData & Keys.KeyCode;
            // Without this, the form would treat arrows, Home and End as focus navigation and
            // OnKeyDown would never see them.
            return key == Keys.Up || key == Keys.Down || key == Keys.Home || key == Keys.End || base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (entries.Count == 0) { base.OnKeyDown(e); return; }
            int target = selected;
            // With nothing selected (-1), both Down and Up land on the first card.
            if (e.KeyCode == Keys.Down) target = Math.Min(entries.Count - 1, selected + 1);
            else if (e.KeyCode == Keys.Up) target = Math.Max(0, selected - 1);
            else if (e.KeyCode == Keys.Home) target = 0;
            else if (e.KeyCode == Keys.End) target = entries.Count - 1;
            else if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space) { Activate(selected); e.Handled = e.SuppressKeyPress = true; return; }
            else { base.OnKeyDown(e); return; }
            SelectIssue(target, true);
            e.Handled = e.SuppressKeyPress = true;
            base.OnKeyDown(e);
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            // First focus selects the first card so keyboard navigation has a starting point.
            if (selected < 0 && entries.Count > 0) SelectIssue(0, false);
            InvalidateEntry(selected);
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            InvalidateEntry(selected);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Ui.Surface);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            if (entries.Count == 0 && showSuccess)
            {
                // The success note is offset by the scroll position so it scrolls like the cards.
                TextRenderer.DrawText(e.Graphics, "✓  Il percorso è collegato.\n✓  Le espressioni sono leggibili.\n✓  Le variabili risultano definite.\n\nIl risultato dell'algoritmo va comunque provato con dati diversi.",
                    emptyFont, new Rectangle(S(18), S(13) + AutoScrollPosition.Y, Math.Max(S(100), cardWidth), S(170)), Ui.Green, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            }

            int scroll = -AutoScrollPosition.Y;
            // The clip rectangle is converted to content coordinates so only cards in the repaint
            // region are drawn.
            int visibleTop = scroll + e.ClipRectangle.Top;
            int visibleBottom = scroll + e.ClipRectangle.Bottom;
            for (int i = FirstVisible(visibleTop); i < entries.Count; i++)
            {
                Entry entry = entries[i];
                // Since Tops increase, the first card starting below the region ends the loop.
                if (entry.Top > visibleBottom) break;
                Rectangle card = BoundsFor(i);
                // Width and height are reduced by 1 so the border stroke stays inside the card
                // bounds.
                using (var path = Ui.Rounded(new RectangleF(card.X, card.Y, card.Width - 1, card.Height - 1), S(10)))
                using (var fill = new SolidBrush(i == selected || i == hover ? Ui.Hover : Ui.Raised))
                using (var border = new Pen((i == selected && Focused) ? Ui.Blue : Ui.Line))
                {
                    e.Graphics.FillPath(fill, path); e.Graphics.DrawPath(border, path);
                }
                // Any severity other than Error or Warning is drawn in blue as a note.
                Color accent = entry.Issue.Severity == Severity.Error ? Ui.Red : entry.Issue.Severity == Severity.Warning ? Ui.Amber : Ui.Blue;
                string kind = entry.Issue.Severity == Severity.Error ? "ERRORE" : entry.Issue.Severity == Severity.Warning ? "AVVISO" : "NOTA";
                TextRenderer.DrawText(e.Graphics, kind, kindFont, new Rectangle(card.X + S(11), card.Y + S(10), cardWidth - S(22), S(21)), accent, TextFormatFlags.NoPrefix);
                TextRenderer.DrawText(e.Graphics, entry.Issue.Message, titleFont, new Rectangle(card.X + S(11), card.Y + S(34), cardWidth - S(22), entry.MessageHeight), Ui.Ink, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                TextRenderer.DrawText(e.Graphics, entry.Issue.Suggestion ?? "", detailFont, new Rectangle(card.X + S(11), card.Y + S(35) + entry.MessageHeight, cardWidth - S(22), entry.SuggestionHeight), Ui.Muted, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            }
            base.OnPaint(e);
        }

        protected override AccessibleObject CreateAccessibilityInstance() { return new IssuesAccessibility(this); }

        protected override void Dispose(bool disposing)
        {
            // The four fonts are created by this control, so it disposes them.
            if (disposing) { titleFont.Dispose(); detailFont.Dispose(); kindFont.Dispose(); emptyFont.Dispose(); }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Exposes each entry as a list-item child, created on demand from its index.
        /// </summary>
        private sealed class IssuesAccessibility : Control.ControlAccessibleObject
        {
            private readonly ValidationIssuesView owner;
            internal IssuesAccessibility(ValidationIssuesView owner) : base(owner) { this.owner = owner; }
            public override AccessibleRole Role { get { return AccessibleRole.List; } }
            public override int GetChildCount() { return owner.entries.Count; }
            public override AccessibleObject GetChild(int index) { return index >= 0 && index < owner.entries.Count ? new IssueAccessibility(owner, index, this) : null; }
            /// <summary>
            /// GetChild returns null for -1, so no selection yields no selected child.
            /// </summary>
            public override AccessibleObject GetSelected() { return GetChild(owner.selected); }
        }

        private sealed class IssueAccessibility : AccessibleObject
        {
            private readonly ValidationIssuesView owner;
            private readonly int index;
            private readonly AccessibleObject parent;
            internal IssueAccessibility(ValidationIssuesView owner, int index, AccessibleObject parent) { this.owner = owner; this.index = index; this.parent = parent; }
            /// <summary>
            /// A child object keeps its index after SetIssues replaces the list, so every member
            /// checks it first.
            /// </summary>
            private bool IsValid { get { return !owner.IsDisposed && index >= 0 && index < owner.entries.Count; } }
            /// <summary>
            /// Reads message and suggestion together; setting the name is ignored.
            /// </summary>
            public override string Name { get { return IsValid ? owner.entries[index].Issue.Message + " " + owner.entries[index].Issue.Suggestion : ""; } set { } }
            public override AccessibleRole Role { get { return AccessibleRole.ListItem; } }
            public override AccessibleObject Parent { get { return parent; } }
            public override string DefaultAction { get { return "Vai al blocco"; } }
            public override Rectangle Bounds { get { return IsValid ? owner.RectangleToScreen(owner.BoundsFor(index)) : Rectangle.Empty; } }
            public override AccessibleStates State
            {
                get
                {
                    if (!IsValid) return AccessibleStates.Unavailable;
                    // A card whose bounds miss the client area is reported offscreen.
                    return AccessibleStates.Focusable | AccessibleStates.Selectable | (owner.selected == index ? AccessibleStates.Selected : 0) | (owner.ClientRectangle.IntersectsWith(owner.BoundsFor(index)) ? 0 : AccessibleStates.Offscreen);
                }
            }
            public override void DoDefaultAction() { owner.Activate(index); }
            /// <summary>
            /// Accessible selection scrolls the card into view, and takes focus only when the flags
            /// ask for it.
            /// </summary>
            public override void Select(AccessibleSelection flags) { owner.SelectIssue(index, true); if ((flags & AccessibleSelection.TakeFocus) != 0) owner.Focus(); }
        }
    }
}
