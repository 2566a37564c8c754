using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace Drasaza
{
    /// <summary>
    /// A number that eases toward its target and repaints its owner every 16 ms while it moves.
    /// The timer is made on the first animated change and stops when the value arrives.
    /// </summary>
    internal sealed class MotionValue
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly Control owner;
        private Timer timer;
        private float from, target;
        private long started;
        private int duration;

        internal MotionValue(Control owner, float initial)
        {
            this.owner = owner;
            from = target = initial;
        }

        /// <summary>
        /// The eased value at this moment; the target once the time is up.
        /// </summary>
        internal float Value
        {
            get
            {
                float raw = duration <= 0 ? 1 : Math.Min(1, (clock.ElapsedMilliseconds - started) / (float)duration);
                return from + (target - from) * UiMotion.Ease(raw);
            }
        }

        /// <summary>
        /// Starts from the current value, so a reversal mid-way does not jump. With motion off, or
        /// no time given, the value jumps to the target.
        /// </summary>
        internal void Set(float value, int milliseconds)
        {
            from = Value;
            target = value;
            started = clock.ElapsedMilliseconds;
            duration = UiMotion.Enabled ? milliseconds : 0;
            if (owner.IsDisposed) return;
            if (duration > 0 && from != target)
            {
                if (timer == null) { timer = new Timer { Interval = 16 }; timer.Tick += Tick; }
                timer.Start();
            }
            owner.Invalidate();
        }

        private void Tick(object sender, EventArgs e)
        {
            // A disposed owner ends the motion; a finished one is painted once more at its target.
            if (owner.IsDisposed || clock.ElapsedMilliseconds - started >= duration) timer.Stop();
            if (!owner.IsDisposed) owner.Invalidate();
        }
    }
}
