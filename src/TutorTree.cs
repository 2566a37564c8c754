/*
 * Paints each tree node's text itself, filling the row out to the right edge so a selected node
 * shows a full-width tint.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace Drasaza;
/// <summary>
/// The row width is the client width minus the node's left edge and 6, never below 1. CreateParams
/// adds window style bit 0x8000.
/// </summary>
internal sealed class TutorTree:TreeView{internal TutorTree(){DrawMode=TreeViewDrawMode.OwnerDrawText;ShowNodeToolTips=true;BackColor=Ui.Paper;ForeColor=Ui.Ink;DrawNode+=(_,e)=>{bool selected=(e.State&TreeNodeStates.Selected)!=0;var row=new Rectangle(e.Bounds.Left,e.Bounds.Top,Math.Max(1,ClientSize.Width-e.Bounds.Left-6),ItemHeight);using(var brush=new SolidBrush(selected?Ui.Tint:Ui.Paper))e.Graphics.FillRectangle(brush,row);TextRenderer.DrawText(e.Graphics,e.Node.Text,Font,row,Ui.Ink,TextFormatFlags.VerticalCenter|TextFormatFlags.SingleLine|TextFormatFlags.EndEllipsis|TextFormatFlags.NoPrefix);};}protected override CreateParams CreateParams{get{var parameters=base.CreateParams;parameters.Style|=0x8000;return parameters;}}}
