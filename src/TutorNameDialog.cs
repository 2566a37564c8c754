/*
 * Asks for a new variable name in a small modal dialog prefilled with the current name, and
 * returns the trimmed name, or null if the dialog closes without confirming.
 */
using System.Drawing;
using System.Windows.Forms;
namespace Drasaza;
internal static class TutorNameDialog {
 internal static string Ask(IWin32Window owner,string current){
  using Form dialog=new Form{Text="Nuovo nome della variabile",Size=new Size(540,250),MinimumSize=new Size(500,240),StartPosition=FormStartPosition.CenterParent,Font=Ui.Font(9.5f),Padding=new Padding(18),BackColor=Ui.Surface,MinimizeBox=false,MaximizeBox=false};
  var description=Ui.Label("Scegli un nome per "+current+". Lettera o _ iniziale; poi lettere, cifre o _. Il valore conservato non cambia.",11,Ui.Muted);
  description.Dock=DockStyle.Top;description.Height=65;
  var input=Ui.TextBox(false);input.Name="TutorNewVariableName";input.Text=current;input.MaxLength=64;input.Dock=DockStyle.Top;input.Height=30;
  // The trimmed text is checked by ExpressionLanguage.Identifier. An invalid entry keeps the
  // dialog open, replaces the description with a hint and refocuses the box, so only a valid name
  // reaches the OK result.
  var ok=Ui.Button("Rinomina",180,()=>{if(ExpressionLanguage.Identifier(input.Text.Trim()))dialog.DialogResult=DialogResult.OK;else{description.Text="Il nome non è valido. Evita spazi, trattini, cifre iniziali e parole riservate come vero, falso, and, or, not.";input.Focus();}},true);ok.Dock=DockStyle.Bottom;ok.Height=40;
  // Selecting all on Shown lets typing replace the prefilled name at once.
  dialog.Controls.Add(input);dialog.Controls.Add(description);dialog.Controls.Add(ok);dialog.AcceptButton=ok;Ui.ApplyTheme(dialog);dialog.Shown+=(_,_)=>{input.Focus();input.SelectAll();};return dialog.ShowDialog(owner)==DialogResult.OK?input.Text.Trim():null;
 }
}
