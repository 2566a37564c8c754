/*
 * Grades a learner's flowchart against lessons loaded from embedded JSON, and offers editing
 * helpers that follow each lesson's parts and steps. Insert, Connect and RecoverStep change or
 * re-check the Diagram passed in. CheckStep grades one step and hands over to Check once every
 * step is done. Check runs shape checks, validator errors, required skills and then every trial
 * through Execute, which drives an Interpreter, feeds trial inputs, compares outputs and picks a
 * node to blame. Failures come back as TutorFeedback built by No, with the executed node set and a
 * short trace attached by WithEvidence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using System.Reflection;

namespace Drasaza
{
    /// <summary>
    /// Holds no mutable state of its own apart from the lesson data read once during type
    /// initialization, so every edit or check acts only on the Diagram argument it receives.
    /// </summary>
    internal static class Tutor
    {
        /// <summary>
        /// Action codes matched against each lesson step's action. CheckStep has no branch of its
        /// own for Write, so a Write step goes through the shape, validation and execution checks
        /// further down.
        /// </summary>
        internal const int Add = 0, Write = 1, ConnectAction = 2, Value = 3;

        /// <summary>
        /// The manifest name is built as "Drasaza.Tutor." + resource + ".json", so "curriculum"
        /// looks for Drasaza.Tutor.curriculum.json. The stream is disposed by the using block after
        /// deserialization, whether or not ReadObject succeeds.
        /// </summary>
        private static T Read<T>(string resource)
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Drasaza.Tutor." + resource + ".json"))
            {
                if (stream == null) throw new InvalidDataException("Manca il contenuto del percorso: " + resource);
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
        }

        /// <summary>
        /// Static initializers run in text order, Lessons before Guide. A missing or unreadable
        /// resource therefore surfaces as a TypeInitializationException on first use of Tutor, not
        /// at the caller.
        /// </summary>
        internal static readonly TutorLesson[] Lessons = Read<TutorLesson[]>("curriculum");
        internal static readonly TutorGuide Guide = Read<TutorGuide>("guide");
        /// <summary>
        /// Six display titles, kept in this order.
        /// </summary>
        internal static readonly string[] Units = {
            "Il foglio ti risponde",
            "Memoria e dati",
            "Calcola con i numeri",
            "Fai domande chiare",
            "Scegli e ripeti",
            "Metti insieme i blocchi"
        };

        /// <summary>
        /// Pass is left at its default false, so any result built here counts as a failure; node,
        /// when given, is the id the caller highlights.
        /// </summary>
        internal static TutorFeedback No(string code, string title, string why, string fix, string node = null)
        {
            return new TutorFeedback { Code = code, Title = title, Why = why, Fix = fix, NodeId = node };
        }
        /// <summary>
        /// Success results always carry Code "ok" and an empty Fix, so callers can append to Fix
        /// without a null check.
        /// </summary>
        internal static TutorFeedback Yes(string title, string why)
        {
            return new TutorFeedback { Pass = true, Code = "ok", Title = title, Why = why, Fix = "" };
        }
        /// <summary>
        /// Returns null for an unknown id; with duplicate ids the first lesson wins.
        /// </summary>
        internal static TutorLesson Lesson(string id) { return Lessons.FirstOrDefault(l => l.id == id); }
        internal static FlowNode Find(Diagram d, string id) { return d.Nodes.FirstOrDefault(n => n.Id == id); }
        /// <summary>
        /// Connect keeps at most one edge per source and branch, which is why the first match is
        /// enough here.
        /// </summary>
        internal static FlowEdge Outgoing(Diagram d, string id, string branch)
        {
            return d.Edges.FirstOrDefault(e => e.From == id && e.Branch == branch);
        }
        /// <summary>
        /// Anything that is neither numeric nor a string is reported as the boolean type name,
        /// including null.
        /// </summary>
        internal static string Type(object value)
        {
            if (Values.Numeric(value)) return "numero";
            return value is string ? "testo" : "vero/falso";
        }
        /// <summary>
        /// Trial outputs are stored as expression text and evaluated with an empty case-insensitive
        /// scope, so they must be literals: a quoted text becomes a string and 5 becomes a number.
        /// </summary>
        internal static object Literal(string text)
        {
            return ExpressionLanguage.Evaluate(text, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase));
        }
        /// <summary>
        /// The types must agree first, so the number 5 and the text "5" never match. Numbers use a
        /// relative tolerance of 1e-10 times max(1, |b|): for b = 1000 that allows 1e-7, for b =
        /// 0.5 it allows 1e-10. Other values use object.Equals, so strings compare exactly,
        /// including case.
        /// </summary>
        internal static bool Same(object a, object b)
        {
            if (Type(a) != Type(b)) return false;
            if (Values.Numeric(a)) return Math.Abs(Values.Number(a) - Values.Number(b)) <= 1e-10 * Math.Max(1, Math.Abs(Values.Number(b)));
            return object.Equals(a, b);
        }
        internal static bool FreeMessage(TutorLesson lesson)
        {
            return lesson != null && lesson.assessment == "message";
        }
        internal static bool LabelOutput(TutorLesson lesson)
        {
            return lesson != null && lesson.assessment == "labels";
        }
        /// <summary>
        /// The order matters. A free-message lesson accepts any non-blank string whatever is
        /// expected. A label lesson compares loosely only when both sides are strings. Everything
        /// else falls through to the typed comparison in Same.
        /// </summary>
        internal static bool Matches(TutorLesson lesson, object actual, object expected)
        {
            if (FreeMessage(lesson)) return actual is string && !string.IsNullOrWhiteSpace((string)actual);
            if (LabelOutput(lesson) && actual is string && expected is string) return SameLabel(actual, expected);
            return Same(actual, expected);
        }
        internal static string Criteria(TutorLesson lesson)
        {
            // Appends the trial count as a second line; with 3 trials the text ends in "3.".
            return lesson.criteria + "\nProve previste: " + lesson.trials.Length + '.';
        }
        internal static void Arrange(Diagram d) { FlowLayout.Arrange(d); }
        /// <summary>
        /// Only ids declared as parts of the lesson can be placed. The call refuses duplicates and
        /// stops at DiagramIO.MaxNodes. Start and End get fixed captions and every other kind
        /// starts empty for the learner to fill in. In guided lessons, any lesson edge touching the
        /// new node is added once both ends exist and the source's branch is still free, so parts
        /// can be inserted in any order without replacing arrows the learner drew.
        /// </summary>
        internal static bool Insert(TutorLesson lesson, Diagram d, string target, NodeKind kind)
        {
            var part = lesson.Part(target);
            if (part == null || Find(d, target) != null || d.Nodes.Count >= DiagramIO.MaxNodes) return false;
            d.Nodes.Add(new FlowNode { Id = target, Kind = kind, Text = kind == NodeKind.Start ? "Inizio" : kind == NodeKind.End ? "Fine" : ""});
            if (lesson.guided)
                foreach (var link in lesson.edges.Where(e => e.a == target || e.b == target))
                    if (Find(d, link.a) != null && Find(d, link.b) != null && Outgoing(d, link.a, link.branch) == null)
                        d.Edges.Add(new FlowEdge { From = link.a, To = link.b, Branch = link.branch });
            // Layout is recomputed after every successful insert, including the auto-added edges.
            Arrange(d); return true;
        }
        /// <summary>
        /// Rejects missing nodes, self-loops, edges leaving End and edges entering Start.
        /// </summary>
        internal static bool Connect(Diagram d, string from, string branch, string to)
        {
            var a = Find(d, from); var b = Find(d, to);
            if (a == null || b == null || ReferenceEquals(a, b) || a.Kind == NodeKind.End || b.Kind == NodeKind.Start) return false;
            // A Decision must use "true" or "false" as its branch, and every other kind must use
            // "next"; any other label is refused.
            if (a.Kind == NodeKind.Decision && branch != "true" && branch != "false") return false;
            if (a.Kind != NodeKind.Decision && branch != "next") return false;
            var old = Outgoing(d, from, branch);
            // Returning false for an identical edge lets the caller tell a no-op from a real
            // change.
            if (old != null && old.To == to) return false;
            // An existing arrow on the same branch is replaced, not duplicated, which keeps the
            // one-edge-per-branch rule Outgoing relies on.
            if (old != null) d.Edges.Remove(old);
            d.Edges.Add(new FlowEdge { From = from, To = to, Branch = branch });
            return true;
        }
        internal static int RecoverStep(TutorLesson lesson, int requested, Diagram d)
        {
            // The request is clamped into [0, steps.Length]: -2 becomes 0, and 99 with 5 steps
            // becomes 5.
            int confirmed = Math.Max(0, Math.Min(requested, lesson.steps.Length));
            // Each step up to the requested index is re-checked against the current diagram, and
            // the index of the first one no longer satisfied is returned. A request of 4 returns 2
            // when step 2's node was deleted. Value steps are not re-checked here.
            for (int i = 0; i < confirmed; i++)
            {
                var step = lesson.steps[i];
                var actual = Find(d, step.node);
                var expected = lesson.Part(step.node);
                // An Add step counts only if the node exists with the kind declared by the lesson
                // part.
                if (step.action == Add && (actual == null || actual.Kind != (NodeKind)expected.kind)) return i;
                // A Write step only needs non-blank text here; whether the text is right is judged
                // by CheckStep.
                if (step.action == Write && (actual == null || string.IsNullOrWhiteSpace(actual.Text))) return i;
                if (step.action == ConnectAction)
                {
                    var edge = Outgoing(d, step.a, step.branch);
                    if (edge == null || edge.To != step.b) return i;
                }
            }
            return confirmed;
        }

        /// <summary>
        /// Parses the raw text first; a parse error becomes runtime feedback with no node, even
        /// without a lesson. With a null lesson, a successful parse returns null.
        /// </summary>
        internal static TutorFeedback InputRule(TutorLesson lesson, string variable, string raw)
        {
            object value;
            try { value = Values.Input(raw); }
            catch (FlowException ex) { return TutorDiagnostics.Runtime(ex.Message, null); }
            if (lesson == null) return null;
            foreach (var rule in lesson.variables)
            {
                // Rules are pipe-separated: field 0 is the variable name, compared without case,
                // and field 2 is the contract. Rules with fewer than three fields are skipped.
                var parts = rule.Split('|');
                if (parts.Length < 3 || !string.Equals(parts[0], variable, StringComparison.OrdinalIgnoreCase))
                    continue;
                // The checks run in order and the first violation wins. With contract "numero
                // intero non negativo", a text input fails the number check; 2.5, if read as a
                // number, fails the integer check; -3 passes the integer check and fails the
                // non-negative one.
                var contract = parts[2];
                if (contract.StartsWith("numero") && !Values.Numeric(value))
                    return No("input-type", "Questo esercizio chiede un numero",
                              "Il dato inserito viene letto come " + Type(value) + ", non come numero.",
                              "Scrivi un valore come 5, senza nome della variabile, operazioni o virgolette.");
                if (contract == "testo" && !(value is string))
                    return No("input-type", "Qui proviamo un testo",
                              "Il dato inserito viene riconosciuto come " + Type(value) + ".",
                              "Per questo esempio scrivi un nome come Ada, senza virgolette.");
                if (Values.Numeric(value) && contract.Contains("intero") && Values.Number(value) != Math.Floor(Values.Number(value)))
                    return No("input-integer", "Serve un intero", "Un intero non ha una parte decimale. La missione è definita per gli interi.", "Prova 0, 1, 2, 3 o gli altri interi consentiti dalla missione.");
                if (Values.Numeric(value) && contract.Contains("non negativo") && Values.Number(value) < 0)
                    return No("input-range", "Qui il valore parte da zero", "La missione richiede un valore non negativo: zero o maggiore.", "Scegli 0 oppure un numero positivo, come 3.");
            }
            return null;
        }

        internal static TutorFeedback CheckStep(TutorLesson lesson, int index, Diagram source, string runtimeValue)
        {
            // Past the last step there is nothing left to grade step by step, so the whole diagram
            // is checked.
            if (index >= lesson.steps.Length) return Check(lesson, source);
            var step = lesson.steps[index];
            var part = lesson.Part(step.node);
            var node = Find(source, step.node);
            // A Value step first applies the input rules for the variable named by the part's
            // answer, then runs one trial. The trial feeds the typed value and expects the diagram
            // to output that same value.
            if (step.action == Value)
            {
                var inputRule = InputRule(lesson, part == null ? "" : part.answer, runtimeValue);
                if (inputRule != null) { inputRule.NodeId = step.node; return inputRule; }
                var value = Values.Input(runtimeValue);
                // Strings are escaped and quoted so that Literal reads them back as the same
                // string: Ada becomes "Ada" with its quotes, and a backslash is doubled.
                var serialized = value is string
                    ? "\"" + ((string)value).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""
                    : ValueFormatter.Format(value);
                // Runs as trial 1 of 1 with no passes so far, and with no lesson, so the typed
                // comparison applies.
                return Execute(source, new TutorTrial { inputs = new[] { runtimeValue }, outputs = new[] { serialized } }, 0, 1);
            }
            // Connection steps check only the arrow, so they pass even if the step's own node id
            // is absent.
            if (step.action == ConnectAction)
            {
                var edge = Outgoing(source, step.a, step.branch);
                if (edge == null || edge.To != step.b)
                    return No("connection", "Manca questa freccia", "Le caselle vicine non sono automaticamente collegate.", step.instruction, step.a);
                return Yes("Freccia collegata", "Il percorso va dal blocco di partenza all'arrivo scelto.");
            }
            if (node == null) return No("missing-block", "Aggiungi il blocco", "Questo passaggio deve esistere nel tuo diagramma.", step.instruction, step.node);
            // A null part also lands here; the kind names in the message tell the learner which
            // block type the step needs.
            if (part == null || (NodeKind)part.kind != node.Kind) return No("block-kind", "Questo blocco ha un altro compito", "Hai scelto " + Ui.KindName(node.Kind) + "; per questo passo serve " + Ui.KindName((NodeKind)part.kind) + ".", step.instruction, node.Id);
            if (step.action == Add)
            {
                return Yes("Blocco aggiunto",
                           lesson.guided
                               ? "La guida lo ha agganciato al punto indicato. Il contenuto lo scriverai tu nel passo successivo."
                               : "Ora puoi scrivere il contenuto e collegare le frecce richieste.");
            }
            // From here on the step asks for written content, so malformed text in the node is
            // reported before anything is run.
            var userIssue = TutorDiagnostics.ShapeProblem(node);
            if (userIssue != null) return userIssue;
            // An Input node is judged only by its shape, because its text is the variable name and
            // any valid name is accepted.
            if (node.Kind == NodeKind.Input)
            {
                return Yes("Nome valido", "Il blocco conserverà il dato in " + node.Text.Trim() + ". Usa lo stesso nome nelle caselle che leggono questo dato. Rinomina variabile aggiorna gli usi senza modificare i messaggi.");
            }
            // If the learner's whole diagram already has no validator errors and passes every
            // trial, it is accepted as it is, even when it differs from the reference.
            var issues = Validator.Validate(source);
            if (!issues.Any(i => i.Severity == Severity.Error) && Check(lesson, source).Pass)
                return Yes("Il tuo percorso funziona", "Ho eseguito il tuo foglio così com'è su "
                                                     + lesson.trials.Length + " casi. Questo controllo non richiede che tu copi il mio esempio.");
            // Otherwise the learner's single box is tested inside the reference solution, with
            // variables renamed to the learner's names, so unfinished boxes elsewhere do not mask
            // its correctness.
            var context = StatementContext(lesson, source, node);
            var result = Check(lesson, context);
            if (result.Pass)
                return Yes("Istruzione verificata", "Ho provato la tua casella nel resto dell'esempio già pronto, usando "
                                               + lesson.trials.Length + " dati di prova. Non ho completato le altre caselle sul tuo foglio. La prova finale eseguirà tutto il tuo flowchart.");
            // Failure details are rewritten to point at the learner's node and to say they came
            // from the prepared context, with the step hint placed before the existing Fix.
            result.NodeId = node.Id;
            result.Why = "Controllo della tua casella nel contesto preparato dell'esempio.\n" + result.Why;
            if (result.Trace != null)
                result.Trace = result.Trace.Replace("del tuo diagramma", "dell'esempio con la tua casella");
            result.Fix = step.hint + "\n" + result.Fix;
            return result;
        }

        internal static TutorFeedback Check(TutorLesson lesson, Diagram source)
        {
            // Checks run in a fixed order and stop at the first problem: node shapes, then
            // validator errors, then required skills, and only then the trials.
            foreach (var node in source.Nodes)
            {
                var issue = TutorDiagnostics.ShapeProblem(node);
                if (issue != null) return issue;
            }
            foreach (var validation in Validator.Validate(source).Where(i => i.Severity == Severity.Error))
                return TutorDiagnostics.Issue(validation);
            var skillIssue = CheckSkills(lesson, source);
            if (skillIssue != null) return skillIssue;
            var passed = 0;
            TutorFeedback firstFailure = null;
            // Every trial runs even after one fails, so the pass count is complete; only the first
            // failure is kept and reported.
            foreach (var trial in lesson.trials)
            {
                // passed is the number of earlier trials that succeeded, passed into Execute so
                // intermediate feedback shows a running count.
                var result = Execute(source, trial, passed, lesson.trials.Length, lesson);
                if (!result.Pass)
                {
                    if (firstFailure == null) firstFailure = result;
                }
                else passed++;
            }
            if (firstFailure != null)
            {
                firstFailure.Passed = passed;
                firstFailure.Total = lesson.trials.Length;
                firstFailure.Why = passed + " prove superate su " + lesson.trials.Length
                                   + ". Il foglio e i passi completati restano al loro posto.\n\n"
                                   + "Un caso da correggere:\n" + firstFailure.Why;
                // Only nodes the failing trial actually visited, recorded by WithEvidence, are
                // checked for misconception advice, and each non-empty piece of advice is appended
                // to Fix.
                foreach (var suspect in source.Nodes.Where(n => firstFailure.Executed != null && firstFailure.Executed.Contains(n.Id)))
                {
                    var advice = TutorDiagnostics.Misconception(lesson, suspect);
                    if (advice.Length > 0) firstFailure.Fix += "\n\nRegola da rileggere in «" + suspect.Text + "»: " + advice;
                }
                return firstFailure;
            }
            return new TutorFeedback { Pass = true, Code = "complete", Title = "Flowchart completato",
                Why = passed + " casi superati sul tuo diagramma. Hai costruito un percorso eseguibile.",
                Fix = "Puoi provare altri valori con Prova passo passo.", Passed = passed, Total = lesson.trials.Length };
        }

        private static Diagram StatementContext(TutorLesson lesson, Diagram actual, FlowNode submitted)
        {
            // Starts from the lesson's reference solution and builds a map from reference variable
            // names to the learner's names, taken from matching nodes of the same kind.
            var context = lesson.Solution();
            var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in lesson.nodes)
            {
                var reference = Find(context, part.id);
                var learner = Find(actual, part.id);
                if (learner == null || learner.Kind != reference.Kind) continue;
                try
                {
                    var expected = Compiler.Block(reference);
                    var written = Compiler.Block(learner);
                    // Input nodes pair their variables directly. Process nodes pair distinct
                    // assigned names by position, only when both sides assign the same number of
                    // names: reference n, s paired with learner numero, somma maps n to numero and
                    // s to somma.
                    if (learner.Kind == NodeKind.Input)
                        names[expected.InputVariable] = written.InputVariable;
                    else if (learner.Kind == NodeKind.Process)
                    {
                        var expectedNames = expected.Assignments.Select(x => x.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                        var writtenNames = written.Assignments.Select(x => x.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                        if (expectedNames.Length == writtenNames.Length)
                            for (int i = 0; i < expectedNames.Length; i++) names[expectedNames[i]] = writtenNames[i];
                    }
                }
                catch (FlowException) { }
            }
            // Start and End captions are left untouched, since they hold no expressions.
            foreach (var node in context.Nodes.Where(n => n.Kind != NodeKind.Start && n.Kind != NodeKind.End))
                node.Text = TutorVariables.Rewrite(node.Text, names);
            // The submitted text is put in after the renaming, so the learner's own box is never
            // rewritten.
            Find(context, submitted.Id).Text = submitted.Text;
            return context;
        }

        internal static string CanonicalInput(TutorLesson lesson, Diagram document, string variable)
        {
            // Maps a variable name the learner typed back to the lesson's name, using the lesson
            // part whose id matches the learner's Input node with that text.
            if (lesson == null) return variable;
            var actual = document.Nodes.FirstOrDefault(n => n.Kind == NodeKind.Input && string.Equals(n.Text.Trim(), variable, StringComparison.OrdinalIgnoreCase));
            var expected = actual == null ? null : lesson.Part(actual.Id);
            if (expected != null) return expected.answer;

            // As a fallback, a lesson with exactly one Input part maps any name to that part's
            // answer; otherwise the name is returned unchanged.
            var inputs = lesson.nodes.Where(n => n.kind == (int)NodeKind.Input).ToArray();
            return inputs.Length == 1 ? inputs[0].answer : variable;
        }

        private static TutorFeedback CheckSkills(TutorLesson lesson, Diagram document)
        {
            // Breadth-first search from every Start node over all edges. Skills are counted only
            // on reachable nodes, so a disconnected block does not satisfy a goal.
            var reached = new HashSet<string>(); var queue = new Queue<string>();
            foreach (var start in document.Nodes.Where(n => n.Kind == NodeKind.Start)) { reached.Add(start.Id); queue.Enqueue(start.Id); }
            while (queue.Count > 0)
            {
                var id = queue.Dequeue();
                foreach (var e in document.Edges.Where(e => e.From == id))
                    if (reached.Add(e.To)) queue.Enqueue(e.To);
            }
            var active = document.Nodes.Where(n => reached.Contains(n.Id)).ToList();
            foreach (var skill in lesson.skills ?? new string[0])
            {
                // found starts false and only known skill names set it, so an unrecognised skill
                // in the lesson data always fails and is shown under its raw name.
                bool found = false; string name = skill;
                if (skill == "input") { found = active.Any(n => n.Kind == NodeKind.Input); name = "leggere i dati con Input"; }
                if (skill == "output") { found = active.Any(n => n.Kind == NodeKind.Output); name = "mostrare un risultato con Output"; }
                if (skill == "decision") { found = active.Any(n => n.Kind == NodeKind.Decision); name = "scegliere il percorso con Decisione"; }
                if (skill == "assignment") { found = active.Any(n => n.Kind == NodeKind.Process && Compiler.Block(n).Assignments.Count > 0); name = "conservare un calcolo in una variabile"; }
                if (skill == "variable-output") { found = active.Any(n => n.Kind == NodeKind.Output && ExpressionLanguage.GetVariables(n.Text).Count > 0); name = "leggere una variabile nell'Output"; }
                // String literals are removed before matching, so a message that mentions abs(
                // does not count as using a function.
                if (skill == "function") { found = active.Any(n => Regex.IsMatch(TutorDiagnostics.WithoutStrings(n.Text), @"\b(abs|sqrt|min|max|floor|round|len)\s*\(", RegexOptions.IgnoreCase)); name = "usare una funzione disponibile"; }
                // Kahn's algorithm counts nodes that can be removed in topological order; any node
                // left unremoved means a reachable cycle. For Start→A→B→A, A has in-degree 2,
                // processing Start lowers it to 1, and the loop stops with done = 1 < 3.
                if (skill == "cycle") {
                    // Kahn's algorithm over the reachable control graph.
                    var degree = active.ToDictionary(n => n.Id, n => 0);
                    // Only edges whose ends are both reachable count toward in-degrees, so loops
                    // in unreachable parts are ignored.
                    foreach (var e in document.Edges.Where(e => reached.Contains(e.From) && reached.Contains(e.To))) degree[e.To]++;
                    var q = new Queue<string>(degree.Where(p => p.Value == 0).Select(p => p.Key)); int done = 0;
                    while (q.Count > 0) { var id = q.Dequeue(); done++; foreach (var e in document.Edges.Where(e => e.From == id && degree.ContainsKey(e.To))) if (--degree[e.To] == 0) q.Enqueue(e.To); }
                    found = done < active.Count; name = "costruire una ripetizione con un ciclo raggiungibile da Inizio";
                }
                // Reports only the first missing skill, in the order the lesson lists them.
                if (!found) return No("learning-goal", "Manca una parte dell'obiettivo", "Questa lezione chiede anche di " + name + ".", "Puoi scegliere nomi, formule e disposizione diversi, ma usa la competenza indicata nella missione.");
            }
            return null;
        }

        internal static TutorFeedback Execute(Diagram source, TutorTrial trial, int passed, int total, TutorLesson lesson = null)
        {
            // A fresh interpreter for each trial, so no variables carry over between trials.
            var interpreter = new Interpreter(source, 2000);
            var outputs = new List<object>();
            // Index of the next trial input to feed; the inputs are consumed strictly in order.
            int input = 0;
            var emitted = new List<string>();
            // The learner's own textual path lets the tutor explain what was
            // actually executed, not merely point to an abstract class of error.
            var trace = new Queue<string>(); var visited = new HashSet<string>();
            // Maps each variable to the id of the last node that defined it, used to blame a wrong
            // output on the node that wrote the value it read.
            var definitions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string lastDecision = null, responsible = null, firstBad = null;
            IDictionary<string, object> badScope = null;
            while (interpreter.State != RuntimeState.Completed && interpreter.State != RuntimeState.Error)
            {
                var current = Find(source, interpreter.CurrentNodeId);
                var traceName = current == null ? "" : Ui.KindName(current.Kind) + " «" + Snippet(current.Text) + "»";
                if (interpreter.State == RuntimeState.WaitingForInput)
                {
                    // Asking for more inputs than the trial provides ends the trial at once, which
                    // also stops a loop that keeps reading.
                    if (input >= trial.inputs.Length)
                        return WithEvidence(No("extra-input", "Chiedi un dato di troppo", Context(trial),
                                               "Controlla quanti Input vengono attraversati, anche nei cicli.", interpreter.CurrentNodeId),
                                            trace, visited, passed, total);
                    interpreter.ProvideInput(trial.inputs[input++]);
                }
                else
                {
                    // Output values are evaluated here, before Step, to capture and compare the
                    // value. An evaluation error is ignored at this point, and the interpreter's
                    // own Step decides what happens.
                    if (current != null && current.Kind == NodeKind.Output)
                        try {
                            var value = ExpressionLanguage.Evaluate(current.Text, interpreter.Variables);
                            var index = outputs.Count;
                            // Only the first mismatch is analysed; a copy of the variables at that
                            // moment is kept for the explanation.
                            if (firstBad == null)
                            {
                                // An output past the expected count also counts as a mismatch.
                                if (index >= trial.outputs.Length || !Matches(lesson, value, Literal(trial.outputs[index])))
                                {
                                    firstBad = current.Id; responsible = current.Id;
                                    badScope = new Dictionary<string, object>(interpreter.Variables, StringComparer.OrdinalIgnoreCase);
                                    // Blame moves to the node that last wrote the first variable
                                    // in the output text that has a recorded writer.
                                    foreach (var name in ExpressionLanguage.GetVariables(current.Text))
                                    {
                                        string writer;
                                        if (definitions.TryGetValue(name, out writer))
                                        { responsible = writer; break; }
                                    }
                                    // If the learner did not use a variable, connect
                                    // the displayed label back to the nearest decision.
                                    if (responsible == current.Id && lastDecision != null &&
                                        LabelOutput(lesson) && value is string &&
                                        lesson.trials.SelectMany(t => t.outputs).Any(t => SameLabel(value, Literal(t))))
                                        responsible = lastDecision;
                                }
                            }
                            outputs.Add(value);
                            emitted.Add(current.Id);
                        }
                        catch (FlowException) { }
                    interpreter.Step();
                }
                if (current != null) visited.Add(current.Id);
                // Definitions and the last decision are recorded only after the node ran without
                // error and is not waiting for input.
                if (current != null && interpreter.State != RuntimeState.Error && interpreter.State != RuntimeState.WaitingForInput)
                {
                    if (current.Kind == NodeKind.Process || current.Kind == NodeKind.Input)
                        foreach (var name in Compiler.Block(current).Definitions()) definitions[name] = current.Id;
                    else if (current.Kind == NodeKind.Decision)
                        lastDecision = current.Id;
                }
                // Keeps only the latest 12 trace lines; nothing is added while the interpreter is
                // waiting for input.
                if (interpreter.State != RuntimeState.WaitingForInput) { trace.Enqueue(traceName + " → " + Snippet(interpreter.LastMessage)); if (trace.Count > 12) trace.Dequeue(); }
            }
            if (interpreter.State == RuntimeState.Error)
            {
                var error = TutorDiagnostics.Runtime(interpreter.Error, interpreter.CurrentNodeId);
                error.Why = Context(trial) + "\n" + error.Why;
                return WithEvidence(error, trace, visited, passed, total);
            }
            // Reaching the end with trial inputs left unread is a separate failure, checked before
            // the outputs are compared.
            if (input != trial.inputs.Length)
                return WithEvidence(No("missing-input", "Un dato non viene letto", Context(trial),
                                       "Attraversa tutti gli Input richiesti, nello stesso ordine.", null), trace, visited, passed, total);
            // The outputs must match in both count and order.
            bool same = outputs.Count == trial.outputs.Length;
            for (int i = 0; same && i < outputs.Count; i++)
                if (!Matches(lesson, outputs[i], Literal(trial.outputs[i]))) same = false;
            if (!same)
                return WithEvidence(new TutorFeedback
                {
                    Code = "wrong-result", Title = "Questo caso dà un risultato diverso", NodeId = responsible ?? firstBad ?? emitted.LastOrDefault(),
                    Why = Context(trial) + "\nAtteso: " + (FreeMessage(lesson) ? "un messaggio di testo non vuoto, a tua scelta" : Describe(trial.outputs.Select(Literal))) + "\nOttenuto: " + Describe(outputs),
                    Fix = (firstBad == null ? "" : TutorDiagnostics.Explain(Find(source, firstBad), badScope) + "\n\n") +
                          ((responsible != null && responsible != firstBad)
                               ? "Casella evidenziata: " + Ui.KindName(Find(source, responsible).Kind) + " «" + Find(source, responsible).Text + "». È l'ultima scrittura del dato letto oppure l'ultima Decisione prima del risultato.\n\n"
                               : "") +
                          "Segui Prova un passo alla volta con questi dati. Controlla dove il valore o il ramo cambia rispetto alla missione.",
                    Passed = passed, Total = total
                }, trace, visited, passed, total);
            // This trial itself counts, hence passed + 1.
            return new TutorFeedback { Pass = true, Code = "case", Title = "Caso superato", Why = Context(trial), Fix = "", Passed = passed + 1, Total = total };
        }

        private static string Context(TutorTrial trial)
        {
            return "Input della prova: " + (trial.inputs.Length == 0 ? "nessuno" : string.Join(" · ", trial.inputs));
        }

        /// <summary>
        /// Whitespace runs collapse to one space, then trailing punctuation and spaces are dropped:
        /// "  Even !" becomes "Even".
        /// </summary>
        private static string LabelKey(string text)
        {
            // Equality of literals is typed and exact. Marking is intentionally
            // a little more forgiving about final punctuation in prose answers.
            return Regex.Replace(text, @"\s+", " ").Trim().TrimEnd('.', '!', '?', ',', ';', ':').TrimEnd();
        }

        private static bool SameLabel(object actual, object expected)
        {
            // Case is ignored on top of the punctuation and spacing relaxations in LabelKey.
            return actual is string && expected is string
                && string.Equals(LabelKey((string)actual), LabelKey((string)expected), StringComparison.OrdinalIgnoreCase);
        }

        private static string Describe(IEnumerable<object> values)
        {
            // Strings are shown between guillemets and every value is tagged with its type name,
            // so the number 5 and the text "5" can be told apart.
            var text = values.Select(v => (v is string ? "«" + ValueFormatter.Format(v) + "»" : ValueFormatter.Format(v)) + " (" + Type(v) + ")").ToArray();
            return text.Length == 0 ? "nessun output" : string.Join(" · ", text);
        }

        private static string Snippet(string text)
        {
            // Line breaks become spaces; text longer than 150 characters is cut to 147 plus an
            // ellipsis.
            text = (text ?? "").Replace('\n', ' ').Replace('\r', ' ');
            return text.Length <= 150 ? text : text.Substring(0, 147) + "…";
        }

        private static TutorFeedback WithEvidence(TutorFeedback feedback, Queue<string> trace, HashSet<string> visited, int passed, int total)
        {
            // Executed keeps a reference to the visited set, not a copy, and Passed and Total are
            // overwritten with the values given here.
            feedback.Executed = visited; feedback.Passed = passed; feedback.Total = total;
            feedback.Trace = trace.Count == 0 ? "" : "Ultimi passaggi del tuo diagramma in questa prova:\n" + string.Join("\n", trace);
            return feedback;
        }
    }
}
