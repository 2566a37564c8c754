/*
 * Saves, loads, validates and deep-copies flowchart diagrams stored as JSON through
 * DataContractJsonSerializer. It also holds the value helpers and the expression tree used when
 * expressions are evaluated. Save, Load, EncodeDocument, DecodeDocument and Clone each run
 * CheckDocument, so the size limits, unique ids, known node kinds and valid edge endpoints are
 * checked on the way in and on the way out. Expression nodes derive from Expr: Eval computes a
 * value against a shared variable dictionary, and ReadVariables collects the names an expression
 * would read. Values converts and checks operands, throwing FlowException for wrong types,
 * non-finite numbers and over-long text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Xml;

namespace Drasaza
{
    public static class DiagramIO
    {
        /// <summary>
        /// Limits checked by CheckDocument and by the size checks on serialized bytes; MaxFileBytes
        /// is 4 MiB, or 4,194,304 bytes.
        /// </summary>
        public const int MaxNodes     = 500;
        public const int MaxEdges     = 1500;
        public const int MaxFileBytes = 4 * 1024 * 1024;
        /// <summary>
        /// Maximum length of a node's Text in UTF-16 units; the other text fields use smaller
        /// limits written inline in CheckDocument.
        /// </summary>
        public const int MaxBlockText = 8192;

        /// <summary>A new diagram with a Start, an End and a direct path between them.</summary>
        public static Diagram CreateBlank()
        {
            Diagram d = new Diagram();
            FlowNode start = new FlowNode { Kind = NodeKind.Start, Text = "Inizio", X = 350f, Y = 80f };
            FlowNode end = new FlowNode { Kind = NodeKind.End, Text = "Fine", X = 350f, Y = 270f };
            d.Nodes.Add(start);
            d.Nodes.Add(end);
            // Only From and To are set here, so Save accepts this diagram only if FlowEdge's
            // defaults give a non-blank Id and a Branch of next, true or false.
            d.Edges.Add(new FlowEdge { From = start.Id, To = end.Id });
            return d;
        }

        /// <summary>
        /// Writes to a sibling temporary file first, flushes it and then replaces/moves it over the target.
        /// The old file is never truncated before the new JSON is fully written.
        /// </summary>
        public static void Save(string path, Diagram diagram)
        {
            // Validation runs before any disk work, so an invalid diagram never creates a temp
            // file or touches the target.
            CheckDocument(diagram);
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Scegli un nome per il file.");
            var bytes = Serialize(diagram);
            // The limit is measured on the real serialized bytes, which is the same measure Load
            // uses to accept a file.
            if (bytes.Length > MaxFileBytes) throw new InvalidDataException("Il diagramma supera il limite di 4 MB.");
            // GetFullPath resolves a relative path so GetDirectoryName yields a real folder; the
            // temp file goes in that folder so the final replace or move stays on the same volume.
            var target = Path.GetFullPath(path);
            var directory = Path.GetDirectoryName(target);
            if (!Directory.Exists(directory)) throw new DirectoryNotFoundException("La cartella scelta non esiste.");
            // A fresh GUID in "N" format makes the name unique, and CreateNew below throws rather
            // than overwrite if the name already exists.
            var tempPath = Path.Combine(directory, ".drasaza-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (var stream = new FileStream(tempPath, FileMode.CreateNew,
                                                   FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    // Flush(true) also flushes the OS buffers to the device, so the data is on
                    // disk before the rename makes it visible under the target name.
                    stream.Flush(true);
                }
                // Replace swaps the temp file over an existing target and keeps no backup; Move
                // covers the case with no target, since Replace needs one to exist.
                if (File.Exists(target)) File.Replace(tempPath, target, null);
                else File.Move(tempPath, target);
            }
            finally
            {
                // After a successful Replace or Move the temp path is gone; it remains only when
                // writing or swapping failed, and it is removed here so no stray .tmp file is left
                // behind.
                if (File.Exists(tempPath)) File.Delete(tempPath);
            }
        }

        public static Diagram Load(string path)
        {
            // The path goes through DocumentLaunch.LocalPath, and the returned value is what gets
            // opened.
            path = DocumentLaunch.LocalPath(path);
            byte[] bytes;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Checking the length before allocating rejects empty files, caps the buffer at 4
                // MB and keeps the int cast below in range.
                if (stream.Length <= 0 || stream.Length > MaxFileBytes)
                    throw new InvalidDataException("Il file è vuoto o supera il limite di 4 MB.");
                bytes = new byte[(int)stream.Length];
                int read = 0;
                // Read may return fewer bytes than requested, so it loops until the buffer is
                // full; a zero return before then means the file ended early and is reported as an
                // incomplete read.
                while (read < bytes.Length)
                {
                    int n = stream.Read(bytes, read, bytes.Length - read);
                    if (n == 0) throw new InvalidDataException("Lettura del file incompleta.");
                    read += n;
                }
            }
            // Deserialize only guarantees a non-null Diagram; CheckDocument then applies the same
            // rules that Save enforces.
            var diagram = Deserialize(bytes);
            CheckDocument(diagram);
            return diagram;
        }

        /// <summary>
        /// In-memory counterpart of Save for callers that need bytes: same validation and size
        /// limit, no disk access.
        /// </summary>
        internal static byte[] EncodeDocument(Diagram document)
        {
            CheckDocument(document);
            var bytes = Serialize(document);
            if (bytes.Length > MaxFileBytes) throw new InvalidDataException("Il progetto supera il limite di 4 MB.");
            return bytes;
        }

        /// <summary>
        /// In-memory counterpart of Load: rejects null, empty or oversized input before parsing,
        /// then validates the result.
        /// </summary>
        internal static Diagram DecodeDocument(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0 || bytes.Length > MaxFileBytes)
                throw new InvalidDataException("Il progetto è vuoto o supera il limite di 4 MB.");
            var diagram = Deserialize(bytes);
            CheckDocument(diagram);
            return diagram;
        }

        /// <summary>A deep copy of a diagram (used by the undo history).</summary>
        public static Diagram Clone(Diagram diagram)
        {
            // Validating first guarantees that Nodes and Edges are non-null and hold no null
            // entries, so the loops below can dereference every item.
            CheckDocument(diagram);
            Diagram copy = new Diagram
            {
                Version = diagram.Version,
                Title = diagram.Title,
                Nodes = new List<FlowNode>(diagram.Nodes.Count),
                Edges = new List<FlowEdge>(diagram.Edges.Count)
            };
            // Each node and edge is rebuilt member by member, so edits to the copy never reach the
            // original objects; any member not listed here stays at its default in the copy.
            foreach (var n in diagram.Nodes)
                copy.Nodes.Add(new FlowNode
                {
                    Id = n.Id, Kind = n.Kind, Text = n.Text, Prompt = n.Prompt,
                    X = n.X, Y = n.Y, TrueLabel = n.TrueLabel, FalseLabel = n.FalseLabel,
                    TrueColor = n.TrueColor, FalseColor = n.FalseColor
                });
            foreach (var e in diagram.Edges)
                copy.Edges.Add(new FlowEdge { Id = e.Id, From = e.From, To = e.To, Branch = e.Branch });
            return copy;
        }

        private static byte[] Serialize(Diagram diagram)
        {
            using (var stream = new MemoryStream())
            {
                Serializer().WriteObject(stream, diagram);
                return stream.ToArray();
            }
        }

        private static Diagram Deserialize(byte[] bytes)
        {
            try
            {
                using (var stream = new MemoryStream(bytes))
                {
                    // A JSON null root gives null and is reported as a file without a diagram.
                    var result = Serializer().ReadObject(stream) as Diagram;
                    if (result == null) throw new InvalidDataException("Il file non contiene un diagramma.");
                    return result;
                }
            }
            catch (InvalidDataException) { throw; }
            catch (Exception exception)
            {
                // The InvalidDataException caught above passes through unchanged. Parser failures
                // of the four listed types are wrapped in one InvalidDataException, with the
                // original kept as the inner exception. Any other exception is rethrown as it is.
                if (!(exception is System.Runtime.Serialization.SerializationException) &&
                    !(exception is ArgumentException) && !(exception is XmlException) &&
                    !(exception is FormatException)) throw;
                throw new InvalidDataException("Progetto Drasaza non valido o danneggiato.", exception);
            }
        }

        /// <summary>
        /// A new serializer is built for each call, so no state is shared between calls.
        /// MaxItemsInObjectGraph = 40000 caps how many objects one read or write may process, a
        /// bound separate from the 4 MB byte limit.
        /// </summary>
        private static DataContractJsonSerializer Serializer()
        {
            return new DataContractJsonSerializer(typeof(Diagram),
                new DataContractJsonSerializerSettings { MaxItemsInObjectGraph = 40000 });
        }

        /// <summary>
        /// Throws InvalidDataException at the first rule the diagram breaks and returns normally
        /// otherwise; CreateBlank is the only shown path that builds a diagram without it.
        /// </summary>
        internal static void CheckDocument(Diagram d)
        {
            if (d == null) throw new InvalidDataException("Il diagramma è vuoto.");
            // Only version 1 is accepted; any other value is rejected.
            if (d.Version != 1) throw new InvalidDataException("Versione del file non supportata. È richiesta la versione 1.");
            if (d.Nodes == null || d.Edges == null)
                throw new InvalidDataException("Nel file mancano l'elenco dei blocchi o i collegamenti.");
            // Counts are checked before the loops, so the loops below run at most 500 and 1500
            // times.
            if (d.Nodes.Count > MaxNodes || d.Edges.Count > MaxEdges)
                throw new InvalidDataException("Limite superato: massimo 500 blocchi e 1500 collegamenti.");
            CheckText(d.Title, 200, "titolo");
            // The node ids gathered here are reused by the edge loop to check endpoints; the
            // comparison is ordinal, so "a" and "A" are different ids.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var n in d.Nodes)
            {
                if (n == null) throw new InvalidDataException("Il file contiene un blocco nullo.");
                // Length is checked before blankness, so an over-long id gets the length message.
                // HashSet.Add returns false on a repeat, so a duplicate id gets the same error as
                // a blank one.
                CheckText(n.Id, 128, "identificatore");
                if (string.IsNullOrWhiteSpace(n.Id) || !ids.Add(n.Id))
                    throw new InvalidDataException("Il file contiene identificatori di blocco vuoti o duplicati.");
                // Enum.IsDefined rejects numeric kinds that match no named NodeKind value.
                if (!Enum.IsDefined(typeof(NodeKind), n.Kind))
                    throw new InvalidDataException("Il file contiene un tipo di blocco sconosciuto.");
                CheckText(n.Text, MaxBlockText, "testo del blocco");
                CheckText(n.Prompt, 1024, "domanda");
                CheckText(n.TrueLabel, 60, "etichetta del ramo vero");
                CheckText(n.FalseLabel, 60, "etichetta del ramo falso");
                // Colors are optional: null skips the check, but an empty string fails because
                // IsHexColor requires exactly seven characters.
                if ((n.TrueColor != null && !IsHexColor(n.TrueColor)) ||
                    (n.FalseColor != null && !IsHexColor(n.FalseColor)))
                    throw new InvalidDataException("Il colore del ramo deve avere il formato #RRGGBB.");
                // Both coordinates must be finite and within ±100000, so X = 150000 or Y = NaN
                // rejects the file.
                if (float.IsNaN(n.X) || float.IsInfinity(n.X) || float.IsNaN(n.Y) || float.IsInfinity(n.Y) ||
                    Math.Abs(n.X) > 100000f || Math.Abs(n.Y) > 100000f)
                    throw new InvalidDataException("Il file contiene coordinate di blocco non valide.");
            }
            var edgeIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var e in d.Edges)
            {
                if (e == null) throw new InvalidDataException("Il file contiene un collegamento nullo.");
                CheckText(e.Id, 128, "identificatore del collegamento");
                CheckText(e.From, 128, "partenza del collegamento");
                CheckText(e.To, 128, "arrivo del collegamento");
                CheckText(e.Branch, 16, "ramo");
                if (string.IsNullOrWhiteSpace(e.Id) || !edgeIds.Add(e.Id))
                    throw new InvalidDataException("Il file contiene identificatori di collegamento vuoti o duplicati.");
                // A null endpoint becomes "", which can never be in ids because blank node ids
                // were rejected above, so a null From or To also counts as a dangling link.
                // Self-links and repeated From/To pairs are not checked here.
                if (!ids.Contains(e.From ?? "") || !ids.Contains(e.To ?? ""))
                    throw new InvalidDataException("Un collegamento punta a un blocco che non esiste.");
                // Branch must match one of the three strings exactly and is case-sensitive, so
                // null or "True" is rejected.
                if (e.Branch != "next" && e.Branch != "true" && e.Branch != "false")
                    throw new InvalidDataException("Il file contiene un ramo sconosciuto.");
            }
        }

        /// <summary>
        /// Null passes; length counts UTF-16 units, so with max 60 a 61-unit label is rejected.
        /// </summary>
        private static void CheckText(string text, int max, string name)
        {
            if (text != null && text.Length > max)
                throw new InvalidDataException("Testo troppo lungo: " + name + " (massimo " + max + " caratteri).");
        }

        /// <summary>
        /// Accepts only '#' followed by six hex digits in either case: "#1a2B3c" passes, while
        /// "#12345" and "123456#" fail.
        /// </summary>
        private static bool IsHexColor(string color)
        {
            if (color.Length != 7 || color[0] != '#') return false;
            for (int i = 1; i < color.Length; i++)
            {
                char c = color[i];
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))) return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Runtime error for expression evaluation and value conversion; each throw in Values and in
    /// the Expr classes uses it.
    /// </summary>
    internal sealed class FlowException : Exception
    {
        public FlowException(string message) : base(message) { }
    }

    internal static class Values
    {
        /// <summary>
        /// Cap, in UTF-16 units, on text values; it is checked by String, by Input and by string
        /// concatenation in BinaryExpr.
        /// </summary>
        public const int MaxStringLength = 32768;

        /// <summary>
        /// Any of double, int, long, float or decimal becomes a finite double; bool, text and null
        /// are rejected with a message quoting at most 60 characters of the value.
        /// </summary>
        public static double Number(object value)
        {
            if (value is double) return Finite((double)value);
            if (value is int || value is long || value is float || value is decimal)
                return Finite(Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture));
            throw new FlowException("Serve un numero, ma il valore è «" + Short(value) + "».");
        }

        /// <summary>
        /// Booleans pass through unchanged. Numbers are true when non-zero, so 0 gives false and
        /// 2.5 gives true. Text and null throw.
        /// </summary>
        public static bool Truth(object value)
        {
            if (value is bool) return (bool)value;
            if (value is double || value is int || value is long || value is float || value is decimal)
                return Number(value) != 0;
            throw new FlowException("La condizione deve restituire vero/falso o un numero, non un testo.");
        }

        /// <summary>
        /// Called after arithmetic and parsing, so a NaN or infinite result becomes a FlowException
        /// instead of a stored value.
        /// </summary>
        public static double Finite(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                throw new FlowException("Il risultato non è un numero finito: controlla dominio e grandezza dei valori.");
            return value;
        }

        public static string String(string value)
        {
            if (value.Length > MaxStringLength)
                throw new FlowException("Il testo supera il limite di " + MaxStringLength + " caratteri.");
            return value;
        }

        /// <summary>
        /// Display form for error messages: text longer than 60 characters is cut to 57 plus "...",
        /// so a 100-character value shows as exactly 60.
        /// </summary>
        public static string Short(object value)
        {
            var text = ValueFormatter.Format(value);
            return text.Length <= 60 ? text : text.Substring(0, 57) + "...";
        }

        /// <summary>Turns raw input text into a number when possible.</summary>
        public static object Input(string raw)
        {
            // Null counts as empty input; the length check applies to the text before it is
            // trimmed.
            if (raw == null) raw = "";
            if (raw.Length > MaxStringLength) throw new FlowException("Il valore inserito è troppo lungo.");
            string trimmed = raw.Trim();
            double number;
            // The invariant culture is tried first, so "3.5" gives 3.5. "3,5" fails there because
            // NumberStyles.Float does not allow thousands separators, then parses under it-IT,
            // where the comma is the decimal mark, also giving 3.5.
            if (double.TryParse(trimmed, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out number) ||
                double.TryParse(trimmed, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.GetCultureInfo("it-IT"), out number))
                return Finite(number);
            // Number-shaped text that neither culture could parse is reported as too large rather
            // than returned as text.
            if (LooksNumeric(trimmed)) throw new FlowException("Il numero inserito è troppo grande. Usa un numero finito più piccolo.");
            // Boolean words match case-insensitively in English and Italian, so "VERO" gives true.
            if (trimmed.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                trimmed.Equals("vero", StringComparison.OrdinalIgnoreCase)) return true;
            if (trimmed.Equals("false", StringComparison.OrdinalIgnoreCase) ||
                trimmed.Equals("falso", StringComparison.OrdinalIgnoreCase)) return false;
            // These spellings of non-finite values are refused outright instead of falling through
            // as text.
            if (trimmed.Equals("NaN", StringComparison.OrdinalIgnoreCase) ||
                trimmed.Equals("Infinity", StringComparison.OrdinalIgnoreCase) ||
                trimmed.Equals("+Infinity", StringComparison.OrdinalIgnoreCase) ||
                trimmed.Equals("-Infinity", StringComparison.OrdinalIgnoreCase) ||
                trimmed.Equals("infinito", StringComparison.OrdinalIgnoreCase))
                throw new FlowException("Inserisci un numero finito.");
            // Returns the original untrimmed text, so surrounding spaces stay part of a text
            // value.
            return raw; // plain text
        }

        /// <summary>A numeric-looking string (optional sign, digits, one dot or comma, optional exponent).</summary>
        private static bool LooksNumeric(string text)
        {
            // Scans an optional sign, digits, an optional '.' or ',' with more digits, and an
            // optional exponent, and succeeds only if the whole string is used. "12,5e3" and ".5"
            // give true; "e5", "1e" and "1.2.3" give false.
            int i = 0, digits = 0;
            if (i < text.Length && (text[i] == '+' || text[i] == '-')) i++;
            while (i < text.Length && text[i] >= '0' && text[i] <= '9') { i++; digits++; }
            if (i < text.Length && (text[i] == '.' || text[i] == ','))
            {
                i++;
                while (i < text.Length && text[i] >= '0' && text[i] <= '9') { i++; digits++; }
            }
            if (digits == 0) return false;
            if (i < text.Length && (text[i] == 'e' || text[i] == 'E'))
            {
                i++;
                if (i < text.Length && (text[i] == '+' || text[i] == '-')) i++;
                int exp = i;
                while (i < text.Length && text[i] >= '0' && text[i] <= '9') i++;
                if (i == exp) return false;
            }
            return i == text.Length;
        }

        /// <summary>
        /// The same five types Number accepts; BinaryExpr uses this test to choose numeric equality
        /// over object.Equals.
        /// </summary>
        public static bool Numeric(object value)
        {
            return value is double || value is int || value is long || value is float || value is decimal;
        }
    }

    // ---------- expression tree ----------

    internal abstract class Expr
    {
        /// <summary>
        /// Eval may throw FlowException; ReadVariables adds to names each variable the expression
        /// could read, skipping a right operand that a constant left operand of and/or makes
        /// unreachable.
        /// </summary>
        internal abstract object Eval(System.Collections.Generic.IDictionary<string, object> variables);
        internal abstract void ReadVariables(System.Collections.Generic.HashSet<string> names);
    }

    internal sealed class LiteralExpr : Expr
    {
        internal readonly object Value;
        internal LiteralExpr(object value) { Value = value; }

        internal override object Eval(System.Collections.Generic.IDictionary<string, object> variables)
            { return Value; }
        internal override void ReadVariables(System.Collections.Generic.HashSet<string> names) { }
    }

    internal sealed class VariableExpr : Expr
    {
        private readonly string name;
        internal VariableExpr(string name) { this.name = name; }

        /// <summary>
        /// A variable missing from the map throws instead of yielding a default, so it must be
        /// assigned before any expression reads it.
        /// </summary>
        internal override object Eval(System.Collections.Generic.IDictionary<string, object> variables)
        {
            object value;
            if (!variables.TryGetValue(name, out value))
                throw new FlowException("La variabile «" + name + "» non ha ancora un valore.");
            return value;
        }

        internal override void ReadVariables(System.Collections.Generic.HashSet<string> names) { names.Add(name); }
    }

    internal sealed class UnaryExpr : Expr
    {
        private readonly string op;
        private readonly Expr operand;
        internal UnaryExpr(string op, Expr operand) { this.op = op; this.operand = operand; }

        /// <summary>
        /// "not" takes a bool or number through Truth; any other op first converts the operand to a
        /// finite number, then "-" negates it and any other op returns it unchanged.
        /// </summary>
        internal override object Eval(System.Collections.Generic.IDictionary<string, object> variables)
        {
            object value = operand.Eval(variables);
            if (op == "not") return !Values.Truth(value);
            double d = Values.Number(value);
            return op == "-" ? -d : d;
        }

        internal override void ReadVariables(System.Collections.Generic.HashSet<string> names)
        {
            operand.ReadVariables(names);
        }
    }

    internal sealed class BinaryExpr : Expr
    {
        private readonly string op;
        private readonly Expr left;
        private readonly Expr right;
        internal BinaryExpr(string op, Expr left, Expr right) { this.op = op; this.left = left; this.right = right; }

        internal override object Eval(System.Collections.Generic.IDictionary<string, object> variables)
        {
            object l = left.Eval(variables);
            // and/or evaluate the right side only when it is needed: in "false and x" the variable
            // x is never read, so an unset x does not throw. The result is always a bool.
            if (op == "and")
            {
                bool a = Values.Truth(l);
                return a && Values.Truth(right.Eval(variables));
            }
            if (op == "or")
            {
                bool a = Values.Truth(l);
                return a || Values.Truth(right.Eval(variables));
            }
            object r = right.Eval(variables);
            // If either side is text, + joins the formatted values: "n=" + 2.5 gives "n=2.5" and
            // true + "!" gives "vero!". The length check runs before the string is built.
            if (op == "+" && (l is string || r is string))
            {
                string a = ValueFormatter.Format(l), b = ValueFormatter.Format(r);
                if (a.Length + b.Length > Values.MaxStringLength)
                    throw new FlowException("Il testo prodotto supera il limite di " + Values.MaxStringLength + " caratteri.");
                return a + b;
            }
            // Two numbers compare as doubles, so int 2 equals double 2.0; any other pair uses
            // object.Equals, so "2" = 2 is false and raises no error.
            if (op == "=" || op == "==" || op == "!=" || op == "<>")
            {
                bool equal;
                if (Values.Numeric(l) && Values.Numeric(r)) equal = Values.Number(l) == Values.Number(r);
                else equal = object.Equals(l, r);
                return (op == "!=" || op == "<>") ? !equal : equal;
            }
            if (op == "<" || op == "<=" || op == ">" || op == ">=")
            {
                int cmp;
                // Two texts compare by ordinal character code, so "B" < "a"; any other pair must
                // be numeric, or Number throws.
                if (l is string && r is string) cmp = string.CompareOrdinal((string)l, (string)r);
                else { double a = Values.Number(l); cmp = a.CompareTo(Values.Number(r)); }
                switch (op)
                {
                    case "<": return cmp < 0;
                    case "<=": return cmp <= 0;
                    case ">": return cmp > 0;
                    default: return cmp >= 0;
                }
            }
            // The remaining ops need two numbers, and each result passes Finite, so 1e308 * 10
            // throws instead of returning infinity.
            double x = Values.Number(l), y = Values.Number(r);
            switch (op)
            {
                case "+": return Values.Finite(x + y);
                case "-": return Values.Finite(x - y);
                case "*": return Values.Finite(x * y);
                case "/":
                    if (y == 0) throw new FlowException("Divisione per zero: il divisore deve essere diverso da 0.");
                    return Values.Finite(x / y);
                // The remainder keeps the dividend's sign: -7 % 3 gives -1.
                case "%":
                    if (y == 0) throw new FlowException("Resto con divisore zero: usa un divisore diverso da 0.");
                    return Values.Finite(x % y);
                // Pow results that are NaN, such as (-8) ^ (1/3), are rejected by Finite.
                case "^": return Values.Finite(System.Math.Pow(x, y));
                default: throw new FlowException("Operatore non riconosciuto.");
            }
        }

        /// <summary>
        /// Mirrors Eval's short-circuit: when the left side is a bool or numeric literal that
        /// already decides and/or, as in "false and …" or "1 or …", the right side's variables are
        /// not reported. Text literals are excluded because Truth would throw on them.
        /// </summary>
        internal override void ReadVariables(System.Collections.Generic.HashSet<string> names)
        {
            left.ReadVariables(names);
            LiteralExpr literal = left as LiteralExpr;
            if (literal != null && (literal.Value is bool || Values.Numeric(literal.Value)))
            {
                bool b = Values.Truth(literal.Value);
                if ((op == "and" && !b) || (op == "or" && b)) return;
            }
            right.ReadVariables(names);
        }
    }

    internal sealed class CallExpr : Expr
    {
        private readonly string name;
        private readonly System.Collections.Generic.List<Expr> arguments;
        /// <summary>
        /// The name is lowercased, so ABS and abs are the same function. Arity is checked at
        /// construction, which lets Eval always read arguments[0]: min and max take 2 to 16
        /// arguments, round takes 1 or 2, and the others take exactly 1.
        /// </summary>
        internal CallExpr(string name, System.Collections.Generic.List<Expr> arguments)
        {
            this.name = name.ToLowerInvariant();
            this.arguments = arguments;
            int n = arguments.Count;
            bool ok;
            switch (this.name)
            {
                case "abs":
                case "sqrt":
                case "floor":
                case "len":
                    ok = n == 1;
                    break;
                case "round":
                    ok = n == 1 || n == 2;
                    break;
                case "min":
                case "max":
                    ok = n >= 2 && n <= 16;
                    break;
                default:
                    throw new FlowException("Funzione «" + name + "» sconosciuta. Usa abs, sqrt, min, max, floor, round o len.");
            }
            if (!ok) throw new FlowException("Numero di argomenti non valido per «" + name + "».");
        }

        internal override object Eval(System.Collections.Generic.IDictionary<string, object> variables)
        {
            // The first argument is evaluated before the name is examined; len returns the
            // character count as a double so it mixes with other numbers.
            object first = arguments[0].Eval(variables);
            if (name == "len")
            {
                if (!(first is string)) throw new FlowException("len richiede un testo tra virgolette o una variabile di testo.");
                return (double)((string)first).Length;
            }
            double x = Values.Number(first);
            switch (name)
            {
                case "abs": return System.Math.Abs(x);
                case "sqrt":
                    if (x < 0) throw new FlowException("La radice quadrata richiede un numero maggiore o uguale a 0.");
                    return System.Math.Sqrt(x);
                case "floor": return System.Math.Floor(x);
                case "round":
                    int digits = 0;
                    if (arguments.Count == 2)
                    {
                        double d = Values.Number(arguments[1].Eval(variables));
                        // The digit count must be a whole number from 0 to 15, the range
                        // Math.Round accepts; AwayFromZero rounds 2.5 to 3 and -2.5 to -3, not to
                        // the even neighbour.
                        if (d < 0 || d > 15 || d != System.Math.Floor(d))
                            throw new FlowException("Le cifre decimali di round devono essere un intero tra 0 e 15.");
                        digits = (int)d;
                    }
                    return System.Math.Round(x, digits, MidpointRounding.AwayFromZero);
                case "min":
                    // The arguments are evaluated left to right and each must be numeric; for
                    // example max(3, 7, 5) gives 7.
                    for (int i = 1; i < arguments.Count; i++)
                    {
                        double v = Values.Number(arguments[i].Eval(variables));
                        x = System.Math.Min(x, v);
                    }
                    return x;
                case "max":
                    for (int i = 1; i < arguments.Count; i++)
                    {
                        double v = Values.Number(arguments[i].Eval(variables));
                        x = System.Math.Max(x, v);
                    }
                    return x;
                default: throw new FlowException("Funzione sconosciuta.");
            }
        }

        internal override void ReadVariables(System.Collections.Generic.HashSet<string> names)
        {
            foreach (Expr a in arguments) a.ReadVariables(names);
        }
    }

    internal sealed class Token
    {
        internal string Kind;
        internal string Text;
        internal object Value;
        internal int Position;
    }
}
