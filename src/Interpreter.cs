/*
 * Runs a validated flowchart one block at a time. The constructor validates the diagram, compiles
 * each block and indexes outgoing edges by node. Reset then puts the cursor on the Start block.
 * Each Step executes the current block and follows one edge through Advance. An Input block pauses
 * the run until ProvideInput supplies a value. An error, the step limit or reaching End leaves
 * State terminal, and Step then does nothing until Reset.
 */
using System.Collections.Generic;using System.Collections.ObjectModel;using System.Linq;
namespace Drasaza{public sealed class Interpreter{
/// <summary>
/// Variable names compare case-insensitively and node ids ordinally. When initialError is set,
/// diagram stays null, so Reset fails at once instead of reading it.
/// </summary>
private readonly Diagram diagram;private readonly int maxSteps;private readonly Dictionary<string,FlowNode> nodes=new Dictionary<string,FlowNode>(System.StringComparer.Ordinal);private readonly Dictionary<string,List<FlowEdge>> outgoing=new Dictionary<string,List<FlowEdge>>(System.StringComparer.Ordinal);private readonly Dictionary<string,CompiledBlock> blocks=new Dictionary<string,CompiledBlock>(System.StringComparer.Ordinal);private readonly Dictionary<string,object> variables=new Dictionary<string,object>(System.StringComparer.OrdinalIgnoreCase);private readonly List<string> output=new List<string>();private int outputCharacters;private string initialError;
public RuntimeState State{get;private set;}public string CurrentNodeId{get;private set;}public string LastNodeId{get;private set;}public string LastEdgeId{get;private set;}public int Steps{get;private set;}public string LastMessage{get;private set;}public string Error{get;private set;}public string InputPrompt{get;private set;}public string InputVariable{get;private set;}public IDictionary<string,object> Variables{get;private set;}public IList<string> Output{get;private set;}
/// <summary>
/// maxSteps is clamped to 1..10000, so 0 becomes 1 and 50000 becomes 10000.
/// </summary>
public Interpreter(Diagram diagram,int maxSteps=10000){this.maxSteps=System.Math.Max(1,System.Math.Min(10000,maxSteps));Variables=new ReadOnlyDictionary<string,object>(variables);Output=output.AsReadOnly();var issues=Validator.Validate(diagram);var first=issues.FirstOrDefault(p=>p.Severity==Severity.Error);if(first!=null){initialError=first.Message;this.diagram=null;}else{this.diagram=DiagramIO.Clone(diagram);foreach(var node in this.diagram.Nodes){nodes[node.Id]=node;blocks[node.Id]=Compiler.Block(node);outgoing[node.Id]=new List<FlowEdge>();}foreach(var edge in this.diagram.Edges)outgoing[edge.From].Add(edge);}Reset();}
public void Reset(){variables.Clear();output.Clear();outputCharacters=0;Steps=0;LastNodeId=null;LastEdgeId=null;Error=null;InputPrompt=null;InputVariable=null;CurrentNodeId=null;State=RuntimeState.Ready;LastMessage="Pronto. Premi un passo per eseguire Inizio.";if(initialError!=null)Fail(initialError);else CurrentNodeId=diagram.Nodes.First(n=>n.Kind==NodeKind.Start).Id;}
public bool Step(){
// Completed, Error and WaitingForInput all refuse to step. The limit is checked before the block
// runs, so no more than maxSteps counted steps happen.
if(State==RuntimeState.Error||State==RuntimeState.Completed||State==RuntimeState.WaitingForInput)return false;if(Steps>=maxSteps){Fail("Limite di "+maxSteps+" blocchi raggiunto. Il ciclo potrebbe non terminare: controlla condizione e aggiornamento delle variabili.");return false;}
if(CurrentNodeId==null||!nodes.TryGetValue(CurrentNodeId,out var node)){Fail("Il prossimo blocco non esiste.");return false;}
// LastEdgeId is cleared so that a failing block shows no edge as taken.
State=RuntimeState.Running;LastEdgeId=null;try{var block=blocks[node.Id];
// An Input block is not counted here; it only records the prompt and pauses. A blank prompt, or
// the default one, is replaced by a prompt naming the actual variable.
if(node.Kind==NodeKind.Input){InputVariable=block.InputVariable;InputPrompt=string.IsNullOrWhiteSpace(node.Prompt)||node.Prompt=="Inserisci un valore per x"?"Inserisci un valore per "+InputVariable:node.Prompt;State=RuntimeState.WaitingForInput;LastMessage="In attesa di un valore per «"+InputVariable+"».";return false;}
LastNodeId=node.Id;Steps++;
switch(node.Kind){case NodeKind.Start:LastMessage="Inizio dell'esecuzione.";Advance(node.Id,"next");break;case NodeKind.End:State=RuntimeState.Completed;LastMessage="Esecuzione completata in "+Steps+" blocchi.";CurrentNodeId=node.Id;break;
// Assignments run against a copy. Each one sees the assignments before it in the same block, and
// if any of them throws, the real variables stay untouched.
case NodeKind.Process:{var staged=new Dictionary<string,object>(variables,System.StringComparer.OrdinalIgnoreCase);foreach(var def in block.Assignments)staged[def.Name]=def.Expression.Eval(staged);variables.Clear();foreach(var item in staged)variables[item.Key]=item.Value;LastMessage=block.Assignments.Count==1?block.Assignments[0].Name+" = "+ValueFormatter.Format(variables[block.Assignments[0].Name]):"Eseguite "+block.Assignments.Count+" assegnazioni.";Advance(node.Id,"next");break;}
case NodeKind.Decision:{bool yes=Values.Truth(block.Expression.Eval(variables));LastMessage="Condizione "+(yes?"vera":"falsa")+": segui il ramo "+node.GetBranchLabel(yes?"true":"false")+".";Advance(node.Id,yes?"true":"false");break;}
// The cap counts characters across all printed lines, 262144 in total. The status message keeps at
// most 100 characters: a 150-character line shows its first 97 plus three dots.
case NodeKind.Output:{string text=ValueFormatter.Format(block.Expression.Eval(variables));if(outputCharacters+text.Length>262144)throw new FlowException("L'uscita supera il limite di 256 KiB. Controlla eventuali stampe ripetute nel ciclo.");output.Add(text);outputCharacters+=text.Length;LastMessage="Uscita: "+(text.Length>100?text.Substring(0,97)+"...":text);Advance(node.Id,"next");break;}}
return true;
}catch(FlowException ex){Fail(ex.Message);return false;}catch(System.OverflowException){Fail("Il valore numerico è troppo grande.");return false;}}
/// <summary>
/// Bad input leaves the interpreter waiting so the user can retry. The step limit, or a missing
/// link after the value is taken, moves it to Error.
/// </summary>
public bool ProvideInput(string raw){if(State!=RuntimeState.WaitingForInput)return false;if(Steps>=maxSteps){Fail("Limite di esecuzione raggiunto.");return false;}try{object value=Values.Input(raw);variables[InputVariable]=value;LastNodeId=CurrentNodeId;Steps++;LastMessage=InputVariable+" = "+ValueFormatter.Format(value);var from=CurrentNodeId;InputPrompt=null;InputVariable=null;State=RuntimeState.Running;Advance(from,"next");return true;}catch(FlowException ex){if(State==RuntimeState.Running)Fail(ex.Message);else LastMessage=ex.Message;return false;}}
/// <summary>
/// Takes the first edge with the wanted branch; validation allows only one. A missing edge raises a
/// FlowException, which the callers turn into Error.
/// </summary>
private void Advance(string from,string branch){var edge=outgoing[from].FirstOrDefault(e=>e.Branch==branch);if(edge==null)throw new FlowException("Manca il collegamento "+(branch=="true"?"Sì":branch=="false"?"No":"successivo")+".");LastEdgeId=edge.Id;CurrentNodeId=edge.To;}
/// <summary>
/// Error is terminal for Step and ProvideInput, and only Reset leaves it.
/// </summary>
private void Fail(string message){Error=message;LastMessage=message;State=RuntimeState.Error;}
}}
