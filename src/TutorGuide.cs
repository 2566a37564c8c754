using System.Runtime.Serialization;

namespace Drasaza
{
    /// <summary>
    /// "Drasaza.Tutor.guide.json": the ready blocks of the workshop and the glossary.
    /// </summary>
    [DataContract]
    internal sealed class TutorGuide
    {
        [DataMember] public TutorPreset[] presets = new TutorPreset[0];
        [DataMember] public TutorTerm[] terms = new TutorTerm[0];
    }
}
