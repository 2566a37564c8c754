using System.Runtime.Serialization;

namespace Drasaza {
  /// <summary>
  /// A lesson: the reading phase (goal and explanation, then tip and counterexample) and three
  /// questions. practiceExample names an example of Examples.Named; empty means a blank diagram.
  /// </summary>
  [DataContract]
  internal sealed class LearningLesson {
    [DataMember] internal string id;
    [DataMember] internal string unitId;
    [DataMember] internal string title;
    [DataMember] internal string goal;
    [DataMember] internal string explanation;
    [DataMember] internal string tip;
    [DataMember] internal string counterexample;
    [DataMember] internal string practiceExample;
    [DataMember] internal LearningQuestion[] questions;
    [DataMember] internal LearningSource[] sources;
  }
}
