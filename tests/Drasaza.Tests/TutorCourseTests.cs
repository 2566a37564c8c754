/*
 * Checks the built-in tutor course three ways. Each lesson's Solution must pass Tutor.Check with
 * code "complete". Replaying each lesson's steps on its Seed must pass Tutor.CheckStep at every
 * index, including the final trial run. Listed wrong texts written into solution blocks must draw
 * advice from TutorDiagnostics.Misconception, and that advice must show up in a failed check's
 * Fix.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Drasaza.Tests
{
    public class TutorCourseTests
    {
        /// <summary>
        /// Lesson ids and units are checked before the solutions: lesson b05 gives (5 + 3) / 4 = 2,
        /// so unit f02; b01 to b04 land in f01 and b21 to b24 in f06.
        /// </summary>
        [Fact]
        public void EveryLessonSolutionIsComplete()
        {
            // The overview and the lesson header read four lessons per unit, f01..f06 in order.
            Assert.Equal(Enumerable.Range(1, 24).Select(i => "b" + i.ToString("00") + ":f" + ((i + 3) / 4).ToString("00")),
                         Tutor.Lessons.Select(l => l.id + ":" + l.unit));
            // Problems are gathered rather than asserted one at a time, so a single run lists
            // every lesson whose solution fails.
            var failures = new List<string>();
            foreach (var lesson in Tutor.Lessons)
            {
                var result = Tutor.Check(lesson, lesson.Solution());
                // Only the code "complete" counts; Title and Why are kept to say what the checker
                // objected to.
                if (result.Code != "complete") failures.Add(lesson.id + ": " + result.Title + " " + result.Why);
            }
            Assert.Empty(failures);
        }

        [Fact]
        public void EveryLessonsStepsPassInOrderOnItsSeed()
        {
            var failures = new List<string>();
            foreach (var lesson in Tutor.Lessons)
            {
                var d = lesson.Seed();
                for (int i = 0; i <= lesson.steps.Length; i++)
                {
                    // Each step is done the way the tutor's buttons do it, then checked; the index
                    // past the last step is the final trial run.
                    var step = i < lesson.steps.Length ? lesson.steps[i] : null;
                    // The part's kind is stored as an int and cast back to NodeKind for Insert.
                    if (step != null && step.action == Tutor.Add) Tutor.Insert(lesson, d, step.node, (NodeKind)lesson.Part(step.node).kind);
                    if (step != null && step.action == Tutor.Write) Tutor.Find(d, step.node).Text = lesson.Part(step.node).answer;
                    if (step != null && step.action == Tutor.ConnectAction) Tutor.Connect(d, step.a, step.branch, step.b);
                    // A Value step is checked with the first input of the first trial; every other
                    // step gets an empty string.
                    string value = step != null && step.action == Tutor.Value ? lesson.trials[0].inputs[0] : "";
                    var result = Tutor.CheckStep(lesson, i, d, value);
                    // Steps before the end need only pass; the final trial must also report
                    // complete.
                    if (!result.Pass || (step == null && result.Code != "complete"))
                        failures.Add(lesson.id + " step " + i + ": " + result.Title + " " + result.Why);
                }
            }
            Assert.Empty(failures);
        }

        /// <summary>
        /// Each row gives a lesson id, the node whose text is replaced and the wrong text written
        /// into that lesson's solution.
        /// </summary>
        [Theory]
        [InlineData("b07", "mostra", "\"nome\"")]
        [InlineData("b08", "aggiorna", "punti = 1")]
        [InlineData("b09", "calcola", "resto = prezzo - pagato")]
        [InlineData("b10", "calcola", "totale = prezzo + quantita")]
        [InlineData("b12", "calcola", "media = a + b / 2")]
        [InlineData("b13", "domanda", "eta > 18")]
        [InlineData("b15", "domanda", "!0")]
        [InlineData("b16", "domanda", "eta >= 18 or eta <= 65")]
        [InlineData("b17", "domanda", "giorno == 6 or 7")]
        [InlineData("b20", "domanda", "i <= n")]
        [InlineData("b21", "accumula", "somma = i")]
        [InlineData("b22", "domanda", "numero / 2 == 0")]
        [InlineData("b24", "adulto", "eta > 18")]
        public void NamedMistakeFailsATrialWithItsAdvice(string id, string node, string wrong)
        {
            var lesson = Tutor.Lesson(id);
            var d = lesson.Solution();
            Tutor.Find(d, node).Text = wrong;
            var advice = TutorDiagnostics.Misconception(lesson, Tutor.Find(d, node));
            // Misconception must recognise the wrong text on its own, before any trial runs.
            Assert.NotEmpty(advice);
            // The advice is added only to a failed trial that ran the block.
            var result = Tutor.Check(lesson, d);
            Assert.False(result.Pass);
            Assert.Contains(advice, result.Fix);
        }
    }
}
