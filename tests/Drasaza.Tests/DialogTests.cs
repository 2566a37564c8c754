/*
 * Exercises the editing dialogs and the exporter through their named controls and public results.
 * Test cases run against the Sample from DocumentTests, and pseudocode is turned into either a
 * diagram or a located error. Branch labels and colours are checked before they are accepted, and
 * a canvas is written to PDF, SVG and PNG. Each dialog is shown first, then driven by setting text
 * and calling PerformClick. Its outcome is read back from lists, labels, callbacks or properties.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

namespace Drasaza.Tests
{
    public class DialogTests
    {
        // The dialogs name their parts; buttons only click while their form is shown.
        private static T Find<T>(Control root, string name) where T : Control
        {
            // Controls.Find with true searches the whole control tree, and Single makes a missing
            // or repeated name fail the test.
            return (T)root.Controls.Find(name, true).Single();
        }

        [Fact]
        public void TestDataPassesOrShowsWhereTheOutputDiffers()
        {
            using (var dialog = new TestDialog(DocumentTests.Sample()))
            {
                dialog.Show();
                var inputs = Find<TextBox>(dialog, "TestInputs");
                var expected = Find<TextBox>(dialog, "TestExpected");
                var cases = Find<ListBox>(dialog, "TestCases");
                inputs.Text = "5";
                expected.Text = "positivo";
                // Only the first case is added; the second is left in the fields. Run still lists
                // two entries, and the second differs because -1 makes the Sample print "no".
                Find<Button>(dialog, "TestAdd").PerformClick();
                inputs.Text = "-1";
                expected.Text = "positivo";
                Find<Button>(dialog, "TestRun").PerformClick();
                Assert.Equal("Prova 1: Prova superata", cases.Items[0].ToString());
                Assert.Equal("Prova 2: Risultato diverso", cases.Items[1].ToString());
                Assert.Contains("riga 1", Find<Label>(dialog, "TestResultMessage").Text);
                Assert.Equal("no", Find<TextBox>(dialog, "TestActual").Text);
                // Editing a case drops its stale result; the other case keeps its own.
                expected.Text = "no";
                Assert.Equal("Prova 2: da eseguire", cases.Items[1].ToString());
                // Selecting case 0 loads its input back into the editing fields.
                cases.SelectedIndex = 0;
                Assert.Equal("5", inputs.Text);
            }
        }

        [Fact]
        public void EditedPseudocodeBecomesADiagramAndAnErrorPointsAtItsLine()
        {
            Diagram created = null;
            string draft = null;
            // The callbacks record the generated diagram and each draft text. draft stays null
            // until the text is edited, so filling the editor on open reports no draft.
            using (var dialog = new PseudocodeDialog(DocumentTests.Sample(), null, d => created = d, t => draft = t))
            {
                dialog.Show();
                var editor = Find<TextBox>(dialog, "PseudocodeEditor");
                Assert.StartsWith("INIZIO", editor.Text);
                Assert.Null(draft);
                editor.Text = "INIZIO\r\nLEGGI x\r\nSTAMPA x * 2\r\nFINE";
                Assert.Equal(editor.Text, draft);
                // A valid program yields one block per statement, in order: Start, Input, Output,
                // End.
                Find<Button>(dialog, "PseudocodeGenerate").PerformClick();
                Assert.Equal(new[] { NodeKind.Start, NodeKind.Input, NodeKind.Output, NodeKind.End }, created.Nodes.Select(n => n.Kind).ToArray());
                created = null;
                editor.Text = "INIZIO\r\nLEGGI x\r\nSE x > 0 ALLORA\r\n    STAMPA x\r\nFINE";
                Find<Button>(dialog, "PseudocodeGenerate").PerformClick();
                Assert.Null(created);
                Assert.Equal("Riga 5: Manca FINE SE.", Find<Label>(dialog, "PseudocodeStatus").Text);
                // GetFirstCharIndexFromLine is zero-based, so index 4 is the reported Riga 5; the
                // editor selects that line's text, FINE.
                Assert.Equal(editor.GetFirstCharIndexFromLine(4), editor.SelectionStart);
                Assert.Equal("FINE", editor.SelectedText);
            }
        }

        [Fact]
        public void BranchStylesStayWithinTheDocumentLimits()
        {
            var d = DocumentTests.Sample();
            // Nodes[2] is the Decision whose TrueLabel is "Positivo".
            var decision = d.Nodes[2];
            using (var dialog = new BranchStyleDialog(decision))
            {
                dialog.Show();
                var label = Find<TextBox>(dialog, "BranchTrueLabel");
                var color = Find<TextBox>(dialog, "BranchFalseColor");
                var apply = Find<Button>(dialog, "BranchApply");
                Assert.Equal("Positivo", label.Text);
                label.Text = " ";
                color.Text = "#12345";
                // With a blank true label and a five-digit colour, the dialog does not close with
                // OK.
                apply.PerformClick();
                Assert.NotEqual(DialogResult.OK, dialog.DialogResult);
                color.Text = "1a2b3c";
                // The label is still blank when this apply succeeds, so the colour alone blocked
                // the first attempt. The blank label falls back to "Sì", and the colour gains its
                // "#" prefix.
                apply.PerformClick();
                Assert.Equal(DialogResult.OK, dialog.DialogResult);
                Assert.Equal(new[] { "Sì", "No", "#1a2b3c" }, new[] { dialog.TrueLabel, dialog.FalseLabel, dialog.FalseColor });
                decision.TrueLabel = dialog.TrueLabel;
                decision.FalseLabel = dialog.FalseLabel;
                decision.TrueColor = dialog.TrueColor;
                decision.FalseColor = dialog.FalseColor;
                // CheckDocument throws InvalidDataException on invalid documents, so reaching the
                // end shows the dialog's values fit the document rules.
                DiagramIO.CheckDocument(d);
            }
        }

        [Fact]
        public void ExportWritesPdfPagesSvgAndPng()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var d = DocumentTests.Sample();
            // A far block makes the drawing too small for one readable page.
            d.Nodes[4].X = 2600;
            d.Nodes[5].Y = 1800;
            using (var canvas = new FlowCanvas { Diagram = d })
            {
                foreach (bool multipage in new[] { false, true })
                {
                    var plan = DiagramExport.GetPdfPlan(canvas, multipage);
                    Assert.True(plan.CanExport);
                    Assert.Equal(!multipage, plan.PageCount == 1);
                    string pdf = Path.Combine(folder, multipage + ".pdf");
                    DiagramExport.ExportPdf(canvas, pdf, multipage);
                    // The PDF bytes are read as text so that its header, trailer and page objects
                    // can be matched.
                    string text = Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(pdf));
                    Assert.StartsWith("%PDF-", text);
                    Assert.EndsWith("%%EOF\n", text);
                    // The \b keeps "/Type /Pages" out of the count, so only page objects are
                    // counted: one when multipage is off.
                    Assert.Equal(plan.PageCount, Regex.Matches(text, "/Type /Page\\b").Count);
                }

                string svg = Path.Combine(folder, "d.svg");
                DiagramExport.ExportSvg(canvas, svg);
                XDocument document = XDocument.Load(svg);
                XNamespace ns = "http://www.w3.org/2000/svg";
                // Each SVG text element is flattened to its tspan values joined by spaces, or to
                // its own value when it has no tspans. Wrapped block text can then be compared
                // whole against FlowSizing.Text.
                string[] texts = document.Descendants(ns + "text").Select(t => string.Join(" ", t.Descendants(ns + "tspan").Select(s => s.Value).DefaultIfEmpty(t.Value))).ToArray();
                foreach (FlowNode node in d.Nodes) Assert.Contains(FlowSizing.Text(node), texts);
                // Positivo is the decision's true label, and it must appear as a text element of
                // its own.
                Assert.Contains("Positivo", texts);

                string png = Path.Combine(folder, "d.png");
                DiagramExport.ExportPng(canvas, png);
                using (var image = Image.FromFile(png)) Assert.True(image.Width > 300 && image.Height > 300);

                // A drawing spread across the whole sheet would need more pages than are allowed.
                d.Nodes[4].X = 90000;
                d.Nodes[5].Y = 90000;
                var tooMany = DiagramExport.GetPdfPlan(canvas, true);
                Assert.False(tooMany.CanExport);
                Assert.Contains("pagine", tooMany.Problem);
            }
        }
    }
}
