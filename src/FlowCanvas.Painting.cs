/*
 * Paints the flow canvas. OnPaint first tries to show a cached frame and otherwise rebuilds the
 * scene and paints the clipped region directly. It then draws world-space layers under a
 * zoom-and-pan transform, and screen-space hints after restoring the transform. EnsureScene
 * reconciles the cached NodeVisual and EdgeVisual arrays with the current diagram. It marks
 * changed world regions dirty, rebuilds the id indexes, re-routes only the edges whose key,
 * endpoints, generations or corridor are affected, and recomputes the content bounds. DrawScene
 * culls edges and then nodes against a visible rectangle, and DrawNode paints each node's halo,
 * shadows, shape, kind-specific marks, text and ports.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;

namespace Drasaza
{
    public partial class FlowCanvas : Control
    {
        /// <summary>
        /// Layer order matters: scene or frame first, then world-space connections, previews and
        /// overlays under the transform, then screen-space empty state, marquee, hints, trash and
        /// clipboard flight on top.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            PrepareGraphics(e.Graphics);
            // Overrides the HighQuality compositing that PrepareGraphics just set, while keeping
            // its antialiasing and text settings for this pass.
            e.Graphics.CompositingQuality = CompositingQuality.HighSpeed;
            // Present is only tried when UpdateFrame succeeds; if either returns false, the scene
            // is painted straight into the clip region instead.
            if (!UpdateFrame(e.Graphics) || !_frame.Present(e.Graphics, e.ClipRectangle))
            {
                // Brings the cached visuals in line with the diagram before PaintSceneRegion reads
                // them.
                EnsureScene();
                PaintSceneRegion(e.Graphics, e.ClipRectangle);
            }

            // The saved state is restored before any screen-space drawing, so those calls work in
            // client pixels rather than world units.
            GraphicsState originalState = e.Graphics.Save();
            // Maps world to client as x' = zoom·x + panX, y' = zoom·y + panY; with zoom 2 and pan
            // (10, 10), world point (5, 0) lands at client (20, 10).
            using (Matrix transform = new Matrix(_zoom, 0, 0, _zoom, _panX, _panY))
            {
                e.Graphics.Transform = transform;
            }

            PaintStickerConnections(e.Graphics);
            if (IsConnecting)
                DrawConnectionPreview(e.Graphics);

            PaintOverlays(e.Graphics);
            PaintInsertPreview(e.Graphics);
            PaintManipulationNode(e.Graphics);
            // While a dragged node hovers an insert target, its visual is drawn again after the
            // overlays so it paints above them; manipulation overlay nodes and ids missing from
            // the index are skipped.
            if (_dragging && _dragNode != null && insertHover != null && !IsManipulationOverlay(_dragNode) && _nodeIndex.TryGetValue(_dragNode.Id, out NodeVisual riseVisual))
                DrawNode(e.Graphics, riseVisual, true, _zoom);
            PaintPalettePreview(e.Graphics);
            // From here on coordinates are client pixels again.
            e.Graphics.Restore(originalState);

            // Shown both when no diagram is loaded and when it has zero nodes.
            if (_diagram == null || _diagram.Nodes.Count == 0)
                DrawEmptyState(e.Graphics);
            // Requires movement, so a plain click that starts a marquee draws no rectangle.
            if (_marquee && _marqueeMoved)
                DrawMarquee(e.Graphics);

            if (IsConnecting)
                DrawConnectionHint(e.Graphics);

            PaintInsertHint(e.Graphics);
            PaintHoldHint(e.Graphics);
            PaintTrash(e.Graphics);
            PaintClipboardFlight(e.Graphics);
            base.OnPaint(e);
        }

        /// <summary>
        /// Quality settings applied at the start of every paint; OnPaint then lowers compositing to
        /// HighSpeed.
        /// </summary>
        private static void PrepareGraphics(Graphics graphics)
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.CompositingQuality = CompositingQuality.HighQuality;
            graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        }

        /// <summary>
        /// Grid spacing is 24 world units scaled by zoom, doubled until it is at least 15 pixels;
        /// at zoom 0.3 it goes 7.2 → 14.4 → 28.8. The tile holds 16×16 dots, so its side is
        /// round(spacing·16), at least 16; 28.8 gives a 461-pixel tile.
        /// </summary>
        private void DrawGrid(Graphics graphics, Rectangle clip)
        {
            float spacing = 24f * _zoom;
            while (spacing < 15f)
                spacing *= 2f;
            // The cached tile, brush and pattern are rebuilt only when the brush is missing, the
            // spacing changed or the theme switched.
            if (_gridBrush == null || _gridSpacing != spacing || _gridDark != Dark)
            {
                DisposeGrid();
                _gridSpacing = spacing;
                _gridDark = Dark;
                int size = Math.Max(16, (int)Math.Round(spacing * 16));
                _gridTile = new Bitmap(size, size, PixelFormat.Format32bppPArgb);
                using (Graphics tile = Graphics.FromImage(_gridTile))
                using (Brush dot = new SolidBrush(Dark ? Color.FromArgb(58, 58, 66) : Color.FromArgb(218, 218, 224)))
                {
                    tile.Clear(Paper);
                    tile.SmoothingMode = SmoothingMode.AntiAlias;
                    // Each dot is a 1.4-unit circle centred in its cell, at (x + 0.5)·step.
                    float step = size / 16f;
                    for (int x = 0; x < 16; x++)
                    {
                        for (int y = 0; y < 16; y++)
                            tile.FillEllipse(dot, (x + 0.5f) * step - 0.7f, (y + 0.5f) * step - 0.7f, 1.4f, 1.4f);
                    }
                }
                _gridBrush = new TextureBrush(_gridTile, WrapMode.Tile);
                // The GridPattern path exists only on Win32NT platforms; elsewhere only the
                // texture brush is used.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    _gridPattern = new GridPattern(_gridTile);
            }
            // Subtracting half a step (tile/32) cancels the in-tile half-cell offset, so dot
            // centres fall at pan + k·step and the grid moves with the canvas. C# % keeps the sign
            // of the pan, which keeps the spacing intact for negative pans.
            float dx = _panX % _gridTile.Width - _gridTile.Width / 32f;
            float dy = _panY % _gridTile.Height - _gridTile.Height / 32f;
            int originX = (int)Math.Floor(dx);
            int originY = (int)Math.Floor(dy);
            // The pattern is only tried when the clip covers at least half the client area; if
            // Fill returns false, painting falls through to the texture brush.
            if (_gridPattern != null &&
                (long)clip.Width * clip.Height * 2 >= (long)ClientSize.Width * ClientSize.Height &&
                _gridPattern.Fill(graphics, clip, originX, originY))
                return;
            using (Matrix offset = new Matrix(1, 0, 0, 1, originX, originY))
                _gridBrush.Transform = offset;
            // SourceCopy writes the tile pixels without blending; the caller's compositing mode
            // and quality are restored in finally even if filling throws.
            CompositingMode mode = graphics.CompositingMode;
            CompositingQuality quality = graphics.CompositingQuality;
            try
            {
                graphics.CompositingMode = CompositingMode.SourceCopy;
                graphics.CompositingQuality = CompositingQuality.HighSpeed;
                graphics.FillRectangle(_gridBrush, clip);
            }
            finally
            {
                graphics.CompositingMode = mode;
                graphics.CompositingQuality = quality;
            }
        }

        /// <summary>
        /// The pattern and brush are released before the tile bitmap they were made from. Nulling
        /// every field makes DrawGrid's null check rebuild them on the next paint.
        /// </summary>
        private void DisposeGrid()
        {
            if (_gridPattern != null)
            {
                _gridPattern.Dispose();
                _gridPattern = null;
            }
            if (_gridBrush != null)
            {
                _gridBrush.Dispose();
                _gridBrush = null;
            }
            if (_gridTile != null)
            {
                _gridTile.Dispose();
                _gridTile = null;
            }
        }

        /// <summary>
        /// Both corners are converted to client space and normalised with min/max, so dragging up
        /// or left still gives a rectangle with positive width and height.
        /// </summary>
        private void DrawMarquee(Graphics graphics)
        {
            PointF a = WorldToClient(_marqueeOrigin), b = WorldToClient(_marqueeCurrent);
            RectangleF r = RectangleF.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
            using (Brush fill = new SolidBrush(Color.FromArgb(26, Accent)))
                graphics.FillRectangle(fill, r);
            using (Pen pen = new Pen(Color.FromArgb(200, Accent)))
                graphics.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
        }

        /// <summary>
        /// Diffs the diagram against the cached visuals. Object-identity changes cause a full
        /// rebuild, and field changes cause targeted dirty marks and generation bumps. Edges are
        /// only re-routed when their endpoints, key or corridor need it, and content bounds are
        /// only recomputed after any routing-relevant change.
        /// </summary>
        private void EnsureScene()
        {
            // A different diagram object discards every cached visual and index before
            // reconciling.
            if (!ReferenceEquals(_sceneDocument, _diagram))
            {
                ClearScene();
                _sceneDocument = _diagram;
            }
            if (_diagram == null)
                return;

            // Nodes count as changed when the count differs or any slot now holds a different
            // FlowNode object; in-place edits to the same object are caught field by field below.
            bool nodesChanged = _nodeVisuals.Length != _diagram.Nodes.Count;
            for (int i = 0; !nodesChanged && i < _nodeVisuals.Length; i++)
                nodesChanged = !ReferenceEquals(_nodeVisuals[i].Model, _diagram.Nodes[i]);
            bool nodePropertiesChanged = nodesChanged;
            bool topologyChanged = nodesChanged;
            // These track the vertical span of nodes that moved this pass. If nothing moved they
            // stay infinite, which makes the corridor test further down false for every edge.
            float minimumTop = float.PositiveInfinity;
            float maximumBottom = float.NegativeInfinity;
            // Full rebuild: the whole frame is marked dirty, old visuals are disposed, and fresh
            // ones start at Generation 1; the loop below then records their text and state.
            if (nodesChanged)
            {
                _frameDirtyAll = true;
                foreach (NodeVisual visual in _nodeVisuals)
                    visual.Dispose();
                _nodeVisuals = new NodeVisual[_diagram.Nodes.Count];
                for (int i = 0; i < _nodeVisuals.Length; i++)
                {
                    FlowNode node = _diagram.Nodes[i];
                    _nodeVisuals[i] = new NodeVisual
                    {
                        Model = node,
                        Index = i,
                        Id = node.Id,
                        Kind = node.Kind,
                        Bounds = DisplayBounds(node),
                        Generation = 1,
                        State = -1
                    };
                }
            }
            else
            {
                // Same node objects: an id change flags topology, and a kind or bounds change
                // dirties both the old and new areas. It also widens the moved span and bumps
                // Generation, which edges compare to decide on re-routing.
                for (int i = 0; i < _nodeVisuals.Length; i++)
                {
                    NodeVisual visual = _nodeVisuals[i];
                    FlowNode node = visual.Model;
                    if (visual.Id != node.Id)
                    {
                        visual.Id = node.Id;
                        topologyChanged = true;
                    }
                    RectangleF bounds = DisplayBounds(node);
                    if (visual.Kind != node.Kind || visual.Bounds != bounds)
                    {
                        MarkWorldDirty(visual.Bounds, NodePaintPadding(node));
                        MarkWorldDirty(bounds, NodePaintPadding(node));
                        minimumTop = Math.Min(minimumTop, Math.Min(visual.Bounds.Top, bounds.Top));
                        maximumBottom = Math.Max(maximumBottom, Math.Max(visual.Bounds.Bottom, bounds.Bottom));
                        visual.Dispose();
                        visual.Kind = node.Kind;
                        visual.Bounds = bounds;
                        visual.Generation++;
                        nodePropertiesChanged = true;
                    }
                }
            }

            int pulseFrame = 0;
            for (int i = 0; i < _nodeVisuals.Length; i++)
            {
                NodeVisual visual = _nodeVisuals[i];
                FlowNode node = visual.Model;
                // Flags combine selection, current (2), issue (4), hover (8), visible ports (16)
                // and manipulation overlay; DrawScene reads bit 16 to choose its culling padding.
                int state = (_selectedNodeIds.Contains(node.Id) ? VisualState.Selected : 0) | (node.Id == _currentNodeId ? 2 : 0) | (_issueNodeIds.Contains(node.Id) ? 4 : 0) | (node.Id == _hoverNodeId ? 8 : 0) | (ShowsPorts(node) ? 16 : 0) | (IsManipulationOverlay(node) ? VisualState.Landing : 0);
                // A change in text or state repaints the node's padded area; the pulse comparison
                // applies only while the node is current (bit 2).
                if (visual.Text != FlowSizing.Text(node) || visual.State != state || ((state & 2) != 0 && visual.PulseFrame != pulseFrame))
                {
                    MarkWorldDirty(visual.Bounds, NodePaintPadding(node));
                    visual.Text = FlowSizing.Text(node);
                    visual.State = state;
                    visual.PulseFrame = pulseFrame;
                }
                // A branch label or colour change dirties a 200-unit margin around the node and
                // bumps BranchGeneration, which each outgoing edge compares below to refresh its
                // route and label padding.
                if (visual.TrueLabel != node.TrueLabel || visual.FalseLabel != node.FalseLabel ||
                    visual.TrueColor != node.TrueColor || visual.FalseColor != node.FalseColor)
                {
                    MarkWorldDirty(visual.Bounds, 200);
                    visual.TrueLabel = node.TrueLabel;
                    visual.FalseLabel = node.FalseLabel;
                    visual.TrueColor = node.TrueColor;
                    visual.FalseColor = node.FalseColor;
                    visual.BranchGeneration++;
                }
            }

            // The id index is rebuilt from scratch; when ids repeat, the first visual in diagram
            // order wins.
            if (topologyChanged)
            {
                _frameDirtyAll = true;
                _nodeIndex.Clear();
                foreach (NodeVisual visual in _nodeVisuals)
                {
                    if (visual.Id != null && !_nodeIndex.ContainsKey(visual.Id))
                        _nodeIndex.Add(visual.Id, visual);
                }
            }

            // _nodesByTop is a copy sorted by top edge, reallocated only when its length differs.
            if (nodePropertiesChanged)
            {
                if (_nodesByTop.Length != _nodeVisuals.Length)
                    _nodesByTop = new NodeVisual[_nodeVisuals.Length];
                Array.Copy(_nodeVisuals, _nodesByTop, _nodeVisuals.Length);
                Array.Sort(_nodesByTop, (a, b) => a.Bounds.Top.CompareTo(b.Bounds.Top));
            }

            // The same identity test as for nodes: a count change or any replaced FlowEdge object
            // rebuilds all edge visuals.
            bool edgesChanged = _edgeVisuals.Length != _diagram.Edges.Count;
            for (int i = 0; !edgesChanged && i < _edgeVisuals.Length; i++)
                edgesChanged = !ReferenceEquals(_edgeVisuals[i].Model, _diagram.Edges[i]);
            if (edgesChanged)
            {
                _frameDirtyAll = true;
                foreach (EdgeVisual visual in _edgeVisuals)
                    visual.Dispose();
                _edgeVisuals = new EdgeVisual[_diagram.Edges.Count];
                for (int i = 0; i < _edgeVisuals.Length; i++)
                    _edgeVisuals[i] = new EdgeVisual { Model = _diagram.Edges[i], Index = i };
            }

            bool edgeTopologyChanged = edgesChanged;
            // Decides whether content bounds are recomputed at the end.
            bool needsRouteRefresh = nodePropertiesChanged || topologyChanged || edgesChanged;
            foreach (EdgeVisual visual in _edgeVisuals)
            {
                FlowEdge edge = visual.Model;
                // Edge flags: selected 1, current 2, in flow history 4, skipped sticker edge 8.
                int state = (edge.Id == _selectedEdgeId ? 1 : 0) | (edge.Id == _currentEdgeId ? 2 : 0) | (flowHistory.Contains(edge.Id) ? 4 : 0) | (SkipStickerEdge(edge) ? 8 : 0);
                int generation = visual.Source == null ? 0 : visual.Source.BranchGeneration;
                // The old padded area is dirtied before the padding is recomputed and the new one
                // after it, since a changed label may need a wider margin.
                if (visual.State != state || visual.BranchGeneration != generation)
                {
                    if (visual.BranchGeneration != generation)
                        needsRouteRefresh = true;
                    MarkWorldDirty(visual.Bounds, visual.LabelPadding);
                    visual.State = state;
                    visual.BranchGeneration = generation;
                    if (visual.Source != null)
                        visual.LabelPadding = BranchLabelPadding(visual.Source.Model, edge.Branch);
                    MarkWorldDirty(visual.Bounds, visual.LabelPadding);
                }
                // Only an id change forces the edge index rebuild; endpoint or branch changes just
                // force re-routing.
                bool edgeKeyChanged = visual.Id != edge.Id || visual.From != edge.From || visual.To != edge.To || visual.Branch != edge.Branch;
                if (visual.Id != edge.Id)
                    edgeTopologyChanged = true;
                // Fast path: nothing about this edge, its nodes or the edge list changed.
                if (!edgeKeyChanged && !nodePropertiesChanged && !topologyChanged && !edgesChanged)
                    continue;
                // The empty-string fallback keeps a null From or To out of Dictionary.TryGetValue,
                // which throws on null keys; a missing endpoint leaves source or target null.
                _nodeIndex.TryGetValue(edge.From ?? string.Empty, out NodeVisual source);
                _nodeIndex.TryGetValue(edge.To ?? string.Empty, out NodeVisual target);
                // A re-route is needed if the endpoint visuals are different objects, or if either
                // endpoint's Generation moved since the route was built.
                bool sourceChanged = !ReferenceEquals(visual.Source, source) || !ReferenceEquals(visual.Target, target) ||
                    source != null && visual.SourceGeneration != source.Generation ||
                    target != null && visual.TargetGeneration != target.Generation;
                // An outside-corridor route is recomputed when the moved nodes' vertical span
                // overlaps its band; with a corridor of 100..400 and a node moving over 380..450,
                // 450 ≥ 100 and 380 ≤ 400, so it re-routes.
                bool corridorChanged = nodePropertiesChanged && visual.UsesCorridor && maximumBottom >= visual.CorridorTop && minimumTop <= visual.CorridorBottom;
                if (!edgeKeyChanged && !sourceChanged && !corridorChanged && !topologyChanged && !edgesChanged)
                    continue;
                // Dirties the old route area; the new one is dirtied after routing.
                MarkWorldDirty(visual.Bounds, visual.LabelPadding);
                visual.Id = edge.Id;
                visual.From = edge.From;
                visual.To = edge.To;
                visual.Branch = edge.Branch;
                visual.Source = source;
                visual.Target = target;
                visual.BranchGeneration = source == null ? 0 : source.BranchGeneration;
                // A route without a source node falls back to 36 units of label padding.
                visual.LabelPadding = source == null ? 36 : BranchLabelPadding(source.Model, edge.Branch);
                visual.SourceGeneration = source == null ? 0 : source.Generation;
                visual.TargetGeneration = target == null ? 0 : target.Generation;
                // Routing needs both endpoints; null points make DrawScene and the content-bounds
                // pass skip this edge.
                List<PointF> points = source == null || target == null ? null : RouteEdge(source.Model, target.Model, edge.Branch);
                // The existing list and the visual's cached resources are kept when the route came
                // out identical.
                if (!SamePoints(visual.Points, points))
                {
                    visual.Dispose();
                    visual.Points = points;
                }
                visual.Bounds = points == null ? RectangleF.Empty : BoundsOf(points);
                MarkWorldDirty(visual.Bounds, visual.LabelPadding);
                visual.UsesCorridor = source != null && target != null && UsesOutsideCorridor(source.Model, target.Model, edge.Branch);
                if (visual.UsesCorridor)
                {
                    // The corridor band reaches 32 units beyond both nodes; a source at 100..160
                    // and a target at 300..360 give 68..392.
                    visual.CorridorTop = Math.Min(source.Bounds.Top, target.Bounds.Top) - 32;
                    visual.CorridorBottom = Math.Max(source.Bounds.Bottom, target.Bounds.Bottom) + 32;
                }
                needsRouteRefresh = true;
            }

            // Rebuilt only when an edge id changed; the first edge with a given id wins.
            if (edgeTopologyChanged)
            {
                _edgeIndex.Clear();
                foreach (EdgeVisual visual in _edgeVisuals)
                {
                    if (visual.Id != null && !_edgeIndex.ContainsKey(visual.Id))
                        _edgeIndex.Add(visual.Id, visual);
                }
            }

            if (needsRouteRefresh)
            {
                // Starting from the first node's bounds instead of Empty keeps the union from
                // stretching to the origin, since RectangleF.Union includes Empty's (0, 0) corner.
                _contentBounds = _nodeVisuals.Length == 0 ? RectangleF.Empty : _nodeVisuals[0].Bounds;
                foreach (NodeVisual visual in _nodeVisuals)
                    _contentBounds = RectangleF.Union(_contentBounds, visual.Bounds);
                foreach (EdgeVisual visual in _edgeVisuals)
                {
                    if (visual.Points == null)
                        continue;
                    RectangleF bounds = visual.Bounds;
                    // Edges with labels wider than 36 units keep their own padding; the rest get
                    // 16.
                    float padding = visual.LabelPadding > 36 ? visual.LabelPadding : 16;
                    bounds.Inflate(padding, padding);
                    _contentBounds = RectangleF.Union(_contentBounds, bounds);
                }
            }
        }

        /// <summary>
        /// Drops all cached visuals, indexes, size motion and text layout, and forces a full
        /// repaint. Clearing _sceneDocument makes the next EnsureScene adopt the current diagram.
        /// </summary>
        private void ClearScene()
        {
            _frameDirtyAll = true;
            _frameDirty.Clear();
            foreach (NodeVisual visual in _nodeVisuals)
                visual.Dispose();
            foreach (EdgeVisual visual in _edgeVisuals)
                visual.Dispose();
            _nodeVisuals = new NodeVisual[0];
            _nodesByTop = new NodeVisual[0];
            _edgeVisuals = new EdgeVisual[0];
            _nodeIndex.Clear();
            _edgeIndex.Clear();
            _contentBounds = RectangleF.Empty;
            sizeMotion.Clear();
            _textLayout.Clear();
            _sceneDocument = null;
        }

        /// <summary>
        /// Two nulls or the same list compare equal, one null or a different count compares
        /// unequal, and otherwise the points are compared exactly, element by element.
        /// </summary>
        private static bool SamePoints(List<PointF> a, List<PointF> b)
        {
            if (ReferenceEquals(a, b))
                return true;
            if (a == null || b == null || a.Count != b.Count)
                return false;
            for (int i = 0; i < a.Count; i++)
            {
                if (a[i] != b[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Decides whether an edge must route around the nodes instead of going straight down, and
        /// returns false for a self-loop. For other kinds it is true when the target's top is less
        /// than 34 below the source's bottom: with the source bottom at 200 and the target top at
        /// 220, 220 &lt; 234. For a decision, the falseDetour case is a target centre more than 26
        /// beyond the branch's far side. It avoids the corridor when the target also sits more than
        /// 28 below the exit; otherwise it needs the corridor when the target top is within 24 of
        /// the source bottom.
        /// </summary>
        private bool UsesOutsideCorridor(FlowNode source, FlowNode target, string branch)
        {
            if (source.Id == target.Id)
                return false;
            RectangleF sourceBounds = DisplayBounds(source);
            RectangleF targetBounds = DisplayBounds(target);
            if (source.Kind != NodeKind.Decision)
                return targetBounds.Top < sourceBounds.Bottom + 34;
            PointF exit = OutputPoint(source, branch);
            float targetCenter = targetBounds.Left + targetBounds.Width / 2;
            bool falseDetour = branch == "true" ? targetCenter < sourceBounds.Left - 26 : targetCenter > sourceBounds.Right + 26;
            return !(falseDetour && targetBounds.Top > exit.Y + 28) && targetBounds.Top < sourceBounds.Bottom + 24;
        }

        /// <summary>
        /// Tests each segment's bounding box against the padded rectangle. A diagonal segment can
        /// pass without its line touching the area, and a route with fewer than two points never
        /// intersects.
        /// </summary>
        private static bool RouteIntersects(IList<PointF> points, RectangleF visible, float padding)
        {
            float left = visible.Left - padding;
            float right = visible.Right + padding;
            float top = visible.Top - padding;
            float bottom = visible.Bottom + padding;
            for (int i = 1; i < points.Count; i++)
            {
                PointF a = points[i - 1], b = points[i];
                if (Math.Max(a.X, b.X) >= left && Math.Min(a.X, b.X) <= right && Math.Max(a.Y, b.Y) >= top && Math.Min(a.Y, b.Y) <= bottom)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Nothing is drawn without a diagram; otherwise the cache is reconciled before painting.
        /// </summary>
        private void DrawDiagram(Graphics graphics, RectangleF visible, bool interactive, float scale)
        {
            if (_diagram == null) return;
            EnsureScene();
            DrawScene(graphics, visible, interactive, scale);
        }

        private void DrawScene(Graphics graphics, RectangleF visible, bool interactive, float scale)
        {
            // Edges are the wiring behind the furniture; painting them first means
            // a decision box always sits on top of any label or arrowhead it owns.
            foreach (EdgeVisual visual in _edgeVisuals)
            {
                // Edges with no route (a missing endpoint) are never painted.
                if (visual.Points == null)
                    continue;
                RectangleF bounds = visual.Bounds;
                // The coarse test inflates the edge bounds by at least 30, or by the label padding
                // when it exceeds 36. The per-segment test then uses the label padding as it
                // stands.
                float padding = visual.LabelPadding > 36 ? visual.LabelPadding : 30;
                bounds.Inflate(padding, padding);
                if (!visible.IntersectsWith(bounds) || !RouteIntersects(visual.Points, visible, visual.LabelPadding))
                    continue;
                // In interactive painting, sticker edges flagged by SkipStickerEdge are left out
                // of this pass.
                if (interactive && SkipStickerEdge(visual.Model)) continue;
                DrawEdge(graphics, visual.Model, visual.Points, visual.Path, visible, interactive, scale);
            }

            foreach (NodeVisual visual in _nodeVisuals)
            {
                // Manipulation overlay nodes are left out of the interactive scene pass.
                if (interactive && IsManipulationOverlay(visual.Model)) continue;
                RectangleF bounds = visual.Bounds;
                // Nodes showing ports (bit 16) use their larger paint padding for culling; others
                // use 28.
                float padding = (visual.State & 16) != 0 ? NodePaintPadding(visual.Model) : 28;
                bounds.Inflate(padding, padding);
                if (visible.IntersectsWith(bounds))
                    DrawNode(graphics, visual, interactive, scale);
            }
        }

        /// <summary>
        /// Non-interactive painting turns off selection, current, issue and hover styling and never
        /// draws ports. Layers go halo, three shadow rings, fill, outline, hold fill, marks and
        /// text, issue badge, ports, then the current-node dot.
        /// </summary>
        private void DrawNode(Graphics graphics, NodeVisual visual, bool interactive, float scale)
        {
            FlowNode node = visual.Model;
            RectangleF b = visual.Bounds;
            bool selected = interactive && _selectedNodeIds.Contains(node.Id);
            bool current = interactive && node.Id == _currentNodeId;
            bool issue = interactive && _issueNodeIds.Contains(node.Id);
            bool hover = interactive && node.Id == _hoverNodeId;

            Color typeColor = TypeColor(IoInstruction.VisualKind(node));
            // A non-null result is restored at the very end so any sticker transform covers every
            // layer of the node.
            GraphicsState stickerState = BeginStickerPaint(graphics, node, b, interactive);
            // The current node gets a fresh, disposed NodeShape around bounds grown by 7 at alpha
            // 33; a selected node uses the visual's cached SelectionHalo at alpha 22.
            if (current || selected)
            {
                float ring = current ? 7 : 5;
                RectangleF halo = b;
                halo.Inflate(ring, ring);
                using (Brush glow = new SolidBrush(Color.FromArgb(current ? 33 : 22, Accent)))
                {
                    if (current)
                    {
                        using (GraphicsPath ringShape = NodeShape(node.Kind, halo))
                            graphics.FillPath(glow, ringShape);
                    }
                    else
                        graphics.FillPath(glow, visual.SelectionHalo);
                }
            }

            // Draws from the outermost ring inward; ring 1 is darker (alpha 42 dark, 10 light)
            // than rings 2 and 3 (18 and 4).
            for (int i = 3; i >= 1; i--)
            {
                using (Brush shadow = new SolidBrush(Dark
                    ? Color.FromArgb(i == 1 ? 42 : 18, 0, 0, 0)
                    : Color.FromArgb(i == 1 ? 10 : 4, 42, 61, 90)))
                    graphics.FillPath(shadow, visual.Shadow(i));
            }
            GraphicsPath shape = visual.Shape;
            // Input/output kinds are tinted toward their type colour, 14% in dark mode and 8% in
            // light.
            Color sheet = Dark ? Ui.Surface
                : node.Kind == NodeKind.Start ? Color.FromArgb(244, 253, 249)
                : node.Kind == NodeKind.End ? Color.FromArgb(248, 249, 252) : Color.White;
            if (IoInstruction.IsIo(node.Kind))
                sheet = UiMotion.Blend(sheet, typeColor, Dark ? 0.14f : 0.08f);
            using (Brush fill = new SolidBrush(sheet))
                graphics.FillPath(fill, shape);
            // Outline priority is selected or current, then issue, then hover, then the default.
            Color outline = selected || current ? Accent
                : issue ? Color.FromArgb(222, 139, 64)
                : hover ? (Dark ? Color.FromArgb(108, 108, 118) : Color.FromArgb(168, 168, 175))
                : (Dark ? Ui.Line : Color.FromArgb(214, 214, 220));
            // Dividing by scale keeps the stroke close to constant on screen. At scale 2, 2.2/2 =
            // 1.1 world units is 2.2 pixels; at scale 0.5 the clamp gives 2.2/0.75 ≈ 2.93 units,
            // about 1.47 pixels.
            using (Pen pen = new Pen(outline, selected || current ? 2.2f / Math.Max(.75f, scale) : 1.15f / Math.Max(.7f, scale)))
                graphics.DrawPath(pen, shape);
            PaintHoldFill(graphics, node, b, interactive);

            // Start and end nodes get a 20-unit round badge 22 in from the left, with a play
            // triangle for start and a square for end; the text starts at 47 to clear it.
            if (node.Kind == NodeKind.Start || node.Kind == NodeKind.End)
            {
                RectangleF capsuleMark = new RectangleF(b.X + 22, b.Y + b.Height / 2 - 10, 20, 20);
                using (Brush tint = new SolidBrush(Color.FromArgb(20, typeColor)))
                    graphics.FillEllipse(tint, capsuleMark);
                using (Brush mark = new SolidBrush(typeColor))
                {
                    if (node.Kind == NodeKind.Start)
                        graphics.FillPolygon(mark, new[] { new PointF(capsuleMark.X + 8, capsuleMark.Y + 5), new PointF(capsuleMark.X + 8, capsuleMark.Y + 15), new PointF(capsuleMark.X + 15, capsuleMark.Y + 10) });
                    else
                        graphics.FillRectangle(mark, capsuleMark.X + 6, capsuleMark.Y + 6, 8, 8);
                }
                DrawCenteredText(graphics, FriendlyNodeText(node), _bodyBoldFont, Ink,
                    new RectangleF(b.X + 47, b.Y + 5, b.Width - 63, b.Height - 10));
            }
            else if (node.Kind == NodeKind.Decision)
            {
                // FlowSizing supplies the title and body areas that fit inside the diamond.
                DrawTypeLabel(graphics, "CONDIZIONE", typeColor, FlowSizing.DecisionTitle(b));
                DrawCenteredText(graphics, FriendlyNodeText(node), _decisionFont, Ink, FlowSizing.DecisionBody(b));
            }
            else
            {
                // Input and output shapes are slanted by 19 units, so their text is inset 30
                // instead of 18.
                float horizontal = node.Kind == NodeKind.Input || node.Kind == NodeKind.Output ? 30 : 18;
                RectangleF label = new RectangleF(b.X + horizontal, b.Y + 14, b.Width - horizontal * 2, 14);
                DrawTypeLabel(graphics, TypeLabel(node.Kind), typeColor, label);
                DrawCenteredText(graphics, FriendlyNodeText(node), _bodyFont, Ink,
                    new RectangleF(b.X + horizontal, b.Y + 31, b.Width - horizontal * 2, b.Height - 43));
            }
            if (issue)
            {
                // On a diamond the badge sits inside the upper-right edge, because the bounds'
                // corner lies outside the shape; other kinds put it at the top-right corner.
                PointF marker = node.Kind == NodeKind.Decision ? new PointF(b.Right - 47, b.Top + 18) : new PointF(b.Right - 5, b.Top + 3);
                using (Brush backing = new SolidBrush(Dark ? Ui.Surface : Color.White)) graphics.FillEllipse(backing, marker.X - 10, marker.Y - 10, 20, 20);
                using (Brush warning = new SolidBrush(Color.FromArgb(229, 159, 64))) graphics.FillEllipse(warning, marker.X - 8, marker.Y - 8, 16, 16);
                DrawCenteredText(graphics, "!", _smallBoldFont, Color.White, new RectangleF(marker.X - 8, marker.Y - 9, 16, 17));
            }

            // Ports stay hidden while a hold fill is in progress.
            if (interactive && ShowsPorts(node) && holdFill <= 0)
                DrawPorts(graphics, node, scale);

            if (current)
            {
                // An 8-unit accent dot centred 11 units above the node marks the current step.
                RectangleF tab = new RectangleF(b.X + b.Width / 2 - 4, b.Y - 15, 8, 8);
                using (Brush dot = new SolidBrush(Accent)) graphics.FillEllipse(dot, tab);
            }
            if (stickerState != null)
                graphics.Restore(stickerState);
        }

        private void DrawTypeLabel(Graphics graphics, string text, Color color, RectangleF bounds)
        {
            DrawCenteredText(graphics, text, _labelFont, color, bounds);
        }

        /// <summary>
        /// Decision is a diamond through the edge midpoints, input/output a parallelogram slanted
        /// by 19, and everything else a rounded rectangle. Start/end use radius min(29, height/2),
        /// which gives a pill on nodes up to 58 tall, and other kinds use 11. The caller must
        /// dispose the returned path.
        /// </summary>
        private static GraphicsPath NodeShape(NodeKind kind, RectangleF bounds)
        {
            GraphicsPath path = new GraphicsPath();
            if (kind == NodeKind.Decision)
            {
                path.AddPolygon(new[] { new PointF(bounds.X + bounds.Width / 2, bounds.Top), new PointF(bounds.Right, bounds.Y + bounds.Height / 2), new PointF(bounds.X + bounds.Width / 2, bounds.Bottom), new PointF(bounds.Left, bounds.Y + bounds.Height / 2) });
            }
            else if (kind == NodeKind.Input || kind == NodeKind.Output)
            {
                float skew = 19;
                path.AddPolygon(new[] { new PointF(bounds.Left + skew, bounds.Top), new PointF(bounds.Right, bounds.Top), new PointF(bounds.Right - skew, bounds.Bottom), new PointF(bounds.Left, bounds.Bottom) });
            }
            else
            {
                path.Dispose();
                return RoundedRectangle(bounds, kind == NodeKind.Start || kind == NodeKind.End ? Math.Min(29, bounds.Height / 2) : 11);
            }
            return path;
        }

        /// <summary>
        /// End nodes have no outputs. Reveal is 1 for the selected node or when no port motion
        /// exists, otherwise the motion's value. Decision ports sit left (true) and right (false)
        /// and only show a label while that branch has no outgoing edge; other kinds get a single
        /// unlabelled "next" port.
        /// </summary>
        private void DrawPorts(Graphics graphics, FlowNode node, float scale)
        {
            if (node.Kind == NodeKind.End) return;
            float reveal = _selectedNodeId == node.Id ? 1 : hoverPorts.TryGetValue(node.Id, out PortMotion motion) ? motion.Value : 1;
            if (node.Kind == NodeKind.Decision)
            {
                bool trueUsed = _diagram != null && _diagram.Edges.Any(e => e.From == node.Id && e.Branch == "true");
                bool falseUsed = _diagram != null && _diagram.Edges.Any(e => e.From == node.Id && e.Branch == "false");
                DrawPort(graphics, OutputPoint(node, "true"), BranchLabelColor(node, "true"), trueUsed ? null : node.GetBranchLabel("true"), -1, scale, reveal);
                DrawPort(graphics, OutputPoint(node, "false"), BranchLabelColor(node, "false"), falseUsed ? null : node.GetBranchLabel("false"), 1, scale, reveal);
            }
            else
            {
                DrawPort(graphics, OutputPoint(node, "next"), Accent, null, 0, scale, reveal);
            }
        }
    }
}
