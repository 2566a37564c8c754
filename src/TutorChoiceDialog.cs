/*
 * Shows a modal picker with a search box, a list of names and a pane explaining the highlighted
 * entry. Both Choose overloads turn the items into display names and give Show a callback that
 * explains an item by its original position. Show returns that position, or -1 on cancel, and the
 * overloads map it back to the item or to null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
namespace Drasaza;
internal static class TutorChoiceDialog {
 /// <summary>
 /// The index from Show points into the unfiltered items array, so it can be used directly; a
 /// negative index means the dialog was cancelled and yields null.
 /// </summary>
 internal static T Choose<T>(IWin32Window owner,string title,T[] items,Func<T,string> name,Func<T,string> explain)where T:class{int choice=Show(owner,title,items.Select(name).ToArray(),i=>explain(items[i]));return choice<0?null:items[choice];}
 /// <summary>
 /// This overload follows the same flow for NodeKind arrays, and a cancelled dialog gives null.
 /// </summary>
 internal static NodeKind? Choose(IWin32Window owner,string title,NodeKind[] items,Func<NodeKind,string> name,Func<NodeKind,string> explain){int choice=Show(owner,title,items.Select(name).ToArray(),i=>explain(items[i]));return choice<0?null:items[choice];}
 static int Show(IWin32Window owner,string title,string[] names,Func<int,string> explain) {
  using var dialog=new Form{Text=title,Size=new System.Drawing.Size(800,520),MinimumSize=new System.Drawing.Size(650,450),StartPosition=FormStartPosition.CenterParent,Font=Ui.Font(9.5f),BackColor=Ui.Surface,MinimizeBox=false,MaximizeBox=false};
  var table=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=3,Padding=new Padding(16)};table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,44f));table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,56f));table.RowStyles.Add(new RowStyle(SizeType.Absolute,44f));table.RowStyles.Add(new RowStyle(SizeType.Percent,100f));table.RowStyles.Add(new RowStyle(SizeType.Absolute,56f));
  var search=Ui.TextBox(false);search.Name="TutorChoiceSearch";search.AccessibleName="Cerca fra le scelte";search.Dock=DockStyle.Fill;table.Controls.Add(search,0,0);table.SetColumnSpan(search,2);
  var list=new ListBox{Name="TutorChoiceList",Dock=DockStyle.Fill,Font=Ui.Font(11),IntegralHeight=false,BorderStyle=BorderStyle.FixedSingle,AccessibleName=title};
  var content=Ui.TextBox(true);content.ReadOnly=true;content.Dock=DockStyle.Fill;content.Font=Ui.Font(11);content.Margin=new Padding(16,0,0,0);content.AccessibleName="Spiegazione della scelta";
  table.Controls.Add(list,0,1);table.Controls.Add(content,1,1);
  // indices maps each visible row to its position in names. The confirm action only closes with OK
  // while a row is selected, so Enter on an empty list does nothing.
  var indices=new List<int>();var cancel=Ui.Button("Annulla",140,()=>dialog.DialogResult=DialogResult.Cancel);cancel.Dock=DockStyle.Left;var confirm=Ui.Button("Scegli",170,()=>{if(list.SelectedIndex>=0)dialog.DialogResult=DialogResult.OK;},true);confirm.Dock=DockStyle.Right;table.Controls.Add(cancel,0,2);table.Controls.Add(confirm,1,2);
  // Rebuilds the visible list on every search change. An empty search matches every name because
  // IndexOf of an empty string returns 0. Example: names Somma, Sottrai and Moltiplica with the
  // search "ica" keep one row, mapped to index 2. Setting row 0 fires SelectedIndexChanged, which
  // fills the explanation; with no match the pane shows a hint and confirm is disabled.
  Action update=()=>{list.Items.Clear();indices.Clear();for(int i=0;i<names.Length;i++)if(names[i].IndexOf(search.Text,StringComparison.OrdinalIgnoreCase)>=0){indices.Add(i);list.Items.Add(names[i]);}if(list.Items.Count>0)list.SelectedIndex=0;else{content.Text="Nessuna scelta corrisponde. Prova una parola più breve.";confirm.Enabled=false;}};
  // The explanation is looked up through indices, so it matches the original item even after
  // filtering. Resetting SelectionLength stops the new text from appearing highlighted.
  list.SelectedIndexChanged+=(_,__)=>{confirm.Enabled=list.SelectedIndex>=0;if(list.SelectedIndex>=0){content.Text=TutorTextDialog.Lines(explain(indices[list.SelectedIndex]));content.SelectionLength=0;}};
  search.TextChanged+=(_,__)=>update();list.DoubleClick+=(_,__)=>{if(confirm.Enabled)confirm.PerformClick();};
  dialog.Controls.Add(table);dialog.AcceptButton=confirm;dialog.CancelButton=cancel;update();Ui.ApplyTheme(dialog);
  // The selection is read after the dialog closes and translated back through indices. Cancelling,
  // or closing with no row selected, gives -1.
  return dialog.ShowDialog(owner)==DialogResult.OK&&list.SelectedIndex>=0?indices[list.SelectedIndex]:-1;
 }
}
