using System.Runtime.Serialization;

namespace Drasaza {
  /// <summary>A stage of the learning path: the dialog lists its lessons under the title.</summary>
  [DataContract]
  internal sealed class LearningUnit {
    [DataMember] internal string id;
    [DataMember] internal string title;
  }
}
