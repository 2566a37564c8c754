using System;

namespace Drasaza {
    /// <summary>
    /// The sheet's 24-unit grid, the spacing the canvas draws its dots at.
    /// </summary>
    internal static class GridSnap {
        /// <summary>
        /// Rounds to the nearest grid line, e.g. 35 to 24 and 37 to 48.
        /// </summary>
        internal static float Round(float value) {
            return (float)Math.Round(value / 24f) * 24f;
        }
    }
}
