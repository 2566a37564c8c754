/*
 * Normalises line endings in text and shows long text in a read-only modal reader with a single
 * close button.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace Drasaza;
internal static class TutorTextDialog {
 /// <summary>
 /// Null becomes empty. CRLF is replaced before a lone CR, so "a\r\nb\rc" becomes three lines
 /// instead of gaining a blank one.
 /// </summary>
 internal static string Source(string text)=>(text??"").Replace("\r\n","\n").Replace('\r','\n');
 internal static string Lines(string text)=>Source(text).Replace("\n",Environment.NewLine);
 internal static void ShowText(IWin32Window owner,string title,string text) {
  using var dialog=new Form{Text=title,Size=new Size(680,550),MinimumSize=new Size(500,380),StartPosition=FormStartPosition.CenterParent,Font=Ui.Font(9.5f),Padding=new Padding(20),BackColor=Ui.Surface};
  var content=Ui.TextBox(true);content.Font=Ui.Font(12);content.Text=Lines(text);content.ReadOnly=true;content.Dock=DockStyle.Fill;
  var close=Ui.Button("Ho capito",160,dialog.Close,true);close.Dock=DockStyle.Bottom;close.Height=42;dialog.Controls.Add(content);dialog.Controls.Add(close);
  // Close acts as both accept and cancel, so Enter and Escape both dismiss the dialog. Selecting
  // 0,0 on Shown clears any selection in the text.
  dialog.AcceptButton=close;dialog.CancelButton=close;Ui.ApplyTheme(dialog);dialog.Shown+=(_,_)=>{content.Select(0,0);close.Focus();};dialog.ShowDialog(owner);
 }
}
