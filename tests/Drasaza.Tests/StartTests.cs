/*
 * Tests the start-up paths: Program.Main with different command lines, the recent-projects list,
 * the home screen rows, and loading, checking and running a diagram. Answering runs a body while a
 * UI timer records each window that comes up and dismisses it, so modal dialogs shown inside the
 * body do not block the test. Pump spins the message loop until a condition holds. Describe turns
 * each window into the string the tests compare. Saved files go into the folder returned by
 * DataFolder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static Drasaza.Tests.Windows;

namespace Drasaza.Tests
{
    public class StartTests
    {
        /// <summary>
        /// The field initialiser runs for each test instance, so each test saves into the folder
        /// DataFolder gives it.
        /// </summary>
        private readonly string folder = DataFolder();

        private string Saved(string name, Diagram d)
        {
            string path = Path.Combine(folder, name);
            DiagramIO.Save(path, d);
            return path;
        }

        // Answers each window that comes up while the body runs, once it has been shown for a tick:
        // a message gets No, any other dialog is cancelled, a main window is closed when closeMain.
        // Each window is described once, in the order it came up.
        private static List<string> Answering(bool closeMain, Action body)
        {
            var seen = new List<string>();
            var shown = new HashSet<Form>();
            var described = new HashSet<Form>();
            // A WinForms timer ticks through the message loop, so it still fires while a modal
            // dialog's loop is running inside body.
            using (var timer = new System.Windows.Forms.Timer { Interval = 400 })
            {
                timer.Tick += (_, _) =>
                {
                    // The last visible open form is taken as the window on top.
                    Form top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
                    // HashSet.Add returns true the first time a form is seen, so the first tick
                    // only notes the window and it is answered on a later tick, once it has been
                    // shown. Main windows are left alone unless closeMain is set.
                    if (top == null || (top is MainForm && !closeMain) || shown.Add(top)) return;
                    if (described.Add(top)) seen.Add(Describe(top));
                    // Close is posted with BeginInvoke so it runs after this tick handler; setting
                    // DialogResult is what ends a modal dialog.
                    if (top is MainForm) top.BeginInvoke(new Action(top.Close));
                    else top.DialogResult = top is FlowMessageDialog ? DialogResult.No : DialogResult.Cancel;
                };
                timer.Start();
                body();
            }
            return seen;
        }

        private static string Describe(Form form)
        {
            // A message dialog is described by its labels joined with " | ", as in "Apertura non
            // riuscita | Apri un file .drasaza o .flow.".
            if (form is FlowMessageDialog) return string.Join(" | ", All(form).OfType<Label>().Select(l => l.Text));
            if (form is TutorDialog tutor) return "Tutor:" + (tutor.Current == null ? "" : tutor.Current.Id);
            if (form is MainForm main) return Home(main).Visible ? "home" : "editor:" + main.Text;
            return form.Text;
        }

        private static Control Home(MainForm form) => form.Controls.Find("HomeScroll", true)[0];

        private static void Pump(Func<bool> done)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // DoEvents lets the form work between checks; after 20 seconds the loop gives up and
            // the assertion fails the test.
            while (!done() && clock.ElapsedMilliseconds < 20000) { Application.DoEvents(); Thread.Sleep(10); }
            Assert.True(done());
        }

        private static List<string> RunMain(params string[] args)
        {
            List<string> seen = null;
            // Main is a non-public static method, so it is found by reflection.
            MethodInfo main = typeof(MainForm).Assembly.GetType("Drasaza.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            // The args array is wrapped in object[] so Main receives it as its single string[]
            // parameter; closeMain lets the main window close so Main can return.
            OnWindowThread(() => seen = Answering(true, () => main.Invoke(null, new object[] { args })));
            return seen;
        }

        [Fact]
        public void MainOpensWhatTheCommandLineAsksAndRefusesTheRest()
        {
            Assert.Equal(new[] { "home" }, RunMain("--avvio-sicuro"));
            Assert.Equal(new[] { "editor:Segno — Drasaza v1" }, RunMain("--open", Saved("segno.drasaza", DocumentTests.Sample())));
            // A linked diagram opens in the editor as unsaved work, so closing asks to save it.
            Assert.Equal(new[] { "editor:* Segno — Drasaza v1", "Modifiche da salvare | Vuoi salvare le modifiche a «Segno»?" },
                RunMain("--open-link", DocumentLaunch.ToLink(DocumentTests.Sample())));
            // A refused line shows only its reason; no window opens.
            Assert.Equal(new[] { "Apertura non riuscita | Apri un file .drasaza o .flow." }, RunMain("--open", Path.Combine(folder, "a.txt")));
        }

        [Fact]
        public void RecentProjectsKeepTheNewestFewThatStillExist()
        {
            Assert.Empty(RecentProjects.Read());
            string[] paths = Enumerable.Range(0, 7).Select(i => Saved(i + ".drasaza", DiagramIO.CreateBlank())).ToArray();
            foreach (string path in paths) RecentProjects.Remember(path);
            RecentProjects.Remember(paths[3]);
            // Seven projects are remembered in order, then paths[3] again. Read lists the newest
            // first and keeps five: 3 moves to the front, followed by 6, 5, 4 and 2.
            Assert.Equal(new[] { paths[3], paths[6], paths[5], paths[4], paths[2] }, RecentProjects.Read());
            File.Delete(paths[6]);
            // Once paths[6] is deleted only four remain, and the older paths[1] does not come back
            // to fill the gap.
            Assert.Equal(new[] { paths[3], paths[5], paths[4], paths[2] }, RecentProjects.Read());
        }

        [Fact]
        public void HomeShowsTheStoresAndEachRowRunsItsHandler()
        {
            var store = new TutorStore();
            TutorLesson done = Tutor.Lessons[0], begun = Tutor.Lessons[2];
            // Saves one finished tutor session (lesson 0) and one begun at step 1 (lesson 2),
            // giving the home screen a completed count and a lesson to resume.
            TutorSession finished = store.Load(done.id, done.Seed());
            finished.Completed = true;
            TutorSession working = store.Load(begun.id, begun.Seed());
            working.Step = 1;
            Assert.True(store.Save(finished) && store.Save(working));
            string recent = Saved("segno.drasaza", DocumentTests.Sample());
            RecentProjects.Remember(recent);

            OnWindowThread(() =>
            {
                using (var form = new MainForm(null, true))
                {
                    form.Show();
                    Pump(() => Home(form).Visible);
                    var home = (HomeScreen)form.Controls.Find("HomeContent", true)[0];
                    Assert.Contains(All(home).OfType<Label>(), l => l.Text == "1 di 24 lezioni completate");
                    Assert.True(home.LessonResume.Visible);
                    Assert.Equal(begun.title, home.LessonResume.Detail);
                    Assert.Equal(form.Document.Title + " · " + form.Document.Nodes.Count + " blocchi", home.DocumentResume.Detail);

                    // ShowHome rebuilds the recent rows, so each row is found after it.
                    Func<Func<Button>, List<string>> click = row => { form.ShowHome(); return Answering(false, () => row().PerformClick()); };
                    Assert.Equal(new[] { "Tutor:" }, click(() => home.LearnButton));
                    Assert.Equal(new[] { "Tutor:" + begun.id }, click(() => home.LessonResume));
                    Assert.Equal(new[] { "Tutor:workshop" }, click(() => home.Workshop));
                    Assert.Equal(new[] { "Blocchi, simboli e parole — cerca qui" }, click(() => home.Glossary));
                    Assert.Equal(new[] { "Impara — Drasaza" }, click(() => home.Advanced));
                    Assert.Equal(new[] { "Apri un diagramma" }, click(() => home.OpenProject));
                    // Cancelling the open dialog leaves the home screen showing.
                    Assert.True(Home(form).Visible);
                    // Resuming the document opens no window and switches to the editor.
                    Assert.Empty(click(() => home.DocumentResume));
                    Assert.False(Home(form).Visible);
                    Assert.Empty(click(() => home.Controls.OfType<HomeActionRow>().Single(r => r.Text == "segno.drasaza")));
                    Assert.Equal("Segno", form.Document.Title);
                    Assert.False(Home(form).Visible);
                    Assert.Empty(click(() => home.NewButton));
                    // A new project holds only its 2 starting blocks.
                    Assert.Equal(2, form.Document.Nodes.Count);
                    bool dark = Ui.IsDark;
                    // Clicked twice so the theme ends where it started for later tests.
                    click(() => home.AppearanceButton);
                    Assert.NotEqual(dark, Ui.IsDark);
                    click(() => home.AppearanceButton);
                }
            });
        }

        [Fact]
        public void WindowOpensVerifiesAndRunsADiagram()
        {
            string path = Saved("segno.drasaza", DocumentTests.Sample());
            string damaged = Path.Combine(folder, "rotto.drasaza");
            // An empty file is the damaged case.
            File.WriteAllText(damaged, "");
            OnWindowThread(() =>
            {
                using (var form = new MainForm(null, true))
                {
                    form.Show();
                    Pump(() => Home(form).Visible);
                    Assert.True(form.LoadPath(path));
                    Assert.Equal("Segno", form.Document.Title);
                    Assert.True(form.Verify(true));

                    form.StartRun();
                    Pump(() => form.Runner.State == RuntimeState.WaitingForInput);
                    // The input box is found by its accessible name; 5 leads the sample to print
                    // "positivo".
                    All(form).OfType<TextBox>().Single(t => t.AccessibleName == "Valore per n").Text = "5";
                    form.SubmitInput();
                    Pump(() => form.Runner.State == RuntimeState.Completed);
                    Assert.Equal(new[] { "positivo" }, form.Runner.Output);
                    Assert.Equal("positivo", All(form).OfType<TextBox>().Single(t => t.AccessibleName == "Risultato effettivo del tuo flowchart").Text);

                    // A damaged file is refused with its reason and the open diagram stays.
                    var seen = Answering(false, () => Assert.False(form.LoadPath(damaged)));
                    Assert.Equal(new[] { "Impossibile aprire il diagramma | Il file è vuoto o supera il limite di 4 MB." }, seen);
                    Assert.Equal("Segno", form.Document.Title);

                    // A block left without its way out fails the check, and Esegui does not start.
                    Diagram broken = DocumentTests.Sample();
                    // Removing the last edge leaves a block without its way out.
                    broken.Edges.RemoveAt(broken.Edges.Count - 1);
                    form.SetDocument(broken, null, false);
                    Assert.False(form.Verify(true));
                    form.StartRun();
                    // Runner is null here although the earlier run completed, so no new run exists
                    // after the failed check.
                    Assert.Null(form.Runner);
                }
            });
        }
    }
}
