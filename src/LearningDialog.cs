/*
 * Runs a lesson window: a tree lists units and their lessons, and the right pane is rebuilt from
 * scratch by Render after each step. Lesson progress lives in store.State (current question,
 * chosen answer, correctness, review list), and changes go through Save, which saves the store and
 * refreshes the header and tree labels. Selecting a tree node starts that lesson, and Render then
 * picks the reading, question or result view from that state. The footer button runs whatever
 * action the current view set through Primary. Practice actions close the dialog with OK and leave
 * the lesson's example in PracticeExample.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Drasaza {
internal sealed class LearningDialog : Form {
 readonly LearningStore store;
 readonly TreeView path=new TreeView();
 readonly FlowScrollPanel reader=new FlowScrollPanel();
 /// <summary>
 /// progress shows the counters from UpdateProgress; notice shows the store's error or a default
 /// hint, and also failures to open a source.
 /// </summary>
 readonly Label progress=Ui.Label("",10,Ui.Muted), notice=Ui.Label("",9,Ui.Amber);
 readonly Panel content=new Panel();
 readonly LessonSteps steps=new LessonSteps();
 FlowButton advance,reviewEntry;
 /// <summary>
 /// Replaced by Primary on every render; while it is null the footer button does nothing.
 /// </summary>
 Action advanceAction;
 /// <summary>
 /// y is the vertical cursor for the next control in content and is reset to 24 by Render.
 /// introStep 0 shows goal and explanation, 1 shows tip and counterexample. completionNew is true
 /// only when the lesson just finished was not done before.
 /// </summary>
 LearningLesson lesson; bool rendering,showSources,completionNew; int y,introStep;
 /// <summary>
 /// Set only by Practice, to an empty string when the lesson has no example.
 /// </summary>
 internal string PracticeExample{get;private set;}
 internal LearningDialog(LearningStore state){
  store=state;
  Text="Impara — Drasaza";StartPosition=FormStartPosition.CenterParent;Size=new Size(1080,790);MinimumSize=new Size(900,660);Font=Ui.Font(9.5f);BackColor=Ui.Paper;
  // Left column 276 px for the tree; rows are a 118 px header, the reader, and an 86 px footer.
  TableLayoutPanel layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=3,Margin=Padding.Empty};layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,276));layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,118));layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,86));Controls.Add(layout);
  Panel header=new Panel{Dock=DockStyle.Fill,BackColor=Ui.Surface};layout.Controls.Add(header,0,0);layout.SetColumnSpan(header,2);
  Label title=Ui.Label("Impara. Un passo alla volta.",21,Ui.Ink,true);title.SetBounds(24,16,680,34);header.Controls.Add(title);
  progress.SetBounds(25,55,700,25);header.Controls.Add(progress);progress.AutoEllipsis=true;
  reviewEntry=Ui.Button("Allenamento mirato",190,Review,false);reviewEntry.Top=47;header.Controls.Add(reviewEntry);
  // Keeps the review button 24 px from the right edge and lets the progress text take the rest,
  // but never less than 200 px.
  Action arrangeHeader=()=>{reviewEntry.Left=header.ClientSize.Width-reviewEntry.Width-24;progress.Width=Math.Max(200,reviewEntry.Left-40);};
  header.Resize+=delegate{arrangeHeader();};Shown+=delegate{arrangeHeader();};
  steps.SetBounds(25,87,1000,12);steps.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;header.Controls.Add(steps);
  path.Dock=DockStyle.Fill;path.BorderStyle=BorderStyle.None;path.Font=Ui.Font(10);path.ItemHeight=31;path.HideSelection=false;path.FullRowSelect=true;path.ShowLines=false;path.ShowPlusMinus=true;path.AccessibleName="Percorso: sei tappe, ventiquattro lezioni";layout.Controls.Add(path,0,1);
  // Resizing re-runs Render so paragraph heights are measured again for the new width.
  reader.Dock=DockStyle.Fill;reader.AutoScroll=true;content.Location=Point.Empty;reader.Controls.Add(content);layout.Controls.Add(reader,1,1);reader.Resize+=delegate{Render();};
  Panel footer=new Panel{Dock=DockStyle.Fill,BackColor=Ui.Surface};layout.Controls.Add(footer,0,2);layout.SetColumnSpan(footer,2);
  notice.SetBounds(20,59,700,22);notice.AutoEllipsis=true;notice.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;footer.Controls.Add(notice);
  FlowButton close=Ui.Button("Chiudi Impara",146,delegate{Close();},false);close.SetBounds(20,9,146,40);footer.Controls.Add(close);
  // After the step's action, FocusStep moves focus to the first enabled answer button, or else to
  // this button.
  advance=Ui.Button("Continua",290,delegate{if(advanceAction!=null){advanceAction();FocusStep();}},true);advance.Height=42;advance.Top=8;footer.Controls.Add(advance);
  Action arrangeFooter=()=>{advance.Left=footer.ClientSize.Width-advance.Width-20;notice.Width=footer.ClientSize.Width-40;};
  footer.Resize+=delegate{arrangeFooter();};Shown+=delegate{arrangeFooter();};
  foreach(LearningUnit unit in LearningContent.Current.units){
   TreeNode node=new TreeNode(unit.title){Tag=unit.id};path.Nodes.Add(node);
   // Unit nodes carry the unit id string in Tag, lesson nodes the lesson object; UpdateProgress,
   // SelectLesson and AfterSelect rely on that split.
   foreach(LearningLesson l in LearningContent.Current.lessons.Where(x=>x.unitId==unit.id))node.Nodes.Add(new TreeNode(l.title){Tag=l});node.Expand();
  }
  // A unit node clears lesson and shows the overview; a lesson node starts it with Begin(id,false)
  // and resets the intro and sources view.
  path.AfterSelect+=delegate(object sender,TreeViewEventArgs e){LearningLesson selected=e.Node.Tag as LearningLesson;introStep=0;showSources=false;completionNew=false;if(selected==null){lesson=null;}else{lesson=selected;store.State.Begin(lesson.id,false);Save();}reader.AutoScrollPosition=Point.Empty;Render();};
  Ui.ThemeChanged+=ThemeChanged;UpdateProgress();Shown+=delegate{SelectLesson(store.State.Recommended.id);};
 }
 void ThemeChanged(object sender,EventArgs e){Render();}
 void Save(){store.Save();UpdateProgress();}
 void UpdateProgress(){
  // The total of 24 is fixed text; the wording switches to singular when exactly one idea is left
  // to review.
  progress.Text=store.State.Completed.Count+" / 24 lezioni · "+store.State.Xp+" XP · "+store.State.Review.Count+(store.State.Review.Count==1?" idea da allenare":" idee da allenare");
  reviewEntry.Visible=store.State.Review.Count>0;notice.Text=store.Error??"Un passo alla volta. Le risposte sbagliate diventano spunti per il ripasso.";
  // Unit labels show completed lessons out of 4; lesson labels get a check mark if done, or an
  // arrow if it is the recommended lesson.
  foreach(TreeNode node in path.Nodes){LearningUnit unit=LearningContent.Current.units.First(u=>u.id==(string)node.Tag);int done=node.Nodes.Cast<TreeNode>().Count(n=>store.State.Done(((LearningLesson)n.Tag).id));node.Text=unit.title+"  "+done+"/4";foreach(TreeNode child in node.Nodes){LearningLesson l=(LearningLesson)child.Tag;child.Text=(store.State.Done(l.id)?"✓  ":(l.id==store.State.Recommended.id?"›  ":""))+l.title;}}
  // Filled segments are the question index plus one if it was answered right, clamped to 0..3. On
  // question 1 answered correctly this gives 2; while reading (Question -1, not correct) it gives
  // 0.
  steps.Completed=lesson==null?0:Math.Max(0,Math.Min(3,store.State.Question+(store.State.Correct?1:0)));steps.Invalidate();
 }
 /// <summary>
 /// Setting SelectedNode raises AfterSelect, which starts and renders the lesson; an unknown id
 /// changes nothing.
 /// </summary>
 internal void SelectLesson(string id){foreach(TreeNode unit in path.Nodes)foreach(TreeNode node in unit.Nodes)if(((LearningLesson)node.Tag).id==id){path.SelectedNode=node;node.EnsureVisible();return;}}
 /// <summary>
 /// Leaves 24 px margins on both sides, with a floor of 280 px.
 /// </summary>
 int WidthAvailable{get{return Math.Max(280,content.Width-48);}}
 Label Paragraph(string text,float size=10.5f,Color? color=null,bool bold=false){
  // Empty text adds nothing and returns null. Otherwise height is the word-wrapped text height
  // plus 8; a 40 px measurement gives a 48 px label and moves y by 58.
  if(string.IsNullOrEmpty(text))return null;Label l=Ui.Label(text,size,color,bold);int h=TextRenderer.MeasureText(text,l.Font,new Size(WidthAvailable,int.MaxValue),TextFormatFlags.WordBreak|TextFormatFlags.TextBoxControl).Height+8;
  l.SetBounds(24,y,WidthAvailable,h);content.Controls.Add(l);y+=h+10;return l;
 }
 void Primary(string text,Action action,bool enabled=true){advance.Text=text;advanceAction=action;advance.Enabled=enabled;}
 /// <summary>
 /// Answer buttons are found by their "answer" Tag.
 /// </summary>
 void FocusStep(){Control enabled=content.Controls.Cast<Control>().FirstOrDefault(c=>Equals(c.Tag,"answer")&&c.Enabled);if(enabled!=null)enabled.Focus();else if(advance.Enabled)advance.Focus();}
 /// <summary>
 /// Does nothing when there is no lesson to review; otherwise starts it in review mode and jumps to
 /// it in the tree.
 /// </summary>
 void Review(){LearningLesson l=store.State.ReviewLesson;if(l==null)return;store.State.Begin(l.id,true);introStep=0;showSources=false;completionNew=false;SelectLesson(l.id);Save();reader.AutoScrollPosition=Point.Empty;Render();}
 /// <summary>
 /// Buttons are at most 350 px wide and 40 px tall, and move y by 51.
 /// </summary>
 void Action(string text,Action action,bool primary=false){FlowButton b=Ui.Button(text,Math.Min(WidthAvailable,350),action,primary);b.SetBounds(24,y,Math.Min(WidthAvailable,350),40);content.Controls.Add(b);y+=51;}
 /// <summary>
 /// Height is one 19 px line more than the text has, clamped to 70..180: 3 lines give 76, 10 lines
 /// would give 209 and are cut to 180 with scroll bars.
 /// </summary>
 void Code(string text){if(string.IsNullOrEmpty(text))return;TextBox box=Ui.TextBox(true);box.Text=text;box.Font=Ui.Mono(10);box.ReadOnly=true;box.WordWrap=false;box.ScrollBars=ScrollBars.Both;box.AccessibleName="Pseudocodice della domanda";box.SetBounds(24,y,WidthAvailable,Math.Min(180,Math.Max(70,(text.Split('\n').Length+1)*19)));content.Controls.Add(box);y+=box.Height+17;}
 Control feedbackTarget;
 void Render(){
  // The rendering flag stops re-entry, for example from resize events raised while content is
  // rebuilt.
  if(IsDisposed||rendering||reader.ClientSize.Width<100)return;
  // Subtracting the scroll bar width keeps content from overflowing sideways once the vertical bar
  // appears.
  rendering=true;content.Width=Math.Max(280,reader.ClientSize.Width-SystemInformation.VerticalScrollBarWidth-8);content.Left=0;content.SuspendLayout();
  try{
   // Copied to an array first because the collection is changed inside the loop.
   foreach(Control c in content.Controls.Cast<Control>().ToArray()){content.Controls.Remove(c);c.Dispose();}
   // The footer button starts disabled with no action, so each view must set its own.
   content.BackColor=reader.BackColor=Ui.Surface;path.BackColor=Ui.Paper;path.ForeColor=Ui.Ink; y=24;feedbackTarget=null;Primary("Continua",null,false);
   if(lesson==null){
    Paragraph("Il tuo percorso",21,Ui.Ink,true);Paragraph(LearningContent.Current.intro,10.5f);
    Paragraph("Leggi un'idea. Prevedi il risultato. Poi mettila alla prova.",13,Ui.Blue,true);
    Paragraph("Ogni lezione contiene una spiegazione, un trucco, un controesempio e tre domande. Le tappe restano sempre consultabili.",10.5f);
    Action("Continua da "+store.State.Recommended.title,delegate{SelectLesson(store.State.Recommended.id);},true);
    Primary("Riprendi il percorso",delegate{SelectLesson(store.State.Recommended.id);},true);
    if(store.State.Review.Count>0)Action("Allena le idee da ripassare ("+store.State.Review.Count+")",Review,false);
   }else{
    Paragraph(LearningContent.Current.units.First(u=>u.id==lesson.unitId).title.ToUpperInvariant(),9,Ui.Muted,true);
    Paragraph(lesson.title,store.State.Question<0?21:11,store.State.Question<0?Ui.Ink:Ui.Muted,true);
    // Question below zero means the lesson text is being read; Finished means all questions are
    // done.
    if(store.State.Question<0)ReadLesson();else if(store.State.Finished)Result();else Question();
   }
   content.Height=y+15;
   // The scroll position getter returns negative offsets, hence -p.Y. Toggling AutoScroll clears
   // the old scroll range before the new content height is applied.
   Point p=reader.AutoScrollPosition;reader.AutoScroll=false;reader.AutoScrollMinSize=Size.Empty;reader.AutoScroll=true;reader.AutoScrollMinSize=new Size(0,content.Height);reader.AutoScrollPosition=new Point(0,-p.Y);
   // After an answer, the feedback paragraph is scrolled into view.
   Ui.ApplyTheme(content);UpdateProgress();if(feedbackTarget!=null)reader.ScrollControlIntoView(feedbackTarget);
  }finally{content.ResumeLayout(true);rendering=false;}
 }
 void ReadLesson(){
  Paragraph(introStep==0?"LA TUA MISSIONE · 3 SFIDE · +30 XP":"IL TRUCCO · POI TOCCA A TE",9,Ui.Blue,true);
  if(introStep==0){
   Paragraph(lesson.goal,14,Ui.Ink,true);Paragraph(lesson.explanation,12);
   Primary("Continua",delegate{introStep=1;reader.AutoScrollPosition=Point.Empty;Render();},true);
  }else{
   Paragraph("Un trucco da provare",16,Ui.Ink,true);Paragraph(lesson.tip,12);
   Paragraph("Occhio a questo caso",13,Ui.Amber,true);Paragraph(lesson.counterexample,12);
   if(string.IsNullOrEmpty(lesson.practiceExample))Paragraph(LearningContent.Current.pseudocodeNote,10,Ui.Muted);
   // Starting the questions is saved before rendering so the header and tree match the new state.
   Primary("Prova le 3 domande",delegate{store.State.Start();Save();reader.AutoScrollPosition=Point.Empty;Render();},true);
   Action("Rileggi l'idea",delegate{introStep=0;reader.AutoScrollPosition=Point.Empty;Render();},false);
  }
  // Without a practice example, Practice returns an empty string, so the caller gets an empty
  // diagram.
  Action(string.IsNullOrEmpty(lesson.practiceExample)?"Apri un diagramma vuoto":"Prova sul diagramma",Practice,false);
  Action(showSources?"Nascondi le fonti":"Fonti e approfondimenti",delegate{showSources=!showSources;Render();},false);
  if(!showSources)return;
  Paragraph("FONTI",9,Ui.Muted,true);
  foreach(LearningSource s in lesson.sources){
   LinkLabel label=new LinkLabel{Text=s.title,Font=Ui.Font(9.5f),LinkColor=Ui.Blue,ActiveLinkColor=Ui.Blue,VisitedLinkColor=Ui.Blue,BackColor=Ui.Surface,UseMnemonic=false};
   int h=TextRenderer.MeasureText(label.Text,label.Font,new Size(WidthAvailable,int.MaxValue),TextFormatFlags.WordBreak).Height+8;
   label.SetBounds(24,y,WidthAvailable,h);y+=h+6;label.AccessibleName="Apri fonte: "+s.title;
   // url is copied for the click handler; a launch failure is shown in notice instead of being
   // thrown.
   string url=s.url;label.LinkClicked+=delegate{try{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url){UseShellExecute=true});}catch(Exception ex){notice.Text="Fonte non aperta: "+ex.Message;}};
   content.Controls.Add(label);
  }
 }
 void Question(){
  // store.State.Question is used directly as the index into the lesson's questions.
  LearningQuestion q=lesson.questions[store.State.Question];
  Paragraph("Sfida "+(store.State.Question+1)+" di 3 · prevedi, poi scegli",10,Ui.Blue,true);
  Paragraph(q.prompt,15,Ui.Ink,true);Code(q.code);
  // index is copied per button for the click handler. Buttons are disabled once an answer is
  // chosen, and the chosen one gets a green or amber border.
  for(int i=0;i<q.options.Length;i++){int index=i;Button b=new Button{Text=q.options[i],Font=Ui.Font(11),FlatStyle=FlatStyle.Flat,BackColor=Ui.Raised,ForeColor=Ui.Ink,TextAlign=ContentAlignment.MiddleLeft,Padding=new Padding(12,8,12,8),UseVisualStyleBackColor=false,Enabled=store.State.Answer<0,AccessibleName=q.options[i],Tag="answer"};b.FlatAppearance.BorderColor=store.State.Answer==i?(store.State.Correct?Ui.Green:Ui.Amber):Ui.Line;int h=Math.Max(58,TextRenderer.MeasureText(q.options[i],b.Font,new Size(WidthAvailable-28,int.MaxValue),TextFormatFlags.WordBreak).Height+24);b.SetBounds(24,y,WidthAvailable,h);y+=h+10;
   // Only when Choose returns true is the state saved and the view rebuilt.
   b.Click+=delegate{if(store.State.Choose(index)){Save();Render();advance.Focus();}};content.Controls.Add(b);}
  if(store.State.Answer>=0){
   Paragraph(store.State.Correct?"Ci sei! Hai seguito il ragionamento.":"Quasi. Guarda cosa cambia.",12,store.State.Correct?Ui.Green:Ui.Amber,true);
   feedbackTarget=Paragraph(q.feedback[store.State.Answer],11);
   // wasDone is read before Advance, so completionNew is true only when this run completes the
   // lesson for the first time.
   if(store.State.Correct)Primary(store.State.Question==2?"Completa la lezione":"Prossima domanda",delegate{bool wasDone=store.State.Done(lesson.id);store.State.Advance();completionNew=store.State.Finished&&!wasDone;Save();reader.AutoScrollPosition=Point.Empty;Render();},true);
   else Primary("Riprova questa domanda",delegate{store.State.Retry();Save();Render();},true);
  }else Primary("Scegli una risposta",null,false);
  // Setting Question and Answer back to -1 returns to the reading view, which starts again from
  // the goal.
  Action("Rileggi la spiegazione",delegate{store.State.Question=store.State.Answer=-1;store.State.FirstTry=0;store.State.Mistake=false;introStep=0;Save();reader.AutoScrollPosition=Point.Empty;Render();},false);
 }
 void Result(){
  Paragraph("Lezione completata",18,Ui.Green,true);
  Paragraph(completionNew?"+30 XP · un passo conquistato":"Ripasso riuscito · progressi confermati",15,Ui.Blue,true);
  Paragraph(store.State.FirstTry+" / 3 al primo tentativo. Ora spiega il percorso con parole tue e cambia un dato.",12);
  // Counts this unit's completed lessons; all 4 done gives the unit message.
  int done=LearningContent.Current.lessons.Count(l=>l.unitId==lesson.unitId&&store.State.Done(l.id));Paragraph(done==4?"Tappa conquistata: 4 lezioni completate!":"La tua tappa: "+done+" / 4 lezioni completate.",12,Ui.Green,true);
  if(store.State.Review.Count>0)Action("Allena le idee da ripassare ("+store.State.Review.Count+")",Review,false);
  Action(string.IsNullOrEmpty(lesson.practiceExample)?"Apri il laboratorio":"Prova sul diagramma",Practice,false);
  LearningLesson[] all=LearningContent.Current.lessons;int index=Array.IndexOf(all,lesson);
  // The next lesson follows array order, across units. The last lesson instead returns to the
  // overview by selecting its unit, so the lesson can be selected again.
  if(index+1<all.Length)Primary("Prossima lezione",delegate{SelectLesson(all[index+1].id);},true);else Primary("Torna al percorso",delegate{path.SelectedNode=path.SelectedNode.Parent;},true);
  // Restarts the lesson in review mode; clearing completionNew makes the next result show the
  // review message instead of XP.
  Action("Ripassa questa lezione",delegate{store.State.Begin(lesson.id,true);introStep=0;completionNew=false;Save();reader.AutoScrollPosition=Point.Empty;Render();},false);
 }
 /// <summary>
 /// The OK result tells the caller to read PracticeExample.
 /// </summary>
 void Practice(){PracticeExample=lesson.practiceExample??"";DialogResult=DialogResult.OK;Close();}
 /// <summary>
 /// Without unsubscribing, the static Ui.ThemeChanged event would keep a reference to this form and
 /// keep calling Render.
 /// </summary>
 protected override void Dispose(bool disposing){if(disposing)Ui.ThemeChanged-=ThemeChanged;base.Dispose(disposing);}
}
}
