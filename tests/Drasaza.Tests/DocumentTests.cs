/*
 * Checks the parts of the program that do not draw, using one small branching diagram. These are
 * saving and loading, document checks, the validator, the interpreter and test sessions,
 * pseudocode conversion, command-line parsing, the input and output wording switch, and variable
 * renaming. Sample is also used by DialogTests and returns a new diagram on every call, so each
 * test can change its copy freely. Runs are driven by calling Step or Tick until they report an
 * end.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Drasaza.Tests
{
    public class DocumentTests
    {
        // Inizio -> leggi n -> Decision n > 0 -> stampa "positivo" / stampa "no" -> Fine
        internal static Diagram Sample()
        {
            var d = new Diagram { Title = "Segno" };
            var start = new FlowNode { Kind = NodeKind.Start, Text = "Inizio" };
            var read = new FlowNode { Kind = NodeKind.Input, Text = "n", Y = 100 };
            var ask = new FlowNode { Kind = NodeKind.Decision, Text = "n > 0", Y = 200, TrueLabel = "Positivo" };
            // The Output texts are quoted string literals, so running them prints positivo or no
            // without the quotes.
            var yes = new FlowNode { Kind = NodeKind.Output, Text = "\"positivo\"", Y = 300 };
            var no = new FlowNode { Kind = NodeKind.Output, Text = "\"no\"", X = 300, Y = 300 };
            var end = new FlowNode { Kind = NodeKind.End, Text = "Fine", Y = 400 };
            d.Nodes.AddRange(new[] { start, read, ask, yes, no, end });
            d.Edges.Add(new FlowEdge { From = start.Id, To = read.Id });
            d.Edges.Add(new FlowEdge { From = read.Id, To = ask.Id });
            d.Edges.Add(new FlowEdge { From = ask.Id, To = yes.Id, Branch = "true" });
            d.Edges.Add(new FlowEdge { From = ask.Id, To = no.Id, Branch = "false" });
            d.Edges.Add(new FlowEdge { From = yes.Id, To = end.Id });
            d.Edges.Add(new FlowEdge { From = no.Id, To = end.Id });
            return d;
        }

        [Fact]
        public void SavedDiagramOpensTheSameAndAsFlow()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var d = Sample();
            // PreviewText is set to check that neither saving under either extension nor Clone
            // keeps it.
            d.Nodes[2].PreviewText = "bozza";
            foreach (string name in new[] { "a.drasaza", "a.flow" })
            {
                string path = Path.Combine(folder, name);
                DiagramIO.Save(path, d);
                var back = DiagramIO.Load(path);
                Assert.Equal("Segno", back.Title);
                // Nodes and edges are compared as joined fields in order, so ids, kinds, texts,
                // true labels and branches must all come back in the same sequence.
                Assert.Equal(d.Nodes.Select(n => n.Id + n.Kind + n.Text + n.TrueLabel), back.Nodes.Select(n => n.Id + n.Kind + n.Text + n.TrueLabel));
                Assert.Equal(d.Edges.Select(e => e.From + e.To + e.Branch), back.Edges.Select(e => e.From + e.To + e.Branch));
                Assert.Null(back.Nodes[2].PreviewText);
            }
            Assert.Null(DiagramIO.Clone(d).Nodes[2].PreviewText);
        }

        [Theory]
        [InlineData("version")]
        [InlineData("branch")]
        [InlineData("colour")]
        [InlineData("dangling")]
        public void CheckDocumentRefusesBrokenFiles(string fault)
        {
            var d = Sample();
            if (fault == "version") d.Version = 2;
            if (fault == "branch") d.Edges[0].Branch = "maybe";
            if (fault == "colour") d.Nodes[2].TrueColor = "green";
            if (fault == "dangling") d.Edges[0].To = "nowhere";
            // Each case breaks exactly one rule on an otherwise valid Sample: version 2, an
            // unknown branch name, a colour written as a word, or an arrow to a missing id.
            Assert.Throws<InvalidDataException>(() => DiagramIO.CheckDocument(d));
        }

        [Fact]
        public void ValidatorFindsTheFaultsOfABrokenDiagram()
        {
            var d = Sample();
            // Dropping the false arrow leaves the decision with one branch, and "1 +" is an
            // unfinished expression. The untouched Sample must produce no Error issues.
            d.Edges.RemoveAll(e => e.Branch == "false");
            d.Nodes[3].Text = "1 +";
            var codes = Validator.Validate(d).Select(i => i.Code).ToList();
            Assert.Contains("decision-branches", codes);
            Assert.Contains("syntax", codes);
            Assert.DoesNotContain(Validator.Validate(Sample()), i => i.Severity == Severity.Error);
        }

        [Fact]
        public void InterpreterRunsInputToOutputWithinItsStepLimit()
        {
            var run = new Interpreter(Sample());
            // Step returns false once the run stops, first at the read waiting for input and then
            // at completion.
            while (run.Step()) { }
            Assert.Equal(RuntimeState.WaitingForInput, run.State);
            // An input of 5 makes n > 0 true, so only the positive output runs.
            Assert.True(run.ProvideInput("5"));
            while (run.Step()) { }
            Assert.Equal(RuntimeState.Completed, run.State);
            Assert.Equal(new[] { "positivo" }, run.Output);

            var loop = DiagramIO.CreateBlank();
            var spin = new FlowNode { Kind = NodeKind.Process, Text = "x = 1" };
            var again = new FlowNode { Kind = NodeKind.Decision, Text = "x > 0" };
            loop.Nodes.AddRange(new[] { spin, again });
            // The blank document becomes a loop. The first arrow's old target becomes the
            // decision's false exit, the first arrow now enters spin, and the true exit returns to
            // spin. x is always 1, so x > 0 never fails, and the 50-step limit ends the run in
            // Error.
            loop.Edges.Add(new FlowEdge { From = again.Id, To = loop.Edges[0].To, Branch = "false" });
            loop.Edges[0].To = spin.Id;
            loop.Edges.Add(new FlowEdge { From = spin.Id, To = again.Id });
            loop.Edges.Add(new FlowEdge { From = again.Id, To = spin.Id, Branch = "true" });
            var stuck = new Interpreter(loop, 50);
            while (stuck.Step()) { }
            Assert.Equal(RuntimeState.Error, stuck.State);
            Assert.Contains("Limite di 50", stuck.Error);
        }

        [Theory]
        [InlineData("5", "positivo", true, null)]
        [InlineData("-1", "positivo", false, "Risultato diverso")]
        [InlineData("", "positivo", false, "Manca un input")]
        public void TestSessionComparesOutputs(string input, string expected, bool passed, string title)
        {
            var session = new TestSession(Sample(), input, expected);
            // Tick returns true once the session has finished; -1 takes the "no" branch, and an
            // empty input leaves the read unanswered.
            while (!session.Tick()) { }
            Assert.Equal(passed, session.Result.Passed);
            if (title != null) Assert.Equal(title, session.Result.Title);
        }

        [Fact]
        public void PseudocodeRoundTripsAndReportsTheFaultyLine()
        {
            string text = FlowPseudocode.Encode(Sample());
            var back = FlowPseudocode.Decode(text);
            var test = new TestSession(back, "3", "positivo");
            while (!test.Tick()) { }
            Assert.True(test.Result.Passed, test.Result.Message);
            // A loop whose body ends in a choice that goes back to the loop from both sides nests.
            string nested = FlowPseudocode.Encode(FlowPseudocode.Decode("INIZIO\nLEGGI n\nMENTRE n > 0 FAI\nSE n > 5 ALLORA\nESEGUI n = n - 2\nALTRIMENTI\nESEGUI n = n - 1\nFINE SE\nFINE MENTRE\nFINE"));
            // The inner FINE SE is indented four spaces inside the loop, and FINE MENTRE follows
            // on the next line.
            Assert.Contains("    FINE SE\nFINE MENTRE", nested);
            var error = Assert.ThrowsAny<ArgumentException>(() => FlowPseudocode.Decode("INIZIO\nLEGGI x\nSE x > 0 ALLORA\nSTAMPA x\nFINE"));
            // ThrowsAny accepts any ArgumentException, and IsType then requires the exact
            // ParseError type.
            Assert.IsType<FlowPseudocode.ParseError>(error);
        }

        [Fact]
        public void CommandLineAcceptsOnlyTheAllowedForms()
        {
            // The accepted forms are no arguments, the safe-mode switch, --open with a .flow file,
            // and a link built by ToLink, which also turns on safe mode and carries all six Sample
            // blocks.
            Assert.Null(DocumentLaunch.Parse(new string[0]).Path);
            Assert.True(DocumentLaunch.Parse(new[] { "--avvio-sicuro" }).SafeMode);
            Assert.EndsWith("a.flow", DocumentLaunch.Parse(new[] { "--open", "a.flow" }).Path);
            var link = DocumentLaunch.Parse(new[] { "--open-link", DocumentLaunch.ToLink(Sample()) });
            Assert.True(link.SafeMode);
            Assert.Equal(6, link.Imported.Nodes.Count);
            // Each refused form must throw: a wrong extension, an unknown switch, two bare paths,
            // a web address as a link, and a path starting with two slashes.
            foreach (var bad in new[] { new[] { "--open", "a.txt" }, new[] { "--strano" }, new[] { "a.flow", "b.flow" }, new[] { "--open-link", "http://x" }, new[] { "--open", "//server/a.flow" } })
                Assert.Throws<InvalidDataException>(() => DocumentLaunch.Parse(bad));
        }

        [Fact]
        public void OneIoBlockFollowsItsVerb()
        {
            // Separate is static and shared, so its value is saved here and restored in finally,
            // leaving other tests unaffected.
            bool was = IoInstruction.Separate;
            try
            {
                IoInstruction.Separate = false;
                var node = new FlowNode { Kind = NodeKind.Input, Text = "n" };
                // With Separate off, the editor shows the verb and its operand together, and the
                // same text is not reported as a change.
                Assert.Equal("leggi n", IoInstruction.Editor(node));
                Assert.False(IoInstruction.Changed(node, "leggi n"));
                node.PreviewText = "stampa n * 2";
                // PreviewText alone switches the visual kind and the displayed text to Output
                // before anything is applied.
                Assert.Equal(NodeKind.Output, IoInstruction.VisualKind(node));
                Assert.Equal("stampa n * 2", IoInstruction.Display(node));
                // Apply turns the block into an Output and keeps only the text after the verb.
                IoInstruction.Apply(node, "stampa n * 2");
                Assert.Equal(NodeKind.Output, node.Kind);
                Assert.Equal("n * 2", node.Text);
                IoInstruction.Separate = true;
                Assert.Equal("n * 2", IoInstruction.Editor(node));
                // With Separate on, the editor shows only the operand, and Apply keeps the kind
                // while storing "leggi n" literally.
                IoInstruction.Apply(node, "leggi n");
                Assert.Equal(NodeKind.Output, node.Kind);
                Assert.Equal("leggi n", node.Text);
            }
            finally { IoInstruction.Separate = was; }
        }

        [Fact]
        public void RenameVariableRewritesItsUsesAndRefusesAMerge()
        {
            var d = Sample();
            // The count of 2 is the rewritten uses: the read of n and the condition n > 0.
            Assert.Equal(2, TutorVariables.Rename(d, "n", "numero"));
            Assert.Equal("numero > 0", d.Nodes[2].Text);
            Assert.Contains("numero", TutorVariables.Names(d));
            d.Nodes[3].Text = "altro";
            // Nodes[3] now uses altro, so renaming numero to altro would merge two variables and
            // throws FlowException.
            Assert.Throws<FlowException>(() => TutorVariables.Rename(d, "numero", "altro"));
        }
    }
}
