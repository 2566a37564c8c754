using System.Runtime.Serialization;

namespace Drasaza
{
    /// <summary>
    /// "Drasaza.Tutor.guide.json": the ready blocks of the workshop and the glossary. Arrays
    /// missing from the file read as empty.
    /// </summary>
    [DataContract]
    internal sealed class TutorGuide
    {
        [DataMember] public TutorPreset[] presets = new TutorPreset[0];
        [DataMember] public TutorTerm[] terms = new TutorTerm[0];

        [OnDeserialized]
        private void Normalize(StreamingContext context) { presets = presets ?? new TutorPreset[0]; terms = terms ?? new TutorTerm[0]; }
    }
}
