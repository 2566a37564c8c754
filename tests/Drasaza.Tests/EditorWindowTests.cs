/*
 * UI tests that drive real Drasaza windows: the guide dialog and the main form's editor, run
 * panel, check list and undo tracking. Each test runs its body through OnWindowThread, builds a
 * form, calls its public methods, and reads some private fields by reflection to check what the
 * window did. xUnit creates a new instance for each test, so the constructor's DataFolder call
 * runs once per test before any window exists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static Drasaza.Tests.Windows;

namespace Drasaza.Tests
{
    public class EditorWindowTests
    {
        public EditorWindowTests() { DataFolder(); }

        // Showing the guide styles its headings again; the bold font of the first pass was
        // disposed while the text box still held it.
        [Fact]
        public void GuideShowsBoldHeadingsAndRestylesThemOnATheme()
        {
            OnWindowThread(() =>
            {
                using (var guide = new GuideDialog())
                {
                    guide.Show();
                    // Toggling the theme twice lands back on the starting theme but restyles the
                    // guide twice, so a font freed by one restyle would show up in the check
                    // below.
                    Ui.SetDarkMode(!Ui.IsDark);
                    Ui.SetDarkMode(!Ui.IsDark);
                    var text = All(guide).OfType<RichTextBox>().Single();
                    // Selecting three characters from where the heading starts makes SelectionFont
                    // report the heading's own style rather than the body text's.
                    text.Select(text.Find("I BLOCCHI", RichTextBoxFinds.MatchCase), 3);
                    Assert.True(text.SelectionFont.Bold);
                }
            });
        }

        [Fact]
        public void CopiedRunOutputIsReadBackAsPlainText()
        {
            OnWindowThread(() =>
            {
                using (var form = new MainForm(null, true))
                {
                    // The text includes Environment.NewLine, so the check proves that line breaks
                    // come back unchanged through the clipboard.
                    string output = "3" + Environment.NewLine + "Via!";
                    form.RuntimeClipboardWrite(output);
                    Assert.Equal(output, Clipboard.GetText());
                }
            });
        }

        [Fact]
        public void RunPanelKeepsItsCardsInPlaceWhenItRefreshesScrolled()
        {
            OnWindowThread(() =>
            {
                using (var form = new MainForm(null, true))
                {
                    form.Show();
                    // A 600-pixel height keeps the run panel shorter than its cards, so it can be
                    // scrolled below.
                    form.Size = new Size(form.Width, 600);
                    form.SetDocument(Examples.All()[2], null, false);
                    form.EnterEditor();
                    form.SingleStep();
                    // The panel is read from the private field "runtimePanel"; if that field is
                    // renamed, GetField returns null and this line throws.
                    var panel = (Panel)typeof(MainForm).GetField("runtimePanel", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                    Control card = panel.Controls[0];
                    int top = card.Top;
                    panel.AutoScrollPosition = new Point(0, 100);
                    // WinForms reads a scroll position back as negative, so a negative Y proves
                    // the panel really scrolled; otherwise the later check would prove nothing.
                    Assert.True(panel.AutoScrollPosition.Y < 0);
                    // The second step waits for input: the run panel is laid out again while scrolled.
                    form.SingleStep();
                    // card.Top moves with the scroll, and subtracting the negative Y gives its
                    // place in the content. For example, if top was 10 and the panel is scrolled
                    // by 100, card.Top must be -90, and -90 - (-100) = 10.
                    Assert.Equal(top, card.Top - panel.AutoScrollPosition.Y);
                }
            });
        }

        [Fact]
        public void VerifyListEndsAboveTheRecheckBar()
        {
            OnWindowThread(() =>
            {
                using (var form = new MainForm(null, true))
                {
                    form.Show();
                    form.SetDocument(Examples.All()[4], null, false);
                    form.EnterEditor();
                    // Example 4 fails the check, which is what puts the issues view on screen.
                    Assert.False(form.Verify(true));
                    var issues = All(form).OfType<ValidationIssuesView>().Single();
                    // Single requires exactly one bottom-docked sibling and throws if there is
                    // none or more than one.
                    Control bar = issues.Parent.Controls.Cast<Control>().Single(c => c.Dock == DockStyle.Bottom);
                    Assert.True(issues.Bottom <= bar.Top);
                }
            });
        }

        // Fine has no question (Prompt null) while the question box shows "": selecting it and
        // clicking the sheet is no edit.
        [Fact]
        public void SelectingABlockLeavesANewProjectUnmodified()
        {
            OnWindowThread(() =>
            {
                using (var form = new MainForm(null, true))
                {
                    form.Show();
                    form.SetDocument(DiagramIO.CreateBlank(), null, false);
                    form.EnterEditor();
                    // Local helper that reads a private MainForm field by name, used for the undo
                    // stack and the question text box.
                    T Field<T>(string name) => (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                    string end = form.Document.Nodes.Single(n => n.Kind == NodeKind.End).Id;
                    form.Canvas.SelectNode(end);
                    form.Canvas.SelectNodes(new string[0]);
                    Assert.False(form.Text.StartsWith("*"));
                    // An empty undo stack means that selecting and deselecting the End block
                    // pushed no snapshot.
                    Assert.Empty(Field<Stack<Diagram>>("undo"));
                    form.Canvas.SelectNode(end);
                    // A real question differs from the null Prompt, so deselecting afterwards
                    // counts as one edit: one undo entry and a "* " title.
                    Field<TextBox>("expression").Text = "Fine del programma";
                    form.Canvas.SelectNodes(new string[0]);
                    Assert.StartsWith("* ", form.Text);
                    Assert.Single(Field<Stack<Diagram>>("undo"));
                }
            });
        }
    }
}
