/*
 * Checks a flowchart before it runs and returns each problem as an error or a warning, with a
 * suggestion. A malformed document stops the checks at once. Otherwise edges are indexed in both
 * directions, Start and End are counted, each node's edge shape is checked and its contents are
 * compiled. With exactly one Start it then reports unreachable blocks, blocks that cannot reach
 * End, variables that may be read before they have a value, and loops. The interpreter refuses any
 * diagram with an error, while warnings only inform.
 */
using System.Linq;
namespace Drasaza{public static class Validator{
public static System.Collections.Generic.List<ValidationIssue> Validate(Diagram diagram){var issues=new System.Collections.Generic.List<ValidationIssue>();try{
// Only InvalidDataException counts as a document problem; any other exception propagates.
// Returning here matters because the later steps index nodes and edges by id.
DiagramIO.CheckDocument(diagram);}catch(System.Exception ex){if(!(ex is System.IO.InvalidDataException))throw;Add(issues,Severity.Error,null,"document",ex.Message,"Correggi il file oppure apri un diagramma valido.");return issues;}
var nodes=diagram.Nodes.ToDictionary(n=>n.Id,System.StringComparer.Ordinal);
var outgoing=nodes.Keys.ToDictionary(k=>k,_=>new System.Collections.Generic.List<FlowEdge>(),System.StringComparer.Ordinal);
var incoming=nodes.Keys.ToDictionary(k=>k,_=>new System.Collections.Generic.List<FlowEdge>(),System.StringComparer.Ordinal);
// Every edge endpoint must be a node id here; an unknown id would throw KeyNotFoundException.
foreach(var item in diagram.Edges){outgoing[item.From].Add(item);incoming[item.To].Add(item);}
var starts=diagram.Nodes.Where(n=>n.Kind==NodeKind.Start).ToList();
var ends=diagram.Nodes.Where(n=>n.Kind==NodeKind.End).ToList();
// With several Starts the issue points at the first one; with none it names no node.
if(starts.Count!=1)Add(issues,Severity.Error,starts.Count>0?starts[0].Id:null,"start-count","Serve esattamente un blocco Inizio; ne hai "+starts.Count+".","Aggiungi un solo Inizio ed elimina gli eventuali duplicati.");
if(ends.Count==0)Add(issues,Severity.Error,null,"end-missing","Manca il blocco Fine.","Aggiungi una Fine e collega i percorsi che devono terminare.");
var compiled=new System.Collections.Generic.Dictionary<string,CompiledBlock>(System.StringComparer.Ordinal);
foreach(var node in diagram.Nodes){
var outs=outgoing[node.Id];
if(node.Kind==NodeKind.Start&&incoming[node.Id].Count>0)Add(issues,Severity.Error,node.Id,"start-incoming","Un collegamento rientra in Inizio.","Fai tornare il ciclo al controllo o al processo, senza rientrare in Inizio.");
// End must have no outgoing edges. A Decision needs exactly one true edge, one false edge and
// nothing else, so a stray next edge also fails it. Every other kind needs exactly one next edge,
// and outs[0] is read only after the count is known to be 1.
if(node.Kind==NodeKind.End){if(outs.Count>0)Add(issues,Severity.Error,node.Id,"end-outgoing","Fine non può avere collegamenti in uscita.","Rimuovi i collegamenti che partono da Fine.");}
else if(node.Kind==NodeKind.Decision){int yes=outs.Count(e=>e.Branch=="true"),no=outs.Count(e=>e.Branch=="false");if(yes!=1||no!=1||outs.Count!=2)Add(issues,Severity.Error,node.Id,"decision-branches","La decisione richiede un ramo Sì e un ramo No (Sì: "+yes+", No: "+no+").","Collega una sola uscita Sì e una sola uscita No. Possono anche arrivare allo stesso blocco.");}
else if(outs.Count!=1||outs[0].Branch!="next")Add(issues,Severity.Error,node.Id,"single-outgoing","Questo blocco richiede esattamente un collegamento normale in uscita.","Collega il blocco successivo con un solo ramo normale.");
// A block that fails to compile has no entry in compiled. The assignment check then treats it as
// defining nothing and skips its reads.
try{compiled[node.Id]=Compiler.Block(node);}catch(FlowException ex){Add(issues,Severity.Error,node.Id,"syntax",ex.Message,SyntaxSuggestion(node.Kind));}
}
// Path and variable checks need a single entry point, so they are skipped when the Start count is
// wrong.
if(starts.Count==1){
var reached=Reach(starts.Select(s=>s.Id),outgoing,false);
foreach(var node in diagram.Nodes.Where(n=>!reached.Contains(n.Id)))Add(issues,Severity.Warning,node.Id,"unreachable","Questo blocco non è raggiungibile da Inizio.","Collegalo al percorso oppure rimuovilo se non serve.");
// canEnd walks edges backwards from every End. A reached block missing from it, such as one inside
// a loop with no exit, can never finish.
if(ends.Count>0){var canEnd=Reach(ends.Select(n=>n.Id),incoming,true);foreach(var node in diagram.Nodes.Where(n=>reached.Contains(n.Id)&&!canEnd.Contains(n.Id)))Add(issues,Severity.Error,node.Id,"no-end-path","Da questo blocco non esiste alcun percorso verso Fine.","Aggiungi un'uscita dal ciclo o collega il percorso a Fine.");}
CheckDefiniteAssignments(starts[0].Id,reached,incoming,compiled,nodes,issues);
CheckCycles(reached,outgoing,issues);
}
return issues;
}
private static string SyntaxSuggestion(NodeKind kind)=>kind==NodeKind.Process?"Esempio: somma = a + b. Per più istruzioni usa una riga per assegnazione.":kind==NodeKind.Decision?"Esempio: numero % 2 = 0 oppure eta >= 18 e biglietto = vero.":kind==NodeKind.Input?"Scrivi il nome della variabile, per esempio numero. La domanda va nel campo Domanda.":kind==NodeKind.Output?"Esempio: \"Risultato: \" + totale. I testi fissi vanno tra virgolette.":"Controlla il contenuto del blocco.";
private static void Add(System.Collections.Generic.List<ValidationIssue> issues,Severity severity,string nodeId,string code,string message,string suggestion)=>issues.Add(new ValidationIssue{Severity=severity,NodeId=nodeId,Code=code,Message=message,Suggestion=suggestion});
/// <summary>
/// Breadth-first search that includes the seeds themselves. With reverse set it follows each edge
/// from its target back to its source, so passing incoming yields the blocks that can reach a seed.
/// </summary>
private static System.Collections.Generic.HashSet<string> Reach(System.Collections.Generic.IEnumerable<string> seeds,System.Collections.Generic.Dictionary<string,System.Collections.Generic.List<FlowEdge>> graph,bool reverse){
var seen=new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);var queue=new System.Collections.Generic.Queue<string>();
foreach(var seed in seeds)if(seen.Add(seed))queue.Enqueue(seed);
while(queue.Count>0){var current=queue.Dequeue();foreach(var edge in graph[current]){var next=reverse?edge.From:edge.To;if(seen.Add(next))queue.Enqueue(next);}}
return seen;
}
private static void CheckDefiniteAssignments(string start,System.Collections.Generic.HashSet<string> reached,System.Collections.Generic.Dictionary<string,System.Collections.Generic.List<FlowEdge>> incoming,System.Collections.Generic.Dictionary<string,CompiledBlock> compiled,System.Collections.Generic.Dictionary<string,FlowNode> nodes,System.Collections.Generic.List<ValidationIssue> issues){
var variables=new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
var defs=new System.Collections.Generic.Dictionary<string,System.Collections.Generic.HashSet<string>>();
// defs maps each reached block to the names it assigns, and variables gathers all of them as the
// universe for the analysis.
foreach(var id in reached){var defined=compiled.TryGetValue(id,out var b)?b.Definitions():new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);defs[id]=defined;variables.UnionWith(defined);}
// Past the limit the analysis stops without checking any reads.
if(variables.Count>4096){Add(issues,Severity.Error,null,"variable-limit","Troppe variabili: massimo 4096.","Semplifica il diagramma.");return;}
var input=new System.Collections.Generic.Dictionary<string,System.Collections.Generic.HashSet<string>>();var output=new System.Collections.Generic.Dictionary<string,System.Collections.Generic.HashSet<string>>();
// Start begins with no names and every other block with all names, so the loop below only shrinks
// sets. Starting every block empty would flag variables carried around a loop.
foreach(var id in reached){input[id]=new System.Collections.Generic.HashSet<string>(id==start?new string[0]:variables,System.StringComparer.OrdinalIgnoreCase);output[id]=new System.Collections.Generic.HashSet<string>(input[id],System.StringComparer.OrdinalIgnoreCase);output[id].UnionWith(defs[id]);}
bool changed;
do{changed=false;
foreach(var id in reached){
System.Collections.Generic.HashSet<string> incomingNames;
if(id==start)incomingNames=new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
else{incomingNames=new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);bool first=true;
// A block's input is the intersection of what its reached predecessors output, so a name counts
// only if every incoming path defines it. For example, if a Decision's Yes branch sets a and its
// No branch does not, the block where they meet lacks a.
foreach(var edge in incoming[id])if(reached.Contains(edge.From)){if(first){incomingNames.UnionWith(output[edge.From]);first=false;}else incomingNames.IntersectWith(output[edge.From]);}
}
var outgoingNames=new System.Collections.Generic.HashSet<string>(incomingNames,System.StringComparer.OrdinalIgnoreCase);outgoingNames.UnionWith(defs[id]);
// Repeats until a whole pass changes nothing. Because sets only shrink from a finite universe, the
// loop ends.
if(!input[id].SetEquals(incomingNames)||!output[id].SetEquals(outgoingNames)){input[id]=incomingNames;output[id]=outgoingNames;changed=true;}
}
}while(changed);
foreach(var id in reached){
if(!compiled.TryGetValue(id,out var block))continue;
// Reads are checked in execution order: the block's expression first, then each assignment before
// its own name becomes known. So x = x + 1 with no earlier x is reported, while a later line may
// use x. reported keeps one issue per name per block.
var known=new System.Collections.Generic.HashSet<string>(input[id],System.StringComparer.OrdinalIgnoreCase);
var reported=new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
if(block.Expression!=null)CheckReads(block.Expression,known,reported,id,issues);
foreach(var def in block.Assignments){CheckReads(def.Expression,known,reported,id,issues);known.Add(def.Name);}
}
}
private static void CheckReads(Expr expr,System.Collections.Generic.HashSet<string> available,System.Collections.Generic.HashSet<string> reported,string id,System.Collections.Generic.List<ValidationIssue> issues){
var reads=new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);expr.ReadVariables(reads);
foreach(var read in reads)if(!available.Contains(read)&&reported.Add(read))Add(issues,Severity.Error,id,"uninitialized","La variabile «"+read+"» potrebbe essere letta prima di ricevere un valore.","Inserisci un Ingresso o un'assegnazione prima di questo blocco, in tutti i rami che ci arrivano.");
}
private static void CheckCycles(System.Collections.Generic.HashSet<string> reached,System.Collections.Generic.Dictionary<string,System.Collections.Generic.List<FlowEdge>> graph,System.Collections.Generic.List<ValidationIssue> issues){
// Tarjan's strongly connected components, limited to reached blocks. index is the visit order, and
// low is the smallest index reachable while still on the stack.
var index=new System.Collections.Generic.Dictionary<string,int>();var low=new System.Collections.Generic.Dictionary<string,int>();var onStack=new System.Collections.Generic.HashSet<string>();var stack=new System.Collections.Generic.Stack<string>();int next=0;
System.Action<string> visit=null;
visit=current=>{
index[current]=low[current]=next++;stack.Push(current);onStack.Add(current);
// Recursion goes as deep as the longest chain of unvisited blocks.
foreach(var edge in graph[current]){var target=edge.To;if(!reached.Contains(target))continue;if(!index.ContainsKey(target)){visit(target);low[current]=System.Math.Min(low[current],low[target]);}else if(onStack.Contains(target))low[current]=System.Math.Min(low[current],index[target]);}
if(low[current]==index[current]){
var component=new System.Collections.Generic.List<string>();string value;
do{value=stack.Pop();onStack.Remove(value);component.Add(value);}while(value!=current);
// A single-block component is a loop only if the block links to itself. The warning goes on the
// component's root, so each loop is reported once.
bool loop=component.Count>1||graph[current].Any(e=>e.To==current);
if(loop)Add(issues,Severity.Warning,current,"loop","È presente un ciclo. La verifica strutturale non dimostra che termini.","Controlla che la condizione possa diventare falsa e prova valori limite. L'esecuzione si ferma dopo 10000 blocchi.");
}
};
// Starts a new search from each reached block that an earlier search did not visit.
foreach(var id in reached)if(!index.ContainsKey(id))visit(id);
}
}}
