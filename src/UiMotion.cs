using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Drasaza
{
    /// <summary>
    /// The "Animazioni dell'interfaccia" switch and the easing curves the animations share.
    /// </summary>
    internal static class UiMotion
    {
        private static bool? preferred;

        private static string Preference => Path.Combine(Environment.GetEnvironmentVariable("DRASAZA_DATA_DIR") is string directory && !string.IsNullOrWhiteSpace(directory)
            ? directory : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Drasaza"), "motion.txt");

        internal static event EventHandler Changed;

        /// <summary>
        /// The user's choice, read once. A missing or unreadable preference counts as enabled; only
        /// the exact text "off" disables animations.
        /// </summary>
        internal static bool PreferredEnabled
        {
            get
            {
                if (preferred == null)
                {
                    try { preferred = File.ReadAllText(Preference).Trim() != "off"; }
                    catch { preferred = true; }
                }
                return preferred.Value;
            }
        }

        /// <summary>
        /// Whether to animate now: the user's choice, and on Windows also the system's switch for
        /// interface effects (Mono reports that switch as off everywhere, so it is not read there).
        /// </summary>
        internal static bool Enabled { get { return PreferredEnabled && (!NativeTheme.IsWindows || SystemInformation.UIEffectsEnabled); } }

        /// <summary>
        /// Applies the choice at once and saves it. Returns false instead of throwing when the
        /// folder or file cannot be written; the choice then holds for this session only.
        /// </summary>
        internal static bool SetEnabled(bool value)
        {
            bool saved;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Preference));
                File.WriteAllText(Preference, value ? "on" : "off");
                saved = true;
            }
            catch { saved = false; }
            if (preferred != value)
            {
                preferred = value;
                EventHandler handler = Changed;
                if (handler != null) handler(null, EventArgs.Empty);
            }
            return saved;
        }

        /// <summary>
        /// Cubic ease-out over 0..1: fast at first, settling gently. Ease(.5) is .875.
        /// </summary>
        internal static float Ease(float t)
        {
            t = Math.Max(0, Math.Min(1, t));
            float rest = 1 - t;
            return 1 - rest * rest * rest;
        }

        /// <summary>
        /// Ease-out that overshoots the target by about 5% before settling on it: Spring(0) is 0
        /// and Spring(1) is 1.
        /// </summary>
        internal static float Spring(float t)
        {
            t = Math.Max(0, Math.Min(1, t)) - 1;
            return 1 + 2.2F * t * t * t + 1.2F * t * t;
        }

        /// <summary>
        /// Mixes every channel, alpha included; amount is clamped to 0..1 (0 gives from, 1 gives
        /// to).
        /// </summary>
        internal static Color Blend(Color from, Color to, float amount)
        {
            float t = Math.Max(0, Math.Min(1, amount));
            return Color.FromArgb((int)Math.Round(from.A + (to.A - from.A) * t), (int)Math.Round(from.R + (to.R - from.R) * t),
                (int)Math.Round(from.G + (to.G - from.G) * t), (int)Math.Round(from.B + (to.B - from.B) * t));
        }
    }
}
