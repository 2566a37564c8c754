using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Drasaza {
  /// <summary>
  /// Progress through the learning path, saved by LearningStore as impara.json. Question is -1
  /// while the current lesson is being read, 0 to 2 during its questions and 3 once it is
  /// finished; Answer is the chosen option, or -1 before a choice.
  /// </summary>
  [DataContract]
  internal sealed class LearningState {
    private const int Version = 1, Questions = 3, LessonXp = 30;

    [DataMember(Name = "version")] private int version = Version;
    [DataMember(Name = "lesson")] private string lesson;
    [DataMember(Name = "question")] internal int Question = -1;
    [DataMember(Name = "answer")] internal int Answer = -1;
    // FirstTry counts this run's questions answered right at the first choice; Mistake tells
    // whether the current question has already had a wrong answer.
    [DataMember(Name = "firstTry")] internal int FirstTry;
    [DataMember(Name = "mistake")] internal bool Mistake;
    [DataMember(Name = "grid")] internal bool Grid = true;
    [DataMember(Name = "completed")] internal List<string> Completed = new List<string>();
    // Lessons with a wrong answer, until a run without mistakes.
    [DataMember(Name = "review")] internal List<string> Review = new List<string>();

    private static LearningLesson[] Lessons { get { return LearningContent.Current.lessons; } }
    private LearningLesson Lesson { get { return Lessons.FirstOrDefault(l => l.id == lesson); } }

    /// <summary>Each completed lesson is worth 30 XP, given once.</summary>
    internal int Xp { get { return Completed.Count * LessonXp; } }
    internal bool Finished { get { return Question >= Questions; } }
    internal bool Correct {
      get {
        LearningLesson l = Lesson;
        return l != null && Answer >= 0 && Question >= 0 && !Finished && l.questions[Question].answer == Answer;
      }
    }
    /// <summary>The first lesson not yet completed; once all are, the first to review, else the first.</summary>
    internal LearningLesson Recommended { get { return Lessons.FirstOrDefault(l => !Done(l.id)) ?? ReviewLesson ?? Lessons[0]; } }
    internal LearningLesson ReviewLesson { get { return Lessons.FirstOrDefault(l => Review.Contains(l.id)); } }

    internal bool Done(string id) { return Completed.Contains(id); }

    /// <summary>
    /// Opens a lesson. Selecting the lesson already in progress resumes it: at start-up, and after
    /// a review, whose own selection of the lesson in the tree follows. A review skips the reading
    /// and starts again from the first question.
    /// </summary>
    internal void Begin(string id, bool review) {
      if (!review && id == lesson && !Finished) return;
      lesson = id;
      Question = review ? 0 : -1;
      Answer = -1; FirstTry = 0; Mistake = false;
    }

    /// <summary>Leaves the reading phase for the first question.</summary>
    internal void Start() {
      Question = 0; Answer = -1; FirstTry = 0; Mistake = false;
    }

    /// <summary>
    /// Records a choice; false when there is no open question or it is already answered. A
    /// wrong answer puts the lesson on the review list.
    /// </summary>
    internal bool Choose(int option) {
      if (Question < 0 || Finished || Answer >= 0) return false;
      Answer = option;
      if (Correct) {
        if (!Mistake) FirstTry++;
      } else {
        Mistake = true;
        if (!Review.Contains(lesson)) Review.Add(lesson);
      }
      return true;
    }

    /// <summary>Clears a wrong answer so the same question can be tried again.</summary>
    internal void Retry() {
      if (!Correct) Answer = -1;
    }

    /// <summary>
    /// Moves past a correctly answered question. After the third the lesson is completed, and a
    /// run with every answer right at the first try takes it off the review list.
    /// </summary>
    internal void Advance() {
      if (!Correct) return;
      Question++; Answer = -1; Mistake = false;
      if (!Finished) return;
      if (!Done(lesson)) Completed.Add(lesson);
      if (FirstTry == Questions) Review.Remove(lesson);
    }

    /// <summary>
    /// Repairs a state read from disk: missing lists, lessons the content no longer has, and a
    /// question or answer out of range. A state of another version is refused with
    /// NotSupportedException, which LearningStore reports without overwriting the file.
    /// </summary>
    internal void Normalize() {
      if (version != Version) throw new NotSupportedException("Versione dei progressi non supportata: " + version);
      Completed = Known(Completed);
      Review = Known(Review);
      LearningLesson l = Lesson;
      if (l == null || Question < -1 || Question > Questions) {
        lesson = l?.id; Question = Answer = -1; FirstTry = 0; Mistake = false;
      } else if (Question < 0 || Finished || Answer < -1 || Answer >= l.questions[Question].options.Length) Answer = -1;
      FirstTry = Math.Max(0, Math.Min(Questions, FirstTry));
    }

    private static List<string> Known(List<string> ids) {
      return ids == null ? new List<string>() : ids.Distinct().Where(id => Lessons.Any(l => l.id == id)).ToList();
    }
  }
}
