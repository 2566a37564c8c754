using System;
using System.Drawing;
using System.Windows.Forms;

namespace Drasaza
{
    /// <summary>
    /// Soft changes of whole panels. A picture is laid over the control as a PopupGhost and fades
    /// away, uncovering what is there now. Ghosts are layered windows, so this runs only on
    /// Windows, with motion on, and with at most three ghosts on screen.
    /// </summary>
    internal static class FlowTransitions
    {
        /// <summary>
        /// Called just before the control's look changes: its current look fades into the new
        /// one. slide marks a change of place (a panel replacing another), which fades over
        /// 220 ms; a change within the same place (a tab, a list) takes 140 ms.
        /// </summary>
        internal static void Change(Control control, bool slide = true) { Ghost(control, true, slide ? 220 : 140); }

        /// <summary>
        /// Called once a control has just appeared: it fades in from its own background colour.
        /// </summary>
        internal static void Enter(Control control) { Ghost(control, false, 220); }

        private static void Ghost(Control control, bool snapshot, int duration)
        {
            if (!NativeTheme.IsWindows || !UiMotion.Enabled || control == null || control.IsDisposed || !control.IsHandleCreated
                || !control.Visible || control.Width <= 0 || control.Height <= 0 || PopupGhost.ActiveCount >= 3) return;
            Form form = control.FindForm();
            if (form == null || !form.Visible) return;
            Bitmap image = null;
            try
            {
                image = new Bitmap(control.Width, control.Height);
                if (snapshot) control.DrawToBitmap(image, new Rectangle(Point.Empty, control.Size));
                else using (Graphics graphics = Graphics.FromImage(image)) graphics.Clear(control.BackColor.A == 255 ? control.BackColor : Ui.Paper);
                Rectangle bounds = control.Parent == null ? control.Bounds : control.Parent.RectangleToScreen(control.Bounds);
                // PopupGhost disposes the bitmap it is given, so image is nulled before Show.
                PopupGhost ghost = new PopupGhost(image, bounds, 1, 0, duration);
                image = null;
                ghost.Show(form);
            }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
            finally { if (image != null) image.Dispose(); }
        }
    }
}
