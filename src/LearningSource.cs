using System.Runtime.Serialization;

namespace Drasaza {
  /// <summary>A further reading shown as a link under "Fonti e approfondimenti".</summary>
  [DataContract]
  internal sealed class LearningSource {
    [DataMember] internal string title;
    [DataMember] internal string url;
  }
}
