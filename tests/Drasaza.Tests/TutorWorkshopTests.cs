using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Drasaza.Tests
{
    public class TutorWorkshopTests
    {
        private static IEnumerable<Control> All(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        [Fact]
        public void UndoAfterApplyingATextInTheWorkshopBringsBackTheEarlierText()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("DRASAZA_DATA_DIR", folder);
            Diagram document = DiagramIO.CreateBlank();
            var block = new FlowNode { Kind = NodeKind.Process, Text = "x = 1" };
            document.Nodes.Add(block);
            Assert.True(new TutorStore().Save(new TutorSession { Id = "workshop", Document = document }));
            Exception failure = null;
            var thread = new Thread(() =>
            {
                try
                {
                    using (var tutor = new TutorDialog(new TutorStore(), new LearningStore()))
                    {
                        tutor.Show();
                        Application.DoEvents();
                        tutor.OpenWorkshop();
                        tutor.Canvas.SelectNode(block.Id);
                        ((TextBox)tutor.Controls.Find("TutorExpression", true)[0]).Text = "x = 2";
                        All(tutor).OfType<FlowButton>().First(b => b.Text == "Applica al blocco").PerformClick();
                        Assert.Equal("x = 2", Tutor.Find(tutor.Current.Document, block.Id).Text);
                        // The editor still showed the applied text while undo swapped the session in;
                        // it was saved back as a draft, so the block kept showing "x = 2".
                        All(tutor).OfType<FlowButton>().First(b => b.AccessibleName == "Annulla").PerformClick();
                        Assert.Equal("x = 1", Tutor.Find(tutor.Current.Document, block.Id).Text);
                        Assert.Empty(tutor.Current.Drafts);
                        Assert.Equal("x = 1", ((TextBox)tutor.Controls.Find("TutorExpression", true)[0]).Text);
                    }
                }
                catch (Exception ex) { failure = ex; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (failure != null) throw new Exception(failure.ToString());
        }
    }
}
