/*
 * Animates a dropdown menu. On opening, the menu fades in while sliding up 10 pixels into place,
 * and item highlights ease on and off. On closing, a snapshot of the menu is left behind as a
 * fading PopupGhost. A single 16 ms timer drives both the entry and the hover easing, and it stops
 * once nothing is moving. Switching UiMotion off snaps the menu back to full opacity and its real
 * position.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace Drasaza
{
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
            items.Clear();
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

        /// <summary>
        /// Returns the item's highlight level, from 0 to 1. A change of target restarts the 115 ms
        /// ease from the current value, so leaving an item at 0.6 eases from 0.6 down to 0 instead
        /// of jumping.
        /// </summary>
        internal float HoverValue(ToolStripItem item)
        {
            float target = item.Selected && item.Enabled ? 1 : 0;
            // With motion off, no state is kept and the target is returned at once.
            if (!UiMotion.Enabled) return target;
            Hover chip;
            if (!items.TryGetValue(item, out chip)) items[item] = chip = new Hover();
            if (chip.Target != target)
            {
                chip.From = chip.Value;
                chip.Target = target;
                chip.Started = watch.ElapsedMilliseconds;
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
                // The entry lasts 320 ms. At 160 ms raw is 0.5, the opacity is .06 + .94 *
                // Ease(0.5), and the offset is 10 * (1 - Spring(0.5)) pixels, rounded.
                float raw = Math.Min(1, (now - opened) / 320f);
                float eased = UiMotion.Ease(raw);
                menu.Opacity = .06 + .94 * eased;
                menu.Location = new Point(anchor.X, anchor.Y + (int)Math.Round(10 * (1 - UiMotion.Spring(raw))));
                entering = raw < 1; running |= entering;
            }
            foreach (Hover chip in items.Values)
            {
                float raw = Math.Min(1, (now - chip.Started) / 115f);
                chip.Value = chip.From + (chip.Target - chip.From) * UiMotion.Ease(raw);
                // A hover keeps the timer running until its 115 ms pass or its value is within
                // .002 of the target.
                running |= raw < 1 && Math.Abs(chip.Value - chip.Target) > .002;
            }
            menu.Invalidate();
            if (!running) timer.Stop();
        }

        private void Closing(object sender, ToolStripDropDownClosingEventArgs e)
        {
            // No ghost is made in any of these cases: the close is cancelled, motion is off, the
            // menu is hidden or has no size, or three ghosts are already showing.
            if (e.Cancel || !UiMotion.Enabled || !menu.Visible || menu.Width <= 0 || menu.Height <= 0
                || PopupGhost.ActiveCount >= 3) return;
            Bitmap image = null;
            // If the snapshot cannot be created or drawn, there is simply no ghost. Only argument
            // and invalid-operation errors are swallowed.
            try
            {
                image = new Bitmap(menu.Width, menu.Height);
                menu.DrawToBitmap(image, new Rectangle(Point.Empty, menu.Size));
                PopupGhost ghost = new PopupGhost(image, new Rectangle(menu.Location, menu.Size),
                    menu.Opacity, 14, 160);
                // The ghost now owns the bitmap, and clearing the local keeps the finally block
                // from disposing it.
                image = null;
                // Walking up through the owning dropdowns finds the top menu. If that menu is a
                // context menu with a source control, the ghost is owned by the control's form and
                // goes away when that form closes.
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
            // Clearing the hover states and restoring full opacity lets the next Opened start from
            // scratch.
            timer.Stop(); entering = false; items.Clear();
            menu.Opacity = 1;
        }

        private void PolicyChanged(object sender, EventArgs e)
        {
            if (!UiMotion.Enabled) { timer.Stop(); entering = false;
                if (!menu.IsDisposed) { menu.Opacity = 1; if (menu.Visible) menu.Location = anchor; menu.Invalidate(); } }
        }

        private void Disposed(object sender, EventArgs e) { Dispose(); }
        public void Dispose()
        {
            if (disposed) return; disposed = true;
            timer.Stop(); timer.Dispose(); items.Clear();
            menu.Opened -= Opened; menu.Closing -= Closing; menu.Closed -= Closed; menu.Disposed -= Disposed;
            UiMotion.Changed -= PolicyChanged;
        }
    }
}
