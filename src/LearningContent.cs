using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Drasaza {
  /// <summary>The learning path, read once from the embedded "Drasaza.Learning.content.json".</summary>
  [DataContract]
  internal sealed class LearningContent {
    internal static readonly LearningContent Current = Read();

    [DataMember] internal string intro;
    [DataMember] internal string pseudocodeNote;
    [DataMember] internal LearningUnit[] units;
    [DataMember] internal LearningLesson[] lessons;

    private static LearningContent Read() {
      using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Drasaza.Learning.content.json")) {
        if (stream == null) throw new InvalidDataException("Manca il contenuto di Impara.");
        return (LearningContent)new DataContractJsonSerializer(typeof(LearningContent)).ReadObject(stream);
      }
    }

    /// <summary>
    /// The diagram a lesson opens for practice: the named example, or a blank diagram when the
    /// lesson has none (the dialog passes an empty string).
    /// </summary>
    internal Diagram Practice(string example) {
      return string.IsNullOrEmpty(example) ? DiagramIO.CreateBlank() : Examples.Named(example);
    }
  }
}
