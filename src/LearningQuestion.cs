using System.Runtime.Serialization;

namespace Drasaza {
  /// <summary>
  /// One of a lesson's three questions. feedback holds one explanation per option, in the same
  /// order; answer is the index of the right option, checked by LearningState.Correct.
  /// </summary>
  [DataContract]
  internal sealed class LearningQuestion {
    [DataMember] internal string prompt;
    [DataMember] internal string code;
    [DataMember] internal string[] options;
    [DataMember] internal string[] feedback;
    [DataMember] internal int answer;
  }
}
