/*
 * Runs a guided flowchart tutor as a form with three parts: a header with navigation, a page area,
 * and a footer with a primary button and a status notice. The page area is rebuilt for each view:
 * the course overview, a unit's lessons, a lesson introduction, or an editing workspace. The
 * workspace pairs a FlowCanvas with an inspector. Its Scrivi tab edits the selected block and its
 * Prova tab steps an Interpreter through the diagram. Typed text goes through StashDraft into
 * per-node drafts, Apply writes it into the node, PushUndo takes a snapshot first, and Changed
 * commits the edit and bumps a revision counter that lets stale background checks be discarded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Drasaza {
/// <summary>
/// The window chrome is built once by the constructor. Each later view tears down the page children
/// in ReleasePage and adds new controls, so fields that point at page controls are stale or null
/// between views.
/// </summary>
internal sealed class TutorDialog : Form {
 /// <summary>
 /// navigation holds the header buttons. It is disabled while a background check runs and hidden in
 /// trial mode. page is the single host whose children are swapped on every view change.
 /// </summary>
 readonly TutorStore store;private readonly LearningStore legacy;private readonly FlowLayoutPanel navigation=new FlowLayoutPanel();
 private readonly Panel page=new Panel();private readonly Label progress=Ui.Label("",10,Ui.Muted);private readonly Label notice=Ui.Label("",9,Ui.Muted);
 /// <summary>
 /// session is the persisted state being edited, and lesson is null in the free workshop, which
 /// switches every lesson-specific branch off. canvas, editor and the text boxes exist only while
 /// the workspace is shown.
 /// </summary>
 private FlowButton primary;TutorSession session;TutorLesson lesson;FlowCanvas canvas;FlowScrollPanel editor;TextBox expression;TextBox prompt;TextBox runtimeValue;FlowButton apply;
 private FlowButton undoButton;private FlowButton redoButton;private FlowButton stepRun;Label task, feedbackHeading, feedbackBody;TextBox runInfo,runQuestion,runInput,runOutput;
 /// <summary>
 /// runner is the Interpreter behind the Prova tab. Any edit sets it back to null, so the next step
 /// builds a new one from the current document. editingId is the node whose text the editor shows;
 /// StashDraft does nothing while it is null.
 /// </summary>
 private TableLayoutPanel runLayout;ListView runVariables;Panel runInputPanel;TabControl inspectorTabs;Interpreter runner;string stepExplanation;TutorFeedback feedback;string editingId;
 /// <summary>
 /// loading suppresses draft stashing and change handlers while controls are filled in by code.
 /// working is true only while the workspace is on screen. checking is true while a background
 /// check runs. verifiedRunPending together with verifiedRevision means a complete check passed at
 /// that revision and still needs a finished run.
 /// </summary>
 private bool loading,working,checking,finalRequested,verifiedRunPending,fastRun;long verifiedRevision;
 private FlowButton skipRun,continueRun,expandTutor;private TableLayoutPanel workspaceSplit;bool tutorExpanded;private Timer fastRunTimer;
 /// <summary>
 /// Both stacks hold whole-session copies made with TutorStore.Copy. revision grows on every
 /// committed change and on every draft keystroke, and that is what stale check results are
 /// compared against.
 /// </summary>
 private readonly Stack<TutorSession> undo=new Stack<TutorSession>();private readonly Stack<TutorSession> redo=new Stack<TutorSession>();long revision;
 /// <summary>
 /// draftTimer debounces saves: each DraftChanged restarts it, so a save happens once typing has
 /// paused for 650 ms. saved is false after unsaved edits or a failed save. lastEditorWidth lets
 /// the resize handler skip tiny width changes, and tutorInspectorWidth remembers the inspector
 /// column while it is collapsed.
 /// </summary>
 private readonly Timer draftTimer=new Timer{Interval=650};bool saved=true;int lastEditorWidth;TutorResultBand resultBand;float tutorInspectorWidth=378f;
 private Label desktopHeading;private TableLayoutPanel desktopShell;private Panel desktopFooter;
 /// <summary>
 /// editingSelectionBeforeTrial keeps the canvas selection from before trial mode cleared it, so
 /// SyncTrialMode can restore it afterwards.
 /// </summary>
 private Control workspaceHeading;private Control trialTools;private FlowButton finishTrial;private Label trialState,trialOutputLabel;private string editingSelectionBeforeTrial;
internal TutorDialog(TutorStore tutorStore,LearningStore learningStore){store=tutorStore;legacy=learningStore;BuildDesktopShell();}
/// <summary>
/// PracticeExample is set only when the advanced dialog returns OK, just before this form closes
/// with OK.
/// </summary>
internal string PracticeExample{get;private set;}internal TutorSession Current=>session;internal FlowCanvas Canvas=>canvas;internal TutorFeedback Feedback=>feedback;
private void UpdateProgress(){progress.Text=store.CompletedCount()+" / 24 lezioni completate";}
/// <summary>
/// Only the workspace needs rebuilding here. RenderWorkspace calls ReleasePage, which clears runner
/// and stepExplanation, so they are captured first and put back together with the selected
/// inspector tab. RefreshRun then redraws the trial from the interpreter that was kept.
/// </summary>
private void ThemeChanged(object sender,EventArgs e){Ui.ApplyTheme(this);navigation.Invalidate();if(working){var r=runner;var explanation=stepExplanation;var tab=inspectorTabs.SelectedIndex;RenderWorkspace();runner=r;stepExplanation=explanation;inspectorTabs.SelectedIndex=tab;RefreshRun();}}
/// <summary>
/// The expand button's image is a Bitmap created in SetExpandImage, so it is disposed here before
/// the button is disposed along with the page.
/// </summary>
private void ReleasePage(){if(expandTutor!=null&&expandTutor.Image!=null){expandTutor.Image.Dispose();expandTutor.Image=null;}
 editingSelectionBeforeTrial=null;if(finishTrial!=null)finishTrial.Visible=false;
 // The draft must be stashed before the controls go away, because StashDraft reads expression and
 // prompt, which are cleared below. The timer is stopped so that no debounced save fires during
 // teardown.
 FlowTransitions.Change(page,false);draftTimer.Stop();StashDraft();
 // ToArray copies the child list, so removing controls inside the loop does not change the
 // sequence being walked.
 foreach(var control in page.Controls.Cast<Control>().ToArray()){page.Controls.Remove(control);control.Dispose();}
 // Trial controls such as runInfo are not cleared here; RefreshRun and RefreshTrialState check
 // IsDisposed on them instead.
 canvas=null;expression=prompt=runtimeValue=null;editor=null;task=null;editingId=null;inspectorTabs=null;runner=null;stepExplanation=null;}

/// <summary>
/// Builds a centred, scrolling column for the text views and returns the panel that callers fill
/// with paragraphs and buttons.
/// </summary>
private FlowLayoutPanel Reader(){ReleasePage();working=false;UpdateTrialFocus();
 var scroll=new FlowScrollPanel{Dock=DockStyle.Fill,AutoScroll=true,BackColor=Ui.Surface};
 var content=new FlowLayoutPanel{FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowOnly,Padding=new Padding(26,20,26,26),MinimumSize=new Size(300,0)};
 scroll.Controls.Add(content);page.Controls.Add(scroll);
 Action resize=()=>{
  // The column width is the client width minus the scrollbar, clamped to 280..1120 and centred.
  // For example, a 1400 px client gives a 1120 px column with Left = 140.
  int width=Math.Min(1120,Math.Max(280,scroll.ClientSize.Width-SystemInformation.VerticalScrollBarWidth-6));content.Left=Math.Max(0,(scroll.ClientSize.Width-width)/2);
  content.MinimumSize=new Size(width,0);content.MaximumSize=new Size(width,int.MaxValue);content.Width=width;
  // Children are 58 px narrower than the column, which leaves room for its 26 px side padding.
  foreach(Control child in content.Controls){child.MaximumSize=new Size(width-58,int.MaxValue);child.Width=width-58;
   // Labels keep their auto-sized height. Other children, such as the recommendation panel and the
   // unit grid, go back to their declared minimum height.
   if(!(child is Label)&&child.MinimumSize.Height>0)child.Height=child.MinimumSize.Height;}
  // The scroll range follows the column's preferred height, so the whole column can be scrolled
  // into view.
  scroll.AutoScrollMinSize=new Size(0,content.PreferredSize.Height);};
 // The layout is redone on every resize and on every added child, so each Paragraph or
 // ReaderButton call lays the column out again.
 scroll.Resize+=(s,e)=>resize();content.ControlAdded+=(s,e)=>resize();return content;}
private static void Paragraph(FlowLayoutPanel parent,string text,bool heading=false){
 // Blank text adds nothing, so an empty lesson field leaves no gap.
 if(string.IsNullOrWhiteSpace(text))return;
 var label=Ui.Label(text,heading?19:11,heading?Ui.Ink:Ui.Muted,heading);
 label.AutoSize=true;label.Margin=new Padding(0,heading?14:4,0,13);parent.Controls.Add(label);}
private static void ReaderButton(FlowLayoutPanel parent,string text,Action action){
 var button=Ui.Button(text,300,action);button.Height=40;button.Margin=new Padding(0,4,0,9);parent.Controls.Add(button);}

/// <summary>
/// Returns true when there is no session or the save succeeded. On failure it shows the store
/// error, and the caller is expected to abort the navigation. StashDraft first makes sure text that
/// was typed but not applied is saved as a draft.
/// </summary>
private bool LeaveCurrent(){draftTimer.Stop();StashDraft();
 if(session==null||SaveSession())return true;
 notice.Text=store.Error;
 return false;}
internal void ShowOverview(){RenderOverview();}
/// <summary>
/// Lesson switches are ignored while a check is running, because its result is tied to the current
/// session.
/// </summary>
internal void SelectLesson(string id){if(!checking)OpenLesson(id);}
/// <summary>
/// The current session is saved before anything else. A failed save or a load exception returns
/// early and leaves the current view as it was. The lesson's Seed() is passed to store.Load
/// together with the lesson id.
/// </summary>
internal void OpenLesson(string id){if(!LeaveCurrent())return;var selected=Tutor.Lesson(id);if(selected==null)return;
 TutorSession loaded;try{loaded=store.Load(id,selected.Seed());}catch(Exception ex){notice.Text=ex.Message;return;}
 // The old page is released only after the load has succeeded, so a failed load never leaves a
 // blank page.
 ReleasePage();
 // Undo and redo history is cleared, so it never carries over from one lesson to another.
 session=loaded;verifiedRunPending=fastRun=false;lesson=selected;feedback=null;undo.Clear();redo.Clear();saved=true;
 // For unfinished lessons the step is recomputed from the saved document by Tutor.RecoverStep
 // rather than trusted as stored.
 if(!session.Completed)session.Step=Tutor.RecoverStep(lesson,session.Step,session.Document);
 RenderLessonIntroduction();
 // RenderLessonIntroduction leaves working false, so the next press of primary goes through
 // Primary's first branch, which renders the workspace.
 primary.Text=session.Step==0?"Costruisci il tuo flowchart":"Riprendi il flowchart";
 primary.Enabled=true;notice.Text=store.Error??"Leggi l’idea e provala sul foglio.";Ui.ApplyTheme(this);}
/// <summary>
/// The workshop is always stored under the fixed key "workshop", with a blank diagram as the
/// initial document passed to Load.
/// </summary>
internal void OpenWorkshop(){if(!LeaveCurrent())return;TutorSession blank;try{blank=store.Load("workshop",DiagramIO.CreateBlank());}catch(Exception ex){notice.Text=ex.Message;return;}
 ReleasePage();
 session=blank;verifiedRunPending=fastRun=false;lesson=null;feedback=null;undo.Clear();redo.Clear();saved=true;RenderWorkspace();
 notice.Text=store.Error??"Inserisci un blocco pronto, leggi la guida e prova il percorso.";}

/// <summary>
/// The selected node id is read before ReleasePage disposes the old canvas, so the selection can be
/// restored on the new one.
/// </summary>
private void RenderWorkspace(){desktopHeading.Text=lesson==null?"DRASAZA / Blocchi guidati":"DRASAZA / Il tuo flowchart";string preservedSelection=canvas==null?null:canvas.SelectedNodeId;ReleasePage();working=true;
 var split=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=2,Margin=Padding.Empty,Padding=new Padding(14,0,14,12)};
 split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
 // This starting width of 378 is overwritten on the first resize by the rule in the split's Resize
 // handler.
 split.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,378));
 split.RowStyles.Add(new RowStyle(SizeType.AutoSize));
 split.RowStyles.Add(new RowStyle(SizeType.Percent,100));
 var heading=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,Margin=Padding.Empty};
 task=Ui.Label("",12,Ui.Ink,true);task.AutoSize=true;task.Padding=new Padding(8,12,8,12);task.MaximumSize=new Size(1200,0);
 heading.Controls.Add(task);
 resultBand=new TutorResultBand{Margin=new Padding(0,0,0,12),Visible=false};heading.Controls.Add(resultBand);workspaceHeading=heading;
 split.Controls.Add(heading,0,0);split.SetColumnSpan(heading,2);
 workspaceSplit=split;tutorExpanded=false;
 var left=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2,Margin=new Padding(0,0,14,0)};
 left.RowStyles.Add(new RowStyle(SizeType.Absolute,58));left.RowStyles.Add(new RowStyle(SizeType.Percent,100));
 // The inspector gets a third of the width, clamped to 340..420. For example, 1200 → 400, 900 →
 // 340 and 1500 → 420. The editor is rebuilt only when its width changed by more than 8 px, and
 // never while loading or while it has focus, so a box being typed in is not replaced. StashDraft
 // keeps the typed text across the rebuild.
 split.Resize+=(s,e)=>{int width=Math.Max(340,Math.Min(420,split.ClientSize.Width/3));tutorInspectorWidth=width;split.ColumnStyles[1].Width=tutorExpanded?0:width;task.MaximumSize=new Size(Math.Max(300,split.ClientSize.Width-32),0);resultBand.Width=task.MaximumSize.Width;if(editor!=null&&!editor.IsDisposed&&!loading&&!editor.ContainsFocus&&Math.Abs(editor.ClientSize.Width-lastEditorWidth)>8){StashDraft();ShowEditor();}};
 canvas=new FlowCanvas{Dock=DockStyle.Fill,SnapToGrid=true,Diagram=session.Document};
 // The canvas raises this before it edits the diagram, so the undo snapshot records the state from
 // before the edit.
 canvas.DiagramChanging+=(s,e)=>{StashDraft();PushUndo(null);};
 // AdoptRequiredNode runs before Changed, so a renamed node id is what gets saved.
 canvas.DiagramChanged+=(s,e)=>{AdoptRequiredNode();Changed();};
 // Copied nodes carry their pending drafts: each draft's text and prompt are applied to the
 // snapshot's node, while the session's own nodes stay as they are.
 canvas.PrepareClipboardSnapshot=snapshot=>{
   StashDraft();
   foreach(var draft in session.Drafts){var node=snapshot.Nodes.FirstOrDefault(n=>n.Id==draft.Node);if(node!=null){IoInstruction.Apply(node,draft.Text);node.Prompt=draft.Prompt;}}};
 // loading is true while Changed assigns canvas.Diagram, so selection events raised by that
 // assignment do not trigger an editor rebuild in the middle of a commit.
 canvas.SelectionChanged+=(s,e)=>{if(!loading){StashDraft();FlowTransitions.Change(editor,false);ShowEditor();}};
 // Tapping a node in view-only mode returns to the Scrivi tab and focuses that node's text box.
 canvas.ReadOnlyNodeTapped+=id=>{if(inspectorTabs!=null)inspectorTabs.SelectedIndex=0;canvas.SelectNode(id);ShowEditor();if(expression!=null)expression.Focus();};
 canvas.EditRequested+=(s,e)=>{ShowEditor();if(expression!=null){expression.Focus();expression.SelectAll();}};canvas.StatusChanged+=(s,e)=>notice.Text=e.Message;
 left.Controls.Add(canvas,0,1);
 var strip=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=true,Padding=new Padding(8,5,4,2),BackColor=Ui.Surface};
 strip.Controls.Add(Ui.Button("Aggiungi",88,AddBlock));strip.Controls.Add(Ui.Button("Collega",80,Connect));
 // ArrangeAnimated gets a callback that takes the undo snapshot, rearranges the nodes and commits,
 // so the layout change can be undone as one step.
 strip.Controls.Add(Ui.Button("Riordina",90,()=>{canvas.ArrangeAnimated(()=>{PushUndo(null);Tutor.Arrange(session.Document);Changed();});},true));
 var fit=Ui.Button("Tutto",66,()=>canvas.FitToView());fit.Accent=Ui.Blue;fit.AccessibleName="Mostra tutto il flowchart";strip.Controls.Add(fit);
 undoButton=Ui.Button("",42,Undo);undoButton.Glyph=ButtonGlyph.Undo;undoButton.AccessibleName="Annulla";
 redoButton=Ui.Button("",42,Redo);redoButton.Glyph=ButtonGlyph.Redo;redoButton.AccessibleName="Ripeti";
 // Setting index 0 on redo and then on undo moves both to the front of the strip, with undo first.
 strip.Controls.Add(undoButton);strip.Controls.Add(redoButton);strip.Controls.SetChildIndex(redoButton,0);strip.Controls.SetChildIndex(undoButton,0);
 expandTutor=Ui.Button("",42,()=>SetTutorExpanded(!tutorExpanded));expandTutor.AccessibleName="Espandi il flowchart";SetExpandImage(false);strip.Controls.Add(expandTutor);
 // UpdateTrialFocus uses this strip and hides every button in trial mode except those whose text
 // is "Tutto", "−" or "+".
 trialTools=strip;
 left.Controls.Add(strip,0,0);split.Controls.Add(left,0,1);
 inspectorTabs=new TutorTabs{Dock=DockStyle.Fill,Font=Ui.Font(11),Margin=Padding.Empty};
 var writeTab=new TabPage("Scrivi");var proveTab=new TabPage("Prova");inspectorTabs.TabPages.Add(writeTab);inspectorTabs.TabPages.Add(proveTab);
 // BuildRunner ends with RefreshRun, which finds runner null here unless ThemeChanged puts the old
 // one back afterwards.
 editor=new FlowScrollPanel{Dock=DockStyle.Fill,AutoScroll=true};writeTab.Controls.Add(editor);BuildRunner(proveTab);
 inspectorTabs.SelectedIndexChanged+=(s,e)=>UpdateTrialFocus();
 split.Controls.Add(inspectorTabs,1,1);page.Controls.Add(split);
 // The previous selection wins if that node still exists. Otherwise, in a lesson with steps
 // remaining, the node of the current step is selected.
 if(preservedSelection!=null&&Tutor.Find(session.Document,preservedSelection)!=null)canvas.SelectNode(preservedSelection);
 else if(lesson!=null&&session.Step<lesson.steps.Length)canvas.SelectNode(lesson.steps[session.Step].node);
 ShowEditor();UpdateTask();Ui.ApplyTheme(this);
 // The notice is overwritten only when there is no feedback, so a check result message survives a
 // rebuild.
 if(feedback==null)notice.Text=store.Error??(lesson==null?"Costruisci il percorso, poi controllalo e provalo.":session.Step<lesson.steps.Length?"Passo "+(session.Step+1)+" da verificare. Segui la consegna, poi premi Controlla.":"Prova finale da verificare. Premi Prova il mio flowchart.");
 // FitToView is deferred with BeginInvoke so it runs after the layout has given the canvas its
 // final size.
 canvas.BeginInvoke(new Action(()=>{if(canvas!=null&&!canvas.IsDisposed)canvas.FitToView();}));}

/// <summary>
/// On an Add step whose required node id is still missing, a freshly added, selected node that is
/// not already a lesson part takes over that id. For example, if the step needs "x" and the user
/// drew a node with id "n7", the node becomes "x" and every edge to or from "n7" is rewired to it.
/// </summary>
private void AdoptRequiredNode(){
 if(lesson==null||session.Step>=lesson.steps.Length)return;
 TutorStep step=lesson.steps[session.Step];if(step.action!=Tutor.Add||Tutor.Find(session.Document,step.node)!=null)return;
 FlowNode added=Tutor.Find(session.Document,canvas.SelectedNodeId);
 if(added==null||lesson.Part(added.Id)!=null)return;
 string oldId=added.Id;added.Id=step.node;
 foreach(FlowEdge edge in session.Document.Edges){if(edge.From==oldId)edge.From=added.Id;if(edge.To==oldId)edge.To=added.Id;}
 canvas.SelectNode(added.Id);}
/// <summary>
/// removeDraft is passed by Apply, so the snapshot shows the node's draft as not yet typed and undo
/// goes back to before the text was written.
/// </summary>
private void PushUndo(string removeDraft){var before=TutorStore.Copy(session);if(removeDraft!=null)before.Drafts.RemoveAll(d=>d.Node==removeDraft);undo.Push(before);
 // Stack enumeration starts at the top, so Take(30) keeps the 30 newest snapshots; Reverse lets
 // re-pushing restore their order. With 31 entries, only the oldest is dropped.
 if(undo.Count>30){var keep=undo.Take(30).Reverse().ToArray();undo.Clear();foreach(var item in keep)undo.Push(item);}
 // Any new edit makes the redo history invalid.
 redo.Clear();}
/// <summary>
/// This is the single commit point. It bumps the revision, throws away verification, the run and
/// feedback, and drops drafts whose node no longer exists. It then reloads the canvas, saves, and
/// rebuilds the editor, the task banner and the trial panel.
/// </summary>
private void Changed(){revision++;verifiedRunPending=fastRun=false;runner=null;feedback=null;session.Drafts.RemoveAll(d=>Tutor.Find(session.Document,d.Node)==null);
 loading=true;canvas.Diagram=session.Document;loading=false;canvas.Invalidate();SaveSession();ShowEditor();UpdateTask();RefreshRun();}
/// <summary>
/// Demonstrated is OR-ed in so that undo never takes away a completed run. editingId is cleared so
/// the StashDraft inside Changed does not write the old text box into the restored session.
/// </summary>
private void Undo(){if(undo.Count==0)return;StashDraft();redo.Push(TutorStore.Copy(session));bool proven=session.Demonstrated;session=undo.Pop();session.Demonstrated|=proven;editingId=null;Changed();}
private void Redo(){if(redo.Count==0)return;StashDraft();undo.Push(TutorStore.Copy(session));bool proven=session.Demonstrated;session=redo.Pop();session.Demonstrated|=proven;editingId=null;Changed();}

/// <summary>
/// A successful save replaces the notice only when it was showing a save-failure message.
/// </summary>
private bool SaveSession(){if(session==null)return true;StashDraft();saved=store.Save(session);if(!saved)notice.Text=store.Error;else if(notice.Text.StartsWith("Salvataggio non riuscito"))notice.Text="Esercizio salvato.";return saved;}
/// <summary>
/// Stashes the editor's text for editingId into session.Drafts. It does nothing while loading,
/// without a text box, or when the node has been deleted.
/// </summary>
private void StashDraft(){if(loading||session==null||expression==null||editingId==null)return;var node=Tutor.Find(session.Document,editingId);if(node==null)return;
 var existing=session.Drafts.FirstOrDefault(d=>d.Node==editingId);
 // When both the text and the prompt match the node, any existing draft is removed. Having no
 // draft therefore means nothing is waiting to be applied.
 if(!IoInstruction.Changed(node,TutorTextDialog.Source(expression.Text))&&(prompt==null||prompt.Text==(node.Prompt??""))){if(existing!=null)session.Drafts.Remove(existing);return;}
 // For a node without a prompt box, the node's own prompt is copied, so Apply leaves it unchanged.
 if(existing==null){existing=new TutorDraft{Node=editingId};session.Drafts.Add(existing);}existing.Text=TutorTextDialog.Source(expression.Text);existing.Prompt=prompt==null?(node.Prompt??""):prompt.Text;}

/// <summary>
/// Adds a word-wrapped label at y and returns the y for the next control. The height is the
/// measured text plus 9, and 8 more px follow. For example, 40 px of text returns y + 57.
/// </summary>
private int EditorText(string text,int y,float size=10,bool bold=false,Color? color=null){
 var label=Ui.Label(text,size,color??Ui.Muted,bold);
 int width=Math.Max(230,editor.ClientSize.Width-34);
 int height=TextRenderer.MeasureText(text,label.Font,new Size(width,int.MaxValue),TextFormatFlags.TextBoxControl|TextFormatFlags.WordBreak).Height+9;
 label.SetBounds(14,y,width,height);editor.Controls.Add(label);return y+height+8;}
/// <summary>
/// Buttons are 38 px high with a 9 px gap, so the next y is always y + 47.
/// </summary>
private int EditorButton(string text,int y,Action action,bool prominent=false){var b=Ui.Button(text,Math.Max(230,editor.ClientSize.Width-34),action,prominent);b.SetBounds(14,y,b.Width,38);editor.Controls.Add(b);return y+47;}
/// <summary>
/// Rebuilds the Scrivi panel from scratch for the current selection, step and feedback.
/// </summary>
private void ShowEditor(){
 if(editor==null||editor.IsDisposed)return;
 // In trial mode, with the Prova tab shown and the canvas view-only, the panel is left untouched.
 if(inspectorTabs!=null&&inspectorTabs.SelectedIndex==1&&canvas!=null&&canvas.ViewOnly)return;
 lastEditorWidth=editor.ClientSize.Width;
 // loading stays true during the rebuild, so setting Text in code does not fire DraftChanged.
 // Clearing the field references first makes any StashDraft during the rebuild do nothing.
 loading=true;editingId=null;expression=prompt=runtimeValue=null;apply=null;feedbackHeading=feedbackBody=null;
 foreach(var control in editor.Controls.Cast<Control>().ToArray()){editor.Controls.Remove(control);control.Dispose();}
 int y=16;var node=Tutor.Find(session.Document,canvas.SelectedNodeId);
 UpdateDesktopResult();
 // A failed check puts its summary and the explain and correct actions above everything else.
 if(feedback!=null&&!feedback.Pass){
  y=EditorText("Cosa rivedere",y,12,true,Ui.Ink);y=EditorText(FeedbackSummary(feedback),y);
  y=EditorButton("Capisci questa prova",y,()=>TutorTextDialog.ShowText(this,"Perché questa prova fallisce",feedback.Text+"\n\n"+feedback.Trace));
  y=EditorButton("Correggi questo passo",y,Correct);}
 // On a Value step the box writes straight into session.RuntimeValue, which CheckCurrent passes to
 // Tutor.CheckStep.
 if(lesson!=null&&session.Step<lesson.steps.Length&&lesson.steps[session.Step].action==Tutor.Value){
  y=EditorText("Il dato durante l'esecuzione",y,13,true,Ui.Ink);
  y=EditorText("Qui scrivi il valore richiesto, non il nome della variabile né un calcolo.",y);
  runtimeValue=Ui.TextBox(false);runtimeValue.Name="TutorRuntimeValue";runtimeValue.AccessibleName="Valore Input dell'esercizio";runtimeValue.Text=session.RuntimeValue;runtimeValue.MaxLength=Values.MaxStringLength;
  runtimeValue.SetBounds(14,y,Math.Max(230,editor.ClientSize.Width-34),30);editor.Controls.Add(runtimeValue);y+=46;
  runtimeValue.TextChanged+=(s,e)=>{session.RuntimeValue=runtimeValue.Text;DraftChanged();};}
 if(node==null){y=EditorText(lesson==null?"Il tuo foglio guidato":"Scegli una casella",y,16,true,Ui.Ink);
  y=EditorText("Clicca una casella per leggere cosa fa e scriverci. Trascina con la rotella premuta per spostare il foglio. Tutto inquadra il diagramma intero.",y);}
 else if(node.Kind==NodeKind.Start||node.Kind==NodeKind.End){
  y=EditorText(node.Kind==NodeKind.Start?"Qui si comincia":"Qui ci si ferma",y,17,true,Ui.KindColor(node.Kind));
  y=EditorText(TutorDiagnostics.Purpose(node.Kind),y);
  if(lesson!=null&&session.Step<lesson.steps.Length)y=EditorText("Segui il compito in alto e usa il pulsante in basso. Questa casella non ha bisogno di un calcolo.",y);
  y=EditorButton("Spiegami questo blocco",y,()=>ShowBlockGuide(node));
 }else{editingId=node.Id;var draft=session.Drafts.FirstOrDefault(d=>d.Node==node.Id);
 y=EditorText(Ui.KindName(node.Kind),y,17,true,Ui.KindColor(node.Kind));y=EditorText(IoInstruction.IsIo(node.Kind)?"Scrivi leggi numero per ricevere un dato, oppure stampa numero per mostrarlo. Per un messaggio: stampa \"Ciao!\"." :TutorDiagnostics.Purpose(node.Kind),y);
 y=EditorText(node.Kind==NodeKind.Input?"Nome della variabile":node.Kind==NodeKind.Process?"Nome = valore o calcolo":node.Kind==NodeKind.Decision?"Domanda: vero oppure falso":node.Kind==NodeKind.Output?"Valore o testo da mostrare":"Etichetta",y,10,true,Ui.Ink);
 expression=Ui.TextBox(true);expression.Name="TutorExpression";expression.AccessibleName="Contenuto della casella";expression.Text=TutorTextDialog.Lines(draft==null?IoInstruction.Editor(node):draft.Text);expression.Font=Ui.Mono(12);
 expression.SetBounds(14,y,Math.Max(230,editor.ClientSize.Width-34),86);editor.Controls.Add(expression);y+=96;
 // The prompt box exists only for nodes for which IoInstruction.IsIo is true; for other nodes
 // prompt stays null.
 if(IoInstruction.IsIo(node.Kind)){y=EditorText("Domanda da mostrare (facoltativa)",y,10,true,Ui.Ink);
 prompt=Ui.TextBox(true);prompt.Name="TutorPrompt";prompt.AccessibleName="Domanda Input";prompt.MaxLength=1024;prompt.Text=draft==null?node.Prompt:draft.Prompt;
 prompt.SetBounds(14,y,Math.Max(230,editor.ClientSize.Width-34),56);editor.Controls.Add(prompt);y+=66;
 prompt.TextChanged+=(s,e)=>DraftChanged();}
 // Apply starts enabled; from then on DraftChanged enables it only while this node has a draft.
 apply=Ui.Button("Applica al blocco",Math.Max(230,editor.ClientSize.Width-34),()=>Apply());apply.SetBounds(14,y,apply.Width,38);editor.Controls.Add(apply);y+=48;
 expression.TextChanged+=(s,e)=>DraftChanged();
 y=EditorButton("Spiegami questo blocco",y,()=>ShowBlockGuide(node));
 if(node.Kind==NodeKind.Input||node.Kind==NodeKind.Process)y=EditorButton("Rinomina variabile…",y,RenameVariable);}
 if(lesson==null)y=EditorButton("Inserisci un blocco pronto",y,AddBlock,true);
 // The retry button appears only while the last save failed or edits are unsaved.
 if(!saved)y=EditorButton("Riprova il salvataggio",y,()=>{SaveSession();ShowEditor();});
 editor.AutoScrollMinSize=new Size(0,y+12);
 // loading is cleared only after every control is in place. The canvas then previews the text box
 // content, which may be a draft, or clears the preview.
 loading=false;if(expression!=null)canvas.PreviewText(editingId,expression.Text);else canvas.PreviewText(null,null);Ui.ApplyTheme(editor);
}
/// <summary>
/// Every keystroke marks the session unsaved and bumps the revision, so a check that is still
/// running is discarded when it returns. It also drops feedback, verification and the current run,
/// restarts the save debounce, and refreshes the task and trial. The feedback labels are rewritten
/// only if they exist.
/// </summary>
private void DraftChanged(){if(loading)return;StashDraft();if(expression!=null)canvas.PreviewText(editingId,expression.Text);saved=false;revision++;if(feedback!=null){if(feedbackHeading!=null){feedbackHeading.Text="Hai modificato il contenuto";feedbackHeading.ForeColor=Ui.Blue;}if(feedbackBody!=null)feedbackBody.Text="Il risultato precedente riguarda la versione precedente. Premi Controlla per verificare ciò che hai scritto adesso.";}feedback=null;verifiedRunPending=fastRun=false;runner=null;stepExplanation=null;notice.Text="Modifica da verificare. Premi Controlla quando sei pronto.";draftTimer.Stop();draftTimer.Start();if(apply!=null)apply.Enabled=session.Drafts.Any(d=>d.Node==editingId);UpdateTask();RefreshRun();}
/// <summary>
/// Applying with no editing node, no node or no draft counts as success.
/// </summary>
private bool Apply(){StashDraft();if(editingId==null)return true;var node=Tutor.Find(session.Document,editingId);var draft=session.Drafts.FirstOrDefault(d=>d.Node==editingId);if(node==null||draft==null)return true;
 // PushUndo is given the node id so the undo snapshot excludes this draft. Apply returns whether the
 // resulting save succeeded.
 PushUndo(editingId);canvas.ApplyTextEdit(node,()=>{IoInstruction.Apply(node,draft.Text);node.Prompt=draft.Prompt;});session.Drafts.Remove(draft);Changed();return saved;}
/// <summary>
/// Refreshes the task banner, the primary label and the undo/redo buttons from the session, step
/// and feedback.
/// </summary>
private void UpdateTask()
{
    UpdateDesktopResult();if (session == null) return;
    if (task != null)
        task.Text = lesson == null ? "Costruisci guidato\nInserisci un blocco, scopri le sue variabili e prova il percorso." :
            session.Step < lesson.steps.Length ? "Passo " + (session.Step + 1) + " di " + lesson.steps.Length + " · " + lesson.steps[session.Step].title + "\n" + lesson.steps[session.Step].instruction :
            "Prova finale\n" + lesson.goal;
    // Primary is disabled only while a check is running.
    primary.Enabled = !checking;
    // Outside the workspace, primary's label belongs to the view that rendered it.
    if (!working) return;
    // The label is chosen in this order: a running check, then a passed result (continue the
    // verified run, go to the next lesson, or go to the next step), then workshop mode, then the
    // final test, then the action the current step still needs.
    if (checking) primary.Text = "Controllo in corso…";
    else if (feedback != null && feedback.Pass) primary.Text = lesson == null ? "Controlla il percorso" : feedback.Code == "complete" ? verifiedRunPending ? "Continua l’esecuzione" : "Lezione successiva" : "Continua";
    else if (lesson == null) primary.Text = "Controlla il percorso";
    else if (session.Step >= lesson.steps.Length) primary.Text = "Prova il mio flowchart";
    else
    {
        TutorStep step = lesson.steps[session.Step]; FlowNode node = Tutor.Find(session.Document, step.node);
        // The label mirrors the branches in Primary. A Write step counts as filled if the node or
        // any of its drafts has non-blank text.
        primary.Text = step.action == Tutor.Add && node == null ? "Aggiungi una casella" : step.action == Tutor.Write && node != null && string.IsNullOrWhiteSpace(node.Text) && !session.Drafts.Any(d => d.Node == node.Id && !string.IsNullOrWhiteSpace(d.Text)) ? "Scrivi nel blocco" : step.action == Tutor.ConnectAction && Tutor.Outgoing(session.Document, step.a, step.branch) == null ? "Collega le caselle" : "Controlla questo passo";
    }
    // The buttons are enabled only when their stack has entries.
    if (undoButton != null) undoButton.Enabled = undo.Count > 0;
    if (redoButton != null) redoButton.Enabled = redo.Count > 0;UpdateTrialFocus();
}
/// <summary>
/// The one primary action; what it does depends on the view, the feedback and the current step.
/// </summary>
private void Primary(){if(checking)return;
 // With no session (overview or unit list) it opens the recommended lesson; after a lesson
 // introduction it opens the workspace.
 if(!working){if(session==null){SelectLesson(RecommendedLesson().id);return;}RenderWorkspace();return;}
 if(feedback!=null&&feedback.Pass&&lesson!=null){
  // After a complete pass, as long as nothing has changed since, it moves to Prova and prepares a
  // fresh interpreter without stepping it.
  if(feedback.Code=="complete"&&verifiedRunPending&&verifiedRevision==revision){inspectorTabs.SelectedIndex=1;StepRunner(false);return;}
  // A completed lesson moves on to the next one in Tutor.Lessons, or back to the overview after
  // the last one.
  if(feedback.Code=="complete"){int index=Array.IndexOf(Tutor.Lessons,lesson);if(index+1<Tutor.Lessons.Length)SelectLesson(Tutor.Lessons[index+1].id);else ShowOverview();return;}
  // The step is advanced and saved; if the save fails, the step is put back so memory and storage
  // still agree.
  int old=session.Step;session.Step++;if(!SaveSession()){session.Step=old;notice.Text=store.Error;return;}feedback=null;RenderWorkspace();return;}
 if(lesson!=null&&session.Step<lesson.steps.Length){TutorStep step=lesson.steps[session.Step];FlowNode node=Tutor.Find(session.Document,step.node);
  // A step whose prerequisite is still missing (a node to add, text to write or a link to draw)
  // runs that action instead of checking.
  if(step.action==Tutor.Add&&node==null){AddBlock();return;}if(step.action==Tutor.Write&&node!=null&&string.IsNullOrWhiteSpace(node.Text)&&!session.Drafts.Any(d=>d.Node==node.Id&&!string.IsNullOrWhiteSpace(d.Text))){canvas.SelectNode(node.Id);ShowEditor();expression.Focus();return;}if(step.action==Tutor.ConnectAction&&Tutor.Outgoing(session.Document,step.a,step.branch)==null){Connect();return;}}
 CheckCurrent();}
/// <summary>
/// Checks the current step, or the whole flowchart, on a background task.
/// </summary>
private void CheckCurrent(){
 if(checking||session==null||!working){finalRequested=false;return;}
 // Apply runs first so a pending draft becomes part of what is checked. The check starts only
 // after a successful save.
 Apply();if(!SaveSession()){finalRequested=false;return;}
 // The document is cloned so the background task never sees later UI edits. The session and
 // revision are captured so FinishCheck can tell if the result is stale.
 var document=DiagramIO.Clone(session.Document);var activeLesson=lesson;var activeSession=session;
 // A direct final test checks phase steps.Length instead of the current step. For example, at step
 // 2 of a 5-step lesson it checks phase 5. The flag is cleared so it applies to one check only.
 int phase=finalRequested&&lesson!=null?lesson.steps.Length:session.Step;finalRequested=false;string runtimeValue=session.RuntimeValue;long stamp=revision;feedback=null;
 // Navigation, canvas and inspector are disabled so nothing can change while the check runs.
 checking=true;navigation.Enabled=false;canvas.Enabled=false;inspectorTabs.Enabled=false;UpdateTask();
 // In a lesson, Tutor.CheckStep decides. In the workshop, the first node with a shape problem is
 // reported, then the first validation issue of Error severity, otherwise a pass. Exceptions
 // become a failed "check-failed" result. The result comes back to the UI thread through
 // BeginInvoke, which is skipped if the form is disposed or has no handle.
 Task.Run(()=>{try{if(activeLesson!=null)return Tutor.CheckStep(activeLesson,phase,document,runtimeValue);
   foreach(FlowNode node in document.Nodes){TutorFeedback prediction=TutorDiagnostics.ShapeProblem(node);if(prediction!=null)return prediction;}
   ValidationIssue issue=Validator.Validate(document).FirstOrDefault(i=>i.Severity==Severity.Error);
   return issue==null?Tutor.Yes("Percorso eseguibile","La struttura è valida. Apri Prova per fornire dati e osservare i risultati: solo questo controllo non dimostra che il problema sia risolto."):TutorDiagnostics.Issue(issue);
  }catch(Exception error){return Tutor.No("check-failed","Non riesco a completare la verifica",error.Message,"Il foglio è conservato. Riprova il controllo.",null);}
 }).ContinueWith(completed=>{if(IsDisposed||Disposing||!IsHandleCreated)return;try{BeginInvoke(new Action(()=>FinishCheck(completed.Result,activeSession,stamp)));}catch(InvalidOperationException){}});
}
/// <summary>
/// Runs on the UI thread. The controls are re-enabled first, so even a stale result unlocks the
/// form.
/// </summary>
private void FinishCheck(TutorFeedback result,TutorSession activeSession,long stamp){
 if(IsDisposed||Disposing)return;
 checking=false;navigation.Enabled=true;
 if(canvas!=null)canvas.Enabled=true;if(inspectorTabs!=null)inspectorTabs.Enabled=true;
 // A result is discarded if the revision moved on, the session was replaced, or the workspace was
 // left during the check.
 if(stamp!=revision||!ReferenceEquals(session,activeSession)||!working){notice.Text="Il foglio è cambiato: ricontrolla il nuovo contenuto.";UpdateTask();return;}
 feedback=result;
 // A complete pass arms the verified run at the current revision and collapses the expanded canvas
 // so the Prova tab is visible.
 if(result.Pass&&result.Code=="complete"){verifiedRunPending=true;verifiedRevision=revision;runner=null;fastRun=false;SetTutorExpanded(false);}
 // The node the feedback points to is selected and centred only if it still exists in the
 // document.
 if(feedback.NodeId!=null&&Tutor.Find(session.Document,feedback.NodeId)!=null){canvas.SelectNode(feedback.NodeId);canvas.CenterOnNode(feedback.NodeId);}TutorFeedbackSignals.Play(feedback.Pass,feedback.Code=="complete");
 ShowEditor();inspectorTabs.SelectedIndex=0;UpdateTask();
 notice.Text=feedback.Pass?"Corretto. Puoi continuare.":"Da correggere. Il tuo foglio è conservato.";
 // For a complete pass, the Prova tab is opened with a fresh interpreter, and the lesson is
 // finished only when that run completes.
 if(result.Pass&&result.Code=="complete"){inspectorTabs.SelectedIndex=1;StepRunner(false);notice.Text="Flowchart corretto. Seguilo fino alla fine per completare la lezione.";}
 // The fit is deferred to run after the layout changes above.
 var visibleCanvas=canvas;visibleCanvas.BeginInvoke(new Action(()=>{if(!visibleCanvas.IsDisposed)visibleCanvas.FitToView();}));}
/// <summary>
/// Routes the user to whatever fixes the failure: changing a kind, adding or linking a node, or
/// editing text.
/// </summary>
private void Correct(){if(feedback==null)return;string node=feedback.NodeId;feedback=null;if(node!=null&&Tutor.Find(session.Document,node)!=null)canvas.SelectNode(node);
 // If the failing node's kind differs from the kind the lesson expects for that part, the fix is a
 // kind change.
 if(node!=null&&lesson!=null&&Tutor.Find(session.Document,node)!=null&&lesson.Part(node)!=null&&(int)Tutor.Find(session.Document,node).Kind!=lesson.Part(node).kind){ChangeKind();return;}
 // On an Add step, the block is added if it is missing, otherwise its kind is changed. A Connect
 // step opens the link chooser.
 if(lesson!=null&&session.Step<lesson.steps.Length){TutorStep step=lesson.steps[session.Step];FlowNode current=Tutor.Find(session.Document,step.node);if(step.action==Tutor.Add){if(current==null)AddBlock();else ChangeKind();return;}if(step.action==Tutor.ConnectAction){Connect();return;}}ShowEditor();UpdateTask();
 if(runtimeValue!=null)runtimeValue.Focus();else if(expression!=null){expression.Focus();expression.SelectAll();}}
/// <summary>
/// Adds a block; the workshop and lessons take different paths.
/// </summary>
private void AddBlock(){
 if(checking)return;
 if(lesson==null){var preset=TutorChoiceDialog.Choose(this,"Inserisci un blocco pronto",Tutor.Guide.presets,p=>p.title,p=>p.explanation+"\n\nPrima prepara\n"+p.needs+"\n\nNel blocco\n"+p.text+"\n\n"+p.example);if(preset==null)return;
  // End nodes cannot be chosen as a source because they have no exit.
  var sourceNode=TutorChoiceDialog.Choose(this,"Dopo quale casella?",session.Document.Nodes.Where(n=>n.Kind!=NodeKind.End).ToArray(),NodeLabel,n=>TutorDiagnostics.Purpose(n.Kind));if(sourceNode==null)return;
  string branch=PickBranch(sourceNode);if(branch==null)return;
  // The limit is checked only after all choices have been made, before the diagram is touched.
  if(session.Document.Nodes.Count>=DiagramIO.MaxNodes){notice.Text="Raggiunto il limite di 500 caselle.";return;}
  PushUndo(null);FlowNode node=new FlowNode{Kind=(NodeKind)preset.kind,Text=preset.text};session.Document.Nodes.Add(node);
  // The new node is spliced into the chosen exit. For example, with A –next→ B, inserting P after
  // A removes that edge and adds A→P and P→B.
  var old=Tutor.Outgoing(session.Document,sourceNode.Id,branch);string target=old==null?null:old.To;if(old!=null)session.Document.Edges.Remove(old);Tutor.Connect(session.Document,sourceNode.Id,branch,node.Id);
  // A decision preset links both "true" and "false" to the old target. An End preset leaves the
  // old target unlinked from the new node.
  if(target!=null&&node.Kind!=NodeKind.End){Tutor.Connect(session.Document,node.Id,node.Kind==NodeKind.Decision?"true":"next",target);if(node.Kind==NodeKind.Decision)Tutor.Connect(session.Document,node.Id,"false",target);}
  Tutor.Arrange(session.Document);Changed();canvas.SelectNode(node.Id);canvas.FitToView();return;}
 // In a lesson, the current step's node is used if it is a lesson part that is still missing;
 // otherwise the user picks one of the missing parts.
 string next=session.Step<lesson.steps.Length?lesson.steps[session.Step].node:null;
 if(next==null||lesson.Part(next)==null||Tutor.Find(session.Document,next)!=null){
  var remaining=lesson.nodes.Where(p=>Tutor.Find(session.Document,p.id)==null).ToArray();
  var part=TutorChoiceDialog.Choose(this,"Quale passaggio vuoi aggiungere?",remaining,p=>Ui.KindName((NodeKind)p.kind)+" · "+p.id,p=>"Aggiungi la forma, poi scrivi il contenuto richiesto dalla lezione.");
  if(part==null){notice.Text="Tutte le caselle previste sono presenti. Puoi modificarle e collegarle.";return;}
  next=part.id;
 }
 var kind=IoBlockChoice.ChooseShape(this,"Scegli la forma della casella");
 if(kind==null)return;
 // When IoInstruction.Separate is false, choosing Input for a part whose lesson kind passes
 // IoInstruction.IsIo inserts the lesson's kind instead.
 PushUndo(null);TutorPart shapeSource=lesson.Part(next);Tutor.Insert(lesson,session.Document,next,!IoInstruction.Separate&&kind.Value==NodeKind.Input&&IoInstruction.IsIo((NodeKind)shapeSource.kind)?(NodeKind)shapeSource.kind:kind.Value);Changed();canvas.SelectNode(next);canvas.FitToView();}
/// <summary>
/// Labels are flattened to one line and cut at 44 characters with an ellipsis; empty text gets a
/// placeholder.
/// </summary>
private static string NodeLabel(FlowNode node){string text=(node.Text??"").Replace('\n',' ');return Ui.KindName(node.Kind)+" · "+(text.Length>44?text.Substring(0,44)+"…":text.Length==0?"casella vuota":text);}
/// <summary>
/// Any non-decision node always uses the "next" exit. For a decision the user chooses, and
/// cancelling returns null, which aborts the caller.
/// </summary>
private string PickBranch(FlowNode node){return node.Kind==NodeKind.Decision?TutorChoiceDialog.Choose(this,"Quale uscita?",new[]{"true","false"},b=>b=="true"?"Sì / vero":"No / falso",b=>"Questa uscita viene seguita quando la domanda è "+(b=="true"?"vera.":"falsa.")):"next";}
/// <summary>
/// StashDraft runs before the dialog so the typed text survives the commit.
/// </summary>
private void ChangeKind(){var node=Tutor.Find(session.Document,canvas.SelectedNodeId);if(node==null)return;StashDraft();var kind=IoBlockChoice.ChooseShape(this,"Cambia tipo di casella");
 // When IO is not separate, choosing Input keeps an IO kind: the lesson part's kind if it is IO,
 // otherwise the node's current kind if that is IO.
 if(kind==NodeKind.Input&&!IoInstruction.Separate){var originalPart=lesson==null?null:lesson.Part(node.Id);if(originalPart!=null&&IoInstruction.IsIo((NodeKind)originalPart.kind))kind=(NodeKind)originalPart.kind;else if(IoInstruction.IsIo(node.Kind))kind=node.Kind;}
 // Edges that no longer fit the new kind are removed. An End drops every outgoing edge, a Decision
 // drops its "next" exit, any other kind drops its true/false exits, and a Start drops its
 // incoming edges.
 if(kind==null||kind==node.Kind)return;PushUndo(null);node.Kind=kind.Value;session.Document.Edges.RemoveAll(e=>(e.From==node.Id&&(node.Kind==NodeKind.End||(node.Kind==NodeKind.Decision?e.Branch=="next":e.Branch!="next")))||(e.To==node.Id&&node.Kind==NodeKind.Start));Changed();}
private void Connect(){var from=TutorChoiceDialog.Choose(this,"Da quale casella parte la freccia?",session.Document.Nodes.Where(n=>n.Kind!=NodeKind.End).ToArray(),NodeLabel,n=>TutorDiagnostics.Purpose(n.Kind));if(from==null)return;
 string branch=PickBranch(from);if(branch==null)return;
 // The target list leaves out Start nodes and the source itself, so no self-loop can be chosen
 // here.
 var to=TutorChoiceDialog.Choose(this,"A quale casella arriva?",session.Document.Nodes.Where(n=>n.Kind!=NodeKind.Start&&n.Id!=from.Id).ToArray(),NodeLabel,n=>"La freccia sostituirà soltanto l'uscita scelta, se già collegata.");if(to==null)return;
 PushUndo(null);Tutor.Connect(session.Document,from.Id,branch,to.Id);Changed();}
/// <summary>
/// After saving, the file is read back, and a different node count is reported as a failure.
/// </summary>
private void SaveCopy(){Apply();using(var save=new SaveFileDialog{Filter="Progetto Drasaza (*.drasaza)|*.drasaza",FileName=session.Document.Title+".drasaza",DefaultExt="drasaza",AddExtension=true}){if(save.ShowDialog(this)==DialogResult.OK)try{DiagramIO.Save(save.FileName,session.Document);var check=DiagramIO.Load(save.FileName);if(check.Nodes.Count!=session.Document.Nodes.Count)throw new IOException("Rilettura non riuscita.");notice.Text="Copia del progetto salvata.";}catch(Exception error){notice.Text="Non riesco a salvare la copia: "+error.Message;}}}
private void MoreCommands(){
 var menu=new FlowContextMenu();
 // Setting finalRequested makes this single CheckCurrent test the final phase regardless of the
 // current step.
 if(lesson!=null)FlowMenus.Command(menu,this,"Prova direttamente il mio flowchart",()=>{finalRequested=true;CheckCurrent();});
 FlowNode terminal=Tutor.Find(session.Document,canvas.SelectedNodeId);if(terminal!=null&&(terminal.Kind==NodeKind.Start||terminal.Kind==NodeKind.End))FlowMenus.Command(menu,this,"Modifica etichetta…",()=>EditTerminalLabel(terminal));
 FlowMenus.Command(menu,this,"Leggi il mio flowchart",()=>TutorTextDialog.ShowText(this,"Il tuo flowchart, spiegato",TutorDiagnostics.Describe(session.Document)));
 FlowMenus.Command(menu,this,"Ingrandisci il foglio",()=>canvas.ZoomBy(1.25f));
 FlowMenus.Command(menu,this,"Riduci il foglio",()=>canvas.ZoomBy(0.8f));
 FlowMenus.Command(menu,this,"Aspetto e feedback…",DesktopOptions);
 FlowMenus.Command(menu,this,"Rinomina variabile…",RenameVariable);
 var change=FlowMenus.Command(menu,this,"Cambia tipo di casella",ChangeKind);
 // Change-kind and delete are enabled only while a node is selected.
 var delete=FlowMenus.Command(menu,this,"Elimina la selezione",()=>canvas.DeleteSelection());change.Enabled=delete.Enabled=canvas.SelectedNodeId!=null;
 FlowMenus.Command(menu,this,"Apri questo foglio nell’editor libero",OpenInFreeEditor);
 FlowMenus.Command(menu,this,"Salva copia come progetto…",SaveCopy);
 FlowMenus.ShowTransient(menu,this,Cursor.Position);}
/// <summary>
/// The rename runs on a copy of the session. A FlowException or finding no uses leaves the session
/// untouched, and a successful rename is a single undo step.
/// </summary>
private void RenameVariable(){
 StashDraft();
 string[] choices=TutorVariables.Names(session.Document).OrderBy(name=>name).ToArray();
 string oldName=TutorChoiceDialog.Choose(this,"Quale variabile vuoi rinominare?",choices,name=>name,name=>"Verranno aggiornati gli usi del nome "+name+". I testi tra virgolette e le domande leggibili rimangono intatti. Annulla ripristina l'intera operazione.");
 if(oldName==null)return;
 string newName=TutorNameDialog.Ask(this,oldName);if(newName==null)return;
 var candidate=TutorStore.Copy(session);int changes;
 try{changes=TutorVariables.Rename(candidate.Document,oldName,newName);
  var map=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{oldName,newName}};
  // Drafts are rewritten with the same case-insensitive mapping, so unapplied text follows the new
  // name.
  foreach(TutorDraft draft in candidate.Drafts)draft.Text=TutorVariables.Rewrite(draft.Text,map);
 }catch(FlowException error){notice.Text=error.Message;TutorTextDialog.ShowText(this,"Nome non cambiato",error.Message);return;}
 if(changes==0){notice.Text="Non ho trovato usi di questo nome da aggiornare.";return;}
 PushUndo(null);session=candidate;editingId=null;Changed();
 notice.Text="Variabile rinominata in "+changes+" caselle. Annulla ripristina tutto.";}
/// <summary>
/// The explanation uses a cloned document with this node's draft applied, so the real node is never
/// changed. When a run exists, its current variables drive the explanation.
/// </summary>
private void ShowBlockGuide(FlowNode node){StashDraft();var draft=session.Drafts.FirstOrDefault(d=>d.Node==node.Id);var preview=Tutor.Find(DiagramIO.Clone(session.Document),node.Id);if(draft!=null){IoInstruction.Apply(preview,draft.Text);preview.Prompt=draft.Prompt;}string text=(draft==null?"":"Sto spiegando la bozza che hai scritto, non ancora applicata al foglio.\n\n")+(runner==null?"Non ci sono ancora valori osservati.\n\n":"Se questa casella venisse eseguita con i valori dell'ultimo passo:\n\n")+TutorDiagnostics.Explain(preview,runner==null?null:runner.Variables)+"\n\n"+TutorDiagnostics.Inspect(preview,runner==null?null:runner.Variables);
 // Lesson variable specs are split on '|'; only entries with at least three fields are listed, as
 // name, description and required type.
 foreach(string spec in lesson==null?new string[0]:lesson.variables){var p=spec.Split('|');if(p.Length>=3)text+="\n\n"+p[0]+": "+p[1]+". Tipo richiesto: "+p[2]+".";}TutorTextDialog.ShowText(this,Ui.KindName(node.Kind)+" · cosa succede qui",text+"\n\nNel blocco\n"+preview.Text);}
private void ShowTerm(TutorTerm term){TutorTextDialog.ShowText(this,term.title,term.explanation+"\n\nEsempio\n"+term.example+"\n\nAttenzione\n"+term.warning);}
/// <summary>
/// ShowGlossary is static and takes its owner form as a parameter, so it can be opened from other
/// forms.
/// </summary>
private void ShowGuide(){ShowGlossary(this);}internal static void ShowGlossary(Form owner){var term=TutorChoiceDialog.Choose(owner,"Blocchi, simboli e parole — cerca qui",Tutor.Guide.terms,t=>t.title+"  "+t.aliases,t=>t.explanation+"\n\nEsempio\n"+t.example+"\n\nAttenzione\n"+t.warning);if(term!=null)TutorTextDialog.ShowText(owner,term.title,term.explanation+"\n\nEsempio\n"+term.example+"\n\nAttenzione\n"+term.warning);}
/// <summary>
/// If the advanced dialog returns OK, its practice example is kept and this form closes with OK as
/// well.
/// </summary>
private void ShowAdvanced(){if(checking||!LeaveCurrent())return;using(var dialog=new LearningDialog(legacy)){if(dialog.ShowDialog(this)==DialogResult.OK){PracticeExample=dialog.PracticeExample;DialogResult=DialogResult.OK;Close();}}}
/// <summary>
/// The Prova tab has a state label above six rows: info, buttons, an input panel (collapsed by
/// RefreshRun unless input is awaited), variables (hidden until Dettagli), the result caption and
/// the output.
/// </summary>
private void BuildRunner(TabPage target){var root=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=2,ColumnCount=1,Margin=Padding.Empty};
 root.RowStyles.Add(new RowStyle(SizeType.Absolute,34));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));
 var layout=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=6,ColumnCount=1,Padding=new Padding(12)};runLayout=layout;
 trialState=Ui.Label("Pronto per la prova",12,Ui.Blue,true);trialState.Dock=DockStyle.Fill;trialState.Padding=new Padding(12,5,0,0);root.Controls.Add(trialState,0,0);
 root.Controls.Add(layout,0,1);
 layout.RowStyles.Add(new RowStyle(SizeType.Absolute,130));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,44));
 layout.RowStyles.Add(new RowStyle(SizeType.Absolute,118));layout.RowStyles.Add(new RowStyle(SizeType.Percent,50));
 layout.RowStyles.Add(new RowStyle(SizeType.Absolute,28));layout.RowStyles.Add(new RowStyle(SizeType.Percent,50));
 runInfo=Ui.TextBox(true);runInfo.Font=Ui.Font(10);runInfo.ReadOnly=true;runInfo.AccessibleName="Stato della prova e spiegazione degli errori";runInfo.Dock=DockStyle.Fill;layout.Controls.Add(runInfo,0,0);
 var controls=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false};
 stepRun=Ui.Button("Avanti",86,()=>StepRunner(),true);controls.Controls.Add(stepRun);
 controls.Controls.Add(Ui.Button("Ricomincia",100,()=>{runner=null;StepRunner(false);}));
 // Dettagli toggles the variables row between 50 percent and zero height and switches the button
 // text.
 var details=Ui.Button("Dettagli",90);details.Click+=(s,e)=>{bool show=!runVariables.Visible;runVariables.Visible=show;details.Text=show?"Meno":"Dettagli";runLayout.RowStyles[3].SizeType=show?SizeType.Percent:SizeType.Absolute;runLayout.RowStyles[3].Height=show?50:0;};controls.Controls.Add(details);layout.Controls.Add(controls,0,1);
 skipRun=Ui.Button("Salta animazione",145,StartFastRun);controls.Controls.Add(skipRun);
 continueRun=Ui.Button("Continua",100,CompleteVerifiedRun,true);controls.Controls.Add(continueRun);
 controls.WrapContents=true;controls.AutoSize=true;layout.RowStyles[1].SizeType=SizeType.AutoSize;
 runInputPanel=new Panel{Dock=DockStyle.Fill};
 runQuestion=Ui.TextBox(true);runQuestion.ReadOnly=true;runQuestion.Font=Ui.Font(10);runQuestion.AccessibleName="Domanda e nome della variabile Input";runQuestion.SetBounds(0,0,258,66);runInputPanel.Controls.Add(runQuestion);
 runInput=Ui.TextBox(false);runInput.Name="TutorRunInput";runInput.AccessibleName="Valore richiesto durante Prova";runInput.MaxLength=Values.MaxStringLength;runInput.SetBounds(0,76,142,29);runInputPanel.Controls.Add(runInput);
 var send=Ui.Button("Invia dato",104,SubmitRun);send.SetBounds(150,74,104,34);runInputPanel.Controls.Add(send);
 // The send button stays right-aligned, but no further left than 150 px, and the input box fills
 // the space before it.
 runInputPanel.Resize+=(s,e)=>{runQuestion.Width=runInputPanel.ClientSize.Width;send.Left=Math.Max(150,runInputPanel.ClientSize.Width-send.Width);runInput.Width=Math.Max(100,send.Left-8);};
 // Enter submits, and the key press is suppressed so the box does not receive it.
 runInput.KeyDown+=(s,e)=>{if(e.KeyCode==Keys.Return){SubmitRun();e.SuppressKeyPress=true;}};
 layout.Controls.Add(runInputPanel,0,2);
 runVariables=new FlowListView{Dock=DockStyle.Fill,View=View.Details,HeaderStyle=ColumnHeaderStyle.Nonclickable,Font=Ui.Mono(10)};
 runVariables.Columns.Add("Variabile",115);runVariables.Columns.Add("Valore",140);layout.Controls.Add(runVariables,0,3);runVariables.Visible=false;
 layout.RowStyles[3].SizeType=SizeType.Absolute;layout.RowStyles[3].Height=0;
 var outputLabel=Ui.Label("RISULTATO",9,Ui.Muted,true);trialOutputLabel=outputLabel;outputLabel.Dock=DockStyle.Fill;layout.Controls.Add(outputLabel,0,4);
 runOutput=Ui.TextBox(true);runOutput.ReadOnly=true;runOutput.Font=Ui.Mono(13);runOutput.AccessibleName="Risultati reali del tuo flowchart";runOutput.Dock=DockStyle.Fill;runOutput.MaxLength=int.MaxValue;layout.Controls.Add(runOutput,0,5);
 target.Controls.Add(root);RefreshRun();}
private void StepRunner(){StepRunner(true);}
/// <summary>
/// The interpreter is created lazily after Apply, so it runs the document with pending drafts
/// applied. The explanation is computed before Step, so it describes the node about to run. With
/// advance false it only creates or refreshes.
/// </summary>
private void StepRunner(bool advance){if(runner==null){Apply();runner=new Interpreter(session.Document,2000);stepExplanation=null;}if(advance&&(runner.State==RuntimeState.Ready||runner.State==RuntimeState.Running)){stepExplanation=TutorDiagnostics.Explain(Tutor.Find(session.Document,runner.CurrentNodeId),runner.Variables);runner.Step();}RefreshRun();}
/// <summary>
/// The input is validated against the lesson's rule for the canonical input variable. An error is
/// shown and the interpreter keeps waiting.
/// </summary>
private void SubmitRun(){if(runner==null||runner.State!=RuntimeState.WaitingForInput)return;var error=Tutor.InputRule(lesson,Tutor.CanonicalInput(lesson,session.Document,runner.InputVariable),runInput.Text);
 if(error!=null){runInfo.Text=TutorTextDialog.Lines(error.Title+"\n"+error.Text);return;}
 // After providing the value, the variable is read back so the explanation reports the stored
 // value and its type.
 string variable=runner.InputVariable;string value=runInput.Text;runner.ProvideInput(value);object memory;stepExplanation="Hai inserito «"+value+"». "+(runner.Variables.TryGetValue(variable,out memory)?"L'Input conserva "+ValueFormatter.Format(memory)+" ("+Tutor.Type(memory)+") in "+variable+".":"Il dato non è stato conservato.");runInput.Clear();RefreshRun();
 // In fast mode the timer is restarted after an input; otherwise focus goes back to Avanti.
 if(fastRun)StartFastRun();else stepRun.Focus();}
/// <summary>
/// Redraws the whole trial panel from runner, or shows the intro text while there is no runner.
/// </summary>
private void RefreshRun(){if(runInfo==null||runInfo.IsDisposed)return;
 bool waitingForInput=runner!=null&&runner.State==RuntimeState.WaitingForInput;
 runInfo.Text=TutorTextDialog.Lines(runner==null?"Premi Avanti per attraversare Inizio. Ogni casella viene spiegata usando i valori reali del tuo diagramma. Per modificare o verificare, torna a Scrivi.":runner.State==RuntimeState.Error?(stepExplanation??"")+"\n\n"+TutorDiagnostics.Runtime(runner.Error,runner.CurrentNodeId).Text:(stepExplanation??"")+"\n\n"+runner.LastMessage);
 stepRun.Enabled=runner==null||runner.State==RuntimeState.Ready||runner.State==RuntimeState.Running;stepRun.Visible=!waitingForInput;
 // The input row is 118 px only while input is awaited, and zero otherwise.
 runInputPanel.Visible=waitingForInput;runLayout.RowStyles[2].Height=waitingForInput?118:0;
 runQuestion.Text=waitingForInput?runner.InputPrompt+" → "+runner.InputVariable:"";
 // Variable names are listed in lower case with values formatted by ValueFormatter.
 runVariables.Items.Clear();if(runner!=null)foreach(var pair in runner.Variables)runVariables.Items.Add(new ListViewItem(new[]{pair.Key.ToLowerInvariant(),ValueFormatter.Format(pair.Value)}));
 runOutput.Text=runner==null?"":TutorTextDialog.Lines(string.Join(Environment.NewLine,runner.Output));
 RefreshTrialState();
 bool completed=runner!=null&&runner.State==RuntimeState.Completed;
 // The first completed run sets Demonstrated and saves it; a failed save resets the flag so memory
 // and storage stay in step.
 if(completed&&!session.Demonstrated){session.Demonstrated=true;if(!SaveSession()){session.Demonstrated=false;notice.Text=store.Error;}}
 // Skipping the animation is offered only after the flowchart has been run to completion at least
 // once.
 if(skipRun!=null)skipRun.Visible=session.Demonstrated&&!completed&&!fastRun;
 // Continua appears only when the finished run belongs to a verified check at the current
 // revision.
 if(continueRun!=null)continueRun.Visible=completed&&verifiedRunPending&&verifiedRevision==revision;
 if(fastRun)stepRun.Visible=false;
 // The canvas highlights the current node and the last edge followed, or clears both when there is
 // no run.
 if(canvas!=null){canvas.FlowAnimationDuration=470;canvas.CurrentNodeId=runner==null?null:runner.CurrentNodeId;canvas.CurrentEdgeId=runner==null?null:runner.LastEdgeId;}}
/// <summary>
/// The image is copied into a new Bitmap, because an Image made by Image.FromStream needs its
/// stream open and the stream is closed here.
/// </summary>
private void SetExpandImage(bool expanded){if(expandTutor==null)return;var previous=expandTutor.Image;string resource="Drasaza.Icons."+(expanded?"collapse":"expand")+".png";using(var stream=typeof(TutorDialog).Assembly.GetManifestResourceStream(resource)){if(stream!=null)using(var loaded=Image.FromStream(stream))expandTutor.Image=new Bitmap(loaded);}if(previous!=null)previous.Dispose();}
/// <summary>
/// Collapses or restores the inspector. The current column width is saved before collapsing and
/// used again on restore; restoring also rebuilds the editor.
/// </summary>
private void SetTutorExpanded(bool value){if(workspaceSplit==null||tutorExpanded==value)return;FlowTransitions.Change(page,false);StashDraft();if(value)tutorInspectorWidth=workspaceSplit.ColumnStyles[1].Width;tutorExpanded=value;inspectorTabs.Visible=!value;workspaceSplit.ColumnStyles[1].Width=value?0:tutorInspectorWidth;workspaceHeading.Visible=!value;expandTutor.AccessibleName=value?"Ripristina i pannelli":"Espandi il flowchart";SetExpandImage(value);workspaceSplit.PerformLayout();if(!value&&editor!=null)ShowEditor();canvas.FitToView();}
/// <summary>
/// Finishes the lesson only for a completed run of the verified revision. Completed and the last
/// step are saved, with rollback on failure. Then Primary, which now finds no pending run, moves on
/// to the next lesson.
/// </summary>
private void CompleteVerifiedRun(){if(!verifiedRunPending||verifiedRevision!=revision||runner==null||runner.State!=RuntimeState.Completed)return;bool completedBefore=session.Completed;int stepBefore=session.Step;session.Completed=true;session.Step=lesson.steps.Length;if(!SaveSession()){session.Completed=completedBefore;session.Step=stepBefore;notice.Text=store.Error;return;}verifiedRunPending=false;UpdateProgress();FinishTrial();UpdateTask();Primary();}
/// <summary>
/// Fast runs are allowed only after Demonstrated. A 16 ms timer performs up to 32 steps per tick
/// and stops when the run ends, the Prova tab is left or the runner is cleared.
/// </summary>
private void StartFastRun(){if(!session.Demonstrated)return;fastRun=true;if(runner==null)StepRunner(false);
 if(fastRunTimer==null){fastRunTimer=new Timer{Interval=16};fastRunTimer.Tick+=(s,e)=>{if(!working||inspectorTabs==null||inspectorTabs.SelectedIndex!=1||!fastRun||runner==null){fastRunTimer.Stop();return;}int steps=32;while(steps-->0&&(runner.State==RuntimeState.Ready||runner.State==RuntimeState.Running))runner.Step();RefreshRun();if(runner.State!=RuntimeState.Ready&&runner.State!=RuntimeState.Running)fastRunTimer.Stop();};}
 fastRunTimer.Start();RefreshRun();}
/// <summary>
/// Closing proceeds if the save succeeds; otherwise it is cancelled unless the user confirms losing
/// the unsaved changes.
/// </summary>
private void OnTutorClosing(object sender,FormClosingEventArgs e){if(LeaveCurrent())return;e.Cancel=FlowMessageDialog.Show(this,"Non riesco a salvare. Vuoi uscire perdendo soltanto le modifiche non salvate di questa sessione?","Salvataggio non riuscito",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes;}
/// <summary>
/// The handler on the static Ui.ThemeChanged event is removed so the closed form is no longer
/// referenced by it.
/// </summary>
protected override void Dispose(bool disposing){if(disposing){Ui.ThemeChanged-=ThemeChanged;draftTimer.Dispose();if(fastRunTimer!=null)fastRunTimer.Dispose();if(expandTutor!=null&&expandTutor.Image!=null)expandTutor.Image.Dispose();}
 base.Dispose(disposing);}
/// <summary>
/// Trial mode means the workspace is shown with the Prova tab selected; it hides the footer, the
/// navigation and the task heading.
/// </summary>
private void UpdateTrialFocus()
{
    bool trial = working && inspectorTabs != null && inspectorTabs.SelectedIndex == 1;
    if (desktopFooter != null) desktopFooter.Visible = !trial;
    // The footer row collapses from 76 px to 0 in trial mode.
    if (desktopShell != null) desktopShell.RowStyles[2].Height = trial ? 0 : 76;
    navigation.Visible = !trial;
    SyncTrialMode(trial);
    ArrangeDesktopHeader();
    if (workspaceHeading != null && !workspaceHeading.IsDisposed) workspaceHeading.Visible = !trial;
    // In trial mode only the strip buttons whose text is "Tutto", "−" or "+" stay visible; the
    // rest come back when trial mode ends.
    if (trialTools != null && !trialTools.IsDisposed)
        foreach (Control control in trialTools.Controls)
            control.Visible = !trial || control.Text == "Tutto" || control.Text == "−" || control.Text == "+";
}
/// <summary>
/// Builds the permanent chrome: the header with the title, progress and navigation, the page host,
/// and the footer with back, primary and notice.
/// </summary>
private void BuildDesktopShell()
{
    Text="Impara e costruisci — Drasaza";Font=Ui.Font(9.5f);AutoScaleDimensions=new SizeF(96F,96F);AutoScaleMode=AutoScaleMode.Dpi;Size=new Size(1320,860);MinimumSize=new Size(1050,720);StartPosition=FormStartPosition.CenterParent;BackColor=Ui.Paper;KeyPreview=true;
    var shell=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,Margin=Padding.Empty};shell.RowStyles.Add(new RowStyle(SizeType.Absolute,78));shell.RowStyles.Add(new RowStyle(SizeType.Percent,100));shell.RowStyles.Add(new RowStyle(SizeType.Absolute,76));Controls.Add(shell);desktopShell=shell;
    var header=new Panel{Dock=DockStyle.Fill,BackColor=Ui.Surface};desktopHeading=Ui.Label("DRASAZA / Impara",17,Ui.Ink,true);desktopHeading.SetBounds(22,12,310,28);header.Controls.Add(desktopHeading);
    progress.SetBounds(23,43,310,24);header.Controls.Add(progress);
    navigation.AutoSize=true;navigation.WrapContents=false;navigation.Top=22;
    navigation.Controls.Add(Ui.Button("Percorso",102,ShowOverview));
    navigation.Controls.Add(Ui.Button("Blocchi guidati",144,()=>{if(!checking)OpenWorkshop();}));
    navigation.Controls.Add(Ui.Button("Guida",80,ShowGuide));
    var tools=Ui.Button("⚙",48,()=>{if(working)MoreCommands();else DesktopOptions();});tools.AccessibleName="Strumenti del foglio";navigation.Controls.Add(tools);header.Controls.Add(navigation);
    finishTrial=Ui.Button("Fine prova · Esc",140,FinishTrial);finishTrial.Top=22;finishTrial.Visible=false;header.Controls.Add(finishTrial);
    header.Resize+=(s,e)=>ArrangeDesktopHeader();navigation.SizeChanged+=(s,e)=>ArrangeDesktopHeader();
    shell.Controls.Add(header,0,0);
    page.Dock=DockStyle.Fill;page.BackColor=Ui.Paper;shell.Controls.Add(page,0,1);
    var footer=new Panel{Dock=DockStyle.Fill,BackColor=Ui.Surface};shell.Controls.Add(footer,0,2);desktopFooter=footer;
    var back=Ui.Button("Torna al mio foglio",174,Close);back.SetBounds(20,17,174,42);footer.Controls.Add(back);
    primary=Ui.Button("Inizia il percorso",300,()=>Primary(),true);primary.Top=16;primary.Height=44;footer.Controls.Add(primary);
    notice.Top=18;notice.Height=42;notice.AutoEllipsis=true;footer.Controls.Add(notice);
    Action arrange=()=>{primary.Left=footer.ClientSize.Width-primary.Width-20;notice.Left=back.Right+20;notice.Width=Math.Max(40,primary.Left-notice.Left-20);};
    footer.Resize+=(s,e)=>arrange();
    // The first view and the progress are drawn once the form is shown, after its size has been
    // fitted to the screen.
    Shown+=(s,e)=>{Ui.FitStartupToScreen(this);arrange();ShowOverview();UpdateProgress();ArrangeDesktopHeader();};
    // The debounce timer stops itself and saves once per pause in typing.
    draftTimer.Tick+=(s,e)=>{draftTimer.Stop();SaveSession();};FormClosing+=OnTutorClosing;Ui.ThemeChanged+=ThemeChanged;
}
/// <summary>
/// Right-aligns the navigation and the finish-trial button, and gives the title whatever width is
/// left.
/// </summary>
private void ArrangeDesktopHeader()
{
    if(desktopHeading==null||desktopHeading.Parent==null||finishTrial==null)return;
    // The margin is 22 px scaled by DPI, with a floor of 18. For example, a scale of 1.5 gives 33.
    var header=desktopHeading.Parent;int margin=Math.Max(18,(int)Math.Round(22*NativeTheme.DpiScale(this)));
    finishTrial.Left=header.ClientSize.Width-finishTrial.Width-margin;
    navigation.Left=header.ClientSize.Width-navigation.PreferredSize.Width-margin;
    // The title stops at the finish button when it is visible, otherwise at the navigation.
    int rightEdge=finishTrial.Visible?finishTrial.Left:navigation.Left;
    desktopHeading.Width=Math.Max(0,rightEdge-desktopHeading.Left-margin);
    progress.Width=desktopHeading.Width;
}
private void DesktopOptions()
{
    var menu=new FlowContextMenu();
    FlowMenus.Command(menu,this,"Approfondimenti e quiz precedenti",ShowAdvanced);
    FlowMenus.Toggle(menu,this,"Suoni delle verifiche",TutorFeedbackSignals.Enabled,value=>{if(!TutorFeedbackSignals.SetEnabled(value))notice.Text="Non riesco a salvare la preferenza audio.";});
    FlowMenus.Toggle(menu,this,"Animazioni dell’interfaccia",UiMotion.PreferredEnabled,value=>{if(!UiMotion.SetEnabled(value))notice.Text="Non riesco a salvare la preferenza delle animazioni.";});
    FlowMenus.ShowTransient(menu,this,Cursor.Position);
}
/// <summary>
/// Peeks each lesson's saved state; lessons with no saved state map to null.
/// </summary>
private Dictionary<string,TutorSession> SavedStates()=>Tutor.Lessons.ToDictionary(l=>l.id,l=>store.Peek(l.id));
private TutorLesson RecommendedLesson()
{
    var states=SavedStates();
    // The choice is the most recently touched unfinished lesson with progress (a step past 0,
    // drafts, or a node count different from the seed), else the first lesson not completed, else
    // the first lesson.
    return Tutor.Lessons.Where(l=>states[l.id]!=null&&!states[l.id].Completed&&(states[l.id].Step>0||states[l.id].Drafts.Count>0||states[l.id].Document.Nodes.Count!=l.Seed().Nodes.Count)).OrderByDescending(l=>store.LastTouched(l.id)).FirstOrDefault()??Tutor.Lessons.FirstOrDefault(l=>states[l.id]==null||!states[l.id].Completed)??Tutor.Lessons[0];
}
private void RenderOverview()
{
    // Leaving a lesson needs a successful save; session and lesson are cleared so Primary opens
    // the recommended lesson next.
    if(checking||!LeaveCurrent())return;session=null;lesson=null;feedback=null;FlowLayoutPanel content=Reader();
    desktopHeading.Text="DRASAZA / Impara";UpdateProgress();
    Paragraph(content,"Impara i flowchart. Un passo alla volta.",true);
    Paragraph(content,"Capisci una regola, usala nelle caselle e guarda cosa succede. Parti da zero, senza configurazioni.");
    var next=RecommendedLesson();var states=SavedStates();var saved=states[next.id];
    var nextBox=new Panel{Height=84,MinimumSize=new Size(0,84),BackColor=Ui.Tint,Tag="tint",Margin=new Padding(0,4,0,14),AccessibleName="Prossima lezione consigliata: "+next.title};
    var eyebrow=Ui.Label(saved!=null&&!saved.Completed?"RIPRENDI DA QUI":"IL TUO PROSSIMO PASSO",9,Ui.Blue,true);eyebrow.SetBounds(18,12,700,20);nextBox.Controls.Add(eyebrow);
    var title=Ui.Label(next.title,17,Ui.Ink,true);title.SetBounds(18,35,900,33);nextBox.Controls.Add(title);
    nextBox.Resize+=(s,e)=>{title.Width=nextBox.ClientSize.Width-36;eyebrow.Width=title.Width;};
    content.Controls.Add(nextBox);
    Paragraph(content,"Il percorso",true);
    var grid=new TableLayoutPanel{AutoSize=false,Height=336,MinimumSize=new Size(0,336),ColumnCount=2,RowCount=3,Margin=Padding.Empty};
    for(int row=0;row<3;row++)grid.RowStyles.Add(new RowStyle(SizeType.Absolute,112));
    grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));
    // Units map to lesson codes "f01", "f02" and so on, so unit index 2 matches "f03". Units fill
    // two columns and three rows: unit 3 goes to column 1, row 1.
    for(int unit=0;unit<Tutor.Units.Length;unit++){int selectedUnit=unit;TutorLesson[] unitLessons=Tutor.Lessons.Where(l=>l.unit=="f"+(unit+1).ToString("00")).ToArray();int done=unitLessons.Count(l=>states[l.id]!=null&&states[l.id].Completed);
     var button=new TutorUnitButton{Text=Tutor.Units[unit],Number=unit+1,Detail=done+" / "+unitLessons.Length+" lezioni completate",Complete=done==unitLessons.Length,Dock=DockStyle.Fill,Height=100,Margin=new Padding(unit%2==0?0:8,0,unit%2==0?8:0,12),AccessibleName="Unità "+(unit+1)+": "+Tutor.Units[unit]+", "+done+" su "+unitLessons.Length+" completate"};
     button.Click+=(s,e)=>ShowUnit(selectedUnit);grid.Controls.Add(button,unit%2,unit/2);}
    content.Controls.Add(grid);
    // The primary label follows the recommended lesson's saved state.
    primary.Text=saved!=null&&saved.Completed?"Ripassa una lezione":saved!=null&&saved.Step>0?"Riprendi il percorso":"Inizia il percorso";primary.Enabled=true;notice.Text="Scegli un’unità oppure continua dalla lezione consigliata.";Ui.ApplyTheme(this);
}
private void ShowUnit(int unit)
{
    if(checking||!LeaveCurrent())return;session=null;lesson=null;feedback=null;FlowLayoutPanel content=Reader();
    Paragraph(content,"Unità "+(unit+1)+" · "+Tutor.Units[unit],true);
    Paragraph(content,"Apri la lezione consigliata oppure scegli cosa ripassare. Puoi tornare qui in qualsiasi momento.");
    var states=SavedStates();var recommended=RecommendedLesson();
    foreach(TutorLesson item in Tutor.Lessons.Where(l=>l.unit=="f"+(unit+1).ToString("00"))){
     TutorSession saved=states[item.id];bool completed=saved!=null&&saved.Completed;
     // Number is the lesson's position in the whole course, not within its unit.
     var button=new TutorUnitButton{Number=Array.IndexOf(Tutor.Lessons,item)+1,Text=item.title,Detail=completed?"Completata · puoi ripassarla":item.id==recommended.id?"Consigliata · "+item.goal:item.goal,Complete=completed,Height=106,MinimumSize=new Size(0,106),Margin=new Padding(0,0,0,10),AccessibleName=item.title+(completed?", completata":", da completare")};
     button.Click+=(s,e)=>SelectLesson(item.id);content.Controls.Add(button);}
    primary.Text="Continua il percorso";notice.Text="Le lezioni completate restano disponibili per il ripasso.";Ui.ApplyTheme(this);
}
/// <summary>
/// Same column layout as Reader but inside a tab, with 48 px taken off for child padding.
/// </summary>
private FlowLayoutPanel LessonReader(TabPage tab)
{
    var scroll=new FlowScrollPanel{Dock=DockStyle.Fill,AutoScroll=true};var content=new FlowLayoutPanel{FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoSize=true,Padding=new Padding(22,14,22,20),Margin=Padding.Empty};
    scroll.Controls.Add(content);tab.Controls.Add(scroll);
    Action resize=()=>{int width=Math.Max(280,scroll.ClientSize.Width-SystemInformation.VerticalScrollBarWidth-4);content.Width=width;foreach(Control child in content.Controls){child.MaximumSize=new Size(width-48,int.MaxValue);child.Width=width-48;}scroll.AutoScrollMinSize=new Size(0,content.PreferredSize.Height);};
    scroll.Resize+=(s,e)=>resize();content.ControlAdded+=(s,e)=>resize();return content;}
private void RenderLessonIntroduction()
{
    var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=2,Padding=new Padding(24,12,24,18)};layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,62));layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,38));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,92));layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
    Label title=Ui.Label(lesson.title,22,Ui.Ink,true);title.Dock=DockStyle.Fill;title.Padding=new Padding(0,8,8,4);layout.Controls.Add(title,0,0);
    // The unit name comes from the unit code: "f03" parses to 3 and reads Units[2].
    Label context=Ui.Label("LEZIONE "+(Array.IndexOf(Tutor.Lessons,lesson)+1).ToString("00")+" / 24\n"+Tutor.Units[int.Parse(lesson.unit.Substring(1))-1],11,Ui.Muted);context.Dock=DockStyle.Fill;context.TextAlign=ContentAlignment.MiddleRight;layout.Controls.Add(context,1,0);
    var tabs=new TutorTabs{Dock=DockStyle.Fill,Margin=new Padding(0,0,18,0),Font=Ui.Font(11)};var understand=new TabPage("Capisci");var practice=new TabPage("Esempio e regole");var terms=new TabPage("Parole nuove");tabs.TabPages.Add(understand);tabs.TabPages.Add(practice);tabs.TabPages.Add(terms);
    var text=LessonReader(understand);Paragraph(text,"La tua missione",true);Paragraph(text,lesson.goal);Paragraph(text,lesson.explanation);Paragraph(text,"Come si legge",true);Paragraph(text,lesson.reading);
    text=LessonReader(practice);Paragraph(text,"Un esempio",true);Paragraph(text,lesson.example);Paragraph(text,"L’errore da evitare",true);Paragraph(text,lesson.warning);Paragraph(text,"Cosa controlla la prova",true);Paragraph(text,Tutor.Criteria(lesson));
    text=LessonReader(terms);Paragraph(text,"Le parole di questa lezione",true);foreach(string id in lesson.terms){TutorTerm term=Tutor.Guide.terms.FirstOrDefault(x=>x.id==id);if(term!=null)ReaderButton(text,term.title,()=>ShowTerm(term));}
    layout.Controls.Add(tabs,0,1);var side=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2};side.RowStyles.Add(new RowStyle(SizeType.Absolute,58));side.RowStyles.Add(new RowStyle(SizeType.Percent,100));
    var legend=Ui.Label("IL TUO FOGLIO\nTra poco lo completi tu.",11,Ui.Muted,true);legend.Dock=DockStyle.Fill;side.Controls.Add(legend,0,0);
    // The preview is a disabled canvas on a clone, so it can never edit the session. working is
    // false, so primary opens the workspace next.
    var preview=new FlowCanvas{Diagram=DiagramIO.Clone(session.Document),Dock=DockStyle.Fill,Enabled=false,AccessibleName="Anteprima del tuo foglio salvato"};side.Controls.Add(preview,0,1);preview.Resize+=(s,e)=>preview.FitToView();layout.Controls.Add(side,1,1);page.Controls.Add(layout);working=false;desktopHeading.Text="DRASAZA / La lezione";
}
/// <summary>
/// Returns the text after the "Un caso da correggere:" marker if present, otherwise the whole Why
/// text.
/// </summary>
private string FeedbackSummary(TutorFeedback f){string text=f.Why??"";int marker=text.IndexOf("Un caso da correggere:",StringComparison.Ordinal);return marker>=0?text.Substring(marker+"Un caso da correggere:".Length).Trim():text;}
/// <summary>
/// Shows the result band only while feedback exists, and words it by pass, completion and mode.
/// </summary>
private void UpdateDesktopResult()
{
    if(resultBand==null||resultBand.IsDisposed)return;
    resultBand.Visible=feedback!=null;
    if(feedback==null)return;
    // "save-failed" and "check-failed" codes are shown as an incomplete check rather than an error
    // in the flowchart.
    string name=feedback.Pass?(feedback.Code=="complete"?"Flowchart corretto":lesson==null?"Struttura valida":"Passo corretto"):(feedback.Code=="save-failed"||feedback.Code=="check-failed"?"Verifica non completata":"Da correggere");
    string detail=feedback.Pass?(feedback.Code=="complete"?feedback.Passed+" / "+feedback.Total+" prove superate. "+(verifiedRunPending?"Segui l’esecuzione fino alla fine per completare la lezione.":"Puoi passare alla prossima lezione."):lesson==null?"Ora eseguilo con i tuoi dati per controllare il risultato.":"Hai svolto questo passo. Premi Continua per andare avanti."):feedback.Title+". Il tuo lavoro è conservato: leggi cosa rivedere e riprova.";
    resultBand.Bind(name,detail,feedback.Pass);
}
private void EditTerminalLabel(FlowNode node){
 // Blank labels are refused and keep focus in the box. An undo snapshot is taken only on OK,
 // before the trimmed text is stored.
 using(var dialog=new Form{Text="Etichetta della casella",Size=new Size(480,220),StartPosition=FormStartPosition.CenterParent,Padding=new Padding(20),Font=Ui.Font(9.5f)}){var input=Ui.TextBox(false);input.Text=node.Text;input.MaxLength=128;input.Dock=DockStyle.Top;dialog.Controls.Add(input);var ok=Ui.Button("Salva etichetta",180,()=>{if(!string.IsNullOrWhiteSpace(input.Text))dialog.DialogResult=DialogResult.OK;else input.Focus();},true);ok.Dock=DockStyle.Bottom;dialog.Controls.Add(ok);dialog.AcceptButton=ok;Ui.ApplyTheme(dialog);if(dialog.ShowDialog(this)==DialogResult.OK){PushUndo(null);node.Text=input.Text.Trim();Changed();}}}
/// <summary>
/// Set only by OpenInFreeEditor, as a clone of the saved document with all drafts applied.
/// </summary>
internal Diagram EditorDocument{get;private set;}
/// <summary>
/// Entering trial mode makes the canvas view-only and remembers and clears the selection; leaving
/// restores the selection if that node still exists.
/// </summary>
private void SyncTrialMode(bool trial)
{
   if(finishTrial!=null)finishTrial.Visible=trial;
   if(canvas==null||canvas.IsDisposed)return;
   if(trial&&!canvas.ViewOnly)
   {
      editingSelectionBeforeTrial=canvas.SelectedNodeId;canvas.ViewOnly=true;canvas.SelectNode(null);
   }
   else if(!trial&&canvas.ViewOnly)
   {
      canvas.ViewOnly=false;
      if(editingSelectionBeforeTrial!=null&&Tutor.Find(session.Document,editingSelectionBeforeTrial)!=null)canvas.SelectNode(editingSelectionBeforeTrial);
   }
}
/// <summary>
/// Switching to tab 0 raises SelectedIndexChanged, which leaves trial mode through
/// UpdateTrialFocus.
/// </summary>
private void FinishTrial()
{
   if(inspectorTabs!=null){inspectorTabs.SelectedIndex=0;if(canvas!=null)canvas.Focus();}
}
/// <summary>
/// Applies all drafts to a copy, saves it with no drafts, and closes with OK, exposing the document
/// through EditorDocument. A failed save keeps the dialog open.
/// </summary>
private void OpenInFreeEditor()
{
   if(checking||session==null)return;
   StashDraft();var candidate=TutorStore.Copy(session);
   foreach(TutorDraft draft in candidate.Drafts){FlowNode node=Tutor.Find(candidate.Document,draft.Node);if(node!=null){IoInstruction.Apply(node,draft.Text);node.Prompt=draft.Prompt;}}
   candidate.Drafts.Clear();if(!store.Save(candidate)){notice.Text=store.Error;return;}
   session=candidate;editingId=null;saved=true;EditorDocument=DiagramIO.Clone(candidate.Document);DialogResult=DialogResult.OK;Close();
}
/// <summary>
/// The label, its colour and the step button text follow the interpreter state; with no runner it
/// shows the ready state.
/// </summary>
private void RefreshTrialState()
{
   if(trialState==null||trialState.IsDisposed)return;
   RuntimeState state=runner==null?RuntimeState.Ready:runner.State;
   trialState.Text=state==RuntimeState.Error?"C'è un problema da correggere":state==RuntimeState.Completed?"Prova terminata":state==RuntimeState.WaitingForInput?"Inserisci il dato richiesto":runner!=null?"Passo "+runner.Steps+" · segui il blocco blu":"Pronto per la prova";
   trialState.ForeColor=state==RuntimeState.Error?Ui.Red:state==RuntimeState.Completed?Ui.Green:Ui.Blue;
   stepRun.Text=state==RuntimeState.Error?"Da rivedere":state==RuntimeState.Completed?"Terminata":"Avanti";
   if(trialOutputLabel!=null)trialOutputLabel.Text=runner!=null&&runner.Output.Count>0?"RISULTATO · "+runner.Output.Count+" "+(runner.Output.Count==1?"riga":"righe"):"RISULTATO · apparirà quando esegui un Output";
}
/// <summary>
/// Keyboard shortcuts apply only in the workspace while no check is running.
/// </summary>
protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
{
    if(working&&!checking&&canvas!=null&&canvas.ContainsFocus)
    {
        // Clipboard shortcuts are offered to the canvas first.
        if(canvas.HandleClipboardShortcut(keyData))return true;
        bool undoKey=keyData==(Keys.Z|Keys.Control);
        bool redoKey=keyData==(Keys.Y|Keys.Control)||keyData==(Keys.Z|Keys.Shift|Keys.Control);
        if(undoKey||redoKey)
        {
            // Undo and redo keys are always consumed while the canvas has focus, but they act only
            // when it is editable and no pointer gesture is in progress.
            if(!canvas.ViewOnly&&!canvas.IsPointerGestureActive)
            {
                if(undoKey)Undo();else Redo();
            }
            return true;
        }
    }
    if(working&&!checking&&inspectorTabs!=null)
    {
       // Escape leaves trial mode only from the Prova tab.
       if(keyData==Keys.Escape&&inspectorTabs.SelectedIndex==1)
        {
            FinishTrial();
            return true;
        }
        // Ctrl+Enter submits input or steps the run on Prova, and runs the primary action
        // elsewhere.
        if(keyData==(Keys.Control|Keys.Enter))
        {
           if(inspectorTabs.SelectedIndex==1)
           {
              if(runner!=null&&runner.State==RuntimeState.WaitingForInput)SubmitRun();else StepRunner();
           }
           else Primary();
           return true;
        }
        // F10 steps the run, but only on the Prova tab.
        if(keyData==Keys.F10&&inspectorTabs.SelectedIndex==1){StepRunner();return true;}
    }
    return base.ProcessCmdKey(ref msg,keyData);
}
}}
