using System.Runtime.Serialization;

namespace Drasaza
{
    /// <summary>
    /// One guided step. action is Tutor.Add, Write, ConnectAction or Value; node names the part
    /// (Add, Write, Value), a, b and branch the arrow (ConnectAction).
    /// </summary>
    [DataContract]
    internal sealed class TutorStep
    {
        [DataMember] public int action;
        [DataMember] public string node;
        [DataMember] public string a;
        [DataMember] public string b;
        [DataMember] public string branch;
        [DataMember] public string title;
        [DataMember] public string instruction;
        [DataMember] public string hint;
    }
}
