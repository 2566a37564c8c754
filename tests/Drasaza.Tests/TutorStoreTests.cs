/*
 * Tests how tutor sessions persist through TutorStore and how a lesson builds its Seed and
 * Solution diagrams. Perform applies one step to a diagram. The first test saves a session partway
 * through a lesson into a fresh temp folder and reads it back through a second store, as after a
 * restart. The second test builds a small lesson by hand to show which parts Seed leaves out and
 * that Solution holds them all.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Drasaza.Tests
{
    public class TutorStoreTests
    {
        // Does one step on the sheet the way the tutor's buttons do.
        private static void Perform(TutorLesson lesson, Diagram d, TutorStep step)
        {
            // The three checks are independent; a step whose action matches none of them leaves
            // the diagram as it is.
            if (step.action == Tutor.Add) Tutor.Insert(lesson, d, step.node, (NodeKind)lesson.Part(step.node).kind);
            if (step.action == Tutor.Write) Tutor.Find(d, step.node).Text = lesson.Part(step.node).answer;
            if (step.action == Tutor.ConnectAction) Tutor.Connect(d, step.a, step.branch, step.b);
        }

        [Fact]
        public void SavedSessionReopensAtItsStep()
        {
            // Each run uses a fresh folder, which is only named here, not created.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // The lesson needs at least two steps, so that after the first one, step 1 is still a
            // real step and not the final trial run.
            var lesson = Tutor.Lessons.First(l => l.steps.Length >= 2);
            var session = new TutorStore(folder).Load(lesson.id, lesson.Seed());
            Assert.Equal(0, session.Step);
            Perform(lesson, session.Document, lesson.steps[0]);
            // Perform does not move the session on, so the step number is set by hand.
            session.Step = 1;
            session.Drafts.Add(new TutorDraft { Node = session.Document.Nodes[0].Id, Text = "bozza", Prompt = "" });
            Assert.True(new TutorStore(folder).Save(session));

            // A new store, as after a restart; OpenLesson then recovers the step from the sheet.
            var store = new TutorStore(folder);
            var back = store.Load(lesson.id, lesson.Seed());
            Assert.Null(store.Error);
            Assert.Equal(1, Tutor.RecoverStep(lesson, back.Step, back.Document));
            // Nodes are compared in order by id, kind and text together; edges are not compared
            // here.
            Assert.Equal(session.Document.Nodes.Select(n => n.Id + n.Kind + n.Text), back.Document.Nodes.Select(n => n.Id + n.Kind + n.Text));
            Assert.Equal("bozza", back.Drafts.Single().Text);
            // Peek reports the same saved step for the lesson id.
            Assert.Equal(1, store.Peek(lesson.id).Step);
        }

        [Fact]
        public void SeedLeavesOutWhatTheStepsBuild()
        {
            var lesson = new TutorLesson
            {
                id = "t", nodes = new[] {
                    new TutorPart { id = "s", kind = (int)NodeKind.Start },
                    new TutorPart { id = "n", kind = (int)NodeKind.Input, answer = "nome" },
                    new TutorPart { id = "o", kind = (int)NodeKind.Output, answer = "\"Ciao\"" },
                    new TutorPart { id = "x", kind = (int)NodeKind.Output, answer = "nome" },
                    new TutorPart { id = "e", kind = (int)NodeKind.End } },
                edges = new[] {
                    new TutorLink { a = "s", b = "n", branch = "next" }, new TutorLink { a = "n", b = "o", branch = "next" },
                    new TutorLink { a = "o", b = "x", branch = "next" }, new TutorLink { a = "x", b = "e", branch = "next" } },
                steps = new[] {
                    new TutorStep { action = Tutor.Write, node = "n" },
                    new TutorStep { action = Tutor.ConnectAction, a = "n", b = "o", branch = "next" },
                    new TutorStep { action = Tutor.Add, node = "x" } }
            };
            var seed = lesson.Seed();
            Assert.Equal(new[] { "s", "n", "o", "e" }, seed.Nodes.Select(n => n.Id));
            // n's text is empty because a Write step fills it, and o keeps its answer since no
            // step writes it. s and e get the default texts Inizio and Fine.
            Assert.Equal(new[] { "Inizio", "", "\"Ciao\"", "Fine" }, seed.Nodes.Select(n => n.Text));
            // Only s>n is left: n>o is made by the Connect step, and o>x and x>e touch x, which
            // the Add step builds.
            Assert.Equal(new[] { "s>n" }, seed.Edges.Select(e => e.From + ">" + e.To));

            var solution = lesson.Solution();
            Assert.Equal(new[] { "Inizio", "nome", "\"Ciao\"", "nome", "Fine" }, solution.Nodes.Select(n => n.Text));
            // The solution holds all five parts and all four links.
            Assert.Equal(4, solution.Edges.Count);
            // Each call is a fresh diagram, since the tutor writes into the one it gets.
            solution.Nodes[1].Text = "altro";
            Assert.Equal("nome", lesson.Solution().Nodes[1].Text);
        }
    }
}
