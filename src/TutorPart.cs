using System.Runtime.Serialization;

namespace Drasaza
{
    /// <summary>
    /// A block the lesson declares: kind is a NodeKind value, answer the reference text (for an
    /// Input, the variable name the lesson expects).
    /// </summary>
    [DataContract]
    internal sealed class TutorPart
    {
        [DataMember] public string id;
        [DataMember] public int kind;
        [DataMember] public string answer;
    }
}
