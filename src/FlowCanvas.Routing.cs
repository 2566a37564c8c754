/*
 * Paints a flow diagram's edges, ports, branch labels, connection preview, connection hint and
 * empty state, computes orthogonal edge routes, and handles mouse presses. RouteEdge builds a
 * polyline from the source's output point to just above the target's top centre. OutsideCorridorX
 * pushes vertical corridors clear of nodes in the vertical span, using a binary search that
 * assumes _nodesByTop is in ascending Top order. CleanPoints drops duplicate and redundant
 * straight-run points, RoundedRoute turns the points into a path with rounded corners, and
 * DrawEdge strokes that path and adds an arrow at the tip. OnMouseDown routes a left press to
 * rewiring, connecting, port connection, node drag or marquee, tried in that order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace Drasaza {
public partial class FlowCanvas : Control {
/// <summary>
/// reveal fades and grows the port together, and nothing is drawn at 0.01 or below. At scale 1 and
/// reveal 1 the radius is 8, while reveal 0.5 gives 7.2 with alpha 127. Scale is clamped at 0.85,
/// so zooming out never enlarges the port beyond about 9.4.
/// </summary>
void DrawPort(Graphics graphics, PointF point, Color color, string label, int direction, float scale, float reveal=1) {
if(reveal<=0.01f) return;
var alpha=(int)(255*Math.Min(1,reveal));
color=Color.FromArgb(alpha,color);
var outerRadius=8f/Math.Max(0.85f,scale)*(.8f+.2f*reveal);
using(Brush fill=new SolidBrush(Color.FromArgb(alpha,Dark?Ui.Surface:Color.White))) graphics.FillEllipse(fill,point.X-outerRadius,point.Y-outerRadius,outerRadius*2,outerRadius*2);
using(Pen outline=new Pen(color,1.6f/Math.Max(.75f,scale))) {
graphics.DrawEllipse(outline,point.X-outerRadius,point.Y-outerRadius,outerRadius*2,outerRadius*2);
graphics.DrawLine(outline,point.X-3,point.Y,point.X+3,point.Y);
graphics.DrawLine(outline,point.X,point.Y-3,point.X,point.Y+3);
}
if(!String.IsNullOrEmpty(label)) {
// Labels of two characters or fewer get a fixed 26 width. Longer ones are measured, padded by 12
// and clamped to 26..180. A negative direction puts the label left of the port with an 11px gap.
var labelWidth=label.Length<=2?26:Math.Min(180f,Math.Max(26,graphics.MeasureString(label,_smallBoldFont).Width+12));
var labelRect=new RectangleF(direction<0?point.X-labelWidth-11:point.X+12,point.Y-8f,labelWidth,16f);
using(Brush background=new SolidBrush(Paper)) graphics.FillRectangle(background,labelRect);
DrawCenteredText(graphics,label,_smallBoldFont,color,labelRect);
}
}
/// <summary>
/// Colour precedence is history blue, then the accent for a selection that is not being edited,
/// then the branch colour. Width follows the same order. At scale 0.5 a plain edge clamps to 0.7,
/// so 1.8/0.7 gives about 2.57.
/// </summary>
void DrawEdge(Graphics graphics, FlowEdge edge, List<PointF> points, GraphicsPath path, RectangleF visible, bool interactive, float scale) {
var selected=interactive&&edge.Id==_selectedEdgeId;
var editing=interactive&&edge.Id==_currentEdgeId;
var source=FindNode(edge.From);
var historical=interactive&&flowHistory.Contains(edge.Id);
var edgeColor=historical?Ui.Blue:selected&&!editing?Accent:BranchColor(source,edge.Branch);
var width=historical?3.6f/Math.Max(.6f,scale):(editing?2.8f:selected?2.6f:1.8f)/Math.Max(.7f,scale);
// The faint halo is drawn before the main stroke, so the stroke stays on top of it.
if(selected || editing)
using(Pen halo=new Pen(Color.FromArgb(28,Accent),width+7f/Math.Max(scale,.7f))) graphics.DrawPath(halo,path);
using(var pen=new Pen(edgeColor,width)) {
pen.StartCap=LineCap.Round; pen.EndCap=LineCap.Round;
graphics.DrawPath(pen,path);
}
// The arrow uses the last segment for its direction and is skipped when a 24x24 box around the tip
// misses the visible area.
if(points.Count>=2) {
var tip=points[points.Count-1];
if(visible.IntersectsWith(new RectangleF(tip.X-12,tip.Y-12,24,24))) DrawArrow(graphics,points[points.Count-2],tip,edgeColor,8f/Math.Max(scale,.8f));
}
if(edge.Branch=="true"||edge.Branch=="false") DrawBranchLabel(graphics,points,source,edge.Branch,visible);
}
/// <summary>
/// A label longer than two characters pads to 22+4 per character, clamped to 36..120, so a
/// 5-character label gives 42. Missing sources and non-branch edges get 36.
/// </summary>
static float BranchLabelPadding(FlowNode source, string branch) {
if(source==null||(branch!="true"&&branch!="false")) return 36;
var label=source.GetBranchLabel(branch);
return label.Length>2?Math.Min(120,Math.Max(36,22+label.Length*4)):36;
}
public static float GetBranchLabelWidth(string text) {
// Null, empty or labels of two characters or fewer give 30. A 5-character label gives 5*7+16=51,
// and 30 characters clamp to 180.
return String.IsNullOrEmpty(text) || text.Length <= 2 ? 30 : Math.Min(180, Math.Max(30, text.Length * 7 + 16));
}

static float NodePaintPadding(FlowNode node) {
// Decisions with any branch label longer than two characters reserve 200, and everything else
// reserves 42.
return node.Kind == NodeKind.Decision &&
((node.TrueLabel != null && node.TrueLabel.Length > 2)||
(node.FalseLabel != null && node.FalseLabel.Length > 2)) ? 200 : 42;
}
/// <summary>
/// Falls back to the single-argument overload when there is no source, the edge is not a true/false
/// branch, the stored colour is empty, or GetBranchColor does not return "#" plus six hex digits.
/// For example, "#102030" yields an opaque colour with R=0x10, G=0x20 and B=0x30.
/// </summary>
Color BranchColor(FlowNode source, string branch) {
if(source==null||(branch!="true"&&branch!="false")) return BranchColor(branch);
var color=branch=="true"?source.TrueColor:source.FalseColor;
if(String.IsNullOrEmpty(color)) return BranchColor(branch);
var value=source.GetBranchColor(branch);
int parsed;
return value!=null&&value.Length==7&&value[0]=='#'&&Int32.TryParse(value.Substring(1),NumberStyles.HexNumber,CultureInfo.InvariantCulture,out parsed)?Color.FromArgb((parsed>>16)&0xFF,(parsed>>8)&0xFF,parsed&0xFF):BranchColor(branch);
}
Color BranchLabelColor(FlowNode source, string branch) {
var color=source==null?null:(branch=="true"?source.TrueColor:source.FalseColor);
// Without a custom colour, "true" is Green and any other branch is Rose.
return !String.IsNullOrEmpty(color)?BranchColor(source,branch):(branch=="true"?Green:Rose);
}

/// <summary>
/// The label sits on the first segment at 55% of its length, capped at 35. It is nudged 14 up on
/// mostly horizontal segments and 17 right otherwise, and equal dx and dy count as vertical. A
/// horizontal first segment 100 long puts it 35 along and 14 above.
/// </summary>
void DrawBranchLabel(Graphics graphics, IList<PointF> points, FlowNode source, string branch, RectangleF visible) {
if(points.Count<2) return;
var start=points[0]; var end=points[1];
var dx=end.X-start.X; var dy=end.Y-start.Y;
var length=(float)Math.Sqrt(dx*dx+dy*dy);
if(length<.1f) return;
var distance=Math.Min(length*0.55f,35f);
var anchor=new PointF(start.X+(dx/length)*distance,start.Y+(dy/length)*distance);
if(Math.Abs(dx)>Math.Abs(dy)) anchor.Y-=14; else anchor.X+=17;
var labelText=source==null?(branch=="true"?"Sì":"No"):source.GetBranchLabel(branch);
var width=GetBranchLabelWidth(labelText);
var labelRect=new RectangleF(anchor.X-width/2f,anchor.Y-10f,width,20f);
var paintBounds=labelRect; paintBounds.Inflate(1,1);
// Skips painting when the label, grown by one pixel, lies outside the visible area.
if(!visible.IntersectsWith(paintBounds)) return;
using(var labelPath=RoundedRectangle(labelRect,7f))
using(Brush labelBackground=new SolidBrush(Dark?Ui.Raised:Color.FromArgb(253,254,255))) {
graphics.FillPath(labelBackground,labelPath);
}
DrawCenteredText(graphics,labelText,_smallBoldFont,BranchLabelColor(source,branch),labelRect);
}
/// <summary>
/// Builds a triangle from the unit direction: the wings sit size back from the tip and 0.48*size to
/// each side. With previous (0,50), tip (100,50) and size 8, the wings are (92,53.84) and
/// (92,46.16).
/// </summary>
static void DrawArrow(Graphics graphics, PointF previous, PointF tip, Color color, float size) {
var dx=tip.X-previous.X; var dy=tip.Y-previous.Y;
var length=(float)Math.Sqrt(dx*dx+dy*dy);
if(length<.1f) return;
dx/=length; dy/=length;
var wingA=new PointF(tip.X-dx*size-dy*size*.48f,tip.Y-dy*size+dx*size*.48f);
var wingB=new PointF(tip.X-dx*size+dy*size*.48f,tip.Y-dy*size-dx*size*.48f);
using(Brush brush=new SolidBrush(color)) graphics.FillPolygon(brush,new[]{tip,wingA,wingB});
}
/// <summary>
/// Over a valid non-Start target, the preview uses the real route and outlines the target inflated
/// by 4. Otherwise it draws a stub: a 30px sideways lead from a decision (left for true), or 24
/// down for other nodes, then horizontal to the mouse X, then to the mouse.
/// </summary>
void DrawConnectionPreview(Graphics graphics) {
var source=FindNode(_connectSourceId); if(source==null) return;
var target=HitNode(ClientToWorld(_lastMouse));
List<PointF> points;
if(target!=null&&target.Kind!=NodeKind.Start)
points=RouteEdge(source,target,_connectBranch);
else {
var start=OutputPoint(source,_connectBranch);
points=new List<PointF>{start};
if(source.Kind==NodeKind.Decision) points.Add(new PointF(start.X+(_connectBranch=="true"?-30:30),start.Y));
else points.Add(new PointF(start.X,start.Y+24));
points.Add(new PointF(ClientToWorld(_lastMouse).X,points[points.Count-1].Y)); points.Add(ClientToWorld(_lastMouse)); points=CleanPoints(points);
}
using(var path=RoundedRoute(points,10))
using(var pen=new Pen(Accent,2f/Math.Max(.75f,_zoom))) { pen.DashPattern=new[]{4f,3f}; pen.StartCap=LineCap.Round; pen.EndCap=LineCap.Round; graphics.DrawPath(pen,path); }
// The preview arrow keeps a fixed size 8 rather than scaling with zoom.
if(points.Count>1) DrawArrow(graphics,points[points.Count-2],points[points.Count-1],Accent,8);
if(target!=null&&target.Kind!=NodeKind.Start) {
var bounds=DisplayBounds(target); bounds.Inflate(4,4);
using(var targetPath=NodeShape(target.Kind,bounds))
using(var highlight=new Pen(Color.FromArgb(130,Accent),2f/Math.Max(.75f,_zoom))) graphics.DrawPath(highlight,targetPath);
}
}
/// <summary>
/// The panel is the text width plus 82, capped at the client width minus 32. It is skipped below
/// 100, so narrow controls show no hint. The right 64px of the panel are kept free for the Esc
/// badge.
/// </summary>
void DrawConnectionHint(Graphics graphics) {
var labelText=ConnectionHint();
var textSize=graphics.MeasureString(labelText,_smallBoldFont);
var available=Math.Min(ClientSize.Width-32f,textSize.Width+82);
if(available<100) return;
var panel=new RectangleF((ClientSize.Width-available)/2,18,available,40); var shadow=panel; shadow.Offset(0,3);
using(var shadowPath=RoundedRectangle(shadow,12)) using(Brush shadowBrush=new SolidBrush(Color.FromArgb(20,29,42,64))) graphics.FillPath(shadowBrush,shadowPath);
using(var panelPath=RoundedRectangle(panel,12)) using(Brush panelBrush=new SolidBrush(Color.FromArgb(35,49,73))) graphics.FillPath(panelBrush,panelPath);
DrawCenteredText(graphics,labelText,_smallBoldFont,Color.White,new RectangleF(panel.Left+10,panel.Top+2,panel.Width-64,36));
var key=new RectangleF(panel.Right-48,panel.Top+10,35,21);
using(var keyPath=RoundedRectangle(key,5)) using(Brush keyBrush=new SolidBrush(Color.FromArgb(67,82,108))) graphics.FillPath(keyBrush,keyPath);
DrawCenteredText(graphics,"Esc",_smallFont,Color.FromArgb(229,236,246),key);
}
void DrawEmptyState(Graphics graphics) {
// The pictogram centre sits 44 above the client centre. The text widths are floored at 10 so the
// rectangles stay positive on tiny controls.
float centerX=ClientSize.Width/2f,centerY=ClientSize.Height/2f-44;
using(var line=new Pen(Dark?Ui.Line:Color.FromArgb(197,210,233),2)) { graphics.DrawLine(line,centerX,centerY-38,centerX,centerY-15); graphics.DrawLine(line,centerX,centerY+34,centerX,centerY+58); }
using(var top=RoundedRectangle(new RectangleF(centerX-44,centerY-72,88,35),17)) using(Brush brush=new SolidBrush(Dark?Ui.Raised:Color.FromArgb(233,239,252))) graphics.FillPath(brush,top);
using(var node=RoundedRectangle(new RectangleF(centerX-68,centerY-15,136,49),10)) using(Brush nodeBrush=new SolidBrush(Dark?Ui.Surface:Color.White)) using(var edge=new Pen(Dark?Ui.Line:Color.FromArgb(192,208,238),1.4f)) {
graphics.FillPath(nodeBrush,node); graphics.DrawPath(edge,node);
}
using(Brush lines=new SolidBrush(Color.FromArgb(179,199,234))) { graphics.FillRectangle(lines,centerX-34,centerY+1,68,3); graphics.FillRectangle(lines,centerX-23,centerY+12,46,3); }
using(Brush bottom=new SolidBrush(Color.FromArgb(179,199,234))) graphics.FillEllipse(bottom,centerX-5,centerY+57,10,10);
DrawCenteredText(graphics,"Disegna il tuo ragionamento",_emptyTitleFont,Ink,new RectangleF(20,centerY+88,Math.Max(10,ClientSize.Width-40),42));
DrawCenteredText(graphics,"Aggiungi il primo blocco dal pannello a sinistra.",_bodyFont,Muted,new RectangleF(20,centerY+136,Math.Max(10,ClientSize.Width-40),28));
}
/// <summary>
/// The end point is 2px above the target's top centre. There are four cases: self-loop, decision
/// source, target at least 34 below, or going around through a side corridor.
/// </summary>
List<PointF> RouteEdge(FlowNode source, FlowNode target, string branch) {
var sourceBounds=DisplayBounds(source); var targetBounds=DisplayBounds(target);
var start=OutputPoint(source,branch); var end=new PointF(targetBounds.X+targetBounds.Width/2,targetBounds.Top-2);
var points=new List<PointF>{start}; bool decision=source.Kind==NodeKind.Decision;
// A self-loop from a decision's true branch goes round the left side; all other self-loops go
// round the right. A non-decision first drops 32 below its bottom. Every loop crosses 32 above the
// node before coming down to the end.
if(source.Id==target.Id) {
var rightX=sourceBounds.Right+58;
if(decision && branch=="true") { var leftX=sourceBounds.Left-58; points.Add(new PointF(leftX,start.Y)); points.Add(new PointF(leftX,sourceBounds.Top-32)); }
else { if(!decision) points.Add(new PointF(start.X,sourceBounds.Bottom+32)); points.Add(new PointF(rightX,points[points.Count-1].Y)); points.Add(new PointF(rightX,sourceBounds.Top-32)); }
points.Add(new PointF(end.X,sourceBounds.Top-32)); points.Add(end); return CleanPoints(points);
}
bool goesRight; float corridor, targetTop; bool targetAbove;
if(decision) {
// The true branch heads left (-1) and the false branch heads right. If the target lies more than
// 26 beyond that side and its top is over 28 below start, an L-shape is enough.
var direction=branch=="true"?-1:1;
var nearSide=direction<0?end.X<sourceBounds.Left-26:end.X>sourceBounds.Right+26;
if(nearSide && targetBounds.Top>start.Y+28) { points.Add(new PointF(end.X,start.Y)); points.Add(end); }
else {
// Otherwise the corridor runs 42 past the outer edge of both nodes. It is pushed outside other
// nodes only when the target's top is less than 24 below the source's bottom.
corridor=direction<0?Math.Min(sourceBounds.Left,targetBounds.Left)-42:Math.Max(sourceBounds.Right,targetBounds.Right)+42;
if(targetBounds.Top<sourceBounds.Bottom+24) corridor=OutsideCorridorX(sourceBounds,targetBounds,direction,corridor);
targetTop=targetBounds.Top-32; points.Add(new PointF(corridor,start.Y)); points.Add(new PointF(corridor,targetTop)); points.Add(new PointF(end.X,targetTop)); points.Add(end);
}
} else if(targetBounds.Top>=sourceBounds.Bottom+34) {
// The route takes a Z-shape through the midpoint lane. A source bottom at 100 and a target top at
// 200 give a lane at 150.
var lane=sourceBounds.Bottom+(targetBounds.Top-sourceBounds.Bottom)/2; points.Add(new PointF(start.X,lane)); points.Add(new PointF(end.X,lane)); points.Add(end);
} else {
targetAbove=targetBounds.Top<sourceBounds.Top;
// For a target above, the route goes right only when start is right of end. Otherwise it goes
// right unless end is more than 20 left of start.
goesRight=targetAbove?start.X>end.X:end.X>=start.X-20;
corridor=goesRight?Math.Max(sourceBounds.Right,targetBounds.Right)+52:Math.Min(sourceBounds.Left,targetBounds.Left)-52;
corridor=OutsideCorridorX(sourceBounds,targetBounds,goesRight?1:-1,corridor);
// The route leaves 30 below the source, runs out to the corridor 52 beyond both nodes, climbs to
// 32 above the target, then comes in over its centre.
var leavingY=sourceBounds.Bottom+30;
var arrivingY=targetBounds.Top-32;
points.Add(new PointF(start.X,leavingY)); points.Add(new PointF(corridor,leavingY)); points.Add(new PointF(corridor,arrivingY)); points.Add(new PointF(end.X,arrivingY)); points.Add(end);
}
return CleanPoints(points);
}
/// <summary>
/// The band spans from 32 above the higher top to 32 below the lower bottom. The binary search
/// finds the first node whose Top is at least the band top minus 136. The scan then stops at the
/// first node starting below the band.
/// </summary>
float OutsideCorridorX(RectangleF source, RectangleF target, int direction, float initial) {
if(_diagram==null) return initial;
float top=Math.Min(source.Top,target.Top)-32,bottom=Math.Max(source.Bottom,target.Bottom)+32,corridor=initial;
int lo=0,hi=_nodesByTop.Length;
while(lo<hi)
{
int mid=lo+(hi-lo)/2;
if(_nodesByTop[mid].Bounds.Top<top-136)lo=mid+1;
else hi=mid;
}
for(int index=lo;index<_nodesByTop.Length;index++)
{
var bounds=_nodesByTop[index].Bounds;
if(bounds.Top>bottom)break;
if(bounds.Bottom<top||bounds.Top>bottom)continue;
// The corridor only ever moves outward, to 42 past each overlapping node. With direction 1,
// initial 300 and a node Right of 320, the result is 362.
if(direction<0) corridor=Math.Min(corridor,bounds.Left-42);
else corridor=Math.Max(corridor,bounds.Right+42);
}
return corridor;
}
PointF OutputPoint(FlowNode node, string branch) {
var bounds=DisplayBounds(node);
// A decision's false branch exits at the right middle; any other branch, including null, exits at
// the left middle. Other node kinds exit at bottom centre.
if(node.Kind==NodeKind.Decision) return new PointF(branch=="false"?bounds.Right:bounds.Left,bounds.Y+bounds.Height/2);
return new PointF(bounds.X+bounds.Width/2,bounds.Bottom);
}
static List<PointF> CleanPoints(IEnumerable<PointF> source) {
var result=new List<PointF>();
foreach(var point in source) {
// Points within 0.1 of the last kept point are dropped.
if(result.Count>0&&Distance(result[result.Count-1],point)<.1f) continue;
if(result.Count>1) {
var a=result[result.Count - 2];
var b=result[result.Count - 1];
// A middle point on an axis-aligned run that keeps going the same way is removed, so
// (0,0),(0,10),(0,20) becomes (0,0),(0,20). Reversals fail the product test and are kept, as are
// diagonal collinear points.
var previousVertical=Math.Abs(a.X-b.X)<0.1f &&
Math.Abs(b.X-point.X)<0.1f && (b.Y-a.Y)*(point.Y-b.Y)>=0;
var previousHorizontal=Math.Abs(a.Y-b.Y)<0.1f &&
Math.Abs(b.Y-point.Y)<0.1f && (b.X-a.X)*(point.X-b.X)>=0;
if(previousVertical||previousHorizontal)result.RemoveAt(result.Count-1);
}
result.Add(point);
}
return result;
}
static GraphicsPath RoundedRoute(IList<PointF> points, float radius) {
var path=new GraphicsPath();
if(points.Count<2) return path;
var cursor=points[0];
for(int index=1;index<points.Count-1;index++) {
var previous=points[index-1]; var corner=points[index]; var next=points[index+1];
var beforeLength=Distance(previous,corner); var afterLength=Distance(corner,next);
if(beforeLength<.1f||afterLength<.1f) continue;
// The corner cut is the radius limited to half of each neighbouring segment, so radius 10 with
// segments 8 and 50 cuts 4. A corner with a zero-length neighbour is not rounded; the next line
// runs straight from the cursor.
var cut=Math.Min(radius,Math.Min(beforeLength/2,afterLength/2));
var entry=new PointF(corner.X+(previous.X-corner.X)/beforeLength*cut,corner.Y+(previous.Y-corner.Y)/beforeLength*cut);
var exit=new PointF(corner.X+(next.X-corner.X)/afterLength*cut,corner.Y+(next.Y-corner.Y)/afterLength*cut);
path.AddLine(cursor,entry);
// Both Bezier control points sit on the corner, giving a tight curve from entry to exit.
path.AddBezier(entry,corner,corner,exit);
cursor=exit;
}
path.AddLine(cursor,points[points.Count-1]);
return path;
}
static GraphicsPath RoundedRectangle(RectangleF bounds, float radius) {
var path=new GraphicsPath();
// The diameter is twice the radius, clamped to the shorter side and to at least 0.1. A 20x16
// rectangle with radius 12 gets diameter 16.
float diameter=Math.Max(.1f,Math.Min(radius*2,Math.Min(bounds.Width,bounds.Height)));
path.AddArc(bounds.Left,bounds.Top,diameter,diameter,180,90);
path.AddArc(bounds.Right-diameter,bounds.Top,diameter,diameter,270,90);
path.AddArc(bounds.Right-diameter,bounds.Bottom-diameter,diameter,diameter,0,90);
path.AddArc(bounds.Left,bounds.Bottom-diameter,diameter,diameter,90,90); path.CloseFigure();
return path;
}
/// <summary>
/// Only forwards subscriptions to the readOnlyNodeTapped field, so handlers added here are stored
/// with any added to it directly.
/// </summary>
internal event Action<string> ReadOnlyNodeTapped { add { readOnlyNodeTapped += value; } remove { readOnlyNodeTapped -= value; } }
protected override void OnMouseDown(MouseEventArgs e) {
base.OnMouseDown(e);
// In view-only mode, a left press only records the location and the node id under it for a later
// tap check. Middle presses fall through, so panning still works.
if(ViewOnly && e.Button!=MouseButtons.Middle) {
if(e.Button==MouseButtons.Left) { _mouseDown=e.Location; var downNode=HitNode(ClientToWorld(e.Location)); readOnlyDownNode=downNode==null?null:downNode.Id; }
return;
}
// Any press cancels the settle, arrange-camera and landing state before focusing. Nothing else
// happens while a pointer gesture is active.
settleFrom=null;arrangeCamera=false;landingId=null;
Focus();
if(IsPointerGestureActive) return;
_lastMouse=e.Location; _mouseDown=e.Location;
pointerDownAt=manipulationClock.ElapsedMilliseconds;
if(e.Button==MouseButtons.Middle) { RememberGestureSelection(); _panning=true; _panMoved=false; _panOriginX=_panX; _panOriginY=_panY; Capture=true; Cursor=Cursors.SizeAll; return; }
if(e.Button==MouseButtons.Right) return;
if(e.Button!=MouseButtons.Left) return;
if(TryBeginRewire(e)) return;
var world=ClientToWorld(e.Location);
var node=HitNode(world);
if(IsConnecting) {
var sourceNode=FindNode(_connectSourceId);
BeginConnectionPointer(world,HitPort(sourceNode,world)!=null,node==null);
return;
}
// Ports are tested before node bodies, so a press on a port starts a connection rather than a
// drag.
var portNode=PortNodeAt(world); var port=HitPort(portNode,world);
if(port!=null) { BeginConnect(portNode.Id,port); BeginConnectionPointer(world,true,false); return; }
RememberGestureSelection();
bool multi=(GetInteractionModifiers()&(Keys.Shift|Keys.Control))!=0;
if(node!=null) {
if(multi) {
// A Control-press on an already selected node keeps it selected and only stores its id in
// _toggleOffOnClickId.
if((GetInteractionModifiers()&Keys.Control)!=0 && _selectedNodeIds.Contains(node.Id)) _toggleOffOnClickId=node.Id;
SetSelection(_selectedNodeIds.Concat(new[]{node.Id}),null);
}
else if(!_selectedNodeIds.Contains(node.Id)) SetSelection(new[]{node.Id},null);
else if(_selectedNodeIds.Count>1) _collapseOnClickId=node.Id;
_dragNode=node; _dragNodeOrigin=new PointF(node.X,node.Y);
// Origins are captured for every selected node before any movement. _dragging stays false until
// movement occurs, and ArmSticker runs only for a single, unmodified selection.
_dragOrigins=SelectedNodes().ToDictionary(n=>n.Id,n=>new PointF(n.X,n.Y));
_dragWorldOrigin=world; _dragging=_dragMoved=false;
CaptureInsertRoutes();
if(!multi && _selectedNodeIds.Count==1) ArmSticker();
Capture=true; Cursor=Cursors.SizeAll; return;
}
var edge=HitEdge(world);
// On empty space, an unmodified press replaces the selection with the edge under the pointer, or
// clears it. A modified press keeps the selection and makes the marquee additive.
if(!multi) SetSelection(Enumerable.Empty<string>(), edge==null?null:edge.Id);
_marquee=true; _marqueeMoved=false; _marqueeAdditive=multi; _marqueeOrigin=_marqueeCurrent=world; Capture=true; Cursor=Cursors.Cross;
}
}
}
