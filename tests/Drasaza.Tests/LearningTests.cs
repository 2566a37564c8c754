/*
 * Tests the learning progress rules of LearningState and their persistence through LearningStore,
 * using the real LearningContent lessons. Each test points DRASAZA_DATA_DIR at its own temporary
 * folder, so every store reads and writes impara.json there, and Dispose clears the variable and
 * deletes the folder. The answer helpers assume three questions per lesson and a valid answer
 * index, both of which the content test asserts.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Drasaza.Tests
{
    public sealed class LearningTests : IDisposable
    {
        /// <summary>
        /// A GUID makes the folder new for each test instance, so no test reads a progress file
        /// written by another.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "drasaza-learning-" + Guid.NewGuid().ToString("N"));
        private static LearningLesson[] Lessons => LearningContent.Current.lessons;

        public LearningTests()
        {
            // The variable is process-wide and must be set before any LearningStore is created in
            // the test.
            Environment.SetEnvironmentVariable("DRASAZA_DATA_DIR", folder);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("DRASAZA_DATA_DIR", null);
            // The folder only exists if a store or WriteState wrote to it.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        private static int Right(LearningLesson lesson, int question) => lesson.questions[question].answer;
        /// <summary>
        /// Picks the next option, wrapping round. For example, answer 2 of 3 options gives (2 + 1)
        /// % 3 = 0. It always differs from the right answer when there are at least two options.
        /// </summary>
        private static int Wrong(LearningLesson lesson, int question) => (Right(lesson, question) + 1) % lesson.questions[question].options.Length;

        /// <summary>Answers every question of the lesson in progress at the first try.</summary>
        private static void AnswerAll(LearningState state, LearningLesson lesson)
        {
            for (int q = 0; q < 3; q++) { Assert.True(state.Choose(Right(lesson, q))); state.Advance(); }
        }

        private void WriteState(string json)
        {
            Directory.CreateDirectory(folder);
            // Writes straight to the file the store loads, letting tests feed it hand-made or
            // damaged state.
            File.WriteAllText(Path.Combine(folder, "impara.json"), json);
        }

        [Fact]
        public void LessonWithAMistakeAndARetry_IsCompletedSentToReviewAndKeptAcrossARestart()
        {
            LearningLesson first = Lessons[0];
            var store = new LearningStore();
            store.State.Begin(first.id, false);
            // Begin opens the reading phase, shown as question -1; Start moves on to question 0.
            Assert.Equal(-1, store.State.Question);
            store.State.Start();

            // Choose accepts a wrong answer too: it returns true, marks it not Correct, and puts
            // the lesson in Review at once.
            Assert.True(store.State.Choose(Wrong(first, 0)));
            Assert.False(store.State.Correct);
            Assert.Equal(new[] { first.id }, store.State.Review);
            store.State.Advance();
            // Advance after a wrong answer stays on the same question; Retry below clears the
            // answer so another can be chosen.
            Assert.Equal(0, store.State.Question);
            store.State.Retry();
            Assert.True(store.State.Choose(Right(first, 0)));
            Assert.True(store.State.Correct);
            store.State.Advance();
            for (int q = 1; q < 3; q++) { store.State.Choose(Right(first, q)); store.State.Advance(); }

            Assert.True(store.State.Finished);
            Assert.True(store.State.Done(first.id));
            // Only questions 1 and 2 were right at the first try; the lesson still earns 30 xp
            // despite the mistake.
            Assert.Equal(2, store.State.FirstTry);
            Assert.Equal(30, store.State.Xp);
            Assert.Same(first, store.State.ReviewLesson);
            // The next lesson not yet done is recommended, while the lesson with the mistake is
            // the one offered for review.
            Assert.Same(Lessons[1], store.State.Recommended);
            Assert.True(store.Save());

            // A second store loads the saved file, showing that completion, review and xp survive
            // a restart.
            var reloaded = new LearningStore();
            Assert.Null(reloaded.Error);
            Assert.Equal(new[] { first.id }, reloaded.State.Completed);
            Assert.Equal(new[] { first.id }, reloaded.State.Review);
            Assert.Equal(30, reloaded.State.Xp);
        }

        [Fact]
        public void GridSwitch_IsRemembered()
        {
            var store = new LearningStore();
            // A fresh state shows the grid until it is switched off.
            Assert.True(store.State.Grid);
            store.State.Grid = false;
            Assert.True(store.Save());
            Assert.False(new LearningStore().State.Grid);
        }

        [Fact]
        public void ReviewWithoutMistakes_StartsAtTheQuestionsLeavesReviewAndGivesNoMoreXp()
        {
            LearningLesson first = Lessons[0];
            var state = new LearningState();
            state.Begin(first.id, false); state.Start();
            state.Choose(Wrong(first, 0)); state.Retry();
            for (int q = 0; q < 3; q++) { state.Choose(Right(first, q)); state.Advance(); }

            // Beginning a review skips the reading phase and resets the first-try count to 0.
            state.Begin(first.id, true);
            Assert.Equal(0, state.Question);
            Assert.Equal(0, state.FirstTry);
            AnswerAll(state, first);
            Assert.Equal(3, state.FirstTry);
            // Three first-try answers clear the lesson from Review, and xp stays at 30 because a
            // repeated completion adds nothing.
            Assert.Empty(state.Review);
            Assert.Null(state.ReviewLesson);
            Assert.Equal(30, state.Xp);
        }

        [Fact]
        public void Begin_ResumesTheLessonInProgressButRestartsAnotherOrAFinishedOne()
        {
            LearningLesson first = Lessons[0];
            var state = new LearningState();
            state.Begin(first.id, false); state.Start();
            state.Choose(Right(first, 0)); state.Advance();

            state.Begin(first.id, false);
            // The same unfinished lesson resumes at question 1; a different lesson drops that
            // progress and starts reading at -1.
            Assert.Equal(1, state.Question);
            state.Begin(Lessons[1].id, false);
            Assert.Equal(-1, state.Question);

            state.Begin(first.id, true);
            AnswerAll(state, first);
            // A lesson that was just finished restarts from reading rather than resuming.
            state.Begin(first.id, false);
            Assert.Equal(-1, state.Question);
        }

        [Fact]
        public void Choose_IsRefusedWhileReadingOrOnceAnswered_AndAdvanceNeedsTheRightAnswer()
        {
            LearningLesson first = Lessons[0];
            var state = new LearningState();
            state.Begin(first.id, false);
            // Answers are refused during the reading phase (question -1).
            Assert.False(state.Choose(0));
            state.Start();
            Assert.True(state.Choose(Wrong(first, 0)));
            // Only the first answer counts; Answer keeps the wrong choice.
            Assert.False(state.Choose(Right(first, 0)));
            Assert.Equal(Wrong(first, 0), state.Answer);
            state.Advance();
            Assert.Equal(0, state.Question);
            Assert.Empty(state.Completed);
        }

        [Fact]
        public void Recommended_IsTheFirstLessonNotDone_ThenTheFirstToReview()
        {
            var state = new LearningState();
            Assert.Same(Lessons[0], state.Recommended);
            // Begin with true skips reading, so AnswerAll can answer straight away; every lesson
            // is then done and none is left to review.
            foreach (LearningLesson lesson in Lessons) { state.Begin(lesson.id, true); AnswerAll(state, lesson); }
            Assert.Equal(Lessons.Length * 30, state.Xp);
            Assert.Same(Lessons[0], state.Recommended);

            LearningLesson third = Lessons[2];
            state.Begin(third.id, true);
            state.Choose(Wrong(third, 0));
            // A wrong answer puts the third lesson in Review at once, and it becomes the
            // recommendation even though it is unfinished.
            Assert.Same(third, state.Recommended);
        }

        [Fact]
        public void Normalize_RepairsALoadedState()
        {
            string a = Lessons[0].id, b = Lessons[1].id;
            // The file has a duplicated and an unknown id in completed, an out-of-range answer,
            // firstTry 9 and review null. Loading must dedupe and drop the unknown id, make review
            // empty, reset answer to -1 and bring firstTry down to 3.
            WriteState("{\"version\":1,\"lesson\":\"" + a + "\",\"question\":1,\"answer\":99,\"firstTry\":9,\"mistake\":false,\"grid\":false," +
                "\"completed\":[\"" + a + "\",\"" + a + "\",\"sparita\"],\"review\":null}");
            var store = new LearningStore();
            Assert.Null(store.Error);
            Assert.Equal(new[] { a }, store.State.Completed);
            Assert.Empty(store.State.Review);
            Assert.Equal(1, store.State.Question);
            Assert.Equal(-1, store.State.Answer);
            Assert.Equal(3, store.State.FirstTry);
            Assert.Same(Lessons[1], store.State.Recommended);

            // A lesson id missing from the content resets question, answer and mistake, while the
            // valid review entry is kept.
            WriteState("{\"version\":1,\"lesson\":\"sparita\",\"question\":2,\"answer\":0,\"firstTry\":2,\"mistake\":true,\"grid\":true,\"completed\":[],\"review\":[\"" + b + "\"]}");
            LearningState state = new LearningStore().State;
            Assert.Equal(-1, state.Question);
            Assert.Equal(-1, state.Answer);
            Assert.False(state.Mistake);
            Assert.Same(Lessons[1], state.ReviewLesson);
        }

        [Fact]
        public void StateOfAnotherVersion_IsRefusedAndItsFileKept()
        {
            string json = "{\"version\":2,\"completed\":[],\"review\":[]}";
            WriteState(json);
            var store = new LearningStore();
            // A file of another version gives an Error, an empty state, and a Save that refuses to
            // run, so the file keeps its exact text.
            Assert.Contains("altra versione", store.Error);
            Assert.Empty(store.State.Completed);
            Assert.False(store.Save());
            Assert.Equal(json, File.ReadAllText(Path.Combine(folder, "impara.json")));
        }

        [Fact]
        public void UnreadableProgress_IsRecoveredFromTheBackup()
        {
            var store = new LearningStore();
            store.State.Grid = false;
            store.Save();
            // After two saves the main file is corrupted; the new store reports the backup in
            // Error, and its Grid false shows the state came from an earlier saved copy.
            store.Save();
            File.WriteAllText(store.PathName, "{ rotto");
            var recovered = new LearningStore();
            Assert.Contains("copia di sicurezza", recovered.Error);
            Assert.False(recovered.State.Grid);
        }

        [Fact]
        public void Content_HasSixUnitsOfFourLessonsWithThreeAnswerableQuestions()
        {
            LearningContent content = LearningContent.Current;
            // Six units of four lessons make 24 lessons, each with a distinct id.
            Assert.Equal(6, content.units.Length);
            Assert.Equal(24, Lessons.Length);
            Assert.Equal(24, Lessons.Select(l => l.id).Distinct().Count());
            Assert.All(content.units, u => Assert.Equal(4, Lessons.Count(l => l.unitId == u.id)));
            Assert.All(Lessons, l =>
            {
                Assert.NotNull(l.sources);
                Assert.Equal(3, l.questions.Length);
                Assert.All(l.questions, q =>
                {
                    // The message names the lesson id and prompt so a failing question can be
                    // found in the content.
                    Assert.True(q.options.Length >= 2 && q.feedback.Length == q.options.Length, l.id + ": " + q.prompt);
                    Assert.InRange(q.answer, 0, q.options.Length - 1);
                });
            });
        }

        [Fact]
        public void Practice_OpensTheNamedExampleOrABlankDiagram()
        {
            string[] examples = Lessons.Select(l => l.practiceExample).Where(e => !string.IsNullOrEmpty(e)).ToArray();
            Assert.NotEmpty(examples);
            // Each named practice example must open a diagram titled with that same name.
            Assert.All(examples, e => Assert.Equal(e, LearningContent.Current.Practice(e).Title));
            Diagram blank = LearningContent.Current.Practice("");
            // An empty name gives a blank diagram whose node kinds joined by spaces are exactly
            // "Start End".
            Assert.Equal("Start End", string.Join(" ", blank.Nodes.Select(n => n.Kind)));
        }
    }
}
