/*
 * Turns the text of flowchart blocks into expression trees and compiled blocks, and evaluates
 * those expressions. Lex splits text into tokens, Parser builds an Expr tree from them by
 * recursive descent, and Evaluate or GetVariables then walk that tree. Compiler.Block chooses by
 * node kind: decision and output blocks hold one expression, input blocks hold one variable name,
 * and process blocks hold a list of assignments cut apart by SplitStatements. The Italian words
 * vero, falso, e, o and non are accepted alongside true, false, and, or and not. Limits on length,
 * token count, nesting and node count raise FlowException while parsing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Drasaza
{
    /// <summary>Expression safe for flows: no reflection, no file, and no external libraries.</summary>
    public static class ExpressionLanguage
    {
        /// <summary>
        /// The text is parsed again on every call, and nothing is cached between calls.
        /// </summary>
        public static object Evaluate(string expression, IDictionary<string, object> variables)
        {
            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // A null dictionary gives an empty table. If the caller has both "Totale" and
            // "totale", the one enumerated later overwrites the other in this case-insensitive
            // copy.
            if (variables != null) foreach (KeyValuePair<string, object> item in variables) values[item.Key] = item.Value;
            return Parse(expression).Eval(values);
        }

        public static IList<string> GetVariables(string expression)
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Parse(expression).ReadVariables(names);
            // Names that differ only in case are kept once, sorted case-insensitively, and
            // returned as a read-only list.
            return names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList().AsReadOnly();
        }

        /// <summary>
        /// A valid name is 1 to 64 characters, starts with a letter or underscore, goes on with
        /// letters, digits or underscores, and is not a reserved word in any case. For example,
        /// "_conto2" passes, while "2a" and "Non" fail.
        /// </summary>
        internal static bool Identifier(string name) { if (string.IsNullOrWhiteSpace(name) || name.Length > 64 || (!char.IsLetter(name[0]) && name[0] != '_')) return false; for (int i = 1; i < name.Length; i++) if (!char.IsLetterOrDigit(name[i]) && name[i] != '_') return false; string low = name.ToLowerInvariant(); return low != "true" && low != "false" && low != "vero" && low != "falso" && low != "and" && low != "or" && low != "not" && low != "e" && low != "o" && low != "non"; }
        /// <summary>
        /// Blank text and text over 8192 characters are rejected before any lexing.
        /// </summary>
        internal static Expr Parse(string expression) { if (string.IsNullOrWhiteSpace(expression)) throw new FlowException("Scrivi un'espressione."); if (expression.Length > 8192) throw new FlowException("L'espressione è troppo lunga."); return new Parser(expression).Read(); }

        /// <summary>
        /// Each instance parses one text once, because index and the counters are never reset.
        /// </summary>
        private sealed class Parser
        {
            /// <summary>
            /// index points at the next unread token, depth is the current Unary nesting, and
            /// astCount is the number of nodes built so far.
            /// </summary>
            private readonly List<Token> tokens; private int index, depth, astCount;
            /// <summary>
            /// The whole text is lexed up front, so character errors are reported before any syntax
            /// error.
            /// </summary>
            internal Parser(string text) { tokens = Lex(text); }
            /// <summary>
            /// This never reads past the list, because Lex always appends an "end" token and no
            /// rule consumes it.
            /// </summary>
            private Token Current { get { return tokens[index]; } }
            /// <summary>
            /// Input such as "a b" parses "a" and then fails on the leftover "b".
            /// </summary>
            internal Expr Read() { Expr e = Or(); if (Current.Kind != "end") Fail("Elemento inatteso «" + Current.Text + "»."); return e; }
            /// <summary>
            /// Only Unary raises depth, but every operand and every parenthesised group passes
            /// through it, so both count toward the limit of 80.
            /// </summary>
            private void Enter() { if (++depth > 80) throw new FlowException("Troppe parentesi o operazioni annidate (limite 80)."); }
            /// <summary>
            /// Each tree node counts once, and parentheses add no node of their own.
            /// </summary>
            private Expr Node(Expr expr) { if (++astCount > 512) throw new FlowException("Espressione troppo complessa (limite 512 elementi)."); return expr; }
            /// <summary>
            /// Punctuation and "end" match by Kind, operators match by Text. Because the lexer
            /// normalises keywords, Take("and") also matches "e" and "&amp;&amp;".
            /// </summary>
            private bool Take(string text) { if (Current.Kind == text || (Current.Kind == "op" && Current.Text == text)) { index++; return true; } return false; }
            private void Expect(string text) { if (!Take(text)) Fail("Manca «" + text + "»."); }
            /// <summary>
            /// Positions are zero-based inside the code and shown one-based.
            /// </summary>
            private void Fail(string text) { throw new FlowException(text + " Posizione " + (Current.Position + 1) + "."); }
            /// <summary>
            /// Precedence rises from or, through and, equality, relation, sum and product, to the
            /// unary operators and ^. Each loop builds left-associative trees, so "a - b - c"
            /// becomes (a - b) - c.
            /// </summary>
            private Expr Or() { Expr e = And(); while (Take("or")) e = Node(new BinaryExpr("or", e, And())); return e; }
            private Expr And() { Expr e = Equality(); while (Take("and")) e = Node(new BinaryExpr("and", e, Equality())); return e; }
            /// <summary>
            /// Both "=" and "==" mean equality here, and "&lt;&gt;" is the same as "!=".
            /// </summary>
            private Expr Equality() { Expr e = Relation(); while (Current.Kind == "op" && (Current.Text == "=" || Current.Text == "==" || Current.Text == "!=" || Current.Text == "<>")) { string op = Current.Text; index++; e = Node(new BinaryExpr(op, e, Relation())); } return e; }
            /// <summary>
            /// Comparisons chain to the left, so "a &lt; b &lt; c" is read as (a &lt; b) &lt; c.
            /// </summary>
            private Expr Relation() { Expr e = Sum(); while (Current.Kind == "op" && (Current.Text == "<" || Current.Text == "<=" || Current.Text == ">" || Current.Text == ">=")) { string op = Current.Text; index++; e = Node(new BinaryExpr(op, e, Sum())); } return e; }
            private Expr Sum() { Expr e = Product(); while (Current.Kind == "op" && (Current.Text == "+" || Current.Text == "-")) { string op = Current.Text; index++; e = Node(new BinaryExpr(op, e, Product())); } return e; }
            private Expr Product() { Expr e = Unary(); while (Current.Kind == "op" && (Current.Text == "*" || Current.Text == "/" || Current.Text == "%")) { string op = Current.Text; index++; e = Node(new BinaryExpr(op, e, Unary())); } return e; }
            /// <summary>
            /// Prefix operators bind looser than ^ but tighter than *, so "-2^2" is -(2^2) and "not
            /// a = b" is (not a) = b. The finally block restores depth on every return.
            /// </summary>
            private Expr Unary() { Enter(); try { if (Current.Kind == "op" && (Current.Text == "-" || Current.Text == "+" || Current.Text == "not")) { string op = Current.Text; index++; return Node(new UnaryExpr(op, Unary())); } return Power(); } finally { depth--; } }
            /// <summary>
            /// The right operand is read through Unary, which makes ^ right-associative and allows
            /// a sign after it. For example, "2^3^2" is 2^(3^2), and "2^-1" is accepted.
            /// </summary>
            private Expr Power() { Expr e = Primary(); if (Take("^")) e = Node(new BinaryExpr("^", e, Unary())); return e; }
            /// <summary>
            /// A name directly followed by "(" is a call, and "f()" has zero arguments. A 17th
            /// argument fails before it is parsed.
            /// </summary>
            private Expr Primary() { Token t = Current; if (Take("(")) { Expr e = Or(); Expect(")"); return e; } if (t.Kind == "number" || t.Kind == "string" || t.Kind == "bool") { index++; return Node(new LiteralExpr(t.Value)); } if (t.Kind == "id") { index++; if (Take("(")) { List<Expr> a = new List<Expr>(); if (!Take(")")) { do { if (a.Count >= 16) Fail("Massimo 16 argomenti per funzione."); a.Add(Or()); } while (Take(",")); Expect(")"); } return Node(new CallExpr(t.Text, a)); } return Node(new VariableExpr(t.Text)); } Fail(t.Kind == "end" ? "Espressione incompleta." : "Elemento inatteso «" + t.Text + "»."); return null; }
            /// <summary>
            /// At most 1024 tokens are allowed; whitespace and the closing "end" token are not
            /// counted.
            /// </summary>
            private static List<Token> Lex(string text) { List<Token> result = new List<Token>(); int i = 0; while (i < text.Length) { char c = text[i]; if (char.IsWhiteSpace(c)) { i++; continue; } if (result.Count >= 1024) throw new FlowException("Espressione troppo lunga (massimo 1024 elementi).");
                // Tokens are tried in this order: number, name, quoted text, punctuation,
                // operator. Names over 64 characters are rejected. Keywords become bool or op
                // tokens whose Text is the English word. Quoted text in ' or " only allows the
                // escapes \n, \t, \r, \\, \" and \'. Two-character operators are checked first, so
                // "<=" is one token, and "&&", "||" and "!" become and, or and not.
                int start = i;
                // The lexer accepts ".5", "5." and "1.5e-3", but "1e" and "2e+" throw. A letter e
                // right after digits always starts an exponent, so "2e x" fails instead of meaning
                // 2 and x.
                if (char.IsDigit(c) || (c == '.' && i + 1 < text.Length && char.IsDigit(text[i + 1]))) { while (i < text.Length && char.IsDigit(text[i])) i++; if (i < text.Length && text[i] == '.') { i++; while (i < text.Length && char.IsDigit(text[i])) i++; } if (i < text.Length && (text[i] == 'e' || text[i] == 'E')) { i++; if (i < text.Length && (text[i] == '+' || text[i] == '-')) i++; int e = i; while (i < text.Length && char.IsDigit(text[i])) i++; if (i == e) throw new FlowException("Esponente numerico incompleto alla posizione " + (start + 1) + "."); } string raw = text.Substring(start, i - start); double number; if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) throw new FlowException("Numero non valido «" + raw + "»."); result.Add(new Token { Kind = "number", Text = raw, Value = Values.Finite(number), Position = start }); }
                else if (char.IsLetter(c) || c == '_') { while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_')) i++; string name = text.Substring(start, i - start); if (name.Length > 64) throw new FlowException("Nome variabile troppo lungo (massimo 64 caratteri)."); string low = name.ToLowerInvariant(); if (low == "true" || low == "false" || low == "vero" || low == "falso") result.Add(new Token { Kind = "bool", Text = name, Value = low == "true" || low == "vero", Position = start }); else if (low == "and" || low == "e" || low == "or" || low == "o" || low == "not" || low == "non") result.Add(new Token { Kind = "op", Text = low == "e" ? "and" : low == "o" ? "or" : low == "non" ? "not" : low, Position = start }); else result.Add(new Token { Kind = "id", Text = name, Position = start }); }
                else if (c == '"' || c == '\'') { char q = c; i++; StringBuilder sb = new StringBuilder(); bool closed = false; while (i < text.Length) { char ch = text[i++]; if (ch == q) { closed = true; break; } if (ch == '\\') { if (i >= text.Length) throw new FlowException("Sequenza di escape incompleta nel testo."); char e = text[i++]; if (e == 'n') sb.Append('\n'); else if (e == 't') sb.Append('\t'); else if (e == 'r') sb.Append('\r'); else if (e == '\\') sb.Append('\\'); else if (e == '"') sb.Append('"'); else if (e == '\'') sb.Append('\''); else throw new FlowException("Escape non valido: \\" + e + ". Usa \\\\ per una barra."); } else sb.Append(ch); } if (!closed) throw new FlowException("Chiudi le virgolette aperte alla posizione " + (start + 1) + "."); result.Add(new Token { Kind = "string", Text = text.Substring(start, i - start), Value = sb.ToString(), Position = start }); }
                else if (c == '(' || c == ')' || c == ',') { i++; result.Add(new Token { Kind = c.ToString(), Text = c.ToString(), Position = start }); }
                else { string op = c.ToString(); if (i + 1 < text.Length) { string two = text.Substring(i, 2); if (two == "==" || two == "!=" || two == "<>" || two == "<=" || two == ">=" || two == "&&" || two == "||") { op = two; i++; } } if (op == "&&") op = "and"; if (op == "||") op = "or"; if (op == "!") op = "not"; if (op != "+" && op != "-" && op != "*" && op != "/" && op != "%" && op != "^" && op != "=" && op != "==" && op != "!=" && op != "<>" && op != "<" && op != "<=" && op != ">" && op != ">=" && op != "and" && op != "or" && op != "not") throw new FlowException("Carattere non valido «" + c + "» alla posizione " + (start + 1) + "."); i++; result.Add(new Token { Kind = "op", Text = op, Position = start }); } }
                // The end token sits at text.Length, so an error at the end of the input reports
                // position length + 1.
                result.Add(new Token { Kind = "end", Text = "", Position = text.Length }); return result; }
        }
    }

    /// <summary>
    /// Each assignment has one target name and the expression whose value goes into it.
    /// </summary>
    internal sealed class Assignment { internal string Name; internal Expr Expression; }
    /// <summary>
    /// Definitions gives the names this block writes, meaning the input variable and every
    /// assignment target, each kept once whatever its case.
    /// </summary>
    internal sealed class CompiledBlock { internal Expr Expression; internal string InputVariable; internal List<Assignment> Assignments = new List<Assignment>(); internal HashSet<string> Definitions() { HashSet<string> result = new HashSet<string>(StringComparer.OrdinalIgnoreCase); if (InputVariable != null) result.Add(InputVariable); foreach (Assignment a in Assignments) result.Add(a.Name); return result; } }
    internal static class Compiler
    {
        /// <summary>
        /// The text is trimmed and null counts as empty. Node kinds other than the four handled
        /// ones get an empty block.
        /// </summary>
        internal static CompiledBlock Block(FlowNode node) { CompiledBlock result = new CompiledBlock(); string text = (node.Text ?? "").Trim();
            // An input block must be exactly one valid name. In a process block, each statement is
            // a name followed by "<-" or a single "=", and the rest is parsed as an expression. "n
            // == 1" is rejected as an assignment, while "totale <- a + b; n = n + 1" gives two
            // assignments.
            if (node.Kind == NodeKind.Decision || node.Kind == NodeKind.Output) result.Expression = ExpressionLanguage.Parse(text);
            else if (node.Kind == NodeKind.Input) { if (!ExpressionLanguage.Identifier(text)) throw new FlowException("L'ingresso richiede un solo nome di variabile, per esempio numero. Niente spazi o parole riservate."); result.InputVariable = text; }
            else if (node.Kind == NodeKind.Process) { List<string> statements = SplitStatements(text); if (statements.Count == 0) throw new FlowException("Scrivi un'assegnazione, per esempio totale = a + b."); foreach (string statement in statements) { int p = 0; while (p < statement.Length && char.IsWhiteSpace(statement[p])) p++; int start = p; while (p < statement.Length && (char.IsLetterOrDigit(statement[p]) || statement[p] == '_')) p++; string name = statement.Substring(start, p - start); if (!ExpressionLanguage.Identifier(name)) throw new FlowException("Nome variabile non valido. Esempio corretto: contatore = 0."); while (p < statement.Length && char.IsWhiteSpace(statement[p])) p++; if (p + 1 < statement.Length && statement[p] == '<' && statement[p + 1] == '-') p += 2; else if (p < statement.Length && statement[p] == '=' && (p + 1 == statement.Length || statement[p + 1] != '=')) p++; else throw new FlowException("Dopo «" + name + "» usa = o <- per assegnare un valore."); result.Assignments.Add(new Assignment { Name = name, Expression = ExpressionLanguage.Parse(statement.Substring(p)) }); } }
            return result; }
        /// <summary>
        /// Text is split at ";", CR or LF, but only outside quotes and outside parentheses. Inside
        /// quotes, a backslash hides the next character. Empty pieces are dropped, so "\r\n" or
        /// ";;" add nothing. For example, "a = 1; b = 'x;y'" gives "a = 1" and "b = 'x;y'". A 129th
        /// statement throws.
        /// </summary>
        private static List<string> SplitStatements(string text) { List<string> result = new List<string>(); int start = 0, depth = 0; char quote = '\0'; bool escaped = false; for (int i = 0; i <= text.Length; i++) { if (i == text.Length) { string last = text.Substring(start).Trim(); if (last.Length > 0) result.Add(last); break; } char c = text[i]; if (quote != '\0') { if (escaped) escaped = false; else if (c == '\\') escaped = true; else if (c == quote) quote = '\0'; continue; } if (c == '\'' || c == '"') { quote = c; continue; } if (c == '(') depth++; else if (c == ')') depth--; if (depth == 0 && (c == ';' || c == '\n' || c == '\r')) { string part = text.Substring(start, i - start).Trim(); if (part.Length > 0) result.Add(part); start = i + 1; if (result.Count > 128) throw new FlowException("Massimo 128 assegnazioni per blocco."); } } if (result.Count > 128) throw new FlowException("Massimo 128 assegnazioni per blocco."); return result; }
    }
}
