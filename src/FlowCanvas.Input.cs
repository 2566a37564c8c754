/*
 * Handles mouse, keyboard, wheel, focus and capture input for the canvas, turning pointer movement
 * into panning, node dragging, area selection, connection drawing and edge rewiring. Gesture
 * fields such as _mouseDown, _dragNode, _marquee, _panning and _connectionPointerActive are read
 * by OnMouseMove and OnMouseUp, and ClearPointerState resets all of them. On release, a drag goes
 * through CommitDrag, which may detach the block or insert it into an edge before raising the
 * diagram change events; a connection ends in CompleteConnection or the block picker.
 * CancelPointerGesture rolls back positions, pan and selection on Escape, focus loss or capture
 * loss, and arrow keys nudge the selection inside bounds set by TryConstrainOffset.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
namespace Drasaza { public partial class FlowCanvas : Control {
    protected override void OnMouseMove(MouseEventArgs e) {
        // In view-only mode only an active pan goes on; every other move just reaches the base
        // handler, with no hover, tooltip or cursor update.
        if (ViewOnly && !_panning) { base.OnMouseMove(e); return; }
        base.OnMouseMove(e); _lastMouse = e.Location;
        // A rewire in progress sees the move first; when MoveRewire handles it, no other gesture
        // does.
        if (MoveRewire(e)) return;
        if (_panning) {
            if ((e.Button & MouseButtons.Middle) == 0) return;
            // Travel is the Manhattan distance from the press point, and once it passes 4 pixels
            // the pan stays latched: moving 3 right and 2 down (5) starts panning, 2 and 2 (4)
            // does not.
            if (Math.Abs(e.X - _mouseDown.X) + Math.Abs(e.Y - _mouseDown.Y) > 4) _panMoved = true;
            // Pan is the press-time origin plus total travel, not a sum of per-event deltas, so
            // missed move events cause no drift.
            if (_panMoved) { _panX = _panOriginX + (e.X - _mouseDown.X); _panY = _panOriginY + (e.Y - _mouseDown.Y); RequestFrameRepaint(); RaiseViewChanged(); }
            return;
        }
        // A single click arms a connection or empty-space gesture only.
        // Area selection begins solely after real pointer travel.
        if (_connectionPointerActive) {
            bool moved = Math.Abs(e.X - _mouseDown.X) + Math.Abs(e.Y - _mouseDown.Y) > 4;
            // Only a press on empty space that did not start on a port becomes area selection
            // after real travel; a port press stays a connection gesture and only repaints.
            if (!_connectionPointerFromPort && _connectionPointerFromBlank && moved) {
                _connectionPointerActive = false; CancelConnection(false);
                _marquee = true; _marqueeMoved = true;
                // The rectangle starts at the world point saved at press time, not where the
                // threshold was crossed.
                _marqueeOrigin = _connectionPointerOrigin; _marqueeCurrent = ClientToWorld(e.Location);
                // Without Shift or Ctrl at press time, the old selection is dropped as soon as
                // area selection starts.
                if (!_marqueeAdditive) SetSelection(Enumerable.Empty<string>(), null);
            } else { RequestFrameRepaint(); return; }
        }
        if (_dragNode != null && (e.Button & MouseButtons.Left) != 0) {
            // _dragMoved latches true once the DPI-scaled radius is passed and is not reset while
            // the button is held.
            if (DragDisplaced(e.Location)) _dragMoved = true;
            // A negative liftStart means no lift is in progress, and only then is the sticker
            // cleared.
            if (!_dragging && _dragMoved) { _dragging = true; if (liftStart < 0) ClearSticker(); }
            // Snapping is off while moving; CommitDrag applies it on release.
            if (_dragging && _dragMoved) { UpdateDragPosition(e.Location, false); UpdateInsertPreview(); RequestFrameRepaint(); }
            return;
        }
        if (_marquee) {
            if (!_marqueeMoved && Math.Abs(e.X - _mouseDown.X) + Math.Abs(e.Y - _mouseDown.Y) > 4) _marqueeMoved = true;
            if (_marqueeMoved) {
                _marqueeCurrent = ClientToWorld(e.Location);
                // Min and max normalise the rectangle so dragging up or left still works: origin
                // (100,50) and current (40,80) give left 40, top 50, right 100, bottom 80.
                RectangleF area = RectangleF.FromLTRB(Math.Min(_marqueeOrigin.X, _marqueeCurrent.X), Math.Min(_marqueeOrigin.Y, _marqueeCurrent.Y), Math.Max(_marqueeOrigin.X, _marqueeCurrent.X), Math.Max(_marqueeOrigin.Y, _marqueeCurrent.Y));
                // A node is taken if its displayed bounds merely touch the rectangle, not only
                // when fully inside it.
                IEnumerable<string> marqueeIds = _diagram == null ? Enumerable.Empty<string>() : _diagram.Nodes.Where(n => area.IntersectsWith(DisplayBounds(n))).Select(n => n.Id);
                // Additive mode unions with the selection saved at gesture start, so shrinking the
                // rectangle drops nodes it no longer covers but keeps the earlier ones.
                SetSelection(_marqueeAdditive ? _selectionBeforeGesture.Concat(marqueeIds) : marqueeIds, null); RequestFrameRepaint();
            } return;
        }
        PointF hoverWorld = ClientToWorld(e.Location);
        // A port area counts as hovering its node, so the tooltip also shows over ports.
        FlowNode hit = HitNode(hoverWorld); if (hit == null) hit = PortNodeAt(hoverWorld);
        string hoverId = hit == null ? null : hit.Id;
        // The tooltip is rebuilt only when the hovered node changes, not on every move.
        if (_hoverNodeId != hoverId) {
            SetHoverNode(hoverId);
            _toolTip.SetToolTip(this, hit == null || IsConnecting ? string.Empty : TypeLabel(hit.Kind) + "\n" + FriendlyNodeText(hit) + "\nDoppio clic per modificare");
        }
        // While connecting, a Start node shows the No cursor because CompleteConnection refuses it
        // as a target.
        if (IsConnecting) { Cursor = hit != null && hit.Kind == NodeKind.Start ? Cursors.No : Cursors.Cross; RequestFrameRepaint(); } else Cursor = PortNodeAt(hoverWorld) != null ? Cursors.Cross : (hit != null || HitEdge(hoverWorld) != null ? Cursors.Hand : Cursors.Default);
    }
    protected override void OnMouseUp(MouseEventArgs e) {
        base.OnMouseUp(e);
        // Middle-button releases skip this path, so a pan can still end in view-only mode.
        if (ViewOnly && e.Button != MouseButtons.Middle) {
            // The pressed node is consumed on every release, so a stale id cannot fire on a later
            // click.
            string node = readOnlyDownNode; readOnlyDownNode = null;
            // In view-only mode, a left click without drag movement on the node pressed earlier is
            // forwarded to readOnlyNodeTapped, if it is set.
            if (e.Button == MouseButtons.Left && node != null && !DragDisplaced(e.Location)) { Action<string> viewNode = readOnlyNodeTapped; if (viewNode != null) viewNode(node); }
            return;
        }
        _lastMouse = e.Location;
        // A rewire edge still set after EndRewire returns false also swallows the release.
        if (EndRewire(e) || rewireEdge != null) return;
        if (_panning && e.Button != MouseButtons.Middle) return;
        // While a left-button gesture runs, releases of other buttons are ignored so they cannot
        // end it.
        if ((_dragNode != null || _marquee || _connectionPointerActive) && e.Button != MouseButtons.Left) return;
        if (_connectionPointerActive && e.Button == MouseButtons.Left) {
            // A release counts as a port click only within 4 pixels of travel; then the picker
            // opens at a suggested spot under the source instead of hit testing a target,
            // otherwise a node under the pointer completes the link or the picker opens at the
            // pointer.
            bool fromPort = _connectionPointerFromPort && Math.Abs(e.X - _mouseDown.X) + Math.Abs(e.Y - _mouseDown.Y) <= 4;
            ClearPointerState(); Capture = false;
            if (IsConnecting && fromPort) { FlowNode source = FindNode(_connectSourceId); if (source != null) ShowBlockPickerAt(e.Location, NextBlockCenter(source, _connectBranch), true); }
            else if (IsConnecting) { FlowNode target = HitNode(ClientToWorld(e.Location)); if (target != null) CompleteConnection(target); else ShowBlockPicker(e.Location); }
            Cursor = IsConnecting ? Cursors.Cross : Cursors.Default; RequestFrameRepaint(); return;
        }
        // pendingDoubleEdit comes from OnMouseDoubleClick and is consumed here exactly once.
        string readyDoubleEdit = pendingDoubleEdit; pendingDoubleEdit = null;
        // Editing needs the release on the very node that was double-clicked, with no drag travel,
        // within the system double-click time measured from the press.
        bool editOnClick = readyDoubleEdit != null && _dragNode != null && _dragNode.Id == readyDoubleEdit && !_dragMoved && !DragDisplaced(e.Location) && manipulationClock.ElapsedMilliseconds - pointerDownAt < SystemInformation.DoubleClickTime;
        bool showContextMenu = e.Button == MouseButtons.Right && !_panning && !_connectionPointerActive;
        // When CommitTrashDrop handles the drop, neither the drag commit nor click selection runs.
        if (!CommitTrashDrop()) {
            // A release beyond the threshold commits as a drag even if no move event crossed it;
            // otherwise the click ids are read before ClearPointerState wipes them, and toggle-off
            // wins over collapsing to a single node.
            if (_dragNode != null && (_dragging || DragDisplaced(e.Location))) { _dragMoved |= DragDisplaced(e.Location); _dragging = true; if (liftStart < 0) ClearSticker(); CommitDrag(); }
            else { string click = _collapseOnClickId; string toggleOff = _toggleOffOnClickId; ClearPointerState(); if (toggleOff != null) SetSelection(_selectedNodeIds.Where(id => id != toggleOff), null); else if (click != null) SetSelection(new[] { click }, null); }
        }
        // Pointer state is already cleared before capture is released, and releasing capture runs
        // OnMouseCaptureChanged.
        Capture = false; Cursor = IsConnecting ? Cursors.Cross : Cursors.Default; RequestFrameRepaint();
        // Editing and the context menu start only after the gesture state is reset and a repaint
        // is requested.
        if (editOnClick) { SelectNode(readyDoubleEdit); EventHandler modifyNode = editRequested; if (modifyNode != null) modifyNode(this, EventArgs.Empty); }
        if (showContextMenu) ShowContextMenu(e.Location);
    }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); SetHoverNode(null); _toolTip.SetToolTip(this, string.Empty); }
    protected override bool IsInputKey(Keys keyData) {
        Keys key = keyData & Keys.KeyCode;
        // Returning true lets arrows, Space and Delete reach OnKeyDown instead of being used for
        // focus navigation.
        if (key == Keys.Left || key == Keys.Right || key == Keys.Up || key == Keys.Down || key == Keys.Space || key == Keys.Delete) return true;
        return base.IsInputKey(keyData);
    }
    protected override void OnKeyDown(KeyEventArgs e) {
        // Clipboard shortcuts are checked before ViewOnly, so they also run in view-only mode.
        if (HandleClipboardShortcut(e.KeyData)) { e.Handled = true; e.SuppressKeyPress = true; return; }
        if (ViewOnly) { e.Handled = true; e.SuppressKeyPress = true; return; }
        // During a pointer gesture only Escape gets through; every other key is swallowed.
        if (IsPointerGestureActive && e.KeyCode != Keys.Escape) { e.Handled = true; e.SuppressKeyPress = true; return; }
        if (e.KeyCode == Keys.Apps || e.Shift && e.KeyCode == Keys.F10) {
            // The keyboard menu opens at the client centre, or at the centre of the selected
            // node's displayed bounds converted to client coordinates.
            Point menuAt = new Point(ClientSize.Width / 2, ClientSize.Height / 2);
            FlowNode selected = FindNode(SelectedNodeId);
            if (selected != null) { RectangleF bounds = DisplayBounds(selected); menuAt = Point.Round(WorldToClient(new PointF(bounds.Left + bounds.Width / 2f, bounds.Top + bounds.Height / 2f))); }
            Focus(); ShowContextMenu(menuAt); e.Handled = true; e.SuppressKeyPress = true;
        } else if (e.KeyCode == Keys.Space) { e.Handled = true; e.SuppressKeyPress = true; }
        else if (e.KeyCode == Keys.Escape) {
            // Both run; only gesture cancellation is reported here, while CancelConnection reports
            // its own cancellation.
            bool cancelled = CancelPointerGesture(true, true); CancelConnection(true);
            if (cancelled) Report("Gesto annullato.");
            e.Handled = true; e.SuppressKeyPress = true;
        } else if (e.KeyCode == Keys.Delete || e.KeyCode == Keys.Back) { DeleteSelection(); e.Handled = true; e.SuppressKeyPress = true; }
        else if (e.Control && e.KeyCode == Keys.D) { DuplicateSelected(); e.Handled = true; e.SuppressKeyPress = true; }
        else if (e.Control && e.KeyCode == Keys.A) { SelectAllNodes(); e.Handled = true; e.SuppressKeyPress = true; }
        else if (e.KeyCode == Keys.Return && FindNode(_selectedNodeId) != null) { EventHandler modifyNode = editRequested; if (modifyNode != null) modifyNode(this, EventArgs.Empty); e.Handled = true; e.SuppressKeyPress = true; }
        else if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right || e.KeyCode == Keys.Up || e.KeyCode == Keys.Down) {
            List<FlowNode> nodes = SelectedNodes();
            if (nodes.Count != 0) {
                // Step in world units: 48 with Shift, 24 with grid snapping, otherwise 1.
                float step = e.Shift ? 48f : SnapToGrid ? 24f : 1f;
                // Left gives (-step, 0) and Down gives (0, step); other keys never reach this
                // line.
                PointF requested = new PointF(e.KeyCode == Keys.Left ? -step : e.KeyCode == Keys.Right ? step : 0f, e.KeyCode == Keys.Up ? -step : e.KeyCode == Keys.Down ? step : 0f);
                Dictionary<string, PointF> origins = nodes.ToDictionary(n => n.Id, n => new PointF(n.X, n.Y));
                PointF offset;
                // Change events fire only for a non-zero constrained offset, so a nudge against
                // the boundary records no change.
                if (TryConstrainOffset(origins, requested, out offset) && (offset.X != 0f || offset.Y != 0f)) { RaiseDiagramChanging(); ApplyOffset(origins, offset); RaiseDiagramChanged(); }
                // With an empty selection Handled stays false and the arrow key goes to the base
                // handler.
                e.Handled = true;
            }
        }
        if (!e.Handled) base.OnKeyDown(e);
    }
    protected override void OnLostFocus(EventArgs e) {
        // Losing focus mid-gesture restores node positions, selection and pan.
        CancelPointerGesture(true, true);
        if (!_panning) Cursor = IsConnecting ? Cursors.Cross : Cursors.Default;
        base.OnLostFocus(e);
    }
    /// <summary>
    /// Losing capture, for instance to another window, cancels the gesture the same way.
    /// </summary>
    protected override void OnMouseCaptureChanged(EventArgs e) { if (!Capture) CancelPointerGesture(true, true); base.OnMouseCaptureChanged(e); }
    /// <summary>
    /// Overridable source of modifier state, read when a connection pointer begins and when a drag
    /// snaps.
    /// </summary>
    protected virtual Keys GetInteractionModifiers() { return Control.ModifierKeys; }
    /// <summary>
    /// A copy, so later selection changes do not alter the saved set.
    /// </summary>
    private void RememberGestureSelection() { _selectionBeforeGesture = new HashSet<string>(_selectedNodeIds); _edgeBeforeGesture = _selectedEdgeId; }
    private void BeginConnectionPointer(PointF origin, bool fromPort, bool fromBlank) {
        RememberGestureSelection(); _connectionPointerActive = true; _connectionPointerFromPort = fromPort; _connectionPointerFromBlank = fromBlank; _connectionPointerOrigin = origin;
        // Shift or Ctrl held at press time makes a later area selection additive.
        _marqueeAdditive = (GetInteractionModifiers() & (Keys.Shift | Keys.Control)) != Keys.None; Capture = true; Cursor = Cursors.Cross;
    }
    private void ClearPointerState() {
        // Resets every gesture field; callers must read what they need before calling.
        pendingDoubleEdit = null; ClearInsertPreview(); ClearSticker(); paletteNode = null; rewireEdge = null; rewireMoved = false; _connectionPointerActive = _connectionPointerFromPort = _connectionPointerFromBlank = false;
        _dragNode = null; _dragOrigins = null; _dragging = _dragMoved = false; _marquee = _marqueeMoved = false; _panning = _panMoved = false;
        _collapseOnClickId = null; _toggleOffOnClickId = null; _selectionBeforeGesture = null; _edgeBeforeGesture = null;
    }
    private bool CancelPointerGesture(bool restoreSelection, bool restoreView) {
        bool active = IsPointerGestureActive; if (!active) return false;
        // A zero offset puts every dragged node back at its saved origin.
        if (_dragOrigins != null) ApplyOffset(_dragOrigins, PointF.Empty);
        // Read before ClearPointerState nulls them.
        HashSet<string> selection = _selectionBeforeGesture; string edge = _edgeBeforeGesture;
        // The view is restored only if the pan actually moved.
        bool requestedView = restoreView && _panning && _panMoved; if (requestedView) { _panX = _panOriginX; _panY = _panOriginY; }
        ClearPointerState(); if (Capture) Capture = false;
        if (restoreSelection && selection != null) SetSelection(selection, edge);
        if (requestedView) RaiseViewChanged();
        Cursor = IsConnecting ? Cursors.Cross : Cursors.Default; RequestFrameRepaint(); return true;
    }
    private bool DragDisplaced(Point point) {
        // Radius is at least 6 pixels and scales with DPI: scale 1.5 gives 9, so displacement
        // squared must exceed 81; long arithmetic keeps the squares from overflowing.
        int threshold = Math.Max(6, (int)Math.Ceiling(NativeTheme.DpiScale(this) * 6f));
        long dx = point.X - _mouseDown.X, dy = point.Y - _mouseDown.Y; return dx * dx + dy * dy > threshold * threshold;
    }
    private void UpdateDragPosition(Point position, bool snap) {
        PointF p = ClientToWorld(position);
        PointF delta = new PointF(p.X - _dragWorldOrigin.X, p.Y - _dragWorldOrigin.Y);
        // The node's resulting position is rounded, not the delta, so the dragged node lands on
        // the grid and the others keep their relative offsets; Alt turns snapping off.
        if (snap && SnapToGrid && (GetInteractionModifiers() & Keys.Alt) == Keys.None) { delta.X = GridSnap.Round(_dragNodeOrigin.X + delta.X) - _dragNodeOrigin.X; delta.Y = GridSnap.Round(_dragNodeOrigin.Y + delta.Y) - _dragNodeOrigin.Y; }
        PointF bounded;
        // If the selection is too wide to constrain, the nodes stay where they are.
        if (TryConstrainOffset(_dragOrigins, delta, out bounded)) ApplyOffset(_dragOrigins, bounded);
    }
    private void CommitDrag() {
        if (_dragMoved) UpdateDragPosition(_lastMouse, false);
        // placed holds the unsnapped drop positions and is taken before the snapped pass; it feeds
        // the placement animation and the "skip" branch.
        Dictionary<string, PointF> placed = ModelPositions(); if (_dragMoved) UpdateDragPosition(_lastMouse, true);
        UpdateInsertPreview(); string insertId = insertReady && insertHover != null ? insertHover.Id : null; FlowNode moved = _dragNode;
        Diagram owner = _diagram; bool wasDetached = stickerDetached, wasAmbiguous = stickerAmbiguous, wasNoDetach = stickerDetachNone, wasLifted = liftStart >= 0;
        // The edge under the drop is looked up in insertionDocument when set, otherwise in the
        // live diagram.
        FlowEdge oldEdge = insertId == null ? null : (insertionDocument ?? _diagram).Edges.FirstOrDefault(x => x.Id == insertId);
        string oldFrom = oldEdge == null ? null : oldEdge.From, oldTo = oldEdge == null ? null : oldEdge.To;
        // The old link counts as forward when its target sits lower than its source; Reflow uses
        // this.
        bool oldForward = oldEdge != null && FindNode(oldTo).Y > FindNode(oldFrom).Y;
        Dictionary<string, PointF> origins = _dragOrigins, finalPositions = new Dictionary<string, PointF>();
        foreach (string id in origins.Keys) { FlowNode node = FindNode(id); if (node != null) finalPositions[id] = new PointF(node.X, node.Y); }
        // A drag that ends where it began counts as unchanged.
        bool positionChanged = finalPositions.Any(pair => pair.Value != origins[pair.Key]);
        // Nodes are put back at their pre-drag origins before any model change, so the snapshot
        // taken by RaiseDiagramChanging holds the original layout and undo returns the blocks to
        // where the drag began. The final positions are reapplied later from finalPositions.
        ApplyOffset(origins, PointF.Empty); ClearPointerState(); Capture = false;
        string decision = wasAmbiguous ? "none" : null; if (wasAmbiguous && decision == null) { StartLanding(moved.Id, false); RequestFrameRepaint(); Report("Stacco annullato: posizione e collegamenti conservati."); return; }
        // If the diagram object differs from the one captured at the start, nothing is applied.
        if (!ReferenceEquals(owner, _diagram)) return;
        // Detach and insertion are first tried on a clone, so a failure leaves the live diagram
        // untouched.
        Diagram proposed = DiagramIO.Clone(_diagram);
        bool shouldDetach = wasDetached || decision != null;
        // Disconnect for the no-detach sticker or "none", Detach for a detached sticker, DetachVia
        // for any other decision.
        bool detached = wasNoDetach || decision == "none" ? FlowPlacement.Disconnect(proposed, moved.Id) : wasDetached ? FlowPlacement.Detach(proposed, moved.Id) : decision != null && FlowPlacement.DetachVia(proposed, moved.Id, decision);
        if (shouldDetach && !detached) { StartLanding(moved.Id, false); Report("Il percorso non può essere richiuso in questo modo. Nessuna modifica applicata."); return; }
        // The pending drop fields describe the drop while InsertionBranch runs; the finally clears
        // them even if it throws.
        string branch = null; pendingDropPositions = placed; pendingDropId = moved.Id; pendingDropDetached = shouldDetach; RequestFrameRepaint();
        try { branch = insertId == null ? null : InsertionBranch(moved, insertId, proposed); } finally { pendingDropPositions = null; pendingDropId = null; pendingDropDetached = false; }
        // "skip" keeps the nodes at their unsnapped drop positions and drops the reflow
        // information.
        if (branch == "skip") { foreach (string id in origins.Keys) finalPositions[id] = placed[id]; oldTo = null; oldFrom = null; oldForward = false; }
        // A drop on an edge with no branch chosen cancels the whole drop.
        if (insertId != null && branch == null) { StartLanding(moved.Id, false); RequestFrameRepaint(); Report("Inserimento annullato: posizione e collegamenti conservati."); return; }
        bool inserted = branch != null && branch != "skip" && ReferenceEquals(owner, _diagram);
        if (inserted && !FlowInsertion.Apply(proposed, moved.Id, insertId, branch)) { StartLanding(moved.Id, false); Report("Inserimento non disponibile. Nessuna modifica applicata."); return; }
        // Nothing moved, inserted or detached, so no change events are raised.
        if (!positionChanged && !inserted && !shouldDetach) { RequestFrameRepaint(); return; }
        // Checked again in case the diagram was swapped while the change event ran.
        RaiseDiagramChanging(); if (!ReferenceEquals(owner, _diagram)) return;
        // Final positions go back in only after the snapshot has been taken.
        ApplyOffset(finalPositions, PointF.Empty);
        bool changedDetach = wasNoDetach || decision == "none" ? FlowPlacement.Disconnect(_diagram, moved.Id) : wasDetached ? FlowPlacement.Detach(_diagram, moved.Id) : decision != null && FlowPlacement.DetachVia(_diagram, moved.Id, decision);
        bool applied = inserted && FlowInsertion.Apply(_diagram, moved.Id, insertId, branch);
        // Reflow runs only when exactly one node is selected.
        if (_selectedNodeIds.Count == 1) FlowPlacement.Reflow(_diagram, moved.Id, oldFrom, oldTo, applied && oldForward);
        RaiseDiagramChanged(); StartLanding(moved.Id, wasLifted); AnimatePlacement(placed);
        // Messages follow priority: insertion, then detach, then a cancelled insertion, then a
        // plain move.
        if (applied) Report("Blocco inserito nel percorso. Ctrl+Z ripristina posizione e collegamenti."); else if (changedDetach) Report(decision == "none" || wasNoDetach ? "Blocco staccato. I collegamenti precedenti sono liberi; tutte le caselle restano sul foglio. Ctrl+Z ripristina tutto." : "Blocco staccato: il percorso precedente è ricucito. Ctrl+Z ripristina tutto."); else if (insertId != null) Report("Blocco spostato. Inserimento annullato: la freccia precedente resta intatta."); else Report("Posizione aggiornata. Ctrl+Z ripristina anche gli adattamenti locali.");
    }
    /// <summary>
    /// Each node gets its origin plus the offset; ids with no node are skipped.
    /// </summary>
    private void ApplyOffset(IDictionary<string, PointF> origins, PointF offset) { foreach (KeyValuePair<string, PointF> pair in origins) { FlowNode node = FindNode(pair.Key); if (node != null) { node.X = pair.Value.X + offset.X; node.Y = pair.Value.Y + offset.Y; } } }
    private bool TryConstrainOffset(IDictionary<string, PointF> origins, PointF requested, out PointF offset) {
        offset = PointF.Empty; if (origins == null || origins.Count == 0) return false;
        float left = origins.Values.Min(p => p.X), right = origins.Values.Max(p => p.X), top = origins.Values.Min(p => p.Y), bottom = origins.Values.Max(p => p.Y);
        // A span above 199800 cannot fit inside the plus or minus 99900 range at any offset.
        if (right - left > 199800 || bottom - top > 199800) { Report("La selezione è troppo estesa: sposta separatamente i blocchi più lontani."); return false; }
        // The offset is clamped to keep the bounding box in range: with right at 99850, a
        // requested X of 500 becomes 50.
        offset = new PointF(Clamp(requested.X, -99900 - left, 99900 - right), Clamp(requested.Y, -99900 - top, 99900 - bottom)); return true;
    }
    protected override void OnMouseDoubleClick(MouseEventArgs e) {
        base.OnMouseDoubleClick(e); if (ViewOnly) return;
        if (e.Button != MouseButtons.Left || IsConnecting) return;
        FlowNode node = HitNode(ClientToWorld(e.Location)); if (node == null) return;
        // Only records the node; the edit starts on the following release in OnMouseUp.
        pendingDoubleEdit = node.Id;
    }
    /// <summary>
    /// Each 120-unit notch scales zoom by 1.12: a delta of 240 gives 1.2544 and -120 gives about
    /// 0.893, anchored at the pointer; ignored during gestures or while the picker is open.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); if (IsPointerGestureActive || IsBlockPickerOpen) return; SetZoomAt(_zoom * (float)Math.Pow(1.12, e.Delta / 120.0), e.Location); }
    protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); if (_pulseTimer != null) UpdatePulseTimer(); }
    private void CompleteConnection(FlowNode target) {
        FlowNode source = FindNode(_connectSourceId);
        if (source == null || _diagram == null) { CancelConnection(false); return; }
        // Start cannot be a target; the connection stays active so another block can be chosen.
        if (target.Kind == NodeKind.Start) { Report("Inizio apre il diagramma: scegli un altro blocco di arrivo."); return; }
        string branch = _connectBranch;
        // A source has at most one edge per branch, found here by source and branch.
        FlowEdge existing = _diagram.Edges.FirstOrDefault(e => e.From == source.Id && e.Branch == branch);
        // Linking to the current target again just selects the existing edge.
        if (existing != null && existing.To == target.Id) { CancelConnection(false); SelectEdge(existing.Id); Report("I due blocchi sono già collegati."); return; }
        // The edge limit applies only to new edges; replacing a target is allowed at the limit.
        if (existing == null && _diagram.Edges.Count >= DiagramIO.MaxEdges) { Report("Hai raggiunto il limite di " + DiagramIO.MaxEdges + " collegamenti. Elimina un collegamento prima di aggiungerne un altro."); return; }
        if (existing != null) {
            Diagram replacementOwner = _diagram; FlowEdge replacedEdge = existing; string oldTargetId = existing.To;
            FlowNode oldTarget = FindNode(existing.To); string outputName = source.Kind == NodeKind.Decision ? source.GetBranchLabel(branch) : "Continua";
            string message = "Da: " + FriendlyNodeText(source) + "\nUscita: " + outputName + "\n\nArrivo attuale: " + (oldTarget == null ? "Blocco non disponibile" : FriendlyNodeText(oldTarget)) + "\nNuovo arrivo: " + FriendlyNodeText(target) + "\n\nI blocchi restano sul foglio. Puoi annullare la modifica con Ctrl+Z.";
            DialogResult choice = FlowMessageDialog.Choose(FindForm(), message, "Cambiare arrivo?", "Cambia arrivo", "Mantieni", false);
            // After the modal dialog, replacement proceeds only if the diagram, the edge and its
            // old target are unchanged.
            if (choice != DialogResult.Yes || !ReferenceEquals(replacementOwner, _diagram) || !_diagram.Edges.Contains(replacedEdge) || replacedEdge.To != oldTargetId)
            { CancelConnection(false); Report("Collegamento precedente mantenuto."); return; }
        }
        // RemoveAll runs after the change snapshot, so undo brings back the replaced edge.
        RaiseDiagramChanging(); _diagram.Edges.RemoveAll(e => e.From == source.Id && e.Branch == branch);
        // The "N" format gives 32 hex digits without hyphens.
        FlowEdge edge = new FlowEdge { Id = Guid.NewGuid().ToString("N"), From = source.Id, To = target.Id, Branch = branch }; _diagram.Edges.Add(edge); CancelConnection(false); SelectEdge(edge.Id); RaiseDiagramChanged();
        Report(existing != null ? "Destinazione del collegamento aggiornata." : "Blocchi collegati.");
    }
    private void CancelConnection(bool report) {
        // Read before the fields below are cleared, so repaint and events fire only if a
        // connection was active.
        bool wasConnecting = IsConnecting;
        ClearBlockPickerSession();
        _connectSourceId = null; _connectBranch = null; Cursor = Cursors.Default;
        if (wasConnecting) RequestFrameRepaint();
        if (wasConnecting) RaiseConnectionStateChanged(); if (report) { if (wasConnecting) Report("Collegamento annullato."); }
    }
    private void ShowBlockPicker(Point location) { ShowBlockPickerAt(location, ClientToWorld(location), false); }
    private PointF NextBlockCenter(FlowNode source, string branch) {
        RectangleF sourceBounds = DisplayBounds(source);
        FlowEdge existing = _diagram.Edges.FirstOrDefault(e => e.From == source.Id && e.Branch == branch);
        FlowNode occupied = existing == null ? null : FindNode(existing.To);
        // If the current target lies below the source, the new block is suggested in that target's
        // column, 104 units below the source.
        if (occupied != null) { RectangleF target = DisplayBounds(occupied); if (target.Top > sourceBounds.Bottom) return new PointF(target.Left + target.Width / 2f, sourceBounds.Bottom + 104); }
        // Otherwise it is centred 110 units below; for a decision the "true" branch goes 210 left
        // and any other branch 210 right.
        return new PointF(sourceBounds.Left + sourceBounds.Width / 2f + (source.Kind == NodeKind.Decision ? (branch == "true" ? -210 : 210) : 0), sourceBounds.Bottom + 110);
    }
}}
