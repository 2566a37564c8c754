using System.Runtime.Serialization;

namespace Drasaza
{
    /// <summary>A glossary entry; lessons name it by id in their terms.</summary>
    [DataContract]
    internal sealed class TutorTerm
    {
        [DataMember] public string id;
        [DataMember] public string title;
        [DataMember] public string aliases;
        [DataMember] public string explanation;
        [DataMember] public string example;
        [DataMember] public string warning;
    }
}
