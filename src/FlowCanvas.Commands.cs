/*
 * Implements the canvas's editing commands (selecting, adding, duplicating and deleting blocks,
 * and starting connections), camera moves, export rendering and the cached frame behind on-screen
 * painting. Commands that change the diagram raise DiagramChanging before the change and
 * DiagramChanged after it, then report a status message. Export methods set _exportRendering for
 * the length of a call and restore the earlier value in finally, so export calls can nest. On
 * screen, invalidations made through RequestFrameRepaint keep the cached frame, and MarkFrameDirty
 * and MarkWorldDirty collect the client rectangles to redraw. UpdateFrame scrolls the frame on a
 * pan, merges those rectangles and repaints them, or reports that the frame cannot be used.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Drasaza {
    public partial class FlowCanvas : Control {
        /// <summary>
        /// Ends any pointer gesture and pending connection before selecting; with no diagram loaded
        /// the selection becomes empty.
        /// </summary>
        public void SelectAllNodes() { CancelPointerGesture(false, false); CancelConnection(false);
            SetSelection(_diagram == null ? Enumerable.Empty<string>() : _diagram.Nodes.Select(n => n.Id), null); }
        /// <summary>
        /// SetSelection keeps the edge only if it resolves, so an unknown id clears the selection.
        /// </summary>
        public void SelectEdge(string id) { CancelPointerGesture(false, false);
            SetSelection(Enumerable.Empty<string>(), id); }
        /// <summary>
        /// Nodes come back in diagram order, not selection order; an empty list when no diagram is
        /// loaded.
        /// </summary>
        private List<FlowNode> SelectedNodes() { return _diagram != null ? _diagram.Nodes.Where(n => _selectedNodeIds.Contains(n.Id)).ToList() : new List<FlowNode>(); }
        /// <summary>
        /// Keeps the rule that an edge is selected only when no block is. Ids that no longer
        /// resolve are dropped, duplicates collapse in the set, and the edge id is cleared if any
        /// block remains or the edge doesn't resolve. When nothing changes it returns early, so no
        /// repaint or SelectionChanged is raised.
        /// </summary>
        private void SetSelection(IEnumerable<string> ids, string edgeId) {
            var nodes = new HashSet<string>(ids ?? Enumerable.Empty<string>());
            nodes.RemoveWhere(id => FindNode(id) == null);
            if (nodes.Count != 0 || FindEdge(edgeId) == null) edgeId = null;
            if (_selectedNodeIds.SetEquals(nodes) && _selectedEdgeId == edgeId) return;
            _selectedNodeIds.Clear(); _selectedNodeIds.UnionWith(nodes); _selectedEdgeId = edgeId;
            RequestFrameRepaint(); RaiseSelectionChanged();
        }
        /// <summary>
        /// Aims the new block at the world point under the middle of the client area;
        /// CreateNodeCandidate and Reflow may still move it.
        /// </summary>
        public FlowNode AddNode(NodeKind kind) {
            var center = ClientToWorld(new Point(ClientSize.Width / 2, ClientSize.Height / 2));
            return AddNodeAt(kind, center);
        }
        /// <summary>
        /// Finds a free spot near the view centre for a block not linked into any path. Occupied
        /// space is every block's bounds plus the bounding box of each segment of each edge route,
        /// all inflated by a margin. Candidates are the centre and a 48-pixel client grid, tried
        /// nearest first by squared distance. The first one whose bounds fit the inset visible area
        /// without touching anything occupied is used.
        /// </summary>
        public FlowNode AddLooseNode(NodeKind kind) {
            if (_diagram == null || !CanAddNode()) return null;
            var center = ClientToWorld(new Point(ClientSize.Width / 2, ClientSize.Height / 2));
            var occupied = _diagram.Nodes.Select(GetNodeBounds).ToList();
            foreach (var edge in _diagram.Edges) {
                var source = FindNode(edge.From); var target = FindNode(edge.To);
                if (source == null || target == null) continue;
                var route = GetExportRoute(source, target, edge.Branch);
                for (var i = 1; i < route.Count; i++)
                    occupied.Add(RectangleF.FromLTRB(Math.Min(route[i - 1].X, route[i].X), Math.Min(route[i - 1].Y, route[i].Y),
                        Math.Max(route[i - 1].X, route[i].X), Math.Max(route[i - 1].Y, route[i].Y)));
            }
            // The margin is in world units and never below 18. At zoom 0.5 it is 28, so it stays
            // at least 14 screen pixels when zoomed out.
            var margin = Math.Max(18f, 14f / _zoom);
            for (var i = 0; i < occupied.Count; i++) { var r = occupied[i]; r.Inflate(margin, margin); occupied[i] = r; }
            var candidates = new List<PointF> { center };
            for (var y = 24; y < ClientSize.Height - 24; y += 48)
                for (var x = 24; x < ClientSize.Width - 24; x += 48)
                    candidates.Add(ClientToWorld(new Point(x, y)));
            // World rectangle of the client area inset by 24 pixels on each side, the same inset
            // the candidate grid uses.
            var visible = RectangleF.FromLTRB(ClientToWorld(new Point(24, 24)).X, ClientToWorld(new Point(24, 24)).Y,
                ClientToWorld(new Point(ClientSize.Width - 24, ClientSize.Height - 24)).X, ClientToWorld(new Point(ClientSize.Width - 24, ClientSize.Height - 24)).Y);
            PointF? placed = null;
            foreach (var candidate in candidates.OrderBy(p => PointF.Subtract(p, new SizeF(center)).X * PointF.Subtract(p, new SizeF(center)).X + PointF.Subtract(p, new SizeF(center)).Y * PointF.Subtract(p, new SizeF(center)).Y)) {
                // Each candidate is tested with the bounds CreateNodeCandidate would give it,
                // after snapping and its overlap nudge.
                var bounds = DisplayBounds(CreateNodeCandidate(kind, candidate));
                if (visible.Contains(bounds) && !occupied.Any(r => r.IntersectsWith(bounds))) { placed = candidate; break; }
            }
            // No free grid cell: the block goes to the right of all content, top-aligned with it,
            // with a gap of twice the margin; placed is a centre, hence the half sizes.
            if (!placed.HasValue) {
                var content = GetContentBounds();
                var node = DisplayBounds(new FlowNode { Kind = kind, Text = DefaultText(kind) });
                placed = new PointF(content.Right + margin * 2 + node.Width / 2, content.Top + node.Height / 2);
            }
            var added = AddNodeAt(kind, placed.Value);
            if (added != null) {
                // If the final block lies outside the inset view, as the fallback spot can, the
                // camera centres on it.
                if (!visible.Contains(DisplayBounds(added))) CenterOnNode(added.Id);
                Report("Casella scollegata aggiunta. Usa + sul blocco precedente per inserirne una nel percorso.");
            }
            return added;
        }
        /// <summary>
        /// Shared path for adding a block. It refuses when there is no diagram or CanAddNode fails,
        /// brackets the insert and the reflow with DiagramChanging and DiagramChanged, selects the
        /// new block and starts its landing animation.
        /// </summary>
        private FlowNode AddNodeAt(NodeKind kind, PointF center) {
            CancelPointerGesture(false, false); if (_diagram == null) return null;
            if (!CanAddNode()) return null;
            var node = CreateNodeCandidate(kind, center);
            // Snapshot of positions taken before the insert and the reflow, later handed to
            // AnimatePlacement.
            var previous = ModelPositions();
            RaiseDiagramChanging();
            _diagram.Nodes.Add(node); FlowPlacement.Reflow(_diagram, node.Id, null, null, false);
            SelectNode(node.Id); RaiseDiagramChanged();
            // The new block has no earlier position, so its entry is set 16 screen pixels below
            // where Reflow left it; at zoom 2 that is 8 world units.
            previous[node.Id] = new PointF(node.X, node.Y + 16f / _zoom);
            StartLanding(node.Id, false); AnimatePlacement(previous);
            Focus(); Report("Blocco aggiunto. Fai doppio clic per modificarlo.");
            return node;
        }
        /// <summary>
        /// Builds an unattached block with a fresh 32-hex-digit id, centred on the point and
        /// snapped. While any existing block's top-left lies within 24 units on both axes, it moves
        /// 24 down and right, at most 24 times. For example, a block at (100,100) pushes a
        /// candidate at (110,100) to (134,124), subject to ClampCoordinate. Needs _diagram to be
        /// non-null.
        /// </summary>
        private FlowNode CreateNodeCandidate(NodeKind kind, PointF center) {
            var node = new FlowNode { Id = Guid.NewGuid().ToString("N"), Kind = kind, Text = DefaultText(kind), Prompt = string.Empty };
            var bounds = DisplayBounds(node);
            node.X = Snap(center.X - bounds.Width / 2); node.Y = Snap(center.Y - bounds.Height / 2);
            var attempts = 0;
            while (attempts++ < 24 && _diagram.Nodes.Any(n => Math.Abs(n.X - node.X) < 24 && Math.Abs(n.Y - node.Y) < 24)) {
                node.X = ClampCoordinate(node.X + 24); node.Y = ClampCoordinate(node.Y + 24);
            }
            return node;
        }
        /// <summary>
        /// Copies the selected blocks, and only the edges with both ends selected, shifted as one
        /// group, then selects the copies. Both size limits are checked before DiagramChanging is
        /// raised, so a refused duplicate changes nothing. Returns the first copy in diagram order,
        /// or null when nothing is selected or the copy is refused.
        /// </summary>
        public FlowNode DuplicateSelected() {
            CancelPointerGesture(false, false); var source = SelectedNodes(); if (source.Count == 0 || _diagram == null) return null;
            if (_diagram.Nodes.Count + source.Count > DiagramIO.MaxNodes) { Report("Non c'è spazio per duplicare la selezione: il limite è " + DiagramIO.MaxNodes + " blocchi."); return null; }
            var internalEdges = _diagram.Edges.Where(e => _selectedNodeIds.Contains(e.From) && _selectedNodeIds.Contains(e.To)).ToList();
            if (_diagram.Edges.Count + internalEdges.Count > DiagramIO.MaxEdges) { Report("Non c'è spazio per duplicare i collegamenti: il limite è " + DiagramIO.MaxEdges + "."); return null; }
            var positions = source.ToDictionary(n => n.Id, n => new PointF(n.X, n.Y));
            PointF offset;
            // TryConstrainOffset may shrink the (36,36) shift, and the duplicate is abandoned if
            // it fails. If it yields no shift at all, (-36,-36) is tried instead.
            if (!TryConstrainOffset(positions, new PointF(36, 36), out offset)) return null;
            if (offset.X == 0 && offset.Y == 0)
                TryConstrainOffset(positions, new PointF(-36, -36), out offset);
            RaiseDiagramChanging();
            // map links each original id to its copy's id so the internal edges can be rewired to
            // the copies.
            var map = new Dictionary<string, string>(); FlowNode first = null;
            foreach (var node in source) {
                var copy = new FlowNode { Id = Guid.NewGuid().ToString("N"), Kind = node.Kind, Text = node.Text, Prompt = node.Prompt,
                    TrueLabel = node.TrueLabel, FalseLabel = node.FalseLabel, TrueColor = node.TrueColor, FalseColor = node.FalseColor,
                    X = node.X + offset.X, Y = node.Y + offset.Y };
                _diagram.Nodes.Add(copy); map.Add(node.Id, copy.Id); if (first == null) first = copy;
            }
            foreach (var edge in internalEdges) _diagram.Edges.Add(new FlowEdge { Id = Guid.NewGuid().ToString("N"), From = map[edge.From], To = map[edge.To], Branch = edge.Branch });
            SetSelection(map.Values, null); RaiseDiagramChanged();
            Report(source.Count == 1 ? "Blocco duplicato." : source.Count + " blocchi duplicati con i loro collegamenti interni.");
            return first;
        }
        /// <summary>
        /// Deletes the selected blocks together with every edge that has either end among them.
        /// When no block is selected, it deletes the selected edge instead. A pending connection
        /// from a deleted block is cancelled, and the selection always ends empty.
        /// </summary>
        public void DeleteSelection() { CancelPointerGesture(false, false); if (_diagram == null) return;
            var nodes = new HashSet<string>(SelectedNodes().Select(n => n.Id));
            var edge = FindEdge(_selectedEdgeId);
            if (nodes.Count == 0 && edge == null) return;
            RaiseDiagramChanging();
            if (nodes.Count != 0) { _diagram.Edges.RemoveAll(e => nodes.Contains(e.From) || nodes.Contains(e.To)); _diagram.Nodes.RemoveAll(n => nodes.Contains(n.Id));
                if (_connectSourceId != null && nodes.Contains(_connectSourceId)) CancelConnection(false); }
            else { _diagram.Edges.Remove(edge); }
            SetSelection(Enumerable.Empty<string>(), null); RaiseDiagramChanged(); Report(nodes.Count == 0 ? "Collegamento eliminato." : nodes.Count == 1 ? "Blocco eliminato." : nodes.Count + " blocchi eliminati.");
        }
        /// <summary>
        /// Enters connect mode from a block. End blocks are refused. A decision takes branch
        /// "false" only for that exact string and "true" for anything else, and every other kind
        /// uses "next". The pointer position is stored in _lastMouse, the source is selected and
        /// the cursor becomes a cross.
        /// </summary>
        public void BeginConnect(string nodeId, string branch) {
            ClearBlockPickerSession();
            var node = FindNode(nodeId); if (node == null) return; if (node.Kind == NodeKind.End) { Report("Il blocco Fine termina il percorso e non ha un'uscita."); return; }
            _connectSourceId = nodeId; _connectBranch = node.Kind == NodeKind.Decision ? (branch == "false" ? "false" : "true") : "next";
            _lastMouse = PointToClient(Cursor.Position); SelectNode(nodeId); Cursor = Cursors.Cross; Focus(); RequestFrameRepaint(); RaiseConnectionStateChanged(); Report(ConnectionHint());
        }
        /// <summary>
        /// Ends any pointer gesture and then the connection; CancelBlockPicker goes through the
        /// same path.
        /// </summary>
        public void CancelConnection() { CancelPointerGesture(true, true); CancelConnection(true); }
        public void CancelBlockPicker() { CancelConnection(); }
        /// <summary>
        /// Leaves 50 pixels of margin per side (with at least 80 pixels of room), clamps zoom to
        /// 0.18–1.15, then pans so the content centre lands on the client centre. Example: content
        /// 2000×1000 in a 1100×700 client gives room 1000×600 and zoom min(0.5, 0.6) = 0.5. Empty
        /// content falls back to ResetView.
        /// </summary>
        public void FitToView() { arrangeCamera = false; var b = GetContentBounds(); if (b.IsEmpty) { ResetView(); return; }
            var width = Math.Max(80, ClientSize.Width - 100); var height = Math.Max(80, ClientSize.Height - 100);
            _zoom = Clamp(Math.Min(width / b.Width, height / b.Height), .18f, 1.15f);
            _panX = ClientSize.Width / 2f - (b.X + b.Width / 2f) * _zoom;
            _panY = ClientSize.Height / 2f - (b.Y + b.Height / 2f) * _zoom; RequestFrameRepaint(); RaiseViewChanged(); }
        /// <summary>
        /// Pan follows client = world × zoom + pan, so the block's centre maps to the client
        /// centre; zoom is unchanged.
        /// </summary>
        public void CenterOnNode(string id) { var node = FindNode(id); if (node == null) return; var b = DisplayBounds(node);
            _panX = ClientSize.Width / 2f - (b.X + b.Width / 2f) * _zoom; _panY = ClientSize.Height / 2f - (b.Y + b.Height / 2f) * _zoom; RequestFrameRepaint(); RaiseViewChanged(); }
        internal void CenterViewOn(PointF world) { _panX = ClientSize.Width / 2f - world.X * _zoom; _panY = ClientSize.Height / 2f - world.Y * _zoom; RequestFrameRepaint(); RaiseViewChanged(); }
        /// <summary>
        /// Default camera: zoom 1, with the world origin 48 pixels in from the top-left.
        /// </summary>
        public void ResetView() { _zoom = 1f; _panX = 48f; _panY = 48f; RequestFrameRepaint(); RaiseViewChanged(); }
        /// <summary>
        /// Throws for a blank path. The bitmap is disposed after saving, and any error from Save
        /// propagates before the status message.
        /// </summary>
        public void ExportPng(string path) {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Scegli un file PNG.", "path");
            using (var bitmap = RenderExportBitmap()) bitmap.Save(path, ImageFormat.Png);
            Report("Diagramma esportato in PNG.");
        }
        /// <summary>
        /// Measures content as export sees it. The flag is restored in finally, so an outer export
        /// call keeps its setting.
        /// </summary>
        public RectangleF GetExportContentBounds() {
            var previous = _exportRendering;
            try { _exportRendering = true; return GetContentBounds(); }
            finally { _exportRendering = previous; }
        }
        /// <summary>
        /// Builds the scene, then routes the edge with export mode on. AddLooseNode uses these
        /// routes to mark edges as occupied space.
        /// </summary>
        public IReadOnlyList<PointF> GetExportRoute(FlowNode source, FlowNode target, string branch) {
            if (source == null) throw new ArgumentNullException("source");
            if (target == null) throw new ArgumentNullException("target");
            var previous = _exportRendering;
            try {
                _exportRendering = true;
                EnsureScene();
                return RouteEdge(source, target, branch).AsReadOnly();
            } finally { _exportRendering = previous; }
        }
        /// <summary>
        /// Draws the diagram into a caller's Graphics; RenderExportBitmap sets the world-to-pixel
        /// transform before calling it. visible is the world area to draw, and scale must be
        /// positive and finite. The Graphics state and the export flag are restored even if drawing
        /// throws.
        /// </summary>
        public void RenderExport(Graphics graphics, RectangleF visible, float scale) {
            if (graphics == null) throw new ArgumentNullException("graphics");
            if (scale <= 0f || float.IsNaN(scale) || float.IsInfinity(scale)) throw new ArgumentOutOfRangeException("scale");
            var state = graphics.Save();
            var previous = _exportRendering;
            try {
                _exportRendering = true; PrepareGraphics(graphics);
                DrawDiagram(graphics, visible, false, scale);
            } finally { _exportRendering = previous; graphics.Restore(state); }
        }
        /// <summary>
        /// Renders the whole diagram on white at up to preferredScale pixels per world unit. Empty
        /// content becomes a 600×400 area, then 52 units of margin are added. Scale is capped so
        /// neither side exceeds 8000 pixels and the area stays within 20,000,000 pixels. Example:
        /// 10000×5000 after margin gives min(2, 0.8, 1.6) = 0.8, then √(2e7/5e7) ≈ 0.632, so a
        /// 6325×3163 bitmap. The caller owns the returned bitmap; it is disposed here only if
        /// rendering fails.
        /// </summary>
        public Bitmap RenderExportBitmap(float preferredScale = 2f) {
            if (preferredScale <= 0f || float.IsNaN(preferredScale) || float.IsInfinity(preferredScale)) throw new ArgumentOutOfRangeException("preferredScale");
            var previousExport = _exportRendering;
            try {
                _exportRendering = true;
                var bounds = GetContentBounds(); if (bounds.IsEmpty) bounds = new RectangleF(0, 0, 600, 400);
                const float margin = 52f; bounds.Inflate(margin, margin);
                var scale = Math.Min(preferredScale, Math.Min(8000f / bounds.Width, 8000f / bounds.Height));
                scale = Math.Min(scale, (float)Math.Sqrt(20000000d / ((double)bounds.Width * bounds.Height)));
                var width = Math.Max(1, (int)Math.Ceiling(bounds.Width * scale));
                var height = Math.Max(1, (int)Math.Ceiling(bounds.Height * scale));
                var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                try {
                    // DPI grows with the pixel scale, so the image's physical size matches the
                    // world size at 96 DPI.
                    bitmap.SetResolution(96f * scale, 96f * scale);
                    using (var graphics = Graphics.FromImage(bitmap)) {
                        PrepareGraphics(graphics); graphics.Clear(Color.White);
                        // Maps the bounds' top-left to pixel (0,0) and scales world units to
                        // pixels.
                        using (var matrix = new Matrix(scale, 0f, 0f, scale, -bounds.Left * scale, -bounds.Top * scale)) graphics.Transform = matrix;
                        RenderExport(graphics, bounds, scale);
                    }
                    return bitmap;
                } catch { bitmap.Dispose(); throw; }
            } finally { _exportRendering = previousExport; }
        }

        protected override void OnPaintBackground(PaintEventArgs e) { }
        /// <summary>
        /// Any invalidation not made through RequestFrameRepaint marks the whole cached frame
        /// stale.
        /// </summary>
        protected override void OnInvalidated(InvalidateEventArgs e) {
            if (!_retainFrame) _frameDirtyAll = true;
            base.OnInvalidated(e);
        }
        /// <summary>
        /// Invalidates while _retainFrame is set, so OnInvalidated keeps the cached frame and only
        /// the rectangles marked dirty are redrawn. The previous flag value is restored, so nested
        /// calls behave.
        /// </summary>
        private void RequestFrameRepaint() {
            var retain = _retainFrame; _retainFrame = true;
            try { Invalidate(); } finally { _retainFrame = retain; }
        }
        private void RequestFrameRepaint(Rectangle rectangle) {
            var retain = _retainFrame; _retainFrame = true;
            try { Invalidate(rectangle); } finally { _retainFrame = retain; }
        }
        /// <summary>
        /// Adds a client rectangle, clipped to the client area, to the dirty list. It merges with
        /// any listed rectangle within 2 pixels when their union is at most 1.5 times their
        /// combined area. The scan then restarts, because the grown rectangle may now reach earlier
        /// ones. Example: 100×10 at y 0 and 100×10 at y 11 merge into 100×21 = 2100 ≤ 3000. With 32
        /// rectangles already listed, or one covering over three quarters of the client, the whole
        /// frame is marked instead.
        /// </summary>
        private void MarkFrameDirty(Rectangle rectangle) {
            if (_frameDirtyAll) return;
            rectangle.Intersect(ClientRectangle);
            if (rectangle.Width <= 0 || rectangle.Height <= 0) return;
            for (var i = 0; i < _frameDirty.Count; i++) {
                var expanded = _frameDirty[i]; expanded.Inflate(2, 2);
                if (!expanded.IntersectsWith(rectangle)) continue;
                var union = Rectangle.Union(rectangle, _frameDirty[i]);
                var separate = (long)rectangle.Width * rectangle.Height + (long)_frameDirty[i].Width * _frameDirty[i].Height;
                if ((long)union.Width * union.Height <= separate * 3 / 2) { rectangle = union; _frameDirty.RemoveAt(i); i = -1; }
            }
            if (_frameDirty.Count >= 32 || (long)rectangle.Width * rectangle.Height > (long)ClientSize.Width * ClientSize.Height * 3 / 4) {
                _frameDirtyAll = true; _frameDirty.Clear();
            } else _frameDirty.Add(rectangle);
        }
        /// <summary>
        /// Converts a padded world rectangle to client pixels, widened by 2 on each side. While a
        /// frame exists it uses the zoom and pan the frame was last painted with, so the rectangle
        /// matches the frame's pixels rather than the current camera.
        /// </summary>
        private void MarkWorldDirty(RectangleF world, float padding) {
            world.Inflate(padding, padding);
            var zoom = _frame == null ? _zoom : _frameZoom;
            var origin = _frame == null ? WorldToClient(world.Location) : new PointF(world.X * zoom + _framePanX, world.Y * zoom + _framePanY);
            var left = (int)Math.Floor(origin.X) - 2;
            var top = (int)Math.Floor(origin.Y) - 2;
            var right = (int)Math.Ceiling(origin.X + world.Width * zoom) + 2;
            var bottom = (int)Math.Ceiling(origin.Y + world.Height * zoom) + 2;
            MarkFrameDirty(Rectangle.FromLTRB(left, top, right, bottom));
        }
        /// <summary>
        /// Repaints one client rectangle: the grid in client pixels, then the scene under the
        /// camera matrix. The scene gets the clip's world area padded by 36 units, so items just
        /// outside the clip are included. Clip and transform are restored afterwards.
        /// </summary>
        private void PaintSceneRegion(Graphics graphics, Rectangle clip) {
            var graphicsState = graphics.Save();
            try {
                graphics.ResetTransform();
                if (clip != ClientRectangle) graphics.SetClip(clip, CombineMode.Intersect);
                PrepareGraphics(graphics); graphics.CompositingQuality = CompositingQuality.HighSpeed;
                DrawGrid(graphics, clip);
                var worldMinimum = ClientToWorld(clip.Location);
                var worldMaximum = ClientToWorld(new Point(clip.Right, clip.Bottom));
                var visible = RectangleF.FromLTRB(worldMinimum.X - 36f, worldMinimum.Y - 36f,
                    worldMaximum.X + 36f, worldMaximum.Y + 36f);
                using (var matrix = new Matrix(_zoom, 0f, 0f, _zoom, _panX, _panY)) graphics.Transform = matrix;
                DrawScene(graphics, visible, true, _zoom);
            } finally {
                graphics.Restore(graphicsState);
            }
        }
        /// <summary>
        /// Grows each dirty rectangle to take in the whole padded area of any block it partly
        /// overlaps. This repeats until no block is added, since each growth can reach new blocks.
        /// Padding is 22 for selected blocks, NodePaintPadding for landing decisions, 12 for other
        /// landing blocks and 8 otherwise. Overlapping rectangles are then merged when their union
        /// is no bigger than their two areas together.
        /// </summary>
        private void ExpandDirtyNodes() {
            for (var dirtyIndex = 0; dirtyIndex < _frameDirty.Count; dirtyIndex++) {
                var dirty = _frameDirty[dirtyIndex];
                bool changed;
                do {
                    changed = false;
                    foreach (var visual in _nodeVisuals) {
                        var screenPadding = (visual.State & VisualState.Selected) != 0 ? 22f :
                            (visual.State & VisualState.Landing) != 0 ? visual.Kind == NodeKind.Decision ? NodePaintPadding(visual.Model) : 12f :
                            8f;
                        var world = visual.Bounds;
                        world.Inflate(screenPadding, screenPadding);
                        var origin = WorldToClient(world.Location);
                        var geometry = Rectangle.FromLTRB((int)Math.Floor(origin.X) - 2, (int)Math.Floor(origin.Y) - 2,
                            (int)Math.Ceiling(origin.X + world.Width * _zoom) + 2, (int)Math.Ceiling(origin.Y + world.Height * _zoom) + 2);
                        geometry.Intersect(ClientRectangle);
                        // Skips blocks that are off screen, untouched by this rectangle, or
                        // already fully inside it.
                        if (geometry.Width <= 0 || geometry.Height <= 0 || !dirty.IntersectsWith(geometry) || dirty.Contains(geometry)) continue;
                        dirty = Rectangle.Union(dirty, geometry); changed = true;
                    }
                } while (changed);
                _frameDirty[dirtyIndex] = dirty;
            }
            for (var first = 0; first < _frameDirty.Count; first++)
                for (var second = first + 1; second < _frameDirty.Count; second++) {
                    var a = _frameDirty[first]; var b = _frameDirty[second];
                    if (!a.IntersectsWith(b)) continue;
                    var union = Rectangle.Union(a, b);
                    if ((long)union.Width * union.Height > (long)a.Width * a.Height + (long)b.Width * b.Height) continue;
                    // Setting second to first restarts the inner scan after the loop increment,
                    // since the merged rectangle may now overlap later ones.
                    _frameDirty[first] = union; _frameDirty.RemoveAt(second); second = first;
                }
        }
        /// <summary>
        /// Brings the cached frame up to date and returns true when it can be used. It returns
        /// false for an empty client, more than 20,000,000 pixels, a surface that cannot be
        /// created, a zoom change, or a drag with much to redraw. In the last two cases the frame
        /// is left fully dirty, so the next successful update repaints it whole.
        /// </summary>
        private bool UpdateFrame(Graphics reference) {
            var size = ClientSize;
            var width = size.Width; var height = size.Height;
            if (width <= 0 || height <= 0 || (long)width * height > 20000000) return false;
            // Read before _frameZoom is updated, so it detects a zoom change since the last frame.
            var cameraChanged = _frame != null && _frameZoom != _zoom;
            // A new surface is made when size or DPI changes, and it then needs a full repaint.
            if (_frame == null || _frame.Width != width || _frame.Height != height || _frame.DpiX != reference.DpiX || _frame.DpiY != reference.DpiY) {
                if (_frame != null) _frame.Dispose();
                _frame = null;
                try { _frame = new FrameSurface(width, height, reference); }
                catch (OutOfMemoryException) { return false; }
                catch (ExternalException) { return false; }
                _frameDirtyAll = true;
            }
            if (_frameZoom != _zoom || _frameDark != Dark) _frameDirtyAll = true;
            // On a pure pan the frame's pixels are scrolled rather than repainted. Blocks whose
            // padded old or new position crosses the client edge are marked first, using the old
            // frame camera, because part of them lies beyond the frame's pixels.
            if (!_frameDirtyAll && (_framePanX != _panX || _framePanY != _panY)) {
                var deltaX = _panX - _framePanX; var deltaY = _panY - _framePanY;
                var pixelX = (int)Math.Round(deltaX); var pixelY = (int)Math.Round(deltaY);
                foreach (var visual in _nodeVisuals) {
                    var old = new RectangleF(visual.Bounds.X * _frameZoom + _framePanX, visual.Bounds.Y * _frameZoom + _framePanY,
                        visual.Bounds.Width * _frameZoom, visual.Bounds.Height * _frameZoom);
                    old.Inflate(8f * _frameZoom, 8f * _frameZoom);
                    var current = old; current.Offset(deltaX, deltaY);
                    if ((old.IntersectsWith(ClientRectangle) && (old.Left < 0 || old.Top < 0 || old.Right > width || old.Bottom > height)) ||
                        (current.IntersectsWith(ClientRectangle) && (current.Left < 0 || current.Top < 0 || current.Right > width || current.Bottom > height)))
                        MarkWorldDirty(visual.Bounds, NodePaintPadding(visual.Model));
                }
                // Scrolling needs whole-pixel deltas, so a fractional pan or a failed Scroll
                // forces a full repaint.
                if (Math.Abs(deltaX - pixelX) > .001f || Math.Abs(deltaY - pixelY) > .001f || !_frame.Scroll(pixelX, pixelY)) _frameDirtyAll = true;
                else {
                    // Existing dirty rectangles move with the content, then the strip uncovered on
                    // each axis is marked; a pan of +5 in x exposes columns 0–4.
                    for (var i = 0; i < _frameDirty.Count; i++) { var moved = _frameDirty[i]; moved.Offset(pixelX, pixelY); _frameDirty[i] = moved; }
                    if (pixelX > 0) MarkFrameDirty(new Rectangle(0, 0, pixelX, height));
                    else if (pixelX < 0) MarkFrameDirty(new Rectangle(width + pixelX, 0, -pixelX, height));
                    if (pixelY > 0) MarkFrameDirty(new Rectangle(0, 0, width, pixelY));
                    else if (pixelY < 0) MarkFrameDirty(new Rectangle(0, height + pixelY, width, -pixelY));
                }
            }
            // Records the camera the frame now reflects; MarkWorldDirty reads these values.
            _frameZoom = _zoom; _framePanX = _panX; _framePanY = _panY; _frameDark = Dark;
            EnsureScene();
            if (!_frameDirtyAll) ExpandDirtyNodes();
            long dirtyPixels = 0;
            foreach (var rectangle in _frameDirty) dirtyPixels += (long)rectangle.Width * rectangle.Height;
            // When several rectangles would together cost at least as much as one full repaint, as
            // measured by EstimatePaintWork, the whole frame is painted once instead.
            if (!_frameDirtyAll && _frameDirty.Count > 1) {
                var retainedWork = EstimatePaintWork(ClientRectangle);
                var separateWork = 0;
                foreach (var rectangle in _frameDirty) separateWork += EstimatePaintWork(rectangle);
                if (retainedWork > 0 && separateWork >= retainedWork) _frameDirtyAll = true;
            }
            if (cameraChanged || (_dragging && (_frameDirtyAll || dirtyPixels > (long)width * height / 3))) {
                _frameDirtyAll = true; _frameDirty.Clear(); return false;
            }
            if (_frameDirtyAll) PaintSceneRegion(_frame.Graphics, ClientRectangle);
            else for (var i = 0; i < _frameDirty.Count; i++) PaintSceneRegion(_frame.Graphics, _frameDirty[i]);
            _frameDirtyAll = false; _frameDirty.Clear();
            return true;
        }
        /// <summary>
        /// Gives a rough cost of painting a client rectangle, using the same 36-unit world padding
        /// as PaintSceneRegion. Each edge whose route, with its label padding, crosses the area
        /// counts 1, and each block within padded reach counts 4. Edge bounds inflated by at least
        /// 30 serve as a quick test before RouteIntersects.
        /// </summary>
        private int EstimatePaintWork(Rectangle clip) {
            var worldMinimum = ClientToWorld(clip.Location);
            var worldMaximum = ClientToWorld(new Point(clip.Right, clip.Bottom));
            var paintBounds = RectangleF.FromLTRB(worldMinimum.X - 36f, worldMinimum.Y - 36f,
                worldMaximum.X + 36f, worldMaximum.Y + 36f);
            var work = 0;
            foreach (var visual in _edgeVisuals) {
                if (visual.Points == null) continue;
                var bounds = visual.Bounds;
                var margin = visual.LabelPadding > 30f ? visual.LabelPadding : 30f;
                bounds.Inflate(margin, margin);
                if (paintBounds.IntersectsWith(bounds) && RouteIntersects(visual.Points, paintBounds, visual.LabelPadding)) work++;
            }
            foreach (var visual in _nodeVisuals) {
                var bounds = visual.Bounds;
                var padding = (visual.State & VisualState.Landing) != 0 ? NodePaintPadding(visual.Model) : 28f;
                bounds.Inflate(padding, padding);
                if (paintBounds.IntersectsWith(bounds)) work += 4;
            }
            return work;
        }
    }
}
