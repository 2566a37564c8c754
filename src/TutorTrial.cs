using System.Runtime.Serialization;

namespace Drasaza
{
    /// <summary>
    /// One test case: the raw values fed to the Inputs in order, and the expected outputs written
    /// as literals (5, "Ciao", vero). Arrays missing from the file read as empty.
    /// </summary>
    [DataContract]
    internal sealed class TutorTrial
    {
        [DataMember] public string[] inputs = new string[0];
        [DataMember] public string[] outputs = new string[0];

        [OnDeserialized]
        private void Normalize(StreamingContext context) { inputs = inputs ?? new string[0]; outputs = outputs ?? new string[0]; }
    }
}
