using System.Runtime.Serialization;

namespace Drasaza
{
    /// <summary>
    /// One test case: the raw values fed to the Inputs in order, and the expected outputs written
    /// as literals (5, "Ciao", vero).
    /// </summary>
    [DataContract]
    internal sealed class TutorTrial
    {
        [DataMember] public string[] inputs = new string[0];
        [DataMember] public string[] outputs = new string[0];
    }
}
