/*
 * Turns block text, validation issues and engine error messages into Italian tutor feedback, and
 * builds plain-language readings of single blocks and whole diagrams. ShapeProblem runs text-only
 * checks without compiling, and Explain calls it first, so a malformed block is described by its
 * shape problem rather than by a compiler error. Issue and Runtime map issue codes or message
 * wording to titles and fixes, and Issue hands syntax issues on to Runtime. Inspect and Explain
 * compile a block with Compiler.Block and collect the variables it reads; Explain also evaluates
 * the block against a private copy of the observed values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;

namespace Drasaza
{
    internal static class TutorDiagnostics
    {
        /// <summary>
        /// Blanks out quoted text so the later pattern checks ignore operators, parentheses and
        /// commas inside string literals. Every character of a literal, its quotes included,
        /// becomes a space, so the result has the same length as the input. In "a\"b" + x the
        /// escaped quote does not close the literal, so only + x stays visible. An unterminated
        /// literal blanks everything to the end, and null input gives an empty string.
        /// </summary>
        internal static string WithoutStrings(string text)
        {
            StringBuilder sanitized = new StringBuilder();
            char quote = '\0'; bool escaped = false;
            foreach (char current in text ?? "")
            {
                // The escape flag is tested before the backslash and closing-quote tests, so a
                // character after a backslash never changes state.
                if (quote != '\0') { sanitized.Append(' '); if (escaped) escaped = false; else if (current == '\\') escaped = true; else if (current == quote) quote = '\0'; }
                else if (current == '\'' || current == '"') { quote = current; sanitized.Append(' '); }
                else sanitized.Append(current);
            }
            return sanitized.ToString();
        }

        /// <summary>
        /// Returns the first shape problem found, or null when no check fires; null, Start and End
        /// nodes are never checked. The order of the checks decides which single message the
        /// learner sees. Emptiness, curly quotes and symbol substitutes are checked for every kind.
        /// The Input rules then end the checks for Input blocks. Operator habits, the assignment
        /// form of Process blocks, parentheses and decimal commas follow.
        /// </summary>
        internal static TutorFeedback ShapeProblem(FlowNode node)
        {
            if (node == null || node.Kind == NodeKind.Start || node.Kind == NodeKind.End) return null;
            string raw = (node.Text ?? "").Trim();
            // raw keeps the literals and serves the empty test and the Input checks; every pattern
            // runs on text, so symbols written inside quotes are allowed.
            string text = WithoutStrings(raw);
            if (raw.Length == 0) return Tutor.No("empty", "La casella è ancora vuota",
                "Il blocco ha una forma, ma manca l'istruzione da eseguire.",
                node.Kind == NodeKind.Input ? "Scrivi il nome della variabile, per esempio eta." :
                node.Kind == NodeKind.Process ? "Scrivi nome = valore, per esempio punti = 5." :
                node.Kind == NodeKind.Decision ? "Scrivi una domanda, per esempio eta >= 18." :
                "Scrivi un valore o un testo fra virgolette: \"Ciao\".", node.Id);
            // Curly quotes survive WithoutStrings, which only recognises straight quotes, so they
            // are still visible here.
            if (Regex.IsMatch(text, "[“”‘’]")) return Tutor.No("smart-quotes", "Servono virgolette dritte",
                "Le virgolette tipografiche non delimitano un testo nel motore.", "Usa il tasto \" della tastiera: \"Ciao\".", node.Id);
            // Entries come in pairs: an even index holds a symbol the engine rejects and the next
            // index holds its keyboard form. The loop therefore steps by two, and the first pair
            // found wins. For eta ≥ 18 the match is at index 0, so the hint suggests >=; ← maps to
            // =.
            string[] symbols = { "≥", ">=", "≤", "<=", "≠", "!=", "×", "*", "÷", "/", "←", "=", "−", "-" };
            for (int i = 0; i < symbols.Length; i += 2)
                if (text.Contains(symbols[i])) return Tutor.No("unicode-operator", "Qui il simbolo si scrive diversamente", "Il motore accetta " + symbols[i + 1] + " al posto di " + symbols[i] + ".", "Scrivi " + symbols[i + 1] + " con i tasti normali. Il testo fra virgolette può contenere simboli.", node.Id);
            if (node.Kind == NodeKind.Input)
            {
                // Tested on raw, so an = or <- anywhere, even inside quotes, counts as an
                // attempted assignment.
                if (raw.Contains("=") || raw.Contains("<-")) return Tutor.No("input-assignment", "Nell'Input va solo il nome",
                    "L'Input chiede il valore durante l'esecuzione: non devi assegnarlo qui.", "Scrivi eta nel blocco. Durante Prova inserisci per esempio 21 nel campo del valore.", node.Id);
                if (!ExpressionLanguage.Identifier(raw)) return Tutor.No("input-identifier", "Questo non è un nome di variabile valido",
                    "Il nome ha al massimo 64 caratteri: comincia con una lettera o _, continua con lettere, cifre o _. Niente spazi, trattini, virgolette o parole riservate come vero, falso, and, or, not.", "Esempi: eta, numero_1, totale. La domanda leggibile va nel campo Domanda.", node.Id);
                return null;
            }
            if (text.Contains("**")) return Tutor.No("power-symbol", "La potenza usa ^", "Due asterischi non sono un operatore di Drasaza.", "Per il quadrato scrivi numero ^ 2; per moltiplicare usa un solo *.", node.Id);
            // Matches only a lone name followed by ++ or -- with nothing else, as in contatore++.
            if (Regex.IsMatch(text, "^\\s*[\\p{L}_][\\p{L}\\p{N}_]*\\s*(\\+\\+|--)\\s*$")) return Tutor.No("increment", "L'aggiornamento va scritto per intero", "Drasaza non usa ++ o --.", "Scrivi contatore = contatore + 1, oppure contatore = contatore - 1.", node.Id);
            // Matches a leading name followed by +=, -=, *=, /= or %=, as in totale += numero; <=
            // and != begin with characters outside the class.
            if (Regex.IsMatch(text, "^\\s*[\\p{L}_][\\p{L}\\p{N}_]*\\s*[+*/%\\-]=")) return Tutor.No("compound-assignment", "Scrivi anche il valore precedente", "Le abbreviazioni +=, -= e simili non sono supportate.", "Scrivi totale = totale + numero invece di totale += numero.", node.Id);
            // The word boundary catches print(x) and if (a) but not reprint(, because there is no
            // boundary between e and p.
            if (Regex.IsMatch(text, "\\b(print|stampa|input|if|while|for)\\s*\\(")) return Tutor.No("language-command", "Il comando è già nella forma del blocco", "Non devi scrivere comandi di un altro linguaggio dentro una casella.", "Nell'Output scrivi solo l'espressione, come totale. Per un dato usa Input; per scegliere usa Decisione.", node.Id);
            if (node.Kind == NodeKind.Process)
            {
                // Must run before the assignment-form check: x == 5 begins with a name followed by
                // =, so that check alone would accept it. The captured name is reused in the hint.
                Match comparison = Regex.Match(text, "^\\s*([\\p{L}_][\\p{L}\\p{N}_]*)\\s*==");
                if (comparison.Success) return Tutor.No("compare-in-process", "== confronta, non assegna", "Un'Operazione deve conservare un valore in una variabile.", "Scrivi " + comparison.Groups[1].Value + " = valore. Per fare una domanda usa Decisione con ==.", node.Id);
                // A bare calculation such as 2 + 3 fails here because nothing before = or <- names
                // a variable.
                if (!Regex.IsMatch(text, "^\\s*[\\p{L}_][\\p{L}\\p{N}_]*\\s*(=|<-)")) return Tutor.No("assignment-missing", "Manca chi conserva il risultato", "Un calcolo da solo non dice dove mettere il valore.", "Scrivi totale = 2 + 3. Se vuoi soltanto mostrarlo, usa Output.", node.Id);
            }
            // Counts nesting on the blanked text, so parentheses inside quotes are ignored. The
            // first ) that would take the depth below zero returns at once, so for )( the close
            // error wins. Any depth left over after the scan means an unclosed group.
            int depth = 0;
            foreach (char c in text)
            {
                if (c == '(') depth++;
                if (c == ')' && --depth < 0) return Tutor.No("parentheses-close", "Una parentesi si chiude troppo presto", "Ogni ) deve chiudere una ( precedente.", "Rileggi le coppie da sinistra: (a + b) / 2.", node.Id);
            }
            if (depth > 0) return Tutor.No("parentheses-open", "Manca una parentesi chiusa", "Hai aperto un gruppo senza chiuderlo.", "Aggiungi la ) del gruppo: (a + b) / 2.", node.Id);
            // Only checked when there is no parenthesis, since inside a call a comma separates
            // arguments: x = 1,5 is reported, max(1,5) is not.
            if (!text.Contains("(") && Regex.IsMatch(text, "\\d,\\d")) return Tutor.No("decimal-comma", "Nel codice i decimali usano il punto", "La virgola separa gli argomenti delle funzioni.", "Nel blocco scrivi 1.5. Nel campo del valore Input puoi inserire anche 1,5.", node.Id);
            return null;
        }

        /// <summary>
        /// Starts from the issue's own message and suggestion, with a generic fix when the
        /// suggestion is null. Known codes override the title, reason or fix. Unknown codes keep
        /// those defaults and their own code. Syntax issues go to Runtime so they are classified by
        /// the wording of their message.
        /// </summary>
        internal static TutorFeedback Issue(ValidationIssue issue)
        {
            string title = "Controlla questo blocco", reason = issue.Message, fix = issue.Suggestion ?? "Rivedi la guida del blocco.";
            switch (issue.Code)
            {
                case "start-count": title = "Serve un solo punto di partenza"; reason = "L'esecuzione deve sapere da quale Inizio partire."; fix = "Tieni un Inizio e collegalo al primo passaggio."; break;
                case "end-missing": title = "Manca la fine del percorso"; fix = "Aggiungi Fine e collega i percorsi che devono terminare."; break;
                case "start-incoming": title = "Il ciclo non torna in Inizio"; fix = "Fai tornare la freccia alla Decisione o al passaggio da ripetere."; break;
                case "end-outgoing": title = "Da Fine non si riparte"; fix = "Elimina la freccia che parte da Fine o cambia tipo di blocco."; break;
                case "decision-branches": title = "La domanda ha due risposte"; reason = "Ogni Decisione richiede un'uscita per vero e una per falso."; fix = "Collega Sì/vero e No/falso. Il nome della freccia non cambia la condizione."; break;
                case "single-outgoing": title = "La vicinanza non basta: serve la freccia"; fix = "Collega l'uscita al blocco successivo. Soltanto Decisione ha due uscite."; break;
                case "no-end-path": title = "Questo percorso non può arrivare a Fine"; fix = "Segui il ramo e aggiungi l'uscita dal ciclo."; break;
                // Unlike the other cases, this one keeps the issue's message and appends an
                // explanation on a new line.
                case "uninitialized": title = "Prima dai un valore alla variabile"; reason += "\nUn nome non crea automaticamente un valore."; fix = "Aggiungi Input o un'Operazione prima di ogni percorso che legge il nome. Per una parola fissa usa le virgolette: \"Ciao\"."; break;
                case "unreachable": title = "Questa casella non verrà attraversata"; fix = "Collegala nel punto giusto oppure rimuovila se non serve."; break;
                case "syntax": return Runtime(issue.Message, issue.NodeId);
            }
            return Tutor.No(issue.Code, title, reason, fix, issue.NodeId);
        }

        /// <summary>
        /// Classifies an engine error by lowercase substrings of its message; the feedback's reason
        /// is always the original message. Tests run in order and the first match wins. The
        /// vero/falso case must therefore precede the general number-or-text case, since both
        /// contain serve un numero. A null message becomes a default text, and a message that
        /// matches nothing gets the code engine.
        /// </summary>
        internal static TutorFeedback Runtime(string message, string id)
        {
            string raw = message ?? "Il blocco non è eseguibile.", lower = raw.ToLowerInvariant(), code = "engine", title = "Rileggiamo questa istruzione", fix = "Apri la guida del blocco e controlla i dati.";
            if (lower.Contains("divisione per zero")) { code = "divide-zero"; title = "Non si può dividere per zero"; fix = "Prima della divisione usa Decisione: divisore != 0. Calcola soltanto nel ramo vero."; }
            else if (lower.Contains("resto") && lower.Contains("zero")) { code = "mod-zero"; title = "Anche il resto richiede un divisore diverso da zero"; fix = "Controlla il divisore prima di %. % calcola il resto, non una percentuale."; }
            else if (lower.Contains("non ha ancora un valore") || lower.Contains("potrebbe essere letta")) { code = "undefined"; title = "Questa variabile non ha ancora un valore"; fix = "Usa Input oppure nome = valore prima di leggerla. Un testo fisso va fra virgolette."; }
            else if (lower.Contains("virgolette") || lower.Contains("escape")) { code = "quotes"; title = "Il testo non è chiuso correttamente"; fix = "Scrivi \"Ciao\". Ogni virgoletta aperta richiede la sua chiusura; per una virgoletta nel testo scrivi \\\"."; }
            else if (lower.Contains("serve un numero") && (lower.Contains("«vero»") || lower.Contains("«falso»"))) { code = "boolean-number"; title = "Vero/falso non è un numero"; fix = "Non scrivere 0 <= eta <= 65. Unisci due domande con and: eta >= 0 and eta <= 65."; }
            else if (lower.Contains("serve un numero") || lower.Contains("richiede un testo")) { code = "type"; title = "Numero e testo non sono la stessa cosa"; fix = "5 è un numero, \"5\" è testo. Nel dato Input numerico scrivi 5, senza virgolette o nome."; }
            else if (lower.Contains("condizione deve restituire")) { code = "condition-type"; title = "La Decisione deve scegliere vero o falso"; fix = "\"numero > 0\" resta testo. Per fare la domanda togli le virgolette: numero > 0. Zero vale falso, gli altri numeri valgono vero."; }
            else if (lower.Contains("radice quadrata")) { code = "sqrt-domain"; title = "La radice richiede un numero non negativo"; fix = "Controlla numero >= 0 prima di sqrt(numero)."; }
            else if (lower.Contains("funzione") && lower.Contains("sconosciuta")) { code = "function-name"; title = "La funzione non è disponibile"; fix = "Usa abs, sqrt, min, max, floor, round e len. Non scrivere print o funzioni personali."; }
            else if (lower.Contains("argomenti")) { code = "function-args"; title = "La funzione richiede un numero preciso di valori"; fix = "max(a,b) riceve almeno due valori; sqrt(numero) uno. La virgola separa i valori."; }
            else if (lower.Contains("cifre decimali")) { code = "round-digits"; title = "Quante cifre vuoi conservare?"; fix = "Il secondo argomento di round è un intero da 0 a 15: round(3.14159,2)."; }
            else if (lower.Contains("finito") || lower.Contains("troppo grande")) { code = "finite"; title = "Il numero supera i limiti del motore"; fix = "Usa valori finiti più piccoli. NaN e infinito non sono dati numerici validi."; }
            else if (lower.Contains("limite") && (lower.Contains("blocchi") || lower.Contains("esecuzione"))) { code = "loop-limit"; title = "Il ciclo potrebbe non terminare"; fix = "Aggiorna la variabile di controllo e fai in modo che prima o poi la Decisione raggiunga Fine."; }
            else if (lower.Contains("inatteso") || lower.Contains("incompleta")) { code = "incomplete-expression"; title = "La frase del blocco non è completa"; fix = "Ogni operatore richiede i suoi valori: 2 + 3, non 2 +. Usa la forma prevista per questo blocco."; }
            return Tutor.No(code, title, raw, fix, id);
        }

        /// <summary>
        /// Recognises exact wrong answers for specific lessons and returns a hint, or an empty
        /// string when nothing matches. Case and all whitespace are ignored, so Media = a + b / 2
        /// becomes media=a+b/2 and matches the b12 entry. Neither lesson nor node is checked for
        /// null.
        /// </summary>
        internal static string Misconception(TutorLesson lesson, FlowNode node)
        {
            string text = Regex.Replace(node.Text ?? "", "\\s+", "").ToLowerInvariant();
            if (lesson.id == "b07" && (text == "\"nome\"" || text == "'nome'")) return "Le virgolette mostrano la parola nome. Qui devi leggere il valore conservato nella variabile.";
            if (lesson.id == "b08" && text == "punti=1") return "Questa assegnazione sostituisce punti con 1 ogni volta. Per aumentarlo devi leggere anche il valore precedente.";
            if (lesson.id == "b09" && text == "resto=prezzo-pagato") return "Il resto parte dal denaro pagato e sottrae il prezzo: qui la sottrazione è invertita.";
            if (lesson.id == "b10" && text == "totale=prezzo+quantita") return "Il prezzo va ripetuto per tutti i pezzi: serve una moltiplicazione.";
            if (lesson.id == "b12" && text == "media=a+b/2") return "La divisione precede la somma. Raggruppa l'intera somma con le parentesi.";
            if ((lesson.id == "b13" || lesson.id == "b24") && text == "eta>18") return "Con > il valore 18 è escluso. La missione include chi ha esattamente 18 anni.";
            if (lesson.id == "b15" && text == "!0") return "!0 nega zero e produce sempre vero: non legge numero. != confronta invece due valori.";
            if (lesson.id == "b16" && text == "eta>=18oreta<=65") return "or richiede una sola parte vera: anche 100 passerebbe. Un intervallo richiede entrambi i limiti con and.";
            if (lesson.id == "b17" && text == "giorno==6or7") return "7 da solo è diverso da zero e quindi vale vero. Confronta giorno anche nella seconda domanda.";
            if (lesson.id == "b20" && text == "i<=n") return "Partendo da zero, <= fa un giro in più. Prova n = 0 per osservare il problema.";
            if (lesson.id == "b21" && text == "somma=i") return "somma perde i giri precedenti. Per accumulare includi la somma già conservata.";
            if (lesson.id == "b22" && (text == "numero/2==0" || text == "numero/2=0")) return "/ calcola il quoziente. La parità dipende dal resto, ottenuto con %.";
            return "";
        }

        internal static string Purpose(NodeKind kind)
        {
            switch (kind)
            {
                case NodeKind.Start: return "Punto di partenza: non legge né cambia variabili.";
                case NodeKind.End: return "Ferma il percorso: non legge né cambia variabili.";
                case NodeKind.Input: return "Chiede un dato durante Prova e lo conserva nel nome scritto qui.";
                case NodeKind.Process: return "Calcola la parte destra e la conserva nella variabile a sinistra.";
                case NodeKind.Decision: return "Legge i valori e sceglie una sola uscita: vero oppure falso.";
                // The default covers Output and any kind not listed above.
                default: return "Legge un'espressione e mostra il risultato, senza cambiare le variabili.";
            }
        }

        /// <summary>
        /// Lists the variables a block reads and the ones it defines, each with its value when
        /// values holds it. If compilation throws FlowException, the sets keep whatever was added
        /// before the throw, and an empty set is reported as no variable. Both sets ignore case, so
        /// Eta and eta appear once, and names are shown lowercased.
        /// </summary>
        internal static string Inspect(FlowNode node, IDictionary<string, object> values)
        {
            HashSet<string> reads = new HashSet<string>(StringComparer.OrdinalIgnoreCase), writes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try { CompiledBlock block = Compiler.Block(node); writes.UnionWith(block.Definitions()); if (block.Expression != null) block.Expression.ReadVariables(reads); foreach (Assignment assignment in block.Assignments) assignment.Expression.ReadVariables(reads); }
            catch (FlowException) { }
            Func<string, string> describe = n => n.ToLowerInvariant() + (values != null && values.ContainsKey(n) ? " = " + ValueFormatter.Format(values[n]) : " — valore non ancora osservato");
            return Purpose(node.Kind) + "\n\nLegge: " + (reads.Count == 0 ? "nessuna variabile" : string.Join("; ", reads.Select(describe))) + "\nConserva o cambia: " + (writes.Count == 0 ? "nessuna variabile" : string.Join("; ", writes.Select(describe)));
        }

        /// <summary>
        /// Narrates one execution step of a block using observed values, without changing them.
        /// Shape problems are reported before any compiling. Start, End and Input return after
        /// compiling, without evaluating anything. A FlowException from compiling or evaluating
        /// returns the text built so far, the engine message and the fix Runtime picks for it.
        /// </summary>
        internal static string Explain(FlowNode node, IDictionary<string, object> observed)
        {
            if (node == null) return "Non c'è una prossima casella da eseguire.";
            // A case-insensitive private copy. Process results are written into it as they are
            // explained, so later assignments in the same block see earlier results while the
            // caller's dictionary stays untouched.
            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (observed != null) foreach (KeyValuePair<string, object> pair in observed) values[pair.Key] = pair.Value;
            string output = Ui.KindName(node.Kind) + ". Hai scritto: «" + node.Text + "».\n";
            TutorFeedback shape = ShapeProblem(node); if (shape != null) return output + shape.Text;
            CompiledBlock block;
            try
            {
                block = Compiler.Block(node); if (node.Kind == NodeKind.Start) return output + "Avvia il programma e segui la freccia. Non crea ancora dati."; if (node.Kind == NodeKind.End) return output + "Il programma si ferma qui. Non esegue altre caselle."; if (node.Kind == NodeKind.Input) return output + "Il programma chiede un dato" + (string.IsNullOrWhiteSpace(node.Prompt) ? "." : ": «" + node.Prompt + "».") + "\nIl dato verrà conservato in " + block.InputVariable + ". Il nome non è il valore: per conoscere il valore devi inserirlo durante Prova.";
                HashSet<string> reads = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (block.Expression != null) block.Expression.ReadVariables(reads);
                foreach (string name in reads) output += values.ContainsKey(name) ? "Legge " + name + " = " + ValueFormatter.Format(values[name]) + " (" + Tutor.Type(values[name]) + ").\n" : "Per conoscere il risultato serve prima un valore per " + name + ".\n";
                if (node.Kind == NodeKind.Process)
                {
                    foreach (Assignment assignment in block.Assignments)
                    {
                        HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase); assignment.Expression.ReadVariables(names); foreach (string name in names) output += values.ContainsKey(name) ? "Legge " + name + " = " + ValueFormatter.Format(values[name]) + " (" + Tutor.Type(values[name]) + ").\n" : "Serve prima un valore per " + name + ".\n";
                        // before is read ahead of the write at the end of the next line: for punti
                        // = punti + 1 with punti at 4, the text says punti goes from 4 to 5.
                        object result = assignment.Expression.Eval(values); bool existed = values.TryGetValue(assignment.Name, out object before);
                        output += "La parte destra produce " + ValueFormatter.Format(result) + " (" + Tutor.Type(result) + ").\n" + assignment.Name + (existed ? " passa da " + ValueFormatter.Format(before) + " a " : " riceve ") + ValueFormatter.Format(result) + ".\n"; values[assignment.Name] = result;
                    }
                }
                else
                {
                    // Reached by Output, Decision and any other kind. A Decision takes its branch
                    // label from the truth of the value, so the text names only the arrow that
                    // would be followed.
                    object value = block.Expression.Eval(values);
                    output += node.Kind == NodeKind.Output ? "L'Output mostra «" + ValueFormatter.Format(value) + "» (" + Tutor.Type(value) + "). Non cambia le variabili." : "La domanda vale " + (Values.Truth(value) ? "vero" : "falso") + ": viene seguita soltanto la freccia " + node.GetBranchLabel(Values.Truth(value) ? "true" : "false") + ".";
                }
                return output;
            }
            catch (FlowException error) { return output + "\nCon questi dati non posso completare il calcolo: " + error.Message + "\n" + Runtime(error.Message, node.Id).Fix; }
        }

        /// <summary>
        /// Lists every node in document order with its purpose and each outgoing edge. Branches
        /// true and false get their own labels, and any other branch is shown as a plain next step.
        /// An edge whose target Tutor.Find returns null names a missing destination. Each node
        /// scans the whole edge list.
        /// </summary>
        internal static string Describe(Diagram document)
        {
            StringBuilder output = new StringBuilder("Questa lettura descrive le istruzioni e i collegamenti effettivi. L'obiettivo di un problema si controlla anche con dati di prova.\n\n");
            foreach (FlowNode node in document.Nodes)
            {
                output.Append(Ui.KindName(node.Kind)).Append(" · ").Append(node.Text).Append("\n").Append(Purpose(node.Kind)).Append("\n");
                foreach (FlowEdge edge in document.Edges.Where(e => e.From == node.Id))
                { FlowNode target = Tutor.Find(document, edge.To); output.Append(edge.Branch == "true" ? "Se vero" : edge.Branch == "false" ? "Se falso" : "Poi").Append(" → ").Append(target == null ? "destinazione mancante" : Ui.KindName(target.Kind) + " · " + target.Text).Append("\n"); }
                output.Append("\n");
            }
            return output.ToString();
        }
    }


    [DataContract]
    internal sealed class TutorDraft { [DataMember] public string Node; [DataMember] public string Text; [DataMember] public string Prompt; }

    /// <summary>
    /// The DataContract serializers build objects without running constructors or field
    /// initialisers. After deserialisation, a member missing from the data is therefore 0 or null
    /// rather than the default written here.
    /// </summary>
    [DataContract]
    internal sealed class TutorSession
    {
        [DataMember] public int Version = 1;
        [DataMember] public string Id;
        [DataMember] public Diagram Document;
        [DataMember] public int Step;
        [DataMember] public bool Completed;
        [DataMember] public bool Demonstrated;
        [DataMember] public string RuntimeValue = "";
        [DataMember] public List<TutorDraft> Drafts = new List<TutorDraft>();
    }
}
