/*
 * Presents a flow diagram and animates its changes: node sizes ease toward their measured size,
 * cut blocks fade out as a snapshot, pasted blocks slide in, and a flow animation reports its
 * progress. Copy builds a sub-diagram of the selected nodes and the edges between them, clones it,
 * passes it to an optional hook, validates it and writes it to the clipboard. Cut does the same,
 * then deletes the selection behind a fading snapshot. Paste reads and clones the clipboard
 * diagram, checks the node and edge limits, finds a free spot, gives every node and edge a fresh
 * id, then adds them between the change events. Timed effects read manipulationClock, start
 * manipulationTimer, and each has a Tick method that reports whether it still needs frames.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Drasaza {
    public partial class FlowCanvas : Control {
        private const int HoldGrace = 800, HoldDuration = 600;
        private const int SettleDuration = 360;
        /// <summary>
        /// Runs on the cloned copy before validation. If it leaves no nodes, CopySelection writes
        /// nothing and returns false.
        /// </summary>
        internal Action<Diagram> PrepareClipboardSnapshot;
        private ToolStripMenuItem _menuCopy, _menuCut, _menuPaste;
        /// <summary>
        /// Client-pixel snapshot of cut blocks, painted over the canvas while it fades.
        /// clipboardFlightBounds is where it was captured and clipboardFlightAt is its start time
        /// on manipulationClock.
        /// </summary>
        private Bitmap clipboardFlight;
        private Rectangle clipboardFlightBounds;
        private long clipboardFlightAt;
        private PointF[] flowPoints;
        private GraphicsPath flowPath;
        private string flowEdge;
        private bool flowAnimating;
        private string rewireEdge;
        private bool rewireMoved;
        private Point rewireOrigin;
        private bool bypassExited;
        private InsertRoute insertHover;
        private float insertStrength, insertDistance;
        private bool insertReady;
        private Timer manipulationTimer, holdDelay;
        private float holdFill;
        private float lift;
        private bool stickerDetached, stickerAmbiguous, stickerDetachNone;
        private string landingId;
        private long landingAt;
        private float landingLift, landingPulse;
        private bool landingPeeled;
        private bool paletteChooseIo;
        private FlowNode paletteNode;
        private Diagram insertionDocument;
        private float paletteReveal;
        private long paletteStart;
        private bool arrangeCamera;
        private float arrangeFromX, arrangeFromY, arrangeFromZoom;
        private float arrangeToX, arrangeToY, arrangeToZoom;
        private Dictionary<string, PointF> pendingDropPositions;
        private string pendingDropId;
        private bool pendingDropDetached;
        private Dictionary<string, PointF> settleFrom;
        private bool holdHintReported;
        private Bitmap trashFlight;
        private PointF trashFrom;
        private long trashRevealAt;
        private float trashReveal, trashRevealFrom, trashRevealTo;
        private bool trashHovered;
        private float trashHoverAmount, trashHoverFrom;
        private long trashHoverAt;
        private bool _exportRendering;
        private Diagram _diagram;
        private string _selectedEdgeId, _currentNodeId, _currentEdgeId, _hoverNodeId;
        private string _connectSourceId, _connectBranch;
        private Point _lastMouse, _mouseDown;
        private PointF _dragNodeOrigin, _dragWorldOrigin;
        private FlowNode _dragNode;
        private Dictionary<string, PointF> _dragOrigins;
        private HashSet<string> _selectionBeforeGesture;
        private string _edgeBeforeGesture;
        private string _collapseOnClickId, _toggleOffOnClickId;
        private bool _dragging, _dragMoved;
        private bool _marquee, _marqueeMoved, _marqueeAdditive;
        private PointF _marqueeOrigin, _marqueeCurrent;
        private bool _panning, _panMoved;
        private bool _connectionPointerActive, _connectionPointerFromPort;
        private bool _connectionPointerFromBlank;
        private bool _pickerAutoPlace;
        private PointF _connectionPointerOrigin;
        private float _panOriginX, _panOriginY;
        private readonly ToolTip _toolTip;
        private readonly Timer _pulseTimer;
        private ContextMenuStrip _menu;
        private bool _menuQueued;
        private Point _menuLocation;
        private ToolStripMenuItem _menuEdit, _menuNext, _menuTrue, _menuFalse;
        private ToolStripMenuItem _menuDuplicate, _menuDelete, _menuCancel;
        private ToolStripMenuItem _menuAdd, _menuSelectAll;
        private ToolStripSeparator _menuConnectionSeparator, _menuEditSeparator, _menuSelectionSeparator;
        private BlockPicker _blockPicker;
        private Diagram _pickerDocument;
        private string _pickerSourceId, _pickerBranch;
        private PointF _pickerCenter;
        private bool _pickerQueued;
        private int _pickerGeneration;
        private Diagram _sceneDocument;
        private RectangleF _contentBounds;
        private Bitmap _gridTile;
        private TextureBrush _gridBrush;
        private GridPattern _gridPattern;
        private float _gridSpacing;
        private bool _gridDark;
        private FrameSurface _frame;
        private bool _retainFrame, _frameDark;
        private float _frameZoom, _framePanX, _framePanY;
        private bool viewOnly;
        private string readOnlyDownNode;
        private string pendingDoubleEdit;
        private long pointerDownAt;

        /// <summary>
        /// Returns the size to draw, springing from motion.From to motion.To over 320 ms. For
        /// example, a node growing from 100 to 140 wide is 100+40×Spring(0.5) wide after 160 ms.
        /// </summary>
        SizeF DisplaySize(FlowNode n) {
            var target = FlowSizing.Size(n);
            // Export renders and nodes without an id use the measured size directly and get no
            // motion entry.
            if (_exportRendering || n.Id==null) return target;
            SizeMotion motion;
            if (!sizeMotion.TryGetValue(n.Id, out motion)) {
                // A node seen for the first time is seeded with a motion already 400 ms old, so it
                // appears at its final size with no animation.
                sizeMotion[n.Id] = new SizeMotion {
                    From=target,To=target,At=manipulationClock.ElapsedMilliseconds-400
                };
                return target;
            }
            long now=manipulationClock.ElapsedMilliseconds;
            float s=UiMotion.Enabled ?
                UiMotion.Spring(Math.Min(1, (now-motion.At)/320f)) : 1;
            var current=new SizeF(
                motion.From.Width+(motion.To.Width-motion.From.Width)*s,
                motion.From.Height+(motion.To.Height-motion.From.Height)*s);
            // If the target changed mid-transition, the new transition starts from the size
            // currently shown, so there is no jump. The timer is started to drive the frames.
            if (motion.To!=target) {
                motion.From=current;motion.To=target;motion.At=now;
                manipulationTimer.Start();
                // With motion disabled, the new target is returned at once instead of the start of
                // the transition.
                return UiMotion.Enabled ? current : target;
            }
            return current;
        }
        /// <summary>
        /// Reports whether any size transition with differing endpoints is still inside its 320 ms
        /// window, so frames are still needed.
        /// </summary>
        bool TickSizeMotion(long now) {
            foreach (var motion in sizeMotion.Values)
                if (UiMotion.Enabled&&motion.From!=motion.To&&
                    now-motion.At<320) return true;
            return false;
        }
        /// <summary>
        /// Drops the picker and context menu so both are built again on next use. Calling
        /// DisplaySize on every node records the new measured sizes as transition targets.
        /// </summary>
        internal void RefreshIoPresentation() {
            if (_blockPicker!=null){_blockPicker.Dispose();_blockPicker=null;}
            if (_menu!=null){_menu.Dispose();_menu=null;}
            if (_diagram!=null)foreach (var node in _diagram.Nodes) DisplaySize(node);
            RequestFrameRepaint();
            FlowTransitions.Enter(this);
        }

        /// <summary>
        /// Only one node shows preview text at a time, so the preview is cleared from all others.
        /// DisplaySize then starts the size transition for the previewed node.
        /// </summary>
        internal void PreviewText(string id, string text) {
            if (_diagram==null) return;
            foreach (var node in _diagram.Nodes) if (node.Id!=id) node.PreviewText=null;
            var n=FindNode(id);
            if (n!=null) { n.PreviewText=text; DisplaySize(n); }
            RequestFrameRepaint();
        }
        /// <summary>
        /// Measures the node with its preview temporarily removed, so the size before apply
        /// reflects the committed text. Positions are recorded before apply so that, if the
        /// committed size changed, FlowPlacement.Grow can move nodes and AnimatePlacement eases
        /// them from where they were.
        /// </summary>
        internal void ApplyTextEdit(FlowNode node, Action apply) {
            string saved=node.PreviewText;
            node.PreviewText=null;
            var before=FlowSizing.Size(node);
            node.PreviewText=saved;
            var positions=ModelPositions();
            apply();
            node.PreviewText=null;
            if (before!=FlowSizing.Size(node)) { FlowPlacement.Grow(_diagram,node.Id);AnimatePlacement(positions); }
            RequestFrameRepaint();
        }
        void StopClipboardFlight() {
            if (clipboardFlight!=null){clipboardFlight.Dispose();clipboardFlight=null;}
        }
        /// <summary>
        /// Disposes the snapshot once 320 ms have passed, or at once when motion is disabled.
        /// Returns true while it is still showing.
        /// </summary>
        bool TickClipboardFlight(long now) {
            if (clipboardFlight!=null&&(!UiMotion.Enabled||now-clipboardFlightAt>=320))
                StopClipboardFlight();
            return clipboardFlight!=null;
        }
        /// <summary>
        /// Renders the given nodes, and only the edges with both ends in the set, into a bitmap at
        /// the current zoom. The bitmap is clipped to the client area.
        /// </summary>
        void StartClipboardFlight(ISet<string> ids) {
            StopClipboardFlight();
            if (!UiMotion.Enabled || !Visible || !IsHandleCreated) return;
            EnsureScene();
            var nodes=_nodeVisuals.Where(n=>ids.Contains(n.Model.Id)).ToList();
            if (nodes.Count==0) return;
            var bounds=nodes[0].Bounds;
            foreach (var node in nodes.Skip(1)) bounds=RectangleF.Union(bounds,node.Bounds);
            // Adds a 20-unit margin in world space so outlines and shadows are not cut off.
            bounds.Inflate(20,20);
            var p=WorldToClient(bounds.Location);
            var rect=Rectangle.Intersect(ClientRectangle,Rectangle.Ceiling(new RectangleF(
                p.X,p.Y,bounds.Width*_zoom,bounds.Height*_zoom)));
            // No snapshot is taken for an empty rectangle or one above 8,000,000 pixels (for
            // example 4000×2000). The cut still goes ahead without the effect.
            if (rect.Width<1||rect.Height<1||(long)rect.Width*rect.Height>8000000) return;
            clipboardFlight=new Bitmap(rect.Width,rect.Height);
            clipboardFlightBounds=rect;
            using (Graphics g=Graphics.FromImage(clipboardFlight)) {
                PrepareGraphics(g);
                // Shifting by the pan minus the rectangle's corner, then scaling by zoom,
                // reproduces the view's world-to-client mapping inside the bitmap.
                g.TranslateTransform(_panX-rect.Left,_panY-rect.Top);
                g.ScaleTransform(_zoom,_zoom);
                foreach (var edgeDrawing in _edgeVisuals.Where(e=>ids.Contains(e.Model.From)&&ids.Contains(e.Model.To)))
                    DrawEdge(g,edgeDrawing.Model,edgeDrawing.Points,edgeDrawing.Path,bounds,true,_zoom);
                foreach (var drawing in nodes) DrawNode(g,drawing,true,_zoom);
            }
            clipboardFlightAt=manipulationClock.ElapsedMilliseconds;
            manipulationTimer.Start();
        }
        /// <summary>
        /// Over 320 ms the snapshot shrinks toward 92%, rises up to 18 pixels and fades with alpha
        /// 1−p². For example, at p=0.5 it is drawn at alpha 0.75.
        /// </summary>
        void PaintClipboardFlight(Graphics graphics) {
            if(clipboardFlight==null)return;
            float p=Math.Min(1,(manipulationClock.ElapsedMilliseconds-clipboardFlightAt)/320f);
            float lift=UiMotion.Spring(p),scale=1-0.08f*lift;
            var r=clipboardFlightBounds;
            float w=r.Width*scale,h=r.Height*scale;
            using(var attributes=new ImageAttributes()){
                var matrix=new ColorMatrix();matrix.Matrix33=Math.Max(0,1-p*p);
                attributes.SetColorMatrix(matrix);
                graphics.DrawImage(clipboardFlight,new Rectangle((int)(r.X+(r.Width-w)/2),
                    (int)(r.Y+(r.Height-h)/2-18*lift),(int)Math.Max(1,w),
                    (int)Math.Max(1,h)),0,0,clipboardFlight.Width,clipboardFlight.Height,
                    GraphicsUnit.Pixel,attributes);
            }
        }
        /// <summary>
        /// Recognises Ctrl+C/Ctrl+Insert, Ctrl+X/Shift+Delete and Ctrl+V/Shift+Insert. Returns true
        /// for any of them even when they are ignored, either during a pointer gesture or while the
        /// picker is open, so the key goes no further.
        /// </summary>
        internal bool HandleClipboardShortcut(Keys key) {
            bool copy=key==(Keys.Control|Keys.C)||
                key==(Keys.Control|Keys.Insert);
            bool cut=key==(Keys.Control|Keys.X)||
                key==(Keys.Shift|Keys.Delete);
            bool paste=key==(Keys.Control|Keys.V)||
                key==(Keys.Shift|Keys.Insert);
            if(!copy&&!cut&&!paste) return false;
            if(IsPointerGestureActive||IsBlockPickerOpen) return true;
            if(ViewOnly){Report("La simulazione è in sola lettura. Torna a Scrivi per modificare i blocchi.");return true;}
            if(paste)PasteSelection();else CopySelection(cut);
            return true;
        }
        /// <summary>
        /// Returns true only when the clipboard was written and, for a cut, the blocks were
        /// deleted.
        /// </summary>
        public bool CopySelection(bool cut=false) {
            if (ViewOnly || _diagram==null || IsPointerGestureActive || IsBlockPickerOpen) return false;
            var ids=new HashSet<string>(_selectedNodeIds);
            if (ids.Count==0) {
                Report("Seleziona uno o più blocchi da copiare.");
                return false;
            }
            var original=_diagram;
            try {
                // Edges are included only when both ends are selected, so the fragment never
                // points to a node outside itself.
                var selected=new Diagram {
                    Title="Blocchi copiati",
                    Nodes=original.Nodes.Where(n=>ids.Contains(n.Id)).ToList(),
                    Edges=original.Edges.Where(e=>ids.Contains(e.From)&&
                        ids.Contains(e.To)).ToList()
                };
                // The hook, the check and the clipboard write all work on the output of
                // DiagramIO.Clone rather than the live lists.
                selected=DiagramIO.Clone(selected);
                if(PrepareClipboardSnapshot!=null)PrepareClipboardSnapshot(selected);
                if(selected.Nodes.Count==0)return false;
                DiagramIO.CheckDocument(selected);
                ClipboardWrite(selected);
                if (cut) {
                    // Before deleting, confirms that the diagram and the selection are still the
                    // ones that were copied. If either changed, the copy stands but nothing is
                    // cut.
                    if(!ReferenceEquals(original,_diagram)||!ids.SetEquals(_selectedNodeIds)){
                        Report("Blocchi copiati. La selezione è cambiata: nessun blocco tagliato.");return false;
                    }
                    StartClipboardFlight(ids);
                    DeleteSelection();
                }
                Report(selected.Nodes.Count+
                    (selected.Nodes.Count==1?
                        (cut?" blocco tagliato.":" blocco copiato."):
                        (cut?" blocchi tagliati.":" blocchi copiati."))+
                    " Ctrl+V per incollare anche in un altro progetto.");
                return true;
            } catch (ExternalException) {
                Report("Appunti occupati: riprova. Nessun blocco è stato tagliato.");
            } catch (InvalidDataException d) {
                Report(d.Message+" Il diagramma è invariato.");
            }
            return false;
        }
        public bool PasteSelection() {
            return PasteSelection(null);
        }
        /// <summary>
        /// A null anchor places the fragment around the center of the view.
        /// </summary>
        bool PasteSelection(PointF? anchor) {
            if (ViewOnly || _diagram==null || IsPointerGestureActive || IsBlockPickerOpen) return false;
            try {
                var fragment=ClipboardRead();
                if (fragment==null) {
                    Report("Negli appunti non ci sono blocchi Drasaza. Selezionali e premi Ctrl+C.");
                    return false;
                }
                fragment=DiagramIO.Clone(fragment);
                if (fragment.Nodes.Count==0) {
                    Report("Negli appunti non ci sono blocchi da incollare.");
                    return false;
                }
                // Checks the limits before any change, so a paste that would exceed them leaves
                // the diagram untouched.
                if (_diagram.Nodes.Count+fragment.Nodes.Count>DiagramIO.MaxNodes ||
                    _diagram.Edges.Count+fragment.Edges.Count>DiagramIO.MaxEdges) {
                    Report("Non c'è spazio per incollare: massimo 500 blocchi e 1500 collegamenti. Nessuna modifica applicata.");
                    return false;
                }
                if (!FindPasteOffset(fragment,anchor,out PointF offset)) {
                    Report("Non trovo spazio libero per la selezione. Sposta la vista e riprova.");
                    return false;
                }
                // Every pasted node gets a new 32-hex-digit id, so pasting the same fragment twice
                // never duplicates ids. Edges are renumbered and their ends remapped through the
                // same map.
                var idMap=fragment.Nodes.ToDictionary(n=>n.Id,_=>Guid.NewGuid().ToString("N"));
                foreach (var node in fragment.Nodes) { node.Id=idMap[node.Id];node.X+=offset.X;node.Y+=offset.Y; }
                foreach (var edge in fragment.Edges) {
                    edge.Id=Guid.NewGuid().ToString("N");edge.From=idMap[edge.From];edge.To=idMap[edge.To];
                }
                var target=_diagram;
                // A handler of the changing event may replace the diagram. In that case the paste
                // is abandoned before anything is added.
                CancelConnection();RaiseDiagramChanging();
                if (!ReferenceEquals(target,_diagram)) return false;
                target.Nodes.AddRange(fragment.Nodes);target.Edges.AddRange(fragment.Edges);
                SetSelection(fragment.Nodes.Select(n=>n.Id),null);RaiseDiagramChanged();
                // Animation runs only if the changed event left the same diagram in place. Nodes
                // rise from 18 screen pixels below, converted to world units with zoom floored at
                // 0.18; at zoom 0.5 that is 36 units.
                if (ReferenceEquals(target,_diagram)) {
                    AnimatePlacement(fragment.Nodes.ToDictionary(n=>n.Id,
                        n=>new PointF(n.X,n.Y+18/Math.Max(0.18f,_zoom))));
                    StartLanding(fragment.Nodes[0].Id,false);
                    Focus();
                }
                Report(fragment.Nodes.Count+(fragment.Nodes.Count==1?" blocco incollato.":" blocchi incollati.")+" Collegamenti interni conservati. Ctrl+Z annulla.");
                return true;
            } catch (ExternalException) {
                Report("Appunti occupati: riprova. Il diagramma è invariato.");
                return false;
            } catch (InvalidDataException e) {
                Report(e.Message+" Il diagramma è invariato.");
                return false;
            }
        }
        /// <summary>
        /// Tries candidate offsets in order and returns the first whose constrained position
        /// overlaps no existing node inflated by 16 units. Callers guarantee the fragment has at
        /// least one node.
        /// </summary>
        bool FindPasteOffset(Diagram fragment,PointF? anchor,out PointF offset) {
            var fragmentBounds=fragment.Nodes.Select(GetNodeBounds).ToList();
            var bounds=fragmentBounds[0];
            foreach (var box in fragmentBounds.Skip(1)) bounds=RectangleF.Union(bounds,box);
            var occupied=_diagram.Nodes.Select(GetNodeBounds).ToList();
            for(int i=0;i<occupied.Count;i++){var box=occupied[i];box.Inflate(16,16);occupied[i]=box;}
            var positions=fragment.Nodes.ToDictionary(n=>n.Id,n=>new PointF(n.X,n.Y));
            var viewCenter=anchor ?? ClientToWorld(new Point(ClientSize.Width/2,ClientSize.Height/2));
            // The base offset centers the fragment's bounds on the view center, snapped. For
            // example, with the view center at X=500 and bounds with left 100 and width 200, X is
            // Snap(300).
            var baseOffset=new PointF(Snap(viewCenter.X-bounds.Left-bounds.Width/2),
                Snap(viewCenter.Y-bounds.Top-bounds.Height/2));
            var candidates=new List<PointF> { baseOffset };
            // Six rings of eight directions at 48-unit steps add 48 candidates around the base
            // offset.
            for (int ring=1;ring<=6;ring++)
                foreach(var direction in new[]{
                    new PointF(1,0),new PointF(0,1),new PointF(-1,0),new PointF(0,-1),
                    new PointF(1,1),new PointF(-1,1),new PointF(1,-1),new PointF(-1,-1)})
                    candidates.Add(new PointF(
                        baseOffset.X+direction.X*ring*48,
                        baseOffset.Y+direction.Y*ring*48));
            // Last resorts: just to the right of all existing nodes, or just to the left, keeping
            // the base vertical offset.
            if (occupied.Count>0) {
                candidates.Add(new PointF(Snap(occupied.Max(b=>b.Right)+48-bounds.Left),
                    baseOffset.Y));
                candidates.Add(new PointF(
                    Snap(occupied.Min(b=>b.Left)-48-bounds.Right),baseOffset.Y));
            }
            foreach (var candidate in candidates) {
                // The overlap test uses the constrained offset, not the raw candidate. If any
                // candidate cannot be constrained, the search stops with false.
                if (!TryConstrainOffset(positions,candidate,out offset)) return false;
                var translation=offset;
                if (!fragmentBounds.Any(box=>occupied.Any(other=>other.IntersectsWith(
                    new RectangleF(box.X+translation.X,box.Y+translation.Y,box.Width,box.Height)))))
                    return true;
            }
            offset=PointF.Empty;
            return false;
        }

        /// <summary>
        /// Kept between 65 and 1500 ms.
        /// </summary>
        public int FlowAnimationDuration {
            get { return flowDuration; }
            set { flowDuration = Math.Max(65, Math.Min(1500, value)); }
        }
        /// <summary>
        /// Elapsed flow-clock milliseconds divided by the duration, capped at 1. For example, 300
        /// ms into a 600 ms flow gives 0.5. Reads 1 when motion is disabled or no flow is running.
        /// </summary>
        internal float FlowProgress {
            get {
                return UiMotion.Enabled && flowAnimating ?
                    Math.Min(1, (float)(flowClock.ElapsedTicks * 1000.0 /
                        Stopwatch.Frequency / flowDuration)) :
                    1;
            }
        }

        /// <summary>
        /// True only while a flow animation is running and not yet complete.
        /// </summary>
        internal bool HasFlowAnimation {
            get { return flowAnimating && FlowProgress < 1; }
        }
    }
}
