/*
 * Draws a tab strip itself, with centred captions and a blue underline that slides between tabs. A
 * MotionValue holds the underline position as a fractional tab index. Selecting a tab sets its
 * target, and OnPaint interpolates between the two neighbouring tab rectangles on each repaint.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace Drasaza;
internal sealed class TutorTabs:TabControl{readonly MotionValue position;internal TutorTabs(){position=new MotionValue(this,0);SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);DrawMode=TabDrawMode.OwnerDrawFixed;SizeMode=TabSizeMode.Fixed;ItemSize=new Size(150,38);Padding=new Point(12,6);}
 /// <summary>
 /// Message 0x14 is handled by clearing the passed device context to the surface colour and
 /// returning 1, without calling the base handler.
 /// </summary>
 protected override void WndProc(ref Message m){if(m.Msg==0x14){using var graphics=Graphics.FromHdc(m.WParam);graphics.Clear(Ui.Surface);m.Result=new IntPtr(1);return;}base.WndProc(ref m);}
 protected override void OnPaint(PaintEventArgs e){
  e.Graphics.Clear(Ui.Surface);
  for(int i=0;i<TabCount;i++)OnDrawItem(new DrawItemEventArgs(e.Graphics,Font,GetTabRect(i),i,i==SelectedIndex?DrawItemState.Selected:DrawItemState.None));
  // Example: a value of 1.25 stays within range and gives from 1, to 2 and p 0.25. The bar then
  // starts a quarter of the way from tab 1's left edge to tab 2's, inset 10 on each side. At the
  // last tab, from and to coincide and the bar stays put.
  if(TabCount>0){float raw=Math.Max(0,Math.Min(TabCount-1,position.Value));int from=(int)raw,to=Math.Min(TabCount-1,from+1);float p=raw-from;Rectangle a=GetTabRect(from),b=GetTabRect(to);using var brush=new SolidBrush(Ui.Blue);e.Graphics.FillRectangle(brush,a.Left+(b.Left-a.Left)*p+10,a.Bottom-3,a.Width-20,3);}using var pen=new Pen(Ui.Line);e.Graphics.DrawLine(pen,0,DisplayRectangle.Top-1,Width,DisplayRectangle.Top-1);
 }
 protected override void OnSelecting(TabControlCancelEventArgs e){FlowTransitions.Change(this,false);base.OnSelecting(e);}
 /// <summary>
 /// The null check covers calls that arrive before the constructor body assigns position. Math.Max
 /// keeps the target at 0 when SelectedIndex is -1.
 /// </summary>
 protected override void OnSelectedIndexChanged(EventArgs e){base.OnSelectedIndexChanged(e);if(position!=null)position.Set(Math.Max(0,SelectedIndex),170);Invalidate();}
 protected override void OnDrawItem(DrawItemEventArgs e){
  bool selected=e.Index==SelectedIndex;using(var brush=new SolidBrush(Ui.Surface))e.Graphics.FillRectangle(brush,e.Bounds);using var font=Ui.Font(10,selected?FontStyle.Bold:FontStyle.Regular);TextRenderer.DrawText(e.Graphics,TabPages[e.Index].Text,font,e.Bounds,selected?Ui.Blue:Ui.Muted,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.NoPrefix);
  // The rounded focus outline, inset 5 pixels, appears only on the selected tab and only while the
  // control has focus.
  if(Focused&&selected){using var path=Ui.Rounded(Rectangle.Inflate(e.Bounds,-5,-5),6);using var pen=new Pen(Ui.Blue);e.Graphics.DrawPath(pen,path);}
 }
}
