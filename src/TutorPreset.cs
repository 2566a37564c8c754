using System.Runtime.Serialization;

namespace Drasaza
{
    /// <summary>A ready block of the workshop: kind is a NodeKind value, text the block's content.</summary>
    [DataContract]
    internal sealed class TutorPreset
    {
        [DataMember] public string title;
        [DataMember] public string explanation;
        [DataMember] public string needs;
        [DataMember] public string text;
        [DataMember] public string example;
        [DataMember] public int kind;
    }
}
