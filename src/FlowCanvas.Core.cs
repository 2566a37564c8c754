using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;

namespace Drasaza {
    public partial class FlowCanvas : Control {
        private float _zoom = 1f, _panX = 48f, _panY = 48f;
        private NodeVisual[] _nodeVisuals = new NodeVisual[0], _nodesByTop = new NodeVisual[0];
        private EdgeVisual[] _edgeVisuals = new EdgeVisual[0];
        private readonly Dictionary<string, NodeVisual> _nodeIndex = new Dictionary<string, NodeVisual>();
        private readonly Dictionary<string, EdgeVisual> _edgeIndex = new Dictionary<string, EdgeVisual>();
        private readonly HashSet<string> _selectedNodeIds = new HashSet<string>();
        private readonly HashSet<string> _issueNodeIds = new HashSet<string>();
        private readonly List<Rectangle> _frameDirty = new List<Rectangle>();
        private bool _frameDirtyAll = true;
        private readonly Dictionary<TextLayoutKey, bool> _textLayout = new Dictionary<TextLayoutKey, bool>();
        private readonly Stopwatch manipulationClock = Stopwatch.StartNew();
        private readonly Stopwatch flowClock = new Stopwatch();
        // -1 means no hold and no lift in progress.
        private long holdStart = -1, liftStart = -1, settleStart;
        private int flowDuration = 470;
        private readonly HashSet<string> flowHistory = new HashSet<string>();
        private readonly Dictionary<string, PortMotion> hoverPorts = new Dictionary<string, PortMotion>();
        private readonly List<InsertRoute> insertRoutes = new List<InsertRoute>();
        private readonly Bitmap insertGlowTile;
        private readonly HashSet<string> blockedBypass = new HashSet<string>();
        private readonly Dictionary<string, SizeMotion> sizeMotion = new Dictionary<string, SizeMotion>();
        // Pixel sizes match the fonts FlowSizing measures with, so text fits the boxes it sized.
        private readonly Font _bodyFont = new Font("Segoe UI", 15.333f, FontStyle.Regular, GraphicsUnit.Pixel);
        private readonly Font _bodyBoldFont = new Font("Segoe UI", 15.333f, FontStyle.Bold, GraphicsUnit.Pixel);
        private readonly Font _decisionFont = new Font("Segoe UI", 14f, FontStyle.Regular, GraphicsUnit.Pixel);
        private readonly Font _labelFont = new Font("Segoe UI", 10.667f, FontStyle.Bold, GraphicsUnit.Pixel);
        private readonly Font _smallFont = new Font("Segoe UI", 12f, FontStyle.Regular, GraphicsUnit.Pixel);
        private readonly Font _smallBoldFont = new Font("Segoe UI", 12f, FontStyle.Bold, GraphicsUnit.Pixel);
        private readonly Font _emptyTitleFont = new Font("Segoe UI", 21.333f, FontStyle.Bold, GraphicsUnit.Pixel);
        private EventHandler selectionChanged, editRequested, diagramChanging, diagramChanged, viewChanged, connectionStateChanged;
        private EventHandler<StatusEventArgs> statusChanged;
        private Action<string> readOnlyNodeTapped;

        public FlowCanvas() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
            // Under Mono the double buffer goes on showing an earlier copy of the retained frame
            // after the frame is repainted, so there the frame alone buffers the sheet.
            SetStyle(ControlStyles.OptimizedDoubleBuffer, NativeTheme.IsWindows);
            BackColor = Paper; ForeColor = Ink;
            _toolTip = new ToolTip();
            _pulseTimer = new Timer { Interval = 16 };
            _pulseTimer.Tick += delegate { TickFlowAnimation(); };
            InitManipulation();
            insertGlowTile = CreateInsertGlowTile();
            Ui.ThemeChanged += OnThemeChanged;
        }

        public event EventHandler SelectionChanged { add { selectionChanged += value; } remove { selectionChanged -= value; } }
        public event EventHandler EditRequested { add { editRequested += value; } remove { editRequested -= value; } }
        public event EventHandler DiagramChanging { add { diagramChanging += value; } remove { diagramChanging -= value; } }
        public event EventHandler DiagramChanged { add { diagramChanged += value; } remove { diagramChanged -= value; } }
        public event EventHandler ViewChanged { add { viewChanged += value; } remove { viewChanged -= value; } }
        public event EventHandler ConnectionStateChanged { add { connectionStateChanged += value; } remove { connectionStateChanged -= value; } }
        public event EventHandler<StatusEventArgs> StatusChanged { add { statusChanged += value; } remove { statusChanged -= value; } }

        public Diagram Diagram {
            get { return _diagram; }
            set {
                if (!ReferenceEquals(_diagram, value)) {
                    // A gesture, connection or animation belongs to the document it started on, so
                    // it ends before the swap; no drag offset lands on the new document.
                    CancelPointerGesture(false, false); CancelConnection(false);
                    landingId = null; settleFrom = null; arrangeCamera = false; ClearFlowHistory();
                    _diagram = value;
                }
                // Selected ids the document no longer holds are dropped, which raises
                // SelectionChanged only when something was dropped.
                SetSelection(_selectedNodeIds.ToArray(), _selectedEdgeId);
                RequestFrameRepaint();
            }
        }

        public bool ViewOnly {
            get { return viewOnly; }
            set {
                if (viewOnly == value) return;
                // Going read-only ends any edit in progress, restoring selection and view.
                if (value) { CancelPointerGesture(true, true); CancelConnection(false); SetHoverNode(null); }
                viewOnly = value; readOnlyDownNode = null;
                RequestFrameRepaint();
            }
        }

        public bool SnapToGrid { get; set; }

        /// <summary>
        /// Zooming by property or factor keeps the centre of the view in place; SetZoomAt clamps
        /// to 0.18–2.5.
        /// </summary>
        public float Zoom {
            get { return _zoom; }
            set { SetZoomAt(value, new Point(ClientSize.Width / 2, ClientSize.Height / 2)); }
        }
        public void ZoomBy(float factor) { Zoom = _zoom * factor; }

        public bool IsConnecting { get { return _connectSourceId != null; } }
        public string ConnectionSourceId { get { return _connectSourceId; } }
        public string ConnectionBranch { get { return _connectBranch; } }
        public bool IsPointerGestureActive {
            get { return _dragNode != null || _marquee || _panning || _connectionPointerActive || rewireEdge != null; }
        }
        // A queued picker counts as open, so listeners told of the queued session see it.
        public bool IsBlockPickerOpen { get { return _pickerQueued || (_blockPicker != null && _blockPicker.Visible); } }

        private string _selectedNodeId { get { return _selectedNodeIds.Count == 1 ? _selectedNodeIds.First() : null; } }
        public string SelectedNodeId { get { return _selectedNodeId; } }
        public IEnumerable<string> SelectedNodeIds { get { return _selectedNodeIds.ToArray(); } }
        public string SelectedEdgeId { get { return _selectedEdgeId; } }
        public int SelectionCount { get { return _selectedNodeIds.Count; } }

        public string CurrentNodeId {
            get { return _currentNodeId; }
            set {
                if (_currentNodeId == value) return;
                InvalidateExecution(); _currentNodeId = value; InvalidateExecution();
            }
        }
        public string CurrentEdgeId {
            get { return _currentEdgeId; }
            set {
                if (_currentEdgeId == value) return;
                InvalidateEdge(_currentEdgeId);
                _currentEdgeId = value;
                // A new edge starts the travel animation, leaving the previous one in the
                // history; clearing the edge ends the run, so its trail goes too.
                if (string.IsNullOrEmpty(value)) ClearFlowHistory(); else BeginFlowTravel(value);
                RequestFrameRepaint();
            }
        }
        public HashSet<string> IssueNodeIds {
            set { _issueNodeIds.Clear(); _issueNodeIds.UnionWith(value); RequestFrameRepaint(); }
        }

        public void SelectNode(string id) {
            CancelPointerGesture(false, false);
            SetSelection(id == null ? Enumerable.Empty<string>() : new[] { id }, null);
        }
        public void SelectNodes(IEnumerable<string> ids) {
            CancelPointerGesture(false, false);
            SetSelection(ids, null);
        }

        public PointF ClientToWorld(Point point) {
            return new PointF((point.X - _panX) / _zoom, (point.Y - _panY) / _zoom);
        }
        public PointF WorldToClient(PointF world) {
            return new PointF(world.X * _zoom + _panX, world.Y * _zoom + _panY);
        }
        /// <summary>
        /// Model bounds: the stored position and the size FlowSizing gives the text, without any
        /// animation.
        /// </summary>
        public static RectangleF GetNodeBounds(FlowNode node) {
            return new RectangleF(new PointF(node.X, node.Y), FlowSizing.Size(node));
        }

        private static bool Dark { get { return Ui.IsDark; } }
        private static Color Accent { get { return Ui.Blue; } }
        private static Color Paper { get { return Ui.Paper; } }
        private static Color Ink { get { return Ui.Ink; } }
        private static Color Muted { get { return Ui.Muted; } }
        private static Color Green { get { return Ui.Green; } }
        private static Color Rose { get { return Ui.Red; } }

        private void ClipboardWrite(Diagram fragment) { FlowClipboard.Write(fragment); }
        private Diagram ClipboardRead() { return FlowClipboard.Read(); }

        /// <summary>
        /// The drop point of a lifted block: a round bin at the bottom centre of the sheet.
        /// </summary>
        private Rectangle TrashBounds() {
            return new Rectangle(ClientSize.Width / 2 - 32, ClientSize.Height - 92, 64, 64);
        }
        // The bin takes a drop only while it is shown for a block being carried.
        private bool TrashReady { get { return trashRevealTo > 0f && _dragNode != null; } }

        private void SetTrashReveal(bool show) {
            float target = show ? 1f : 0f;
            if (trashRevealTo == target) return;
            long now = manipulationClock.ElapsedMilliseconds;
            // The motion starts from the current value, so hiding in mid-reveal does not jump.
            trashRevealFrom = trashReveal; trashRevealTo = target; trashRevealAt = now;
            if (!show && trashHovered) { trashHovered = false; trashHoverFrom = trashHoverAmount; trashHoverAt = now; }
            manipulationTimer.Start(); RequestFrameRepaint();
        }

        /// <summary>
        /// Advances the reveal, the hover swell and the flight of a dropped block. It stays active
        /// while the bin is shown, so the hover follows the pointer between mouse events.
        /// </summary>
        private bool TickTrash(long now) {
            float reveal = UiMotion.Enabled ? Math.Min(1f, (now - trashRevealAt) / 320f) : 1f;
            trashReveal = trashRevealFrom + (trashRevealTo - trashRevealFrom) * UiMotion.Ease(reveal);
            bool hovered = trashRevealTo > 0f && TrashBounds().Contains(_lastMouse);
            if (hovered != trashHovered) { trashHovered = hovered; trashHoverFrom = trashHoverAmount; trashHoverAt = now; }
            float hover = UiMotion.Enabled ? Math.Min(1f, (now - trashHoverAt) / 160f) : 1f;
            trashHoverAmount = trashHoverFrom + ((trashHovered ? 1f : 0f) - trashHoverFrom) * hover;
            // The flight starts with the drop, which is also when the bin begins to hide.
            if (trashFlight != null && (!UiMotion.Enabled || now - trashRevealAt >= 320)) { trashFlight.Dispose(); trashFlight = null; }
            return reveal < 1f || hover < 1f || trashFlight != null || trashRevealTo > 0f;
        }

        private void PaintTrash(Graphics graphics) {
            if (trashReveal <= .01f && trashFlight == null) return;
            Rectangle bin = TrashBounds();
            PointF center = new PointF(bin.Left + bin.Width / 2f, bin.Top + bin.Height / 2f);
            if (trashReveal > .01f) {
                float reveal = Math.Min(1f, trashReveal);
                int alpha = (int)(255 * reveal);
                // The bin rises 40 pixels into place and swells by up to 6 pixels under the pointer.
                float grow = 6f * trashHoverAmount;
                var r = new RectangleF(bin.Left - grow, bin.Top - grow + 40f * (1f - reveal), bin.Width + grow * 2, bin.Height + grow * 2);
                Color tone = Color.FromArgb(alpha, UiMotion.Blend(Muted, Ui.Red, trashHoverAmount));
                using (var shadow = new SolidBrush(Color.FromArgb((int)(34 * reveal), 0, 0, 0))) graphics.FillEllipse(shadow, r.X, r.Y + 3, r.Width, r.Height);
                using (var fill = new SolidBrush(Color.FromArgb(alpha, UiMotion.Blend(Ui.Surface, Ui.Red, .14f * trashHoverAmount)))) graphics.FillEllipse(fill, r);
                using (var pen = new Pen(tone, 1.8f) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round }) {
                    graphics.DrawEllipse(pen, r);
                    float x = r.Left + r.Width / 2, y = r.Top + r.Height / 2;
                    graphics.DrawLine(pen, x - 11, y - 9, x + 11, y - 9);
                    graphics.DrawRectangle(pen, x - 4, y - 13, 8, 4);
                    graphics.DrawPolygon(pen, new[] { new PointF(x - 8, y - 5), new PointF(x + 8, y - 5), new PointF(x + 6, y + 12), new PointF(x - 6, y + 12) });
                    graphics.DrawLine(pen, x - 2.5f, y - 1, x - 2, y + 8); graphics.DrawLine(pen, x + 2.5f, y - 1, x + 2, y + 8);
                }
                if (trashHoverAmount > .01f) {
                    const string text = "Rilascia per eliminare";
                    Size size = TextRenderer.MeasureText(text, Font);
                    int fade = (int)(alpha * trashHoverAmount);
                    // The carried block sits under the pointer, so the caption gets its own backing.
                    var tag = new RectangleF(center.X - size.Width / 2f - 10, r.Top - size.Height - 18, size.Width + 20, size.Height + 10);
                    using (GraphicsPath path = Ui.Rounded(tag, 8)) using (var back = new SolidBrush(Color.FromArgb(fade, Ui.Surface))) graphics.FillPath(back, path);
                    using (var brush = new SolidBrush(Color.FromArgb(fade, Ui.Red)))
                        graphics.DrawString(text, Font, brush, tag.X + 10, tag.Y + 5);
                }
            }
            if (trashFlight != null) {
                // The dropped block shrinks to 15% and fades while it flies into the bin.
                float p = Math.Min(1f, (manipulationClock.ElapsedMilliseconds - trashRevealAt) / 320f);
                float travel = UiMotion.Ease(p), scale = 1f - .85f * travel;
                float x = trashFrom.X + (center.X - trashFrom.X) * travel, y = trashFrom.Y + (center.Y - trashFrom.Y) * travel;
                float w = trashFlight.Width * scale, h = trashFlight.Height * scale;
                using (var attributes = new ImageAttributes()) {
                    var matrix = new ColorMatrix(); matrix.Matrix33 = 1f - p;
                    attributes.SetColorMatrix(matrix);
                    graphics.DrawImage(trashFlight, new Rectangle((int)(x - w / 2), (int)(y - h / 2), Math.Max(1, (int)w), Math.Max(1, (int)h)),
                        0, 0, trashFlight.Width, trashFlight.Height, GraphicsUnit.Pixel, attributes);
                }
            }
        }

        /// <summary>
        /// Deletes a lifted block released over the bin, with its arrows. A block whose path could
        /// be rejoined leaves it rejoined, as its bridge preview showed while it was carried.
        /// </summary>
        private bool CommitTrashDrop() {
            if (!TrashReady || !TrashBounds().Contains(_lastMouse)) return false;
            FlowNode node = _dragNode; Diagram owner = _diagram;
            bool rejoin = stickerDetached && !stickerDetachNone;
            if (trashFlight != null) { trashFlight.Dispose(); trashFlight = null; }
            NodeVisual visual;
            // The flight bitmap is captured before deletion, while the block still has a visual.
            if (UiMotion.Enabled && Visible && IsHandleCreated && _nodeIndex.TryGetValue(node.Id, out visual)) {
                RectangleF b = visual.Bounds; b.Inflate(8, 8);
                int width = (int)Math.Ceiling(b.Width * _zoom), height = (int)Math.Ceiling(b.Height * _zoom);
                if (width > 0 && height > 0 && (long)width * height <= 8000000) {
                    trashFlight = new Bitmap(width, height);
                    using (Graphics g = Graphics.FromImage(trashFlight)) {
                        PrepareGraphics(g); g.ScaleTransform(_zoom, _zoom); g.TranslateTransform(-b.X, -b.Y);
                        DrawNode(g, visual, false, _zoom);
                    }
                    trashFrom = WorldToClient(new PointF(b.X + b.Width / 2, b.Y + b.Height / 2));
                }
            }
            // As in CommitDrag, the block goes back to where the drag began before the snapshot,
            // so undo restores it there.
            if (_dragOrigins != null) ApplyOffset(_dragOrigins, PointF.Empty);
            ClearPointerState(); Capture = false;
            RaiseDiagramChanging();
            if (!ReferenceEquals(owner, _diagram)) return true;
            if (rejoin) FlowPlacement.Detach(_diagram, node.Id);
            _diagram.Edges.RemoveAll(e => e.From == node.Id || e.To == node.Id);
            _diagram.Nodes.Remove(node);
            SetSelection(Enumerable.Empty<string>(), null); RaiseDiagramChanged();
            Report(rejoin ? "Blocco eliminato: il percorso precedente è ricucito. Ctrl+Z lo ripristina." : "Blocco eliminato. Ctrl+Z lo ripristina.");
            return true;
        }

        /// <summary>
        /// Adds the block dragged from the palette where it was released: into the arrow it was
        /// ready to join, otherwise free on the sheet. A combined input/output block then asks for
        /// its instruction, since its verb decides whether it reads or prints.
        /// </summary>
        internal void CommitPaletteDrop() {
            FlowNode node = paletteNode; Diagram owner = _diagram, proposed = insertionDocument; bool chooseIo = paletteChooseIo;
            string insertId = insertReady && insertHover != null ? insertHover.Id : null;
            FlowEdge oldEdge = insertId == null ? null : proposed.Edges.FirstOrDefault(x => x.Id == insertId);
            string oldFrom = oldEdge == null ? null : oldEdge.From, oldTo = oldEdge == null ? null : oldEdge.To;
            bool oldForward = oldEdge != null && FindNode(oldTo).Y > FindNode(oldFrom).Y;
            // The preview stays on screen while a decision asks which branch continues.
            string branch = insertId == null ? null : InsertionBranch(node, insertId, proposed);
            EndPalettePreview();
            if (insertId != null && branch == null) { Report("Inserimento annullato: nessun blocco aggiunto."); return; }
            if (branch == "skip") { insertId = null; oldFrom = oldTo = null; oldForward = false; }
            // The insertion is tried on the preview clone first, so a refused one changes nothing.
            if (insertId != null && !FlowInsertion.Apply(proposed, node.Id, insertId, branch)) { Report("Inserimento non disponibile. Nessuna modifica applicata."); return; }
            var previous = ModelPositions();
            RaiseDiagramChanging();
            if (!ReferenceEquals(owner, _diagram)) return;
            _diagram.Nodes.Add(node);
            bool applied = insertId != null && FlowInsertion.Apply(_diagram, node.Id, insertId, branch);
            FlowPlacement.Reflow(_diagram, node.Id, oldFrom, oldTo, applied && oldForward);
            SelectNode(node.Id); RaiseDiagramChanged();
            StartLanding(node.Id, false); AnimatePlacement(previous);
            Focus();
            Report(applied ? "Blocco inserito nella freccia. Ctrl+Z annulla." : chooseIo ? "Blocco aggiunto: scrivi «leggi x» o «stampa x»." : "Blocco aggiunto. Fai doppio clic per modificarlo.");
            if (chooseIo && editRequested != null) editRequested(this, EventArgs.Empty);
        }
    }
}
