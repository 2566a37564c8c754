/*
 * Builds five sample flowcharts as Diagram objects from positioned FlowNode blocks joined by
 * FlowEdge arrows, all added through the Node and Edge helpers. All() calls every builder each
 * time, so each caller gets new Diagram instances it can edit without touching another's. Named
 * searches that list by title, ignoring case. Decision blocks leave by edges labelled "true" and
 * "false"; every other link uses "next".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Drasaza
{
	/// <summary>Registry of ready-made algorithm cases.</summary>
	public static class Examples
	{
		public static List<Diagram> All()
		{
			// The list order sets the order callers see, and Named returns the first title that
			// matches.
			return new List<Diagram> { Sum(), Parity(), Countdown(), Maximum(), MissingBranch() };
		}

		public static Diagram Named(string name)
		{
			// Every lookup rebuilds all five diagrams before it searches, so the result is never
			// shared with an earlier call.
			var found = All().FirstOrDefault(d => string.Equals(d.Title, name, StringComparison.OrdinalIgnoreCase));
			// A name that matches no title, null included, ends here with an ArgumentException
			// rather than a null result.
			if (found == null) throw new ArgumentException("Esempio non trovato: " + name);
			return found;
		}

		/// <summary>Add a block horizontally centred on the supplied grid column.</summary>
		private static FlowNode Node(Diagram d, string id, NodeKind kind, string text, float x, float y, string prompt = "")
		{
			// Start and End are 164 wide, Decision 232 and Process 212; every other kind, such as
			// Input and Output, falls through to 226.
			float shapeWidth = kind == NodeKind.Start || kind == NodeKind.End ? 164 : kind == NodeKind.Decision ? 232 : kind == NodeKind.Process ? 212 : 226;
			// The shape is centred on x + 116, the middle of a 232-wide column; a Start at x = 350
			// gets X = 350 + 116 - 82 = 384, while a Decision at 350 keeps X = 350.
			var node = new FlowNode { Id = id, Kind = kind, Text = text, Prompt = prompt, X = x + 116 - shapeWidth / 2f, Y = y };
			d.Nodes.Add(node);
			return node;
		}

		private static void Edge(Diagram d, string from, string to, string branch = "next")
		{
			// The id joins source, branch and target, for example "check_true_even", so two edges
			// with the same ends and branch would get the same id.
			d.Edges.Add(new FlowEdge { Id = from + "_" + branch + "_" + to, From = from, To = to, Branch = branch });
		}

		public static Diagram Sum()
		{
			var d = new Diagram { Title = "Somma di due numeri" };
			Node(d, "start", NodeKind.Start, "Inizio", 350, 45);
			Node(d, "input_a", NodeKind.Input, "a", 350, 175, "Inserisci il primo numero");
			Node(d, "input_b", NodeKind.Input, "b", 350, 305, "Inserisci il secondo numero");
			Node(d, "sum", NodeKind.Process, "somma = a + b", 350, 435);
			Node(d, "output", NodeKind.Output, "\"Somma: \" + somma", 350, 565);
			Node(d, "end", NodeKind.End, "Fine", 350, 695);
			Edge(d, "start", "input_a", "next"); Edge(d, "input_a", "input_b", "next");
			Edge(d, "input_b", "sum", "next"); Edge(d, "sum", "output", "next"); Edge(d, "output", "end", "next");
			return d;
		}

		public static Diagram Parity()
		{
			var d = new Diagram { Title = "Pari o dispari" };
			Node(d, "start", NodeKind.Start, "Inizio", 350, 45);
			Node(d, "input", NodeKind.Input, "numero", 350, 175, "Inserisci un numero intero");
			Node(d, "check", NodeKind.Decision, "numero % 2 = 0", 350, 325);
			// In each sample with a decision, the true branch is placed in the left column and the
			// false branch in the right.
			Node(d, "even", NodeKind.Output, "\"Pari\"", 90, 495);
			Node(d, "odd", NodeKind.Output, "\"Dispari\"", 610, 495);
			Node(d, "end", NodeKind.End, "Fine", 350, 665);
			Edge(d, "start", "input", "next"); Edge(d, "input", "check", "next");
			Edge(d, "check", "even", "true"); Edge(d, "check", "odd", "false");
			Edge(d, "even", "end", "next"); Edge(d, "odd", "end", "next");
			return d;
		}

		public static Diagram Countdown()
		{
			var d = new Diagram { Title = "Conto alla rovescia" };
			Node(d, "start", NodeKind.Start, "Inizio", 350, 45);
			Node(d, "input", NodeKind.Input, "n", 350, 175, "Da quale numero intero vuoi partire?");
			Node(d, "check", NodeKind.Decision, "n > 0", 350, 325);
			Node(d, "count", NodeKind.Output, "n", 80, 485);
			Node(d, "decrement", NodeKind.Process, "n = n - 1", 80, 625);
			Node(d, "go", NodeKind.Output, "\"Via!\"", 610, 485);
			Node(d, "end", NodeKind.End, "Fine", 610, 625);
			Edge(d, "start", "input", "next"); Edge(d, "input", "check", "next");
			Edge(d, "check", "count", "true"); Edge(d, "check", "go", "false");
			// The edge from decrement back to check closes the loop, so only the false branch
			// through "go" reaches the end block.
			Edge(d, "count", "decrement", "next"); Edge(d, "decrement", "check", "next");
			Edge(d, "go", "end", "next");
			return d;
		}

		public static Diagram Maximum()
		{
			var d = new Diagram { Title = "Maggiore tra due numeri" };
			Node(d, "start", NodeKind.Start, "Inizio", 350, 45);
			Node(d, "input_a", NodeKind.Input, "a", 350, 175, "Inserisci il primo numero");
			Node(d, "input_b", NodeKind.Input, "b", 350, 305, "Inserisci il secondo numero");
			// Equal values satisfy a >= b, so a tie follows the true branch to a_greater.
			Node(d, "check", NodeKind.Decision, "a >= b", 350, 455);
			Node(d, "a_greater", NodeKind.Output, "\"Maggiore: \" + a", 90, 625);
			Node(d, "b_greater", NodeKind.Output, "\"Maggiore: \" + b", 610, 625);
			Node(d, "end", NodeKind.End, "Fine", 350, 795);
			Edge(d, "start", "input_a", "next"); Edge(d, "input_a", "input_b", "next");
			Edge(d, "input_b", "check", "next");
			Edge(d, "check", "a_greater", "true"); Edge(d, "check", "b_greater", "false");
			Edge(d, "a_greater", "end", "next"); Edge(d, "b_greater", "end", "next");
			return d;
		}

		/// <summary>Example with an intentionally removed branch for an exercise.</summary>
		public static Diagram MissingBranch()
		{
			var d = new Diagram { Title = "Esercizio: trova l'errore" };
			Node(d, "start", NodeKind.Start, "Inizio", 350, 45);
			Node(d, "input", NodeKind.Input, "eta", 350, 175, "Quanti anni hai?");
			Node(d, "check", NodeKind.Decision, "eta >= 18", 350, 325);
			Node(d, "adult", NodeKind.Output, "\"Maggiorenne\"", 90, 495);
			Node(d, "minor", NodeKind.Output, "\"Minorenne\"", 610, 495);
			Node(d, "end", NodeKind.End, "Fine", 350, 665);
			Edge(d, "start", "input", "next"); Edge(d, "input", "check", "next");
			Edge(d, "check", "adult", "true");
			// Missing on purpose: check/false.
			Edge(d, "adult", "end", "next");
			// Minor keeps its outgoing edge, but no edge leads into it, so it cannot be reached
			// from start.
			Edge(d, "minor", "end", "next");
			return d;
		}
	}
}
