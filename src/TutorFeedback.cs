using System.Collections.Generic;

namespace Drasaza
{
    /// <summary>
    /// The outcome of a tutor check. Code is "ok", "case", "complete" or a problem code; NodeId the
    /// block to show; Executed the blocks the failing trial ran; Passed of Total trials.
    /// </summary>
    internal sealed class TutorFeedback
    {
        public bool Pass;
        public string Code, Title, Why, Fix, NodeId, Trace;
        public int Passed, Total;
        public HashSet<string> Executed;

        /// <summary>The reason followed by the fix.</summary>
        public string Text { get { return string.IsNullOrEmpty(Fix) ? Why : Why + "\n" + Fix; } }
    }
}
