/*
 * Draws the flow-travel animation, the decision-outlet handles, the rewire drag and the
 * insert-into-arrow preview on top of the canvas. BeginFlowTravel and AnimateFlowStep start a
 * timed run along one edge. TickFlowAnimation repaints until that run and its target fill are
 * done, and PaintOverlays draws the trail from the elapsed time. Handle clicks go through
 * TryBeginRewire, MoveRewire and EndRewire, which share the rewireEdge state with PaintRewire.
 * While a block is dragged, CaptureInsertRoutes, RefreshInsertRoutes and UpdateInsertPreview keep
 * insertHover, insertStrength and insertReady current, and the two paint methods read them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;
namespace Drasaza {
public partial class FlowCanvas : Control {
    /// <summary>
    /// Moves the previous current edge into flowHistory and takes the new id out of it, so an edge
    /// is never both current and past. It then caches the flattened geometry and sets a duration
    /// from the on-screen length.
    /// </summary>
    void BeginFlowTravel(string id) {
        if (!string.IsNullOrEmpty(flowEdge) && flowEdge != id) flowHistory.Add(flowEdge);
        flowEdge = id; flowPoints = null; flowPath = null;
        if (id != null) flowHistory.Remove(id);
        EnsureScene();
        EdgeVisual edge;
        if (id != null && _edgeIndex.TryGetValue(id, out edge) && edge.Path != null) {
            // Flatten changes the path it is called on, so a clone is flattened and the scene's
            // path stays curved.
            using (GraphicsPath path = (GraphicsPath)edge.Path.Clone()) {
                path.Flatten(null, .25f); flowPoints = path.PathPoints;
            }
            flowPath = edge.Path;
            double length = 0; for (int i = 1; i < flowPoints.Length; i++) length += PointDistance(flowPoints[i - 1], flowPoints[i]);
            // The length-based time is 650 screen pixels per second, capped at 3000 ms, and it can
            // only raise flowDuration. For example, 325 world units at zoom 1 gives 500 ms, so a
            // duration of 800 stays 800.
            flowDuration = Math.Max(flowDuration, Math.Min(3000, (int)Math.Ceiling(length * _zoom / 650 * 1000)));
        }
        // Animation runs only when motion is enabled and there is an edge. Otherwise PaintOverlays
        // draws the finished state, because FlowProgress and the fill are read from the clock.
        InvalidateEdge(id); flowClock.Restart(); flowAnimating = UiMotion.Enabled && !string.IsNullOrEmpty(id); UpdatePulseTimer();
    }
    public void AnimateFlowStep(string edgeId, int milliseconds) {
        FlowAnimationDuration = milliseconds;
        // When the edge is already current, travel restarts directly. Otherwise the change goes
        // through the CurrentEdgeId setter.
        if (_currentEdgeId == edgeId) BeginFlowTravel(edgeId); else CurrentEdgeId = edgeId;
    }
    /// <summary>
    /// Invalidates every edge in the history before the list is cleared, so their trails are
    /// repainted away.
    /// </summary>
    void ClearFlowHistory() { foreach (var id in flowHistory) InvalidateEdge(id); flowHistory.Clear(); flowEdge = null; flowPoints = null; flowPath = null; flowAnimating = false; }
    /// <summary>
    /// Stops 120 ms after flowDuration, which is the moment the target fill in PaintOverlays
    /// reaches 1.
    /// </summary>
    void TickFlowAnimation() { if (!Visible || !UiMotion.Enabled) { flowAnimating = false; _pulseTimer.Stop(); return; } RequestFrameRepaint(); if (flowClock.ElapsedMilliseconds >= flowDuration + 120) { flowAnimating = false; _pulseTimer.Stop(); } }
    void PaintOverlays(Graphics g) {
        if (!string.IsNullOrEmpty(_currentEdgeId)) {
            EnsureScene();
            EdgeVisual edge;
            if (_edgeIndex.TryGetValue(_currentEdgeId, out edge) && edge.Path != null) {
                // Rebuilds the cached points when there are none, when the current edge changed,
                // or when the scene replaced the edge's path object.
                if (flowPoints == null || flowEdge != _currentEdgeId || !ReferenceEquals(flowPath, edge.Path)) {
                    using (GraphicsPath path = (GraphicsPath)edge.Path.Clone()) { path.Flatten(null, .25f); flowPoints = path.PathPoints; }
                    flowEdge = _currentEdgeId; flowPath = edge.Path;
                }
                float p = FlowProgress;
                var prefix = Prefix(flowPoints, p);
                // Pen widths are divided by the zoom, with a floor of .6, so they stay about the
                // same size on screen while zooming in. Below that zoom they shrink.
                using (var halo = new Pen(Color.FromArgb(27, Ui.Blue), 7 / Math.Max(.6f, _zoom)) { StartCap = LineCap.Round, EndCap = LineCap.Round }) g.DrawPath(halo, edge.Path);
                if (prefix.Count >= 2) using (var trail = new Pen(Ui.Blue, 3.6f / Math.Max(.6f, _zoom)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round }) g.DrawLines(trail, prefix.ToArray());
                // The dot marks the moving tip only while the trail is partial. Once progress
                // reaches 1, the arrowhead below takes its place.
                if (prefix.Count > 0 && p < 1f) { var tip = prefix[prefix.Count - 1]; float r = 4 / _zoom; using (var brush = new SolidBrush(Ui.Blue)) g.FillEllipse(brush, tip.X - r, tip.Y - r, r * 2, r * 2); }
                if (p >= 1f && edge.Points.Count >= 2) DrawArrow(g, edge.Points[edge.Points.Count - 2], edge.Points[edge.Points.Count - 1], Ui.Blue, 8 / Math.Max(.8f, _zoom));
                FlowNode target = FindNode(edge.Model.To);
                // The wash starts at 72% of the duration and lasts the remaining 28% plus 120 ms.
                // With 1000 ms it runs from 720 ms to 1120 ms.
                float fill = UiMotion.Enabled ? Math.Max(0, Math.Min(1, (flowClock.ElapsedMilliseconds - flowDuration * .72f) / (flowDuration * .28f + 120f))) : 1;
                if (target != null && fill > 0) {
                    RectangleF b = GetNodeBounds(target); var state = g.Save();
                    using (GraphicsPath cut = NodeShape(target.Kind, b)) g.SetClip(cut, CombineMode.Intersect);
                    // Clipping to the bottom fill fraction of the node's shape makes the wash rise
                    // from the bottom. For example, 0.25 colours the lowest quarter.
                    g.IntersectClip(new RectangleF(b.Left, b.Bottom - b.Height * fill, b.Width, b.Height * fill));
                    using (var wash = new SolidBrush(Color.FromArgb(Dark ? 58 : 36, Ui.Blue))) g.FillRectangle(wash, b);
                    g.Restore(state);
                }
                if (edge.Model.Branch == "true" || edge.Model.Branch == "false") DrawBranchLabel(g, edge.Points, FindNode(edge.Model.From), edge.Model.Branch, new RectangleF(-100000, -100000, 200000, 200000));
            }
        }
        // Handles and the rewire preview are painted whether or not a flow edge is active.
        PaintDecisionHandles(g); if (rewireEdge != null) PaintRewire(g);
    }
    /// <summary>
    /// Walks the polyline until the requested share of its total length is used up, ending with an
    /// interpolated point. For (0,0),(10,0),(10,10) at 0.75, the total is 20 and the budget 15. The
    /// walk keeps (10,0), then goes 5 of 10 into the next segment and ends at (10,5).
    /// </summary>
    internal static List<PointF> Prefix(PointF[] points, float progress) {
        var result = new List<PointF>(); if (points == null || points.Length == 0) return result; result.Add(points[0]);
        double total = 0; for (int i = 1; i < points.Length; i++) total += PointDistance(points[i - 1], points[i]);
        double remaining = total * Math.Max(0, Math.Min(1, progress));
        for (int i = 1; i < points.Length; i++) {
            // Near-zero segments are skipped, which also avoids dividing by zero in the
            // interpolation.
            double d = PointDistance(points[i - 1], points[i]); if (d < .001) continue;
            if (remaining >= d) { result.Add(points[i]); remaining -= d; }
            else { float amount = (float)(remaining / d); result.Add(new PointF(points[i - 1].X + (points[i].X - points[i - 1].X) * amount, points[i - 1].Y + (points[i].Y - points[i - 1].Y) * amount)); break; }
        }
        return result;
    }
    static double PointDistance(PointF a, PointF b) { double dx = b.X - a.X, dy = b.Y - a.Y; return Math.Sqrt(dx * dx + dy * dy); }
    /// <summary>
    /// Without the shared-target case, the handle sits on the last segment a short way back from
    /// the arrow tip. This reads pts[Count - 2], so the edge needs at least two points, which
    /// DecisionHandleVisible checks.
    /// </summary>
    PointF ArrowHandle(EdgeVisual edge) {
        // When several answers lead to the same block, their handles sit apart just above that block.
        if (_diagram.Edges.Any(e => e.From == edge.Model.From && e.To == edge.Model.To && e.Branch != edge.Model.Branch)) {
            FlowNode target = FindNode(edge.Model.To);
            if (target != null) {
                RectangleF box = DisplayBounds(target);
                // The true branch goes 18 screen units left of centre and every other branch 18 to
                // the right, 18 above the block.
                return new PointF(box.Left + box.Width / 2 + (edge.Model.Branch == "true" ? -18 : 18) / Math.Max(.1f, _zoom), box.Top - 18 / Math.Max(.1f, _zoom));
            }
        }
        List<PointF> pts = edge.Points; PointF end = pts[pts.Count - 1], before = pts[pts.Count - 2];
        double length = PointDistance(before, end);
        // Pulls back 12 screen units, but never more than 40% of the last segment. At zoom 1, a
        // 20-unit segment gives min(12, 8) = 8.
        float pull = Math.Min(12 / Math.Max(.4f, _zoom), (float)length * .4f);
        return length < .01 ? end : new PointF(end.X + (before.X - end.X) * pull / (float)length, end.Y + (before.Y - end.Y) * pull / (float)length);
    }
    /// <summary>
    /// A handle shows only when editing is allowed, no pointer gesture is running, and the edge has
    /// a routed polyline. The edge itself must also be selected, or its source must be a selected
    /// decision.
    /// </summary>
    bool DecisionHandleVisible(EdgeVisual edge) {
        FlowNode from = FindNode(edge.Model.From);
        return !ViewOnly && !IsPointerGestureActive && from != null && edge.Points != null && edge.Points.Count >= 2 && (edge.Model.Id == _selectedEdgeId || from.Kind == NodeKind.Decision && _selectedNodeIds.Contains(from.Id));
    }
    /// <summary>
    /// Each handle is a surface-filled circle with a plus sign, using the same anchor that
    /// TryBeginRewire hit-tests.
    /// </summary>
    void PaintDecisionHandles(Graphics g) {
        EnsureScene();
        foreach (EdgeVisual edge in _edgeVisuals) {
            if (!DecisionHandleVisible(edge)) continue;
            PointF p = ArrowHandle(edge); float r = 7.5f / Math.Max(.4f, _zoom);
            // The next branch is always blue, while decision branches take their label colour.
            Color stroke = edge.Model.Branch == "next" ? Ui.Blue : BranchLabelColor(FindNode(edge.Model.From), edge.Model.Branch);
            using (var back = new SolidBrush(Ui.Surface)) g.FillEllipse(back, p.X - r, p.Y - r, r * 2, r * 2);
            using (var pen = new Pen(stroke, 1.8f / Math.Max(.5f, _zoom))) {
                g.DrawEllipse(pen, p.X - r, p.Y - r, r * 2, r * 2);
                g.DrawLine(pen, p.X - r * .43f, p.Y, p.X + r * .43f, p.Y);
                g.DrawLine(pen, p.X, p.Y - r * .43f, p.X, p.Y + r * .43f);
            }
        }
    }
    bool TryBeginRewire(MouseEventArgs e) {
        if (_diagram == null || e.Button != MouseButtons.Left) return false;
        EnsureScene(); PointF world = ClientToWorld(e.Location);
        // Sorting by a bool in descending order puts the selected edge first, so it wins when
        // handles overlap.
        foreach (EdgeVisual edge in _edgeVisuals.OrderByDescending(x => x.Model.Id == _selectedEdgeId)) {
            // The hit radius is 11 screen units, a bit wider than the 7.5-unit circle that is
            // drawn.
            if (!DecisionHandleVisible(edge) || PointDistance(world, ArrowHandle(edge)) > 11 / Math.Max(.4f, _zoom)) continue;
            // The prior selection is remembered before only this edge is selected. Mouse capture
            // keeps the drag alive outside the control.
            RememberGestureSelection(); SetSelection(Enumerable.Empty<string>(), edge.Model.Id);
            rewireEdge = edge.Model.Id; rewireOrigin = e.Location; rewireMoved = false; Capture = true; Cursor = Cursors.Cross; RequestFrameRepaint();
            Report("Trascina la punta su un altro blocco. Esc annulla senza cambiare il collegamento."); return true;
        }
        return false;
    }
    bool MoveRewire(MouseEventArgs e) {
        if (rewireEdge == null) return false;
        // Once the pointer travels more than 4 pixels (Manhattan) from the press, the flag stays
        // set for the whole drag.
        rewireMoved |= Math.Abs(e.X - rewireOrigin.X) + Math.Abs(e.Y - rewireOrigin.Y) > 4;
        FlowNode target = HitNode(ClientToWorld(e.Location));
        // Start blocks cannot receive a rewired arrow, so they show the no-drop cursor.
        Cursor = target != null && target.Kind == NodeKind.Start ? Cursors.No : Cursors.Cross;
        RequestFrameRepaint(); return true;
    }
    /// <summary>
    /// All rewire state is cleared before the outcome is decided, so every release leaves rewire
    /// mode. The release then either opens the block picker on empty canvas, retargets the edge
    /// onto a different non-start block, or keeps the old link and reports why.
    /// </summary>
    bool EndRewire(MouseEventArgs e) {
        if (rewireEdge == null || e.Button != MouseButtons.Left) return false;
        // Keeps the diagram reference so the change is applied only if RaiseDiagramChanging did
        // not swap in another diagram.
        Diagram current = _diagram; var cableModel = current.Edges.FirstOrDefault(x => x.Id == rewireEdge);
        FlowNode target = HitNode(ClientToWorld(e.Location));
        bool moved = rewireMoved;
        rewireEdge = null; rewireMoved = false; ClearPointerState(); Capture = false; Cursor = Cursors.Default;
        if (moved && cableModel != null && target == null) {
            // Dragging the outlet to bare canvas captures that decision branch as a next-block insertion target.
            BeginConnect(cableModel.From, cableModel.Branch);
            ShowBlockPicker(e.Location);
            Report("Scegli una casella da inserire in questo ramo. Chiudi per mantenere il collegamento.");
        } else if (moved && cableModel != null && target != null && target.Kind != NodeKind.Start && target.Id != cableModel.To) {
            RaiseDiagramChanging();
            if (ReferenceEquals(current, _diagram)) { cableModel.To = target.Id; RaiseDiagramChanged(); SelectEdge(cableModel.Id); Report("Freccia ricollegata. Annulla ripristina la destinazione precedente."); }
        }
        else Report(moved ? "Collegamento precedente mantenuto. Rilascia su un blocco valido." : "Freccia selezionata. Trascina il punto blu per cambiare la destinazione.");
        RequestFrameRepaint(); return true;
    }
    /// <summary>
    /// Shows the dashed route the edge would take. A valid hovered block gets a real route and an
    /// outline. Otherwise the line runs from the outlet, 28 units sideways (left for true), to the
    /// cursor.
    /// </summary>
    void PaintRewire(Graphics g) {
        FlowEdge cable = _diagram == null ? null : _diagram.Edges.FirstOrDefault(x => x.Id == rewireEdge);
        if (cable == null) return; FlowNode from = FindNode(cable.From), target = HitNode(ClientToWorld(_lastMouse));
        if (from == null) return;
        List<PointF> pts = target != null && target.Kind != NodeKind.Start ? RouteEdge(from, target, cable.Branch) : CleanPoints(new List<PointF> { OutputPoint(from, cable.Branch), new PointF(OutputPoint(from, cable.Branch).X + (cable.Branch == "true" ? -28 : 28), OutputPoint(from, cable.Branch).Y), ClientToWorld(_lastMouse) });
        using (GraphicsPath path = RoundedRoute(pts, 10)) using (var p = new Pen(Ui.Blue, 2.5f / Math.Max(.5f, _zoom)) { DashStyle = DashStyle.Dash, StartCap = LineCap.Round, EndCap = LineCap.Round }) g.DrawPath(p, path);
        if (target != null && target.Kind != NodeKind.Start) using (GraphicsPath shape = NodeShape(target.Kind, GetNodeBounds(target))) using (var p = new Pen(Ui.Blue, 2 / _zoom)) g.DrawPath(p, shape);
    }
    void ClearInsertPreview() {
        // Routes own GraphicsPath objects, so they are disposed before the list is dropped.
        foreach (var route in insertRoutes) route.Dispose(); insertRoutes.Clear(); insertHover = null; insertStrength = 0; insertReady = false;
    }
    void CaptureInsertRoutes() {
        ClearInsertPreview();
        // The preview needs a dragged node and either exactly one selected node or a palette node.
        if ((_selectedNodeIds.Count != 1 && paletteNode == null) || _dragNode == null) return;
        EnsureScene();
        foreach (FlowEdge edge in (insertionDocument ?? _diagram).Edges) {
            // Edges touching the dragged node are skipped. So is any edge for which
            // FlowInsertion.Reason returns a value, which is read as a refusal.
            if (edge.From == _dragNode.Id || edge.To == _dragNode.Id || FlowInsertion.Reason(insertionDocument ?? _diagram, _dragNode.Id, edge.Id) != null) continue;
            FlowNode source = FindNode(edge.From), target = FindNode(edge.To);
            if (source == null || target == null) continue;
            using (GraphicsPath routePath = RoundedRoute(RouteEdge(source, target, edge.Branch), 10f)) {
                using (GraphicsPath flattened = (GraphicsPath)routePath.Clone()) {
                    flattened.Flatten(null, .4f);
                    // Keeps both the flattened points for distance tests and an unflattened clone
                    // for painting the glow.
                    insertRoutes.Add(new InsertRoute { Id = edge.Id, From = edge.From, To = edge.To, Branch = edge.Branch, Points = flattened.PathPoints, Path = (GraphicsPath)routePath.Clone() });
                }
            }
        }
    }
    /// <summary>
    /// Syncs each cached route with the current scene. It reuses the scene's path only while that
    /// edge keeps the same endpoints and branch; otherwise it routes the edge again.
    /// </summary>
    void RefreshInsertRoutes() {
        // Routes whose scene geometry is unchanged keep their cached points.
        EnsureScene();
        foreach (var route in insertRoutes) {
            FlowNode source = FindNode(route.From), target = FindNode(route.To);
            if (source == null || target == null) continue;
            GraphicsPath currentPath = null;
            EdgeVisual currentVisual;
            if (_edgeIndex.TryGetValue(route.Id, out currentVisual) && currentVisual.From == route.From && currentVisual.To == route.To && currentVisual.Branch == route.Branch) currentPath = currentVisual.Path;
            if (currentPath != null && ReferenceEquals(route.ScenePath, currentPath)) continue;
            using (GraphicsPath routePath = currentPath == null ? RoundedRoute(RouteEdge(source, target, route.Branch), 10f) : (GraphicsPath)currentPath.Clone()) {
                using (GraphicsPath flattened = (GraphicsPath)routePath.Clone()) {
                    flattened.Flatten(null, .4f);
                    var refreshed = flattened.PathPoints;
                    route.ScenePath = currentPath;
                    // ScenePath is recorded before this check, so a route whose points did not
                    // change is still skipped by reference on the next call.
                    if (refreshed.SequenceEqual(route.Points)) continue;
                    route.Dispose(); route.Path = (GraphicsPath)routePath.Clone(); route.Points = refreshed;
                }
            }
        }
    }
    /// <summary>
    /// Projects p onto segment ab, clamps the projection to the segment, and returns the remaining
    /// distance. For p(5,3), a(0,0), b(10,0), t is 0.5 and the result is 3. A zero-length segment
    /// measures to a.
    /// </summary>
    static float InsertSegmentDistance(PointF p, PointF a, PointF b) {
        float dx = b.X - a.X, dy = b.Y - a.Y;
        float length = dx * dx + dy * dy;
        float t = length < .001f ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / length));
        float rx = p.X - a.X - t * dx, ry = p.Y - a.Y - t * dy;
        return (float)Math.Sqrt(rx * rx + ry * ry);
    }
    void UpdateInsertPreview() {
        // Hovering the trash target cancels any insertion preview.
        if (TrashReady && TrashBounds().Contains(_lastMouse)) { insertHover = null; insertStrength = 0; insertReady = false; return; }
        if (_dragNode == null || !_dragging || (paletteNode == null && !_dragMoved) || (_selectedNodeIds.Count != 1 && paletteNode == null)) {
            insertHover = null; insertStrength = 0; insertReady = false; return;
        }
        RefreshInsertRoutes();
        RectangleF moving = GetNodeBounds(_dragNode);
        PointF origin = new PointF(moving.Left + moving.Width / 2, moving.Top + moving.Height / 2);
        // The search is capped at 90 screen units, so a route farther than that from the block's
        // centre is never chosen.
        float near = 90 / Math.Max(.1f, _zoom), distance = near;
        InsertRoute best = null;
        // Routes in blockedBypass are ignored until the block moves more than 38 screen units from
        // all of them, or the mouse moves more than 50 pixels from the press. The flag then stays
        // set.
        if (blockedBypass.Count > 0 && !bypassExited) {
            float returning = float.MaxValue;
            foreach (InsertRoute route in insertRoutes.Where(r => blockedBypass.Contains(r.Id))) for (int i = 1; i < route.Points.Length; i++) returning = Math.Min(returning, InsertSegmentDistance(origin, route.Points[i - 1], route.Points[i]));
            bypassExited = returning > 38 / Math.Max(.1f, _zoom) || Math.Sqrt(Math.Pow(_lastMouse.X - _mouseDown.X, 2) + Math.Pow(_lastMouse.Y - _mouseDown.Y, 2)) > 50;
        }
        foreach (InsertRoute route in insertRoutes) {
            if (!bypassExited && blockedBypass.Contains(route.Id)) continue;
            for (int i = 1; i < route.Points.Length; i++) {
                float d = InsertSegmentDistance(origin, route.Points[i - 1], route.Points[i]);
                if (d < distance) { distance = d; best = route; }
            }
        }
        bool wasReady = insertReady;
        insertHover = best; insertDistance = distance;
        // Strength falls linearly from 1 on the route to 0 at the cap. At 45 of 90 units it is
        // 0.5, and a drop is armed within 22 screen units.
        insertStrength = best == null ? 0 : Math.Max(0, 1 - distance / near);
        insertReady = best != null && distance <= 22 / Math.Max(.1f, _zoom);
        // The hint is reported only when readiness flips, not on every mouse move.
        if (wasReady != insertReady) Report(insertReady ? "Rilascia per inserire il blocco nella freccia. Ctrl+Z annulla l’intero gesto." : "Trascina il blocco vicino a una freccia: il blu indica dove puoi inserirlo.");
    }
    void PaintInsertPreview(Graphics g) {
        if (!_dragging || insertHover == null || insertStrength <= 0 || _dragNode == null) return;
        RectangleF box = GetNodeBounds(_dragNode);
        PointF center = new PointF(box.Left + box.Width / 2, box.Top + box.Height / 2);
        // The glow radius is half the block's diagonal plus 48 screen units scaled by 0.4 + 0.6 ×
        // strength. A 120×80 block at strength 0.5 and zoom 1 gives 72.1 + 33.6 ≈ 105.7.
        float radius = (float)Math.Sqrt(box.Width * box.Width + box.Height * box.Height) / 2 + 48 / Math.Max(.1f, _zoom) * (.4f + .6f * insertStrength);
        var state = g.Save();
        // Clipping to a padded square around the block keeps the glow from spreading along the
        // whole arrow.
        g.IntersectClip(new RectangleF(center.X - radius - 24 / _zoom, center.Y - radius - 24 / _zoom, 2 * radius + 48 / _zoom, 2 * radius + 48 / _zoom));
        // Four strokes go from wide and faint to thin and nearly opaque, layering into a soft halo
        // with a sharp core.
        float[] widths = { 22, 12, 5, 2.4f }; int[] alphas = { 25, 48, 105, 235 };
        try {
            for (int i = 0; i < widths.Length; i++) {
                using (ImageAttributes attributes = new ImageAttributes()) {
                    // The white tile's RGB is scaled to Ui.Blue, and its alpha to this stroke's
                    // alpha times the strength.
                    var matrix = new ColorMatrix { Matrix00 = Ui.Blue.R / 255f, Matrix11 = Ui.Blue.G / 255f, Matrix22 = Ui.Blue.B / 255f, Matrix33 = alphas[i] / 255f * insertStrength };
                    attributes.SetColorMatrix(matrix);
                    using (var glow = new TextureBrush(insertGlowTile, new Rectangle(0, 0, insertGlowTile.Width, insertGlowTile.Height), attributes))
                    using (var transform = new Matrix(2 * radius / insertGlowTile.Width, 0, 0, 2 * radius / insertGlowTile.Height, center.X - radius, center.Y - radius)) {
                        glow.WrapMode = WrapMode.Clamp; glow.Transform = transform;
                        using (var glowPen = new Pen(glow, widths[i] / Math.Max(.2f, _zoom)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round }) g.DrawPath(glowPen, insertHover.Path);
                    }
                }
            }
        } finally { g.Restore(state); }
    }
    /// <summary>
    /// Builds a radial mask, opaque at the centre and falling linearly to transparent 63.5 pixels
    /// out, so the corners are fully transparent.
    /// </summary>
    static Bitmap CreateInsertGlowTile() {
        var tile = new Bitmap(128, 128, PixelFormat.Format32bppPArgb);
        for (int y = 0; y < tile.Height; y++) for (int x = 0; x < tile.Width; x++) {
            double dx = (x - 63.5) / 63.5, dy = (y - 63.5) / 63.5;
            int alpha = (int)(255 * Math.Max(0, 1 - Math.Sqrt(dx * dx + dy * dy)));
            tile.SetPixel(x, y, Color.FromArgb(alpha, Color.White));
        }
        return tile;
    }
    void PaintInsertHint(Graphics g) {
        if (!_dragging || insertHover == null || insertStrength < .1f) return;
        string text = insertReady ? "Rilascia per inserire" : "Avvicina il blocco alla freccia";
        Size size = TextRenderer.MeasureText(text, Font);
        RectangleF box = GetNodeBounds(_dragNode);
        PointF clientTop = WorldToClient(new PointF(box.Left + box.Width / 2, box.Top));
        PointF clientBottom = WorldToClient(new PointF(box.Left, box.Bottom));
        // The tag sits 26 pixels above the block. If that would put it within 8 pixels of the top,
        // it moves below the block instead.
        int y = (int)clientTop.Y - size.Height - 26;
        if (y < 8) y = (int)clientBottom.Y + 12;
        // Keeps the tag inside the client area with small margins on every side.
        Point point = new Point(Math.Max(8, Math.Min(ClientSize.Width - size.Width - 24, (int)clientTop.X - size.Width / 2 - 10)), Math.Max(8, Math.Min(ClientSize.Height - size.Height - 22, y)));
        Rectangle tag = new Rectangle(point.X, point.Y, size.Width + 20, size.Height + 14);
        using (var brush = new SolidBrush(Ui.Surface)) g.FillRectangle(brush, tag);
        using (var pen = new Pen(Ui.Blue)) g.DrawRectangle(pen, tag);
        TextRenderer.DrawText(g, text, Font, new Point(point.X + 10, point.Y + 7), Ui.Blue);
    }
    /// <summary>
    /// Non-decision blocks always continue on the next branch. For a decision, this returns null
    /// when the edge is missing, and otherwise asks the user through BranchContinuationDialog which
    /// branch continues to the old target.
    /// </summary>
    string InsertionBranch(FlowNode n, string edgeId, Diagram context = null) {
        if (n.Kind != NodeKind.Decision) return "next";
        FlowEdge edge = (context ?? _diagram).Edges.FirstOrDefault(x => x.Id == edgeId);
        if (edge == null) return null;
        FlowNode target = (context ?? _diagram).Nodes.FirstOrDefault(x => x.Id == edge.To);
        return BranchContinuationDialog.Choose(FindForm(), n, "Quale ramo continua verso " + (target == null ? "il blocco successivo" : FriendlyNodeText(target)) + "?\nScegli un percorso oppure lascia libere entrambe le uscite.", "Inserisci la decisione", false, true, true, true);
    }
}
}
