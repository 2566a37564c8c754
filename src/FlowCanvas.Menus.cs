/*
 * Manages the canvas's popup menus and pointer hit-testing. ShowBlockPickerAt stores a picker
 * session in shared fields: document, source id, branch, center and a generation number. The
 * picker then opens on a later BeginInvoke callback, but only if that session still matches the
 * live connection. Picker events lead to CreateConnectedBlock, DisconnectPickerConnection or a
 * cancel. These recheck the session after every dialog and call RaiseDiagramChanging before they
 * change Nodes or Edges. The context menu is built once, refreshed by ConfigureContextMenu at each
 * opening, and relies on the hit, lookup, clamping, invalidation and label/color helpers below.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace Drasaza
{
    public partial class FlowCanvas : Control
    {
        // Apre in modo differito il selettore dei blocchi nel punto indicato. 'autoPlace'
        // fa scendere il resto del percorso per lasciare spazio al nuovo blocco.
        private void ShowBlockPickerAt(Point location, PointF center, bool autoPlace = false)
        {
            // Only a connection in progress can open the picker. A live window handle is required
            // because the picker is shown through BeginInvoke.
            if (!IsConnecting || _diagram == null || IsDisposed || Disposing || !IsHandleCreated)
                return;

            // Clearing also increments _pickerGeneration, so any picker callback queued before
            // this call finds a different generation and does nothing.
            ClearBlockPickerSession(); // chiude l'eventuale sessione precedente
            _pickerDocument = _diagram;
            _pickerSourceId = _connectSourceId;
            _pickerBranch = _connectBranch;
            _pickerCenter = center;
            _pickerAutoPlace = autoPlace;
            _pickerQueued = true;
            // The generation is captured after the clear. If anything clears or reopens the
            // session before the callback runs, the number changes and the stale callback exits.
            int generation = _pickerGeneration;
            RaiseConnectionStateChanged();

            // The check inside runs later on the UI thread. By then the control may be disposed,
            // the document replaced or the connection source changed, and in any of those cases
            // nothing is shown.
            BeginInvoke(new Action(delegate
            {
                if (IsDisposed || Disposing || !IsHandleCreated || generation != _pickerGeneration ||
                    !object.ReferenceEquals(_pickerDocument, _diagram) || _pickerSourceId != _connectSourceId)
                    return;

                // The queued flag is dropped before showing, so state listeners notified below see
                // an open picker rather than a pending one.
                _pickerQueued = false;
                EnsureBlockPicker();
                // Il menu contestuale aperto va chiuso: altrimenti due popup restano aperti insieme.
                if (_menu != null && _menu.Visible)
                    _menu.Close();
                _blockPicker.ShowAt(this, location, _pickerBranch);
                RaiseConnectionStateChanged();
            }));
        }

        /// <summary>
        /// Creates the picker lazily and attaches its handlers exactly once; later calls reuse the
        /// same instance, so events are never wired twice.
        /// </summary>
        private void EnsureBlockPicker()
        {
            if (_blockPicker != null)
                return;

            _blockPicker = new BlockPicker();
            _blockPicker.KindSelected += delegate(object sender, BlockKindEventArgs e) { CreateConnectedBlock(e.Kind); };
            _blockPicker.CancelRequested += delegate { CancelBlockPicker(); };
            _blockPicker.DisconnectRequested += delegate { DisconnectPickerConnection(); };
            _blockPicker.Closed += delegate(object sender, ToolStripDropDownClosedEventArgs e)
            {
                // Any close reason other than ItemClicked cancels the connection while a session
                // exists. CreateConnectedBlock closes the picker with ItemClicked, so its own
                // close does not cancel the insertion it is performing.
                if (e.CloseReason != ToolStripDropDownCloseReason.ItemClicked && _pickerDocument != null)
                    CancelConnection(false);
            };
        }

        private void ClearBlockPickerSession()
        {
            // Read before the fields are reset. Listeners are notified only when a session or
            // queued open really existed, which avoids spurious state events.
            bool hadSession = _pickerDocument != null || _pickerQueued;
            _pickerGeneration++;
            _pickerDocument = null;
            _pickerSourceId = null;
            _pickerBranch = null;
            _pickerQueued = false;
            if (_blockPicker != null && _blockPicker.Visible) _blockPicker.Close();
            if (hadSession) RaiseConnectionStateChanged();
        }

        internal bool HasConnectionToDisconnect
        {
            get
            {
                // Requires that the picker session belongs to the current diagram and that an edge
                // already leaves the picker's source on the picker's branch; view-only mode always
                // yields false.
                return !ViewOnly && object.ReferenceEquals(_pickerDocument, _diagram) && _diagram != null &&
                       _diagram.Edges.Any(delegate(FlowEdge e) { return e.From == _pickerSourceId && e.Branch == _pickerBranch; });
            }
        }

        private void DisconnectPickerConnection()
        {
            // Besides the edge check, the picker's source and branch must still equal the active
            // connection's, otherwise the request is stale and ignored.
            if (!HasConnectionToDisconnect || _pickerSourceId != _connectSourceId || _pickerBranch != _connectBranch)
                return;

            Diagram doc = _diagram;
            FlowEdge edge = doc.Edges.FirstOrDefault(delegate(FlowEdge e)
            {
                return e.From == _pickerSourceId && e.Branch == _pickerBranch;
            });
            CancelConnection(false); // nessun nuovo blocco: le due caselle restano dove sono
            // Handlers of the changing event run before the removal, so the document identity and
            // the edge's presence are checked again afterwards before anything is removed.
            RaiseDiagramChanging();
            if (!object.ReferenceEquals(doc, _diagram) || !doc.Edges.Contains(edge))
                return;
            doc.Edges.Remove(edge);
            SelectNode(edge.From);
            RaiseDiagramChanged();
            RequestFrameRepaint();
            Report("Collegamento scollegato. Tutte le caselle sono conservate. Ctrl+Z ripristina.");
        }

        private void CreateConnectedBlock(NodeKind kind)
        {
            // The session fields are copied to locals first because CancelConnection,
            // ClearBlockPickerSession and the modal dialogs below can reset them before the
            // insertion finishes.
            Diagram doc = _pickerDocument;
            string sourceId = _pickerSourceId;
            string branch = _pickerBranch;
            PointF center = _pickerCenter;
            bool autoPlace = _pickerAutoPlace;
            if (doc == null || !object.ReferenceEquals(doc, _diagram) || sourceId != _connectSourceId || branch != _connectBranch)
                return;

            FlowNode source = FindNode(sourceId);
            // An End block has no outputs, a Start block can never be inserted after another
            // block, and integer values outside NodeKind are rejected; each case just cancels the
            // connection.
            if (source == null || source.Kind == NodeKind.End || kind == NodeKind.Start || !Enum.IsDefined(typeof(NodeKind), kind))
            {
                CancelConnection(false);
                return;
            }
            if (!CanAddNode()) { ClearBlockPickerSession(); return; }

            FlowEdge oldOut = doc.Edges.FirstOrDefault(delegate(FlowEdge e) { return e.From == sourceId && e.Branch == branch; });
            int oldOutgoing = doc.Edges.Count(delegate(FlowEdge e) { return e.From == sourceId && e.Branch == branch; });
            // Edges the insertion would add: one from the source to the new block, plus one from
            // the new block to the old target when an edge already left this branch and the new
            // block is not End. Example: one existing outgoing edge and a Process insert gives
            // Count - 1 + 2, a net gain of one edge.
            int requestedOut = 1 + (((oldOut != null && kind != NodeKind.End) ? 1 : 0));

            // Decisions skip this early check because the dialog below may choose "none", which
            // needs fewer edges; the recomputed check after the dialogs covers them.
            if (kind != NodeKind.Decision && doc.Edges.Count - oldOutgoing + requestedOut > DiagramIO.MaxEdges)
            {
                ClearBlockPickerSession(); // libera _pickerDocument prima di occupare la finestra
                Report("Hai raggiunto il limite di " + DiagramIO.MaxEdges + " collegamenti. Elimina un collegamento prima di aggiungerne un altro.");
                return;
            }

            string oldContinuation = "next";
            // Closing with ItemClicked keeps the Closed handler from cancelling the connection
            // while the dialogs below are open.
            if (_blockPicker != null && _blockPicker.Visible)
                _blockPicker.Close(ToolStripDropDownCloseReason.ItemClicked);

            // Inserting a decision in front of an existing target asks which branch keeps the old
            // path. A null answer cancels; "none" leaves both outputs unconnected.
            if (oldOut != null && kind == NodeKind.Decision)
            {
                FlowNode oldTarget = FindNode(oldOut.To);
                oldContinuation = BranchContinuationDialog.Choose(FindForm(), new FlowNode { Kind = NodeKind.Decision },
                    "Stai inserendo una decisione prima di: " + (oldTarget == null ? "blocco successivo" : FriendlyNodeText(oldTarget)) + "\nScegli quale ramo prosegue, oppure lascia entrambe le uscite libere.",
                    "Come continua il flusso?", false, true, true, false);
                if (oldContinuation == null) { CancelConnection(false); return; }
            }

            // An End block cannot continue the path, so inserting one cuts the old edge; anything
            // but a Yes answer cancels the insertion.
            if (oldOut != null && kind == NodeKind.End)
            {
                FlowNode oldEnd = FindNode(oldOut.To);
                if (FlowMessageDialog.Choose(FindForm(), "Fine chiude questa uscita e interrompe il collegamento verso: " +
                    (oldEnd == null ? "blocco successivo" : FriendlyNodeText(oldEnd)) +
                    "\n\nI blocchi successivi restano sul foglio. Ctrl+Z ripristina il percorso.",
                    "Terminare qui il percorso?", "Aggiungi Fine", "Mantieni", false) != DialogResult.Yes)
                { CancelConnection(false); return; }
            }

            // Recomputed with the final continuation. For example, a decision with "none" requests
            // only the incoming edge, so the result can pass where the first estimate would not.
            requestedOut = 1 + (((oldOut != null && kind != NodeKind.End && oldContinuation != "none")) ? 1 : 0);
            if (doc.Edges.Count - oldOutgoing + requestedOut > DiagramIO.MaxEdges)
            { CancelConnection(false); Report("Limite di collegamenti raggiunto. Nessuna casella aggiunta."); return; }
            if (!object.ReferenceEquals(doc, _diagram) || sourceId != _connectSourceId || branch != _connectBranch ||
                oldOut != null && !doc.Edges.Contains(oldOut)) { CancelConnection(false); return; } // lo stato e' cambiato dietro il popup

            // The candidate is not yet in doc.Nodes; its position is adjusted below before it is
            // added.
            FlowNode created = CreateNodeCandidate(kind, center);

            Dictionary<FlowNode, float> shifted = new Dictionary<FlowNode, float>();
            FlowNode oldTargetNode = oldOut == null ? null : FindNode(oldOut.To);
            // Downstream blocks are pushed down only when autoPlace is set and the old target lies
            // entirely below the source. The shift leaves a 54-unit gap under the new block.
            // Example: new block bottom at 300 and old target Y at 320 gives a shift of 34, so the
            // target moves to 354.
            if (autoPlace && oldTargetNode != null)
            {
                RectangleF oldTargetBounds = DisplayBounds(oldTargetNode);
                if (oldTargetBounds.Top > DisplayBounds(source).Bottom)
                {
                    float shift = DisplayBounds(created).Bottom + 54f - oldTargetNode.Y;
                    if (shift > 0f)
                    {
                        // Breadth-first walk from the old target along outgoing edges. The source
                        // itself is never moved, the seen set stops cycles, and blocks above the
                        // old target's Y are skipped, so loops that climb back up stay in place.
                        Queue<string> shiftQueue = new Queue<string>();
                        HashSet<string> seen = new HashSet<string>();
                        shiftQueue.Enqueue(oldTargetNode.Id);
                        while (shiftQueue.Count > 0)
                        {
                            string id = shiftQueue.Dequeue();
                            if (id == sourceId || !seen.Add(id)) continue;
                            FlowNode shiftNode = FindNode(id);
                            if (shiftNode == null || shiftNode.Y < oldTargetNode.Y) continue;
                            shifted[shiftNode] = shiftNode.Y + shift;
                            foreach (FlowEdge edge in doc.Edges.Where(delegate(FlowEdge e) { return e.From == id; }))
                                shiftQueue.Enqueue(edge.To);
                        }
                        // If any moved block would pass the 99900 coordinate bound used by
                        // ClampCoordinate, the whole shift is dropped instead of moving only part
                        // of the path.
                        if (shifted.Values.Any(delegate(float y) { return y > 99900f; }))
                            shifted.Clear();
                    }
                }
            }

            // Cerca un posto libero accanto alla posizione proposta, alternando destra e
            // sinistra a distanze crescenti; i blocchi che stanno per scendere contano
            // gia' nella loro nuova posizione.
            RectangleF createdBounds = DisplayBounds(created);
            // Every offset is measured from this original X, not from the previous attempt.
            float proposedX = created.X;

            for (int ring = 1; ring <= 1000; ring++)
            {
                RectangleF candidate = DisplayBounds(created);
                // The 12-unit margin keeps the new block from touching a neighbour even when their
                // bounds do not overlap.
                candidate.Inflate(12f, 12f);
                if (!doc.Nodes.Any(delegate(FlowNode n)
                    {
                        RectangleF o = DisplayBounds(n);
                        float y;
                        if (shifted.TryGetValue(n, out y)) o.Y = y; // blocco che comunque sta per scendere
                        return candidate.IntersectsWith(o);
                    })) break;
                // Offsets alternate right and left with growing steps. With a width of 100, the
                // step is 130: ring 1 gives +130, ring 2 gives -130, ring 3 gives +260, ring 4
                // gives -260, and so on. The loop stops at the first position free of overlap.
                float delta = (((ring + 1) / 2) * (createdBounds.Width + 30f)) * ((ring % 2 == 1) ? 1 : -1);
                created.X = ClampCoordinate(proposedX + delta);
            }
            // The new incoming edge reuses the original branch, so a decision's Yes or No output
            // keeps its meaning.
            FlowEdge newIn = new FlowEdge { Id = Guid.NewGuid().ToString("N"), From = sourceId, To = created.Id, Branch = branch };
            // Raised before any mutation. The document may be swapped by handlers, hence the
            // identity check that follows.
            RaiseDiagramChanging();
            if (!object.ReferenceEquals(doc, _diagram)) { CancelConnection(false); return; }
            // Planned shifts are applied only now, after every check has passed.
            foreach (KeyValuePair<FlowNode, float> move in shifted) move.Key.Y = move.Value;
            doc.Nodes.Add(created);
            // Every edge on this source and branch is removed, not just oldOut; oldOutgoing
            // counted all of them for the limit check.
            doc.Edges.RemoveAll(delegate(FlowEdge e) { return e.From == sourceId && e.Branch == branch; });
            doc.Edges.Add(newIn);
            // The continuation edge carries the branch chosen in the dialog, or "next" for
            // non-decision blocks, toward the old target.
            if (oldOut != null && kind != NodeKind.End && oldContinuation != "none")
                doc.Edges.Add(new FlowEdge { Id = Guid.NewGuid().ToString("N"), From = created.Id, To = oldOut.To, Branch = oldContinuation });

            // Ends the connection mode; the new block is then selected and focus returns to the
            // canvas for keyboard commands.
            CancelConnection(false);
            SelectNode(created.Id);
            RaiseDiagramChanged();
            Focus();
            Report(oldOut != null && kind != NodeKind.End && oldContinuation != "none"
                ? "Passaggio inserito. Il resto del percorso è ancora collegato."
                : "Nuovo blocco creato e collegato.");
        }

        // Il menu contestuale viene costruito una sola volta e aperto in modo differito,
        // a pressione destra conclusa; a ogni apertura si aggiornano solo voci e titolo.
        private void ShowContextMenu(Point location)
        {
            if (ViewOnly) return;
            if (IsDisposed || Disposing || !IsHandleCreated) return;

            _menuLocation = location;
            EnsureContextMenu();

            // Un menu gia' aperto si chiude prima di riaprirlo nel nuovo punto.
            if (_menu.Visible) _menu.Close();

            // Repeated requests before the callback runs are coalesced. The callback reads
            // _menuLocation when it runs, so the latest click point wins.
            if (_menuQueued)
                return;
            _menuQueued = true;
            BeginInvoke(new Action(delegate
            {
                _menuQueued = false;
                if (IsDisposed || Disposing || !IsHandleCreated)
                    return;

                ConfigureContextMenu(_menuLocation);
                _menu.Show(this, _menuLocation);
            }));
        }

        /// <summary>
        /// The menu and its items are created once and kept in fields so ConfigureContextMenu can
        /// toggle visibility and text on each opening.
        /// </summary>
        private void EnsureContextMenu()
        {
            if (_menu != null)
                return;
            _menu = new FlowContextMenu { ShowImageMargin = false, Font = _smallFont, Padding = new Padding(5) };
            BlockPicker.ApplyMenuTheme(_menu);

            // The heading must stay at index 0, because ConfigureContextMenu casts Items[0] to
            // FlowMenuHeading.
            _menu.Items.Add(new FlowMenuHeading("Sul foglio", "Rotella premuta per spostare"));
            _menuCancel = new ToolStripMenuItem("Annulla collegamento", null, delegate { CancelConnection(); });
            _menuConnectionSeparator = new ToolStripSeparator();
            _menuEdit = new ToolStripMenuItem("Modifica blocco…", null, delegate { if (SelectedNodeId != null && editRequested != null) editRequested(this, EventArgs.Empty); });
            _menuNext = new ToolStripMenuItem("Collega al blocco successivo", null, delegate { BeginConnect(SelectedNodeId, "next"); });
            _menuTrue = new ToolStripMenuItem("Collega il ramo Sì", null, delegate { BeginConnect(SelectedNodeId, "true"); });
            _menuFalse = new ToolStripMenuItem("Collega il ramo No", null, delegate { BeginConnect(SelectedNodeId, "false"); });
            _menuEditSeparator = new ToolStripSeparator();
            _menuCopy = new ToolStripMenuItem("Copia     Ctrl+C", null,
                delegate { CopySelection(false); });
            _menuCut = new ToolStripMenuItem("Taglia     Ctrl+X", null,
                delegate { CopySelection(true); });
            _menuPaste = new ToolStripMenuItem("Incolla     Ctrl+V", null,
                delegate { PasteSelection(ClientToWorld(_menuLocation)); });
            _menuDuplicate = new ToolStripMenuItem("Duplica blocco     Ctrl+D", null, delegate { DuplicateSelected(); });
            _menuDelete = new ToolStripMenuItem("Elimina blocco     Canc", null, delegate { DeleteSelection(); });
            _menuSelectionSeparator = new ToolStripSeparator();
            _menuAdd = new ToolStripMenuItem("Aggiungi blocco");
            // IoInstruction.Separate is read only when the menu is first built. When input and
            // output are combined, the Output kind is left out and the Input entry stands for
            // both.
            NodeKind[] addableKinds = !IoInstruction.Separate
                ? new[] { NodeKind.Start, NodeKind.Input, NodeKind.Process, NodeKind.Decision, NodeKind.End }
                : new[] { NodeKind.Start, NodeKind.Input, NodeKind.Output, NodeKind.Process, NodeKind.Decision, NodeKind.End };
            foreach (NodeKind kind in addableKinds)
            {
                // Each handler gets its own copy of the kind, so every item adds the block type it
                // shows.
                NodeKind captured = kind;
                _menuAdd.DropDownItems.Add(kind == NodeKind.Input && !IoInstruction.Separate ? "Input / Output" : TypeLabel(kind), null,
                    delegate { AddNodeAt(captured, ClientToWorld(_menuLocation)); });
            }
            _menuSelectAll = new ToolStripMenuItem("Seleziona tutti     Ctrl+A", null,
                delegate { SelectAllNodes(); });
            _menu.Items.AddRange(new ToolStripItem[]
            {
                _menuCancel,
                _menuConnectionSeparator,
                _menuEdit,
                _menuNext,
                _menuTrue,
                _menuFalse,
                _menuEditSeparator,
                _menuCopy,
                _menuCut,
                _menuPaste,
                _menuDuplicate,
                _menuDelete,
                _menuSelectionSeparator,
                _menuAdd,
                _menuSelectAll,
                new ToolStripMenuItem("Adatta alla finestra", null, delegate { FitToView(); }),
                new ToolStripMenuItem("Zoom 100%", null, delegate { Zoom = 1f; })
            });
        }

        // Aggiorna selezione, titolo e voci in base a cio' che si trova sotto il punto del clic.
        private void ConfigureContextMenu(Point location)
        {
            BlockPicker.ApplyMenuTheme(_menu);
            // Blocks take priority over edges; an edge is tested only when no block is under the
            // point.
            FlowNode hit = HitNode(ClientToWorld(location));
            FlowEdge hitEdge = hit == null ? HitEdge(ClientToWorld(location)) : null;
            // Right-clicking a block that is already part of the selection keeps a multi-selection
            // intact, so group commands apply to all selected blocks.
            if (hit != null && !_selectedNodeIds.Contains(hit.Id)) SelectNode(hit.Id);
            else if (hitEdge != null) SelectEdge(hitEdge.Id);
            FlowNode selected = FindNode(SelectedNodeId);
            FlowMenuHeading heading = (FlowMenuHeading)_menu.Items[0];
            heading.Title = SelectionCount > 1 ? SelectionCount + " blocchi selezionati"
                : selected != null ? Ui.KindName(selected.Kind)
                : SelectedEdgeId != null ? "Collegamento" : "Sul foglio";
            bool anyNodeSelected = SelectionCount > 0;
            bool anySelection = anyNodeSelected || SelectedEdgeId != null;
            _menuCancel.Visible = _menuConnectionSeparator.Visible = IsConnecting;
            _menuEdit.Visible = selected != null;
            _menuNext.Visible = selected != null && selected.Kind != NodeKind.Decision && selected.Kind != NodeKind.End;
            _menuTrue.Visible = _menuFalse.Visible = selected != null && selected.Kind == NodeKind.Decision;
            if (selected != null && selected.Kind == NodeKind.Decision)
            {
                // Ampersands are doubled because ToolStrip items treat a single & as a mnemonic
                // prefix and would hide it.
                _menuTrue.Text = "Collega il ramo " + selected.GetBranchLabel("true").Replace("&", "&&");
                _menuFalse.Text = "Collega il ramo " + selected.GetBranchLabel("false").Replace("&", "&&");
            }
            _menuEditSeparator.Visible = selected != null;
            _menuCopy.Visible = _menuCut.Visible = anyNodeSelected;
            _menuCopy.Enabled = _menuCut.Enabled = anyNodeSelected && !ViewOnly;
            _menuPaste.Enabled = !ViewOnly && FlowClipboard.ContainsBlocks;
            _menuDuplicate.Visible = anyNodeSelected;
            // Duplicating adds one block per selected block, so with N blocks and k selected the
            // item stays enabled only while N + k does not exceed MaxNodes.
            _menuDuplicate.Enabled = _diagram != null && _diagram.Nodes.Count + SelectionCount <= DiagramIO.MaxNodes;
            _menuDuplicate.Text = SelectionCount > 1 ? "Duplica gruppo     Ctrl+D" : "Duplica blocco     Ctrl+D";
            _menuDelete.Visible = anySelection;
            _menuDelete.Text = SelectionCount > 1 ? "Elimina gruppo     Canc"
                : anyNodeSelected ? "Elimina blocco     Canc"
                : "Elimina collegamento     Canc";
            _menuSelectionSeparator.Visible = anySelection;
            _menuAdd.Enabled = _diagram != null && _diagram.Nodes.Count < DiagramIO.MaxNodes;
            _menuSelectAll.Enabled = _diagram != null && _diagram.Nodes.Count > 0;
            FlowMenus.Apply(_menu);
        }

        private FlowNode HitNode(PointF world)
        {
            if (_diagram == null)
                return null;
            EnsureScene();
            // Scans from the last visual to the first, so the last matching entry in the array
            // wins where blocks overlap. A cheap inflated-rectangle test comes before the exact
            // shape test.
            for (int i = _nodeVisuals.Length - 1; i >= 0; i--)
            {
                NodeVisual visual = _nodeVisuals[i];
                RectangleF b = visual.Bounds;
                RectangleF tolerance = b;
                // Tolerances are divided by the zoom to stay constant on screen. At zoom 2 the
                // 3-pixel margin is 1.5 world units.
                tolerance.Inflate(3f / _zoom, 3f / _zoom);
                if (tolerance.Contains(world))
                {
                    // The 7-pixel pen makes a click just outside a shape's outline still count as
                    // a hit on the block.
                    using (Pen hitPen = new Pen(Color.Black, 7f / _zoom))
                        if (visual.Shape.IsVisible(world) || visual.Shape.IsOutlineVisible(world, hitPen))
                        return visual.Model;
                }
            }
            return null;
        }

        private FlowEdge HitEdge(PointF world)
        {
            if (_diagram == null)
                return null;
            EnsureScene();
            // Edges are scanned from last to first. Those without points or path are skipped, and
            // the 9-pixel envelope rejects far points before any exact test.
            for (int i = _edgeVisuals.Length - 1; i >= 0; i--)
            {
                EdgeVisual visual = _edgeVisuals[i];
                if (visual.Points == null || visual.Path == null) continue;
                RectangleF envelope = visual.Bounds;
                envelope.Inflate(9f / _zoom, 9f / _zoom);
                if (!envelope.Contains(world)) continue;
                // La distanza si misura sul percorso reale appiattito, cosi' anche le curve
                // di raccordo si colpiscono con precisione.
                if (visual.HitPoints == null)
                {
                    // The flattened points are cached on the visual, so each edge path is
                    // flattened at most once until its visual is rebuilt.
                    using (GraphicsPath flattened = (GraphicsPath)visual.Path.Clone())
                    {
                        flattened.Flatten(null, 0.35f);
                        visual.HitPoints = flattened.PathPoints;
                    }
                }
                // A point hits the edge when InsertSegmentDistance to any flattened segment is
                // within 6 screen pixels.
                float tolerance = 6f / _zoom;
                for (int j = 1; j < visual.HitPoints.Length; j++)
                    if (InsertSegmentDistance(world, visual.HitPoints[j - 1], visual.HitPoints[j]) <= tolerance)
                        return visual.Model;
            }
            return null;
        }

        // Uscita sotto il punto: "true"/"false" per una decisione, "next" per gli altri blocchi.
        private string HitPort(FlowNode node, PointF world)
        {
            if (node == null || node.Kind == NodeKind.End) return null;
            // Tolleranza di circa 13 pixel sullo schermo; sotto lo zoom 0.75 resta fissa nel foglio.
            float tolerance = 13f / Math.Max(0.75f, _zoom);
            // The Yes port is tested before the No port, so "true" wins when both are within
            // tolerance. Example: at zoom 2 the tolerance is 6.5 world units (13 px); at zoom 0.5
            // it stays 17.3 world units, about 8.7 px.
            if (node.Kind == NodeKind.Decision && Distance(world, OutputPoint(node, "true")) < tolerance) return "true";
            if (node.Kind == NodeKind.Decision && Distance(world, OutputPoint(node, "false")) < tolerance) return "false";
            if (node.Kind != NodeKind.Decision && Distance(world, OutputPoint(node, "next")) < tolerance) return "next";
            return null;
        }

        // Ancorato: sotto al mouse resta il punto di cui si sta ispezionando il dettaglio.
        // Uno zoom manuale disattiva l'inquadramento automatico.
        private void SetZoomAt(float zoom, Point anchor)
        {
            if (float.IsNaN(zoom) || float.IsInfinity(zoom)) return;
            // The world point under the anchor is taken at the old zoom. The new pan keeps it
            // there: pan = anchor - world * zoom. Example: anchor X 400 and world X 150 at zoom 2
            // gives pan X 100.
            PointF world = ClientToWorld(anchor);
            // Automatic framing is turned off even when the clamped zoom turns out unchanged and
            // the method returns early.
            arrangeCamera = false;
            float next = Clamp(zoom, 0.18f, 2.5f);
            if (Math.Abs(_zoom - next) < 0.0001f)
                return;
            _zoom = next;
            _panX = anchor.X - world.X * _zoom;
            _panY = anchor.Y - world.Y * _zoom;
            RequestFrameRepaint();
            RaiseViewChanged();
        }

        // Ingombro del contenuto, aggiornato insieme alla scena quando serve.
        private RectangleF GetContentBounds()
        {
            EnsureScene();
            return _contentBounds;
        }

        private FlowNode FindNode(string id)
        {
            if (string.IsNullOrEmpty(id) || _diagram == null) return null;
            NodeVisual visual;
            // The scene index is used only when it was built for the current diagram and its
            // stored position still holds the same object; otherwise a linear scan over Nodes
            // gives the answer.
            if (object.ReferenceEquals(_sceneDocument, _diagram) && _nodeIndex.TryGetValue(id, out visual) &&
                visual.Model.Id == id && visual.Index < _diagram.Nodes.Count &&
                object.ReferenceEquals(_diagram.Nodes[visual.Index], visual.Model))
                return visual.Model;
            for (int i = 0; i < _diagram.Nodes.Count; i++) if (_diagram.Nodes[i].Id == id) return _diagram.Nodes[i];
            return null;
        }
        private FlowEdge FindEdge(string id)
        {
            if (string.IsNullOrEmpty(id) || _diagram == null) return null;
            EdgeVisual visual;
            // Same fast path as FindNode, checked against the edge list, with a linear scan when
            // the index is stale.
            if (object.ReferenceEquals(_sceneDocument, _diagram) && _edgeIndex.TryGetValue(id, out visual) &&
                visual.Model.Id == id && visual.Index < _diagram.Edges.Count &&
                object.ReferenceEquals(_diagram.Edges[visual.Index], visual.Model))
                return visual.Model;
            for (int i = 0; i < _diagram.Edges.Count; i++) if (_diagram.Edges[i].Id == id) return _diagram.Edges[i];
            return null;
        }

        private float Snap(float value)
        {
            // Holding Alt bypasses grid snapping; the result is clamped in every case.
            float snapped = SnapToGrid && (GetInteractionModifiers() & Keys.Alt) == 0 ? GridSnap.Round(value) : value;
            return ClampCoordinate(snapped);
        }

        // Limite finito per qualsiasi trascinamento o estremo del foglio logico. Evita overflow in
        // zoom estremo e calcoli di camera senza ridurre la grandezza vera dello schema.
        private static float ClampCoordinate(float value)
        {
            // NaN becomes 0 and infinities clamp to the ±99900 bounds, so later camera arithmetic
            // always gets finite values.
            return float.IsNaN(value) ? 0f : Clamp(value, -99900f, 99900f);
        }

        private bool CanAddNode()
        {
            // Assumes _diagram is not null. When the limit is reached, the user is told and false
            // is returned.
            if (_diagram.Nodes.Count < DiagramIO.MaxNodes)
                return true;
            Report("Hai raggiunto il limite di " + DiagramIO.MaxNodes + " blocchi. Elimina un blocco prima di aggiungerne un altro.");
            return false;
        }

        // Limita il ridisegno al blocco trascinato comprendendo ombra,
        // hover e maniglia: il resto di un grafo fitto non viene ripitturato.
        private void InvalidateNode(string id, int padding)
        {
            FlowNode node = FindNode(id);
            if (node == null) return;
            RectangleF b = DisplayBounds(node);
            PointF p = WorldToClient(b.Location);
            // World bounds are converted to client pixels and rounded outward by Ceiling; padding
            // is in pixels, covering shadow and handles drawn outside the block.
            Rectangle area = Rectangle.Ceiling(new RectangleF(p.X, p.Y, b.Width * _zoom, b.Height * _zoom));
            area.Inflate(padding, padding);
            RequestFrameRepaint(area);
        }

        private void InvalidateEdge(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            EnsureScene();
            EdgeVisual visual;
            // Skips edges the scene has not routed; a fixed 25-pixel margin covers arrowheads and
            // labels drawn beyond the bounds.
            if (!_edgeIndex.TryGetValue(id, out visual) || visual.Points == null) return;
            RectangleF b = visual.Bounds;
            PointF p = WorldToClient(b.Location);
            Rectangle area = Rectangle.Ceiling(new RectangleF(p.X, p.Y, b.Width * _zoom, b.Height * _zoom));
            area.Inflate(25, 25);
            RequestFrameRepaint(area);
        }

        private void InvalidateExecution()
        {
            if (IsDisposed || !Visible) return;
            // Repaints only the block currently executing, with a 30-pixel margin for its
            // highlight.
            InvalidateNode(_currentNodeId, 30);
        }

        private void UpdatePulseTimer()
        {
            if (_pulseTimer == null) return;
            // The timer runs only while visible, motion is enabled and a flow animation lasts,
            // with a 120 ms tail after flowDuration.
            _pulseTimer.Enabled = Visible && UiMotion.Enabled && flowAnimating &&
                flowClock.ElapsedMilliseconds < flowDuration + 120;
        }

        private static float Pulse()
        {
            // TickCount is masked to stay non-negative. The result swings between 0 and 1 with a
            // period of about 1.63 seconds (2π × 260 ms).
            return 0.5f + 0.5f * (float)Math.Sin((Environment.TickCount & int.MaxValue) / 260.0);
        }

        private string ConnectionHint()
        {
            if (_connectBranch == "true" || _connectBranch == "false")
            {
                FlowNode src = FindNode(_connectSourceId);
                // When the source block is missing, the default Sì/No labels are used instead of
                // the block's own branch labels.
                string label = src == null ? (_connectBranch == "true" ? "Sì" : "No") : src.GetBranchLabel(_connectBranch);
                return "Ramo " + label + ": clicca un blocco o il foglio";
            }
            return "Clicca un blocco o il foglio per continuare";
        }

        private static string DefaultText(NodeKind kind)
        {
            // Starting text for a new block of each kind; every kind not listed falls back to an
            // assignment.
            switch (kind)
            {
                case NodeKind.Start: return "Inizio";
                case NodeKind.End: return "Fine";
                case NodeKind.Input: return "x";
                case NodeKind.Output: return "x";
                case NodeKind.Decision: return "x > 0";
                default: return "x = 0";
            }
        }

        // Testo scritto dall'utente, altrimenti una descrizione del tipo di blocco.
        private static string FriendlyNodeText(FlowNode node)
        {
            // Text that is empty or only whitespace counts as unwritten, and a placeholder for the
            // block's kind is returned instead.
            if (!string.IsNullOrWhiteSpace(FlowSizing.Text(node)))
                return FlowSizing.Text(node);
            switch (node.Kind)
            {
                case NodeKind.Start: return "Inizio";
                case NodeKind.End: return "Fine";
                case NodeKind.Input: return "Nome variabile";
                case NodeKind.Output: return "Valore da mostrare";
                case NodeKind.Decision: return "Scrivi una condizione";
                default: return "Scrivi un'operazione";
            }
        }

        private static string TypeLabel(NodeKind kind)
        {
            switch (kind)
            {
                case NodeKind.Start: return "INIZIO";
                case NodeKind.End: return "FINE";
                // Input and Output share one label unless the instructions are shown separately.
                case NodeKind.Input: return IoInstruction.Separate ? "INPUT" : "INPUT / OUTPUT";
                case NodeKind.Output: return IoInstruction.Separate ? "OUTPUT" : "INPUT / OUTPUT";
                case NodeKind.Decision: return "CONDIZIONE";
                default: return "OPERAZIONE";
            }
        }

        private Color TypeColor(NodeKind kind)
        {
            // The dark theme takes its colors from Ui.KindColor; the light theme uses the fixed
            // colors below, with Accent for any other kind.
            return Dark
                ? Ui.KindColor(kind)
                : kind == NodeKind.Start ? Green
                : kind == NodeKind.End ? Color.FromArgb(102, 115, 138)
                : kind == NodeKind.Input ? Color.FromArgb(50, 133, 186)
                : kind == NodeKind.Output ? Color.FromArgb(129, 75, 206)
                : kind == NodeKind.Decision ? Color.FromArgb(173, 118, 30)
                : Accent;
        }

        private Color BranchColor(string branch)
        {
            // Yes and No get distinct colors in each theme; "next" and any other branch fall back
            // to a neutral gray.
            return Dark
                ? branch == "true" ? Color.FromArgb(74, 195, 167) : branch == "false" ? Color.FromArgb(235, 137, 162) : Color.FromArgb(147, 154, 170)
                : branch == "true" ? Color.FromArgb(54, 159, 139) : branch == "false" ? Color.FromArgb(202, 117, 139) : Color.FromArgb(150, 165, 187);
        }
    }
}
