namespace Drasaza {
    /// <summary>
    /// Bits of a node visual's State: the canvas combines them into an int and repaints a node
    /// whenever the combination changes.
    /// </summary>
    internal static class VisualState {
        internal const int Selected = 1, Landing = 32;
    }
}
