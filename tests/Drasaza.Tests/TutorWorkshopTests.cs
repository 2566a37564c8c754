/*
 * Tests of the tutor's workshop. Each one goes through InWorkshop, which saves a workshop session
 * holding one block, opens the tutor on the window thread, selects the block and types a new text
 * into the expression box without applying it. One test applies the text and then undoes it,
 * checking that the block, the drafts and the editor all return to the earlier state. The other
 * opens the sheet in the free editor and checks how an unapplied Output draft is read there.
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
    public class TutorWorkshopTests
    {
        // Saves a workshop that holds the block, opens it in the tutor with the block selected,
        // and types text into the block's editor before handing the tutor to the body.
        private static void InWorkshop(FlowNode block, string text, Action<TutorDialog> body)
        {
            DataFolder();
            Diagram document = DiagramIO.CreateBlank();
            document.Nodes.Add(block);
            // A failed save fails the test here, before any window is opened.
            Assert.True(new TutorStore().Save(new TutorSession { Id = "workshop", Document = document }));
            OnWindowThread(() =>
            {
                using (var tutor = new TutorDialog(new TutorStore(), new LearningStore()))
                {
                    tutor.Show();
                    // Lets the messages queued by Show be handled before the workshop is opened.
                    Application.DoEvents();
                    tutor.OpenWorkshop();
                    tutor.Canvas.SelectNode(block.Id);
                    ((TextBox)tutor.Controls.Find("TutorExpression", true)[0]).Text = text;
                    body(tutor);
                }
            });
        }

        [Fact]
        public void UndoAfterApplyingATextInTheWorkshopBringsBackTheEarlierText()
        {
            var block = new FlowNode { Kind = NodeKind.Process, Text = "x = 1" };
            InWorkshop(block, "x = 2", tutor =>
            {
                All(tutor).OfType<FlowButton>().First(b => b.Text == "Applica al blocco").PerformClick();
                Assert.Equal("x = 2", Tutor.Find(tutor.Current.Document, block.Id).Text);
                // The editor still showed the applied text while undo swapped the session in;
                // it was saved back as a draft, so the block kept showing "x = 2".
                All(tutor).OfType<FlowButton>().First(b => b.AccessibleName == "Annulla").PerformClick();
                Assert.Equal("x = 1", Tutor.Find(tutor.Current.Document, block.Id).Text);
                Assert.Empty(tutor.Current.Drafts);
                Assert.Equal("x = 1", ((TextBox)tutor.Controls.Find("TutorExpression", true)[0]).Text);
            });
        }

        [Fact]
        public void OpeningTheSheetInTheFreeEditorReadsAnOutputDraftAsAnInstruction()
        {
            var block = new FlowNode { Kind = NodeKind.Output, Text = "x" };
            // Separate is static and shared by every test, so its value is kept here and restored
            // in the finally block, whatever the assertions do.
            bool was = IoInstruction.Separate;
            IoInstruction.Separate = false;
            try
            {
                InWorkshop(block, "stampa y", tutor =>
                {
                    // OpenInFreeEditor is not public, so it is reached by reflection; it takes no
                    // arguments, hence null.
                    typeof(TutorDialog).GetMethod("OpenInFreeEditor", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tutor, null);
                    FlowNode opened = Tutor.Find(tutor.EditorDocument, block.Id);
                    Assert.Equal(NodeKind.Output, opened.Kind);
                    // With Separate off, the draft "stampa y" is read as an output instruction:
                    // the kind stays Output and only the expression "y" is kept as the text.
                    Assert.Equal("y", opened.Text);
                });
            }
            finally { IoInstruction.Separate = was; }
        }
    }
}
