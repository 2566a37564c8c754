using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Drasaza
{
    /// <summary>
    /// The three questions of a lesson as three bars: the first Completed ones are blue, the rest
    /// lines. The caller invalidates after changing Completed.
    /// </summary>
    internal sealed class LessonSteps : Control
    {
        public LessonSteps()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = false;
            AccessibleRole = AccessibleRole.ProgressBar;
        }

        /// <summary>
        /// Questions answered, 0 to 3.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        internal int Completed { get; set; }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Parent == null ? Ui.Surface : Parent.BackColor);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Three equal bars with 6 px between them, each as tall as the control.
            float width = (Width - 12) / 3F;
            for (int i = 0; i < 3; i++)
                using (GraphicsPath bar = Ui.Rounded(new RectangleF(i * (width + 6), 0, Math.Max(1, width), Height), Height / 2F))
                using (SolidBrush fill = new SolidBrush(i < Completed ? Ui.Blue : Ui.Line))
                    e.Graphics.FillPath(fill, bar);
        }
    }
}
