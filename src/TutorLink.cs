using System.Runtime.Serialization;

namespace Drasaza
{
    /// <summary>An arrow of the lesson's solution, from part a to part b on branch next/true/false.</summary>
    [DataContract]
    internal sealed class TutorLink
    {
        [DataMember] public string a;
        [DataMember] public string b;
        [DataMember] public string branch;
    }
}
