/*
 * Converts between line-based Italian or English pseudocode and a flowchart Diagram, in both
 * directions. Decode runs a Reader that parses nested blocks recursively into parts, each with one
 * entry and a list of open exits, and wires them into nodes and edges. VAI A targets are resolved
 * only after the whole text is read, using the labels collected along the way. Encode checks the
 * diagram and lets a Writer first rebuild nested SE and MENTRE blocks from the graph. If the graph
 * does not fit that shape, the Writer writes every block under a label with explicit VAI A jumps,
 * which Decode can read back.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Text; using System.Text.RegularExpressions;
namespace Drasaza {
internal static class FlowPseudocode {
/// <summary>
/// MaxLines counts physical lines, blank ones included. MaxText also caps Encode's output, and
/// MaxDepth also caps the Writer's recursion.
/// </summary>
internal const int MaxText = 262144, MaxLines = 5000, MaxDepth = 48;
internal const string Example = "INIZIO\nLEGGI numero\nSE numero >= 0 ALLORA\n    STAMPA \"Positivo o zero\"\nALTRIMENTI\n    STAMPA \"Negativo\"\nFINE SE\nFINE\n";
internal const string Help = "Una istruzione per riga. Maiuscole e rientri sono liberi.\n\nINIZIO / FINE\nLEGGI numero\nSTAMPA \"Risultato: \" + numero\ntotale <- totale + numero\n\nSE condizione ALLORA\n    ...\nALTRIMENTI\n    ...\nFINE SE\n\nMENTRE condizione FAI\n    ...\nFINE MENTRE\n\nRIPETI\n    ...\nFINCHÉ condizione\n\nSono accettati anche IF/THEN/ELSE/END IF, WHILE/DO/END WHILE, REPEAT/UNTIL, READ/WRITE e BEGIN/END. SCRIVI resta accettato come sinonimo di STAMPA.\nUsa =, <- o ← per assegnare; e, o, non per la logica. Commenti: // testo.\n\nPer percorsi complessi: etichetta: e VAI A etichetta. FERMA termina un percorso; SCOLLEGATO conserva un'uscita libera.\nLEGGI numero, \"Quanto vale?\" conserva la domanda. ESEGUI raggruppa più assegnazioni separate da ;.\n\nLa conversione crea un nuovo progetto. Posizioni, colori e nomi personalizzati dei rami non sono trasferiti: usa .drasaza per conservare l'aspetto. Funzioni personali e liste non sono supportate.";
/// <summary>
/// The 1-based source line is kept as a field and also prefixed to the message.
/// </summary>
internal sealed class ParseError : ArgumentException { internal readonly int Line; internal ParseError(int line, string detail) : base("Riga " + line + ": " + detail) { Line = line; } }
internal static Diagram Decode(string source) { return new Reader(source).Read(); }
/// <summary>
/// A trimmed, comment-free, non-empty line with its physical 1-based number, so errors keep the
/// user's numbering after blank lines are dropped.
/// </summary>
sealed class Line { internal string Text; internal int Number; internal Line(string t, int n) { Text = t; Number = n; } }
/// <summary>
/// An open exit: a node and branch name (next, true or false) whose outgoing edge is still
/// unconnected.
/// </summary>
sealed class Port { internal FlowNode Node; internal string Branch; internal Port(FlowNode n, string b) { Node = n; Branch = b; } }
sealed class Part { internal string Entry; internal List<Port> Exits = new List<Port>(); internal Part(string e) { Entry = e; } }
/// <summary>
/// Records a VAI A so that its part's placeholder entry can be mapped to the label's entry once all
/// labels are known.
/// </summary>
sealed class Jump { internal Part Part; internal string Label; internal int Line; internal Jump(Part p, string l, int n) { Part = p; Label = l; Line = n; } }
/// <summary>
/// Part stays null until the statement following the label has been parsed.
/// </summary>
sealed class Label { internal string Name; internal Part Part; internal int Line; internal Label(string n, Part p, int l) { Name = n; Part = p; Line = l; } }
sealed class Reader {
readonly List<Line> lines = new List<Line>();
int index;
readonly Diagram doc = new Diagram();
readonly List<Jump> jumps = new List<Jump>();
readonly List<Label> labels = new List<Label>();
internal Reader(string source) {
if (source == null || source.Length > MaxText) throw new ParseError(1, "Massimo 256 Ki caratteri.");
// CRLF is replaced before lone CR, so a Windows line break becomes one line and not two.
source = source.Replace("\r\n", "\n").Replace('\r', '\n');
if (source.StartsWith("\ufeff", StringComparison.Ordinal)) source = source.Substring(1);
string[] split = source.Split('\n');
if (split.Length > MaxLines) throw new ParseError(MaxLines, "Troppe righe (massimo 5000).");
// Comments are cut before trimming, and empty results are dropped, but i + 1 keeps the physical
// number. For example, a statement after two blank lines keeps Number 3.
for (int i = 0; i < split.Length; i++) { string t = Comment(split[i]).Trim(); if (t.Length > 0) lines.Add(new Line(t, i + 1)); }
if (lines.Count == 0) throw new ParseError(1, "Scrivi o incolla il tuo pseudocodice.");
}
internal Diagram Read() {
if (index < lines.Count && One(lines[index].Text, "INIZIO", "BEGIN")) index++;
FlowNode start = Node(NodeKind.Start, "Inizio", 1);
Part main = Sequence(0);
// Captured before FINE is consumed, so an added End node and any jump-resolution error point at
// the FINE line, or at the last line when FINE is absent.
int end = index < lines.Count ? lines[index].Number : lines[lines.Count - 1].Number;
if (index < lines.Count && One(lines[index].Text, "FINE", "END")) index++;
if (index != lines.Count) throw new ParseError(lines[index].Number, "Chiusura o istruzione fuori posto.");
// An End node is added for an empty program, for paths that fall off the end, or when no FERMA
// created one. For example, LEGGI x alone gets an End linked from its next exit. After Finish,
// main.Entry is never null.
if (main.Entry == null || main.Exits.Count > 0 || !doc.Nodes.Any(n => n.Kind == NodeKind.End)) { FlowNode fin = Node(NodeKind.End, "Fine", end); Finish(main, fin.Id); }
Connect(new Port(start, "next"), main.Entry);
Dictionary<string,string> aliases = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
// Names are compared without case, so ciclo: and CICLO: clash. Each name maps to the entry of the
// statement after it, which can itself be an @jump or ?.
foreach (Label label in labels) { if (aliases.ContainsKey(label.Name)) throw new ParseError(label.Line, "Etichetta duplicata: " + label.Name); aliases.Add(label.Name, label.Part.Entry); }
Dictionary<string,string> parts = new Dictionary<string,string>();
// The target can be another placeholder, so chains are left for Resolve.
foreach (Jump jump in jumps) { string target; if (!aliases.TryGetValue(jump.Label, out target)) throw new ParseError(jump.Line, "Etichetta sconosciuta: " + jump.Label); parts.Add(jump.Part.Entry, target); }
// Edges are rewritten only here, after every label is known, which is what lets VAI A jump
// forward.
foreach (FlowEdge edge in doc.Edges) edge.To = Resolve(edge.To, parts, end);
// Edges that lead into SCOLLEGATO, directly or through jumps, are dropped, leaving that exit free.
doc.Edges.RemoveAll(e => e.To == "?");
doc.Title = "Da pseudocodice"; DiagramIO.CheckDocument(doc); return doc;
}
string Resolve(string id, Dictionary<string,string> aliases, int line) {
HashSet<string> seen = new HashSet<string>();
while (id.StartsWith("@", StringComparison.Ordinal)) {
if (!seen.Add(id)) throw new ParseError(line, "Ciclo di soli VAI A: aggiungi almeno un blocco al ciclo.");
string next; if (!aliases.TryGetValue(id, out next)) throw new ParseError(line, "Destinazione mancante."); id = next;
}
return id;
}
/// <summary>
/// Nodes are stacked in one column, 150 units apart. Any FlowException from Compiler.Block is
/// reported against the source line.
/// </summary>
FlowNode Node(NodeKind kind, string text, int line) {
if (doc.Nodes.Count >= DiagramIO.MaxNodes) throw new ParseError(line, "Massimo 500 blocchi.");
if (text.Length > DiagramIO.MaxBlockText) throw new ParseError(line, "Un blocco supera 8192 caratteri.");
FlowNode n = new FlowNode { Kind = kind, Text = text, X = 350f, Y = 80 + doc.Nodes.Count * 150 }; doc.Nodes.Add(n);
try { Compiler.Block(n); } catch (FlowException error) { throw new ParseError(line, error.Message); }
return n;
}
/// <summary>
/// The target can still be a placeholder until Read resolves it.
/// </summary>
void Connect(Port p, string target) { doc.Edges.Add(new FlowEdge { From = p.Node.Id, To = target, Branch = p.Branch }); }
/// <summary>
/// An empty part takes target as its entry; every open exit gets an edge to target, and the list is
/// then emptied.
/// </summary>
void Finish(Part p, string target) { if (p.Entry == null) p.Entry = target; foreach (Port e in p.Exits) Connect(e, target); p.Exits.Clear(); }
/// <summary>
/// Parses statements until a closing keyword and leaves that keyword unconsumed for the caller to
/// check. Each statement's entry is linked from the previous statement's open exits.
/// </summary>
Part Sequence(int depth) {
if (depth > MaxDepth) throw new ParseError(index < lines.Count ? lines[index].Number : 1, "Troppi livelli annidati (massimo 48).");
Part result = new Part(null); var pending = new List<Label>();
while (index < lines.Count) {
Line raw = lines[index]; string u = Upper(raw.Text);
// Closing words are matched after Upper, so spacing and case do not matter. FINCHÉ is matched as a
// prefix because its condition follows on the same line.
if (One(u,"ALTRIMENTI","ELSE","FINE SE","FINESE","END IF","ENDIF","FINE MENTRE","FINEMENTRE","END WHILE","ENDWHILE","FINE","END") || Prefix(u,"FINCHÉ ","FINCHE ","UNTIL ")) break;
// A line holding only an identifier and a colon is a label. Several labels can stack, and all of
// them name the next statement.
if (Regex.IsMatch(raw.Text, "\\A[A-Za-z_][A-Za-z_0-9]{0,63}:\\z")) { Label label = new Label(raw.Text.Substring(0, raw.Text.Length-1), null, raw.Number); pending.Add(label); labels.Add(label); index++; continue; }
Part part = Statement(depth); foreach (Label label in pending) label.Part = part; pending.Clear();
if (result.Entry == null) result.Entry = part.Entry;
// After VAI A, FERMA or SCOLLEGATO the exit list is empty, so the following statement is reachable
// only through a label.
foreach (Port exit in result.Exits) Connect(exit, part.Entry);
result.Exits = new List<Port>(part.Exits);
}
if (pending.Count > 0) throw new ParseError(pending[0].Line, "Dopo l'etichetta inserisci un'istruzione (FERMA per terminare).");
return result;
}
Part Statement(int depth) {
Line raw = lines[index++]; string text = raw.Text; string u = Upper(text);
// The offset is 3 for both SE and IF. The decision is the entry, and the open exits of both arms
// become the part's exits, so the next statement joins after FINE SE.
if (Prefix(u,"SE ","IF ")) { FlowNode n = Node(NodeKind.Decision, Condition(text,3,"ALLORA","THEN"), raw.Number); Part yes = Sequence(depth+1), no = new Part(null); if (index < lines.Count && One(lines[index].Text,"ALTRIMENTI","ELSE")) { index++; no = Sequence(depth+1); } Require("FINE SE", raw.Number, "FINE SE","FINESE","END IF","ENDIF"); Part p = new Part(n.Id); Arm(p,n,"true",yes); Arm(p,n,"false",no); return p; }
// Body exits lead back to the decision and true enters the body, so false is the only exit. An
// empty body turns true into a self-loop.
if (Prefix(u,"MENTRE ","WHILE ")) { FlowNode n = Node(NodeKind.Decision, Condition(text, u.StartsWith("MENTRE ", StringComparison.Ordinal)?7:6,"FAI","DO"), raw.Number); Part body = Sequence(depth+1); Require("FINE MENTRE", raw.Number, "FINE MENTRE","FINEMENTRE","END WHILE","ENDWHILE"); Finish(body,n.Id); Connect(new Port(n,"true"),body.Entry); Part p = new Part(n.Id); p.Exits.Add(new Port(n,"false")); return p; }
// The body comes first, and its exits reach the FINCHÉ decision. False loops back to the body's
// entry and true leaves. With an empty body the decision is the entry and false loops onto itself.
if (One(u,"RIPETI","REPEAT")) { Part body = Sequence(depth+1); if (index >= lines.Count || !Prefix(Upper(lines[index].Text),"FINCHÉ ","FINCHE ","UNTIL ")) throw new ParseError(raw.Number, "RIPETI richiede FINCHÉ condizione."); Line stop = lines[index++]; FlowNode n = Node(NodeKind.Decision, stop.Text.Substring(stop.Text.IndexOf(' ')+1).Trim(), stop.Number); Finish(body,n.Id); Connect(new Port(n,"false"),body.Entry); Part p = new Part(body.Entry); p.Exits.Add(new Port(n,"true")); return p; }
// Creates no node, only a unique @jump placeholder entry with no exits.
if (Prefix(u,"VAI A ","GOTO ")) { string name=text.Substring(u.StartsWith("VAI A ",StringComparison.Ordinal)?6:5).Trim(); if(!Regex.IsMatch(name,"\\A[A-Za-z_][A-Za-z_0-9]{0,63}\\z")) throw new ParseError(raw.Number,"Dopo VAI A scrivi un'etichetta."); Part p=new Part("@jump"+jumps.Count); jumps.Add(new Jump(p,name,raw.Number)); return p; }
if (One(u,"SCOLLEGATO")) return new Part("?");
// Each FERMA creates its own End node and leaves no exits.
if (One(u,"FERMA","STOP")) { FlowNode n=Node(NodeKind.End,"Fine",raw.Number); return new Part(n.Id); }
NodeKind kind=NodeKind.Process; string value=text, question="";
// The text is split at the first comma. For example, LEGGI n, "Quanto?" gives text n and prompt
// Quanto?, and the prompt must evaluate as a quoted string.
if(Prefix(u,"LEGGI ","READ ")) { kind=NodeKind.Input; value=text.Substring(u.StartsWith("LEGGI ",StringComparison.Ordinal)?6:5).Trim(); int comma=value.IndexOf(','); if(comma>=0) { question=Quoted(value.Substring(comma+1).Trim(),raw.Number); value=value.Substring(0,comma).Trim(); if(question.Length>1024) throw new ParseError(raw.Number,"La domanda supera 1024 caratteri."); } }
else if(Prefix(u,"STAMPA ","SCRIVI ","WRITE ","OUTPUT ")) { kind=NodeKind.Output; value=text.Substring(text.IndexOf(' ')+1).Trim(); }
else if(Prefix(u,"ESEGUI ")) value=text.Substring(7).Trim();
// Only process text has ← rewritten to <-, and only outside quotes.
if(kind==NodeKind.Process) value=Arrows(value);
FlowNode command=Node(kind,value,raw.Number); command.Prompt=question; Part next=new Part(command.Id); next.Exits.Add(new Port(command,"next")); return next;
}
/// <summary>
/// An empty branch leaves the decision's own port open, so it joins whatever follows the whole SE.
/// </summary>
void Arm(Part result, FlowNode n, string branch, Part body) {
if(body.Entry==null) { result.Exits.Add(new Port(n,branch)); return; }
Connect(new Port(n,branch),body.Entry); result.Exits.AddRange(body.Exits);
}
/// <summary>
/// Reports the line found instead of the closing word, or the opening line when the text has ended.
/// </summary>
void Require(string expected, int line, params string[] choices) { if(index>=lines.Count||!One(lines[index].Text,choices)) throw new ParseError(index<lines.Count?lines[index].Number:line,"Manca "+expected+"."); index++; }
}

/// <summary>
/// The keyword is removed only when a space precedes it, ignoring case; SE x &gt; 0 allora gives x
/// &gt; 0. Without a keyword the rest is kept unchanged.
/// </summary>
static string Condition(string value, int offset, string a, string b) { string result=value.Substring(offset).Trim(),u=Upper(result); if(u.EndsWith(" "+a,StringComparison.Ordinal)) return result.Substring(0,result.Length-a.Length).Trim(); else if(u.EndsWith(" "+b,StringComparison.Ordinal)) return result.Substring(0,result.Length-b.Length).Trim(); return result; }
/// <summary>
/// The result must be a string, and the text must begin with a double quote. Any evaluation failure
/// becomes this same error.
/// </summary>
static string Quoted(string value,int line) { try { object result=ExpressionLanguage.Evaluate(value,null); if(!(result is string) || !value.StartsWith("\"",StringComparison.Ordinal)) throw new FlowException(""); return (string)result; } catch(FlowException) { throw new ParseError(line,"La domanda deve essere un testo fra virgolette."); } }
/// <summary>
/// Keyword normal form: trimmed, invariant upper case, with runs of spaces collapsed, so fine   se
/// matches FINE SE.
/// </summary>
static string Upper(string s) { return Regex.Replace(s.Trim().ToUpperInvariant(), " +", " "); }
static bool One(string s, params string[] values) { return values.Contains(Upper(s)); }
/// <summary>
/// Expects s already passed through Upper.
/// </summary>
static bool Prefix(string s, params string[] values) { return values.Any(v => s.StartsWith(v, StringComparison.Ordinal)); }
/// <summary>
/// Cuts at the first // outside single or double quotes. A backslash escapes the next character
/// inside quotes, so "a\"//" keeps the slashes.
/// </summary>
static string Comment(string s) {
char quote='\0'; bool escaped=false;
for(int index=0;index<s.Length;index++) {
char current=s[index];
if(quote!='\0') { if(escaped) escaped=false; else if(current=='\\') escaped=true; else if(current==quote) quote='\0'; continue; }
if(current=='\'' || current=='"') { quote=current; continue; }
if(current=='/' && index+1<s.Length && s[index+1]=='/') return s.Substring(0,index);
}
return s;
}
static string Arrows(string s) { StringBuilder result=new StringBuilder(); char quote='\0'; bool escaped=false; foreach(char current in s) { if(quote!='\0') { result.Append(current); if(escaped) escaped=false; else if(current=='\\') escaped=true; else if(current==quote) quote='\0'; continue; } if(current=='\'' || current=='"') { quote=current; result.Append(current); continue; } result.Append(current=='←' ? "<-" : current.ToString()); } return result.ToString(); }

/// <summary>
/// Backslashes are doubled first so that the escapes added afterwards are not doubled again.
/// </summary>
static string Literal(string s) { return "\""+s.Replace("\\","\\\\").Replace("\"","\\\"").Replace("\n","\\n").Replace("\r","\\r").Replace("\t","\\t")+"\""; }
/// <summary>
/// Puts block text on one line. Inside quotes, breaks become \n or \r escapes. Outside quotes, a
/// break becomes "; " for process blocks, so a &lt;- 1 then b &lt;- 2 becomes a &lt;- 1; b &lt;- 2,
/// and a space otherwise. CRLF counts once.
/// </summary>
static string Flat(string s,bool process) { StringBuilder r=new StringBuilder(); char q='\0'; bool e=false; for(int i=0;i<s.Length;i++){ char c=s[i]; if(q!='\0'){ if(c=='\n')r.Append("\\n");else if(c=='\r')r.Append("\\r");else r.Append(c); if(e)e=false;else if(c=='\\')e=true;else if(c==q)q='\0'; continue; } if(c=='\''||c=='"'){q=c;r.Append(c);continue;} if(c=='\n'||c=='\r'){ r.Append(process?"; ":" "); if(c=='\r'&&i+1<s.Length&&s[i+1]=='\n')i++; continue;} r.Append(c);} return r.ToString().Trim(); }
/// <summary>
/// Structured returns null when the graph has no nested form, and Explicit is used instead.
/// </summary>
internal static string Encode(Diagram doc) { DiagramIO.CheckDocument(doc); Writer w=new Writer(doc); string result=w.Structured()??w.Explicit(); if(result.Length>MaxText) throw new ArgumentException("Il pseudocodice supera 256 Ki caratteri. Dividi il diagramma."); return result; }
sealed class Writer {
readonly Diagram doc; readonly Dictionary<string,FlowNode> nodes=new Dictionary<string,FlowNode>(); FlowNode start; readonly Dictionary<string,string> names=new Dictionary<string,string>(); readonly Dictionary<string,string> edges=new Dictionary<string,string>(); readonly HashSet<string> seen=new HashSet<string>(); readonly StringBuilder output=new StringBuilder();
/// <summary>
/// Names B1, B2 and so on follow document order. The checks refuse a second Start, a repeated
/// From/Branch pair, any edge leaving an End, a branch name that does not fit the node kind, and
/// any edge into Start.
/// </summary>
internal Writer(Diagram doc) { this.doc=doc; foreach(FlowNode n in doc.Nodes){nodes.Add(n.Id,n);names.Add(n.Id,"B"+(names.Count+1)); if(n.Kind==NodeKind.Start){if(start!=null)throw new ArgumentException("Mantieni un solo blocco Inizio per la conversione.");start=n;}} if(start==null)throw new ArgumentException("Aggiungi un blocco Inizio prima della conversione."); foreach(FlowEdge e in doc.Edges){FlowNode source=nodes[e.From];string key=e.From+"/"+e.Branch; if(edges.ContainsKey(key)||source.Kind==NodeKind.End||((source.Kind==NodeKind.Decision)?(e.Branch!="true"&&e.Branch!="false"):e.Branch!="next")||nodes[e.To].Kind==NodeKind.Start)throw new ArgumentException("Correggi i collegamenti duplicati o non validi prima della conversione.");edges.Add(key,e.To);} foreach(FlowNode n in doc.Nodes){try{Compiler.Block(n);}catch(FlowException error){throw new ArgumentException("Blocco "+names[n.Id]+": "+error.Message);}} }
string Next(FlowNode n,string branch) { string target; return edges.TryGetValue(n.Id+"/"+branch,out target)?target:null; }
/// <summary>
/// Indents four spaces per level.
/// </summary>
void Line(int depth,string text) { for(int i=0;i<depth;i++)output.Append("    ");output.Append(text).Append('\n'); }
/// <summary>
/// Any kind other than Input, Output and Process is written as FERMA.
/// </summary>
string Command(FlowNode n) { if(n.Kind==NodeKind.Input)return "LEGGI "+n.Text.Trim()+(string.IsNullOrEmpty(n.Prompt)?"":", "+Literal(n.Prompt)); if(n.Kind==NodeKind.Output)return "STAMPA "+Flat(n.Text,false); if(n.Kind==NodeKind.Process)return "ESEGUI "+Flat(n.Text,true); return "FERMA"; }
/// <summary>
/// Thrown only to abandon the structured attempt.
/// </summary>
internal sealed class NotStructured:Exception {}
/// <summary>
/// Unreachable nodes leave seen short of nodes.Count. Partial output stays in the builder, and
/// Explicit clears it.
/// </summary>
internal string Structured() { try{ seen.Add(start.Id);Line(0,"INIZIO");Walk(Next(start,"next"),null,0,new HashSet<string>()); if(seen.Count!=nodes.Count)throw new NotStructured(); Line(0,"FINE");return output.ToString();}catch(NotStructured){return null;} }
/// <summary>
/// Writes from id until stop, or until an End node is written as FERMA. A missing link, a boundary
/// or an already written node aborts. If exactly one branch of a decision leads back to it, that
/// branch becomes a MENTRE body, negated when it is false. Otherwise both branches become SE arms
/// up to their join.
/// </summary>
void Walk(string id,string stop,int depth,HashSet<string> boundaries) { if(depth>MaxDepth)throw new NotStructured(); while(stop==null||id!=stop){ if(id==null||boundaries.Contains(id)||!seen.Add(id))throw new NotStructured(); FlowNode n=nodes[id]; if(n.Kind==NodeKind.End){Line(depth,"FERMA");return;} if(n.Kind!=NodeKind.Decision){Line(depth,Command(n));id=Next(n,"next");continue;} string yes=Next(n,"true"),no=Next(n,"false"); if(yes==null||no==null)throw new NotStructured(); HashSet<string> next=new HashSet<string>(boundaries); if(stop!=null)next.Add(stop); next.Add(n.Id); bool yesLoop=Reach(yes,n.Id,no,next),noLoop=Reach(no,n.Id,yes,next); if(yesLoop!=noLoop) { string body=yesLoop?yes:no,after=yesLoop?no:yes; Line(depth,"MENTRE "+(yesLoop?Flat(n.Text,false):"non ("+Flat(n.Text,false)+")")+" FAI"); Walk(body,n.Id,depth+1,next); Line(depth,"FINE MENTRE"); id=after; continue; } string join=Join(yes,no,next,stop); if(join==null)throw new NotStructured(); Line(depth,"SE "+Flat(n.Text,false)+" ALLORA"); Walk(yes,join,depth+1,next); Line(depth,"ALTRIMENTI"); Walk(no,join,depth+1,next); Line(depth,"FINE SE"); id=join; } }
/// <summary>
/// target is tested before blocked, so the decision, which is itself blocked, still counts as
/// reached. Passing through avoid does not count.
/// </summary>
bool Reach(string from,string target,string avoid,HashSet<string> blocked) { HashSet<string> seen=new HashSet<string>();Queue<string> queue=new Queue<string>();queue.Enqueue(from); while(queue.Count>0){string id=queue.Dequeue();if(id==target)return true;if(id==avoid||blocked.Contains(id)||!seen.Add(id))continue;foreach(string branch in new[]{"next","true","false"}){string next=Next(nodes[id],branch);if(next!=null)queue.Enqueue(next);}}return false; }
/// <summary>
/// Blocked nodes receive a distance but are not expanded, so the enclosing stop can still become a
/// join.
/// </summary>
Dictionary<string,int> Distances(string from,HashSet<string> blocked) { Dictionary<string,int> result=new Dictionary<string,int>();Queue<string> queue=new Queue<string>();result.Add(from,0);queue.Enqueue(from); while(queue.Count>0){string id=queue.Dequeue();if(blocked.Contains(id))continue;foreach(string branch in new[]{"next","true","false"}){string next=Next(nodes[id],branch);if(next!=null&&!result.ContainsKey(next)){result[next]=result[id]+1;queue.Enqueue(next);}}}return result; }
/// <summary>
/// The join is the node both branches reach with the smallest longer path, and the total path
/// length breaks ties. For example, distances 2 and 3 score 3005, which beats 1 and 4 (4005). Nodes
/// already written are excluded, except the stop of the enclosing walk, such as a loop's head.
/// </summary>
string Join(string yes,string no,HashSet<string> blocked,string stop) { Dictionary<string,int> left=Distances(yes,blocked),right=Distances(no,blocked);string best=null;int score=int.MaxValue;foreach(FlowNode n in doc.Nodes){int a,b;if(!left.TryGetValue(n.Id,out a)||!right.TryGetValue(n.Id,out b)||(seen.Contains(n.Id)&&n.Id!=stop))continue;int s=Math.Max(a,b)*1000+a+b;if(s<score){score=s;best=n.Id;}}return best; }
/// <summary>
/// An unconnected branch is written as SCOLLEGATO, so decoding leaves it free again.
/// </summary>
string Destination(FlowNode n,string branch) { string target=Next(n,branch); return target==null?"SCOLLEGATO":"VAI A "+names[target]; }
/// <summary>
/// Every block except Start gets its own label in document order. Each exit is written as a jump,
/// so any graph shape survives. End blocks write FERMA with no jump after it.
/// </summary>
internal string Explicit() { output.Length=0;Line(0,"// Percorsi espliciti: le etichette conservano cicli, rami e blocchi separati.");Line(0,"INIZIO");Line(0,Destination(start,"next"));foreach(FlowNode n in doc.Nodes){if(n==start)continue;Line(0,"");Line(0,names[n.Id]+":");if(n.Kind==NodeKind.Decision){Line(0,"SE "+Flat(n.Text,false)+" ALLORA");Line(1,Destination(n,"true"));Line(0,"ALTRIMENTI");Line(1,Destination(n,"false"));Line(0,"FINE SE");}else{Line(0,Command(n));if(n.Kind!=NodeKind.End)Line(0,Destination(n,"next"));}}Line(0,"FINE");return output.ToString(); }
}
}
}
