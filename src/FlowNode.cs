using System;
using System.Runtime.Serialization;

namespace Drasaza
{
    /// <summary>
    /// One block of a diagram. Colours are "#RRGGBB" or null for the default; PreviewText is the
    /// editor's unsaved draft, never saved and never cloned.
    /// </summary>
    [DataContract]
    public sealed class FlowNode
    {
        [DataMember] public string Id = Guid.NewGuid().ToString("N");
        [DataMember] public NodeKind Kind;
        [DataMember] public string Text;
        [DataMember] public string Prompt;
        [DataMember] public float X;
        [DataMember] public float Y;
        [DataMember] public string TrueLabel;
        [DataMember] public string FalseLabel;
        [DataMember] public string TrueColor;
        [DataMember] public string FalseColor;
        public string PreviewText;

        /// <summary>The label of a decision's branch; a blank label reads "Sì" or "No".</summary>
        public string GetBranchLabel(string branch)
        {
            string label = branch == "true" ? TrueLabel : FalseLabel;
            return string.IsNullOrWhiteSpace(label) ? (branch == "true" ? "Sì" : "No") : label;
        }

        /// <summary>The colour of a decision's branch; the canvas's own branch colours by default.</summary>
        public string GetBranchColor(string branch)
        {
            string color = branch == "true" ? TrueColor : FalseColor;
            return color ?? (branch == "true" ? "#369F8B" : "#CA758B");
        }
    }
}
