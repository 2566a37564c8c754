/*
 * Exercises the UI against real Windows Forms controls: theme and animation switches and whether
 * they persist across a simulated restart, menu commands, ApplyTheme's role tags, and the message
 * and choice dialogs. The constructor points DRASAZA_DATA_DIR at a fresh temp path, and Dispose
 * puts the process-wide theme, motion and variable back. AfterRestart reads a preference inside a
 * new AppDomain to see what was saved. Unwritable makes saving fail. Answer drives modal dialogs
 * from a timer.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static Drasaza.Tests.Windows;

namespace Drasaza.Tests
{
    public class UiTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Each test instance gets its own unused data folder, so no preference saved by another
        /// test is read.
        /// </summary>
        public UiTests()
        {
            Environment.SetEnvironmentVariable("DRASAZA_DATA_DIR", folder);
        }

        public void Dispose()
        {
            // Puts the process-wide theme and motion back to light and on for the next test.
            Ui.SetDarkMode(false);
            UiMotion.SetEnabled(true);
            Environment.SetEnvironmentVariable("DRASAZA_DATA_DIR", null);
        }

        // A new application domain starts the program's statics afresh, as a restart does.
        private static bool AfterRestart(string preference)
        {
            // The new domain reuses the current domain's setup information, and environment
            // variables are process-wide, so it reads the same data folder.
            AppDomain domain = AppDomain.CreateDomain("restart", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // Values cross the domain boundary through SetData and GetData, since the callback
                // takes no arguments.
                domain.SetData("preference", preference);
                domain.DoCallBack(ReadPreference);
                return (bool)domain.GetData("value");
            }
            finally { AppDomain.Unload(domain); }
        }

        private static void ReadPreference()
        {
            AppDomain domain = AppDomain.CurrentDomain;
            // The key "theme" reads Ui.IsDark; any other key reads UiMotion.PreferredEnabled.
            domain.SetData("value", (string)domain.GetData("preference") == "theme" ? Ui.IsDark : UiMotion.PreferredEnabled);
        }

        // A file where the data folder should be: nothing can be saved under it.
        private string Unwritable()
        {
            // The folder is created with a file named blocked inside it; the returned path is a
            // file, so nothing can be created beneath it.
            Directory.CreateDirectory(folder);
            string blocked = Path.Combine(folder, "blocked");
            File.WriteAllText(blocked, "");
            return blocked;
        }

        [Fact]
        public void ThemeSwitchReachesOpenWindowsAndSubscribersAndIsRemembered()
        {
            int changes = 0;
            EventHandler counted = (_, _) => changes++;
            Ui.ThemeChanged += counted;
            try
            {
                // The form starts with the light Surface colour, so a later match proves the
                // switch reached it.
                using (var form = new Form { BackColor = Ui.Surface })
                {
                    Label note = Ui.Label("Nota", 9, Ui.Muted);
                    form.Controls.Add(note);
                    form.Show();
                    // With remember set, SetDarkMode returns whether the choice was saved: true
                    // here, and false once the folder is unwritable.
                    Assert.True(Ui.SetDarkMode(true, remember: true));
                    Assert.True(Ui.IsDark);
                    Assert.Equal(1, changes);
                    Assert.Equal(Ui.Surface, form.BackColor);
                    Assert.Equal(Ui.Muted, note.ForeColor);
                    // A fresh domain reading dark shows the choice was written to the data folder.
                    Assert.True(AfterRestart("theme"));
                    // Setting the same theme again changes nothing; switching without remember
                    // lasts for this session only.
                    Ui.SetDarkMode(true);
                    Ui.SetDarkMode(false);
                    // The count is 1 + 0 + 1 = 2: repeating dark raised no event, and only the
                    // switch back to light did.
                    Assert.Equal(2, changes);
                    // Still dark after the restart, because the switch to light was not
                    // remembered.
                    Assert.True(AfterRestart("theme"));
                }
                Environment.SetEnvironmentVariable("DRASAZA_DATA_DIR", Unwritable());
                Assert.False(Ui.SetDarkMode(true, remember: true));
                Assert.True(Ui.IsDark);
            }
            finally { Ui.ThemeChanged -= counted; }
        }

        [Fact]
        public void AnimationChoiceIsRememberedAndStopsMotion()
        {
            Assert.True(UiMotion.PreferredEnabled);
            Assert.True(UiMotion.SetEnabled(false));
            Assert.False(UiMotion.Enabled);
            // Turning motion off was saved, since a fresh domain reads false.
            Assert.False(AfterRestart("motion"));
            // With motion off a value jumps to its target instead of easing toward it.
            using (var owner = new Control())
            {
                var value = new MotionValue(owner, 0);
                value.Set(1, 500);
                Assert.Equal(1, value.Value);
            }
            Environment.SetEnvironmentVariable("DRASAZA_DATA_DIR", Unwritable());
            // Saving fails under the blocked path, so SetEnabled returns false, while
            // PreferredEnabled reads true.
            Assert.False(UiMotion.SetEnabled(true));
            Assert.True(UiMotion.PreferredEnabled);
        }

        [Fact]
        public void MenuCommandsRunWhileTheirOwnerIsOpen()
        {
            using (var owner = new Form())
            using (var menu = new FlowContextMenu())
            {
                int runs = 0;
                bool? animations = null;
                // The label carries its shortcut text after the spaces; the action only counts
                // runs.
                ToolStripMenuItem command = FlowMenus.Command(menu, owner, "Duplica blocco     Ctrl+D", () => runs++);
                // The toggle starts checked, and a click hands the new value to the callback,
                // false as checked below.
                ToolStripMenuItem toggle = FlowMenus.Toggle(menu, owner, "Animazioni dell’interfaccia", true, value => animations = value);
                var row = new ToolStripMenuItem("Riga del selettore") { AutoSize = false, Size = new Size(304, 50) };
                menu.Items.Add(row);
                // Command and Toggle add their items to the menu themselves, in call order, ahead
                // of the row added by hand.
                Assert.Equal(new ToolStripItem[] { command, toggle, row }, menu.Items.Cast<ToolStripItem>());
                command.PerformClick();
                toggle.PerformClick();
                Assert.Equal(1, runs);
                Assert.False(animations);
                // Plain items share the width the renderer needs; rows sized by their owner keep
                // their size.
                Ui.StyleMenu(menu);
                Assert.Equal(command.Width, toggle.Width);
                Assert.Equal(new Size(304, 50), row.Size);
                // Once the owner is disposed, a click runs nothing, so the count stays at 1.
                owner.Dispose();
                command.PerformClick();
                Assert.Equal(1, runs);
            }
        }

        [Fact]
        public void ApplyThemeGivesTaggedRolesAndCarriesColoursToTheNewTheme()
        {
            // The tags name the colour roles that ApplyTheme gives: paper, tint and line become
            // Paper, Tint and Line.
            var root = new Panel { Tag = "paper" };
            // The tag wins over the red set here, which ends as Tint.
            var card = new Panel { Tag = "tint", BackColor = Color.Red };
            var rule = new Panel { Tag = "line" };
            var inner = new Panel();
            // This back colour is the light Surface set before the switch, and it ends as the dark
            // Surface.
            var plain = new Panel { BackColor = Ui.Surface, Tag = "title" };
            Label hint = Ui.Label("Suggerimento", 9, Ui.Muted);
            card.Controls.Add(inner);
            root.Controls.AddRange(new Control[] { card, rule, plain, hint });
            Ui.SetDarkMode(true);
            Ui.ApplyTheme(root);
            Assert.Equal(new[] { Ui.Paper, Ui.Tint, Ui.Line, Ui.Surface }, new[] { root, card, rule, plain }.Select(c => c.BackColor));
            Assert.Equal(Ui.Tint, inner.BackColor);
            Assert.Equal(Ui.Muted, hint.ForeColor);
            Assert.Equal(Ui.Ink, root.ForeColor);
            // An inherited colour stays inherited, so it follows its parent's next change.
            card.BackColor = Ui.Raised;
            Assert.Equal(Ui.Raised, inner.BackColor);
            root.Dispose();
        }

        // Presses the named button of the dialog that is up (or closes it when button is null) as
        // soon as it shows, the way a user answers it.
        private static T Answer<T>(string button, Action<Form> before, Func<T> show)
        {
            // A Windows Forms timer ticks on this thread's message loop, which keeps running while
            // show waits for the dialog.
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += (_, _) =>
                {
                    // The last visible open form is taken as the dialog; if none is up yet, a
                    // later tick tries again.
                    Form top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
                    if (top == null) return;
                    timer.Stop();
                    if (before != null) before(top);
                    if (button == null) top.Close();
                    else All(top).OfType<FlowButton>().First(b => b.Text == button).PerformClick();
                };
                timer.Start();
                // show returns only once the dialog closes, and the timer stays alive until then.
                return show();
            }
        }

        [Fact]
        public void MessageDialogReturnsTheAnswerChosen()
        {
            Func<DialogResult> save = () => FlowMessageDialog.Show(null, "Vuoi salvare le modifiche?", "Modifiche da salvare", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            Assert.Equal(DialogResult.No, Answer("Non salvare", null, save));
            Assert.Equal(DialogResult.Yes, Answer("Salva", null, save));
            // Closing without a button gives Cancel where there is one, otherwise No.
            Assert.Equal(DialogResult.Cancel, Answer(null, null, save));
            Assert.Equal(DialogResult.No, Answer(null, null, () => FlowMessageDialog.Choose(null, "Continuare?", "Domanda", "Continua", "Fermati", false)));
            Assert.Equal(DialogResult.Yes, Answer("Continua", null, () => FlowMessageDialog.Choose(null, "Continuare?", "Domanda", "Continua", "Fermati", false)));
            // Enter presses the primary action, with custom labels too.
            Assert.Equal(DialogResult.Yes, Answer(null, form => form.AcceptButton.PerformClick(), () => FlowMessageDialog.Choose(null, "Continuare?", "Domanda", "Continua", "Fermati", false)));
        }

        [Fact]
        public void ChoiceDialogReturnsTheFilteredChoiceOrNothing()
        {
            NodeKind[] kinds = { NodeKind.Start, NodeKind.Input, NodeKind.Process, NodeKind.Decision, NodeKind.End };
            // Ui.KindName gives each entry's label, and the second function gives a further text
            // for each kind.
            Func<NodeKind?> choose = () => TutorChoiceDialog.Choose(null, "Quale blocco?", kinds, Ui.KindName, k => "Forma " + Ui.KindName(k));
            // Typing filters the list; the first match is selected and chosen.
            Action<Form> search = form => All(form).OfType<TextBox>().Single(t => t.Name == "TutorChoiceSearch").Text = "deci";
            // With "deci" typed, the first match is Decision; with no search, the first entry,
            // Start, is chosen.
            Assert.Equal(NodeKind.Decision, Answer("Scegli", search, choose));
            Assert.Equal(NodeKind.Start, Answer("Scegli", null, choose));
            Assert.Null(Answer("Annulla", null, choose));
            Assert.Null(Answer(null, null, choose));
        }
    }
}
