/*
 * Drives the canvas's direct-manipulation animations: press-and-hold lifting of a block, port
 * reveal on hover, the landing bounce, animated rearrangement and drag-and-drop from a palette. A
 * 16 ms timer calls TickManipulation, which advances every animation from the shared stopwatch and
 * stops itself once none is running. A separate 400 ms delay starts that timer after a press.
 * ArmSticker begins a hold; when the fill completes, the tick lifts the block and, if it has
 * edges, builds insertionDocument, a clone of the diagram with the block taken out. The paint
 * helpers read the same shared fields (holdStart, lift, landingId, settleFrom, paletteNode) to
 * draw overlays. Palette drags enter through WirePalette and the OnDrag overrides, which keep a
 * candidate node in a cloned document until it is dropped or leaves.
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
        /// <summary>
        /// Sets up the frame timer at 16 ms, roughly 60 ticks a second. It also sets up a one-shot
        /// 400 ms hold delay, which runs a tick at once and starts the frame timer only if a hold
        /// is still armed. A short click therefore never starts the animation loop. Disposing the
        /// control releases both timers and the other manipulation resources.
        /// </summary>
        private void InitManipulation()
        {
            AllowDrop = true;
            manipulationTimer = new Timer { Interval = 16 };
            manipulationTimer.Tick += delegate { TickManipulation(); };
            holdDelay = new Timer { Interval = 400 };
            holdDelay.Tick += delegate
            {
                holdDelay.Stop();
                // holdStart is -1 when ClearSticker ran before the delay elapsed, so a press that
                // was already released does nothing here.
                if (holdStart >= 0) { TickManipulation(); manipulationTimer.Start(); }
            };
            Disposed += delegate
            {
                StopClipboardFlight();
                if (trashFlight != null) trashFlight.Dispose();
                insertGlowTile.Dispose();
                holdDelay.Dispose();
                manipulationTimer.Dispose();
            };
        }

        /// <summary>
        /// Makes a palette control both clickable and draggable. A drag starts once the left button
        /// has moved |dx|+|dy| of at least SystemInformation.DragSize.Width from the press point;
        /// with a width of 4, moving 2 right and 2 down starts it. consumed then swallows the Click
        /// that follows, so one gesture never does both. prepare runs before DoDragDrop, whose
        /// PaletteBlock payload OnDragEnter reads back.
        /// </summary>
        internal void WirePalette(Control source, NodeKind kind, Action clicked, Action prepare, bool chooseIo = false)
        {
            Point start = Point.Empty; bool consumed = false;
            source.MouseDown += (s, e) => { start = e.Location; consumed = false; };
            source.MouseMove += (s, e) =>
            {
                if (consumed || e.Button != MouseButtons.Left) return;
                if (Math.Abs(e.X - start.X) + Math.Abs(e.Y - start.Y) < SystemInformation.DragSize.Width) return;
                consumed = true;
                if (prepare != null) prepare();
                source.DoDragDrop(new PaletteBlock(kind, chooseIo), DragDropEffects.Copy);
            };
            source.Click += (s, e) => { if (!consumed && clicked != null) clicked(); };
        }

        /// <summary>
        /// Starts a 200 ms port fade toward 0 for the node losing hover and toward 1 for the node
        /// gaining it. Each fade starts From its current Value, so a fade reversed midway carries
        /// on without a jump. The same id returns early; null only fades the old node out.
        /// </summary>
        private void SetHoverNode(string id)
        {
            if (_hoverNodeId == id) return;
            var old = _hoverNodeId; _hoverNodeId = id;
            foreach (var target in new[] { old, id })
            {
                if (target == null) continue;
                PortMotion motion;
                if (!hoverPorts.TryGetValue(target, out motion)) { motion = new PortMotion(); hoverPorts[target] = motion; }
                motion.From = motion.Value; motion.To = target == id ? 1f : 0f;
                motion.At = manipulationClock.ElapsedMilliseconds;
                InvalidateNode(target, 200);
            }
            manipulationTimer.Start();
        }

        /// <summary>
        /// Eases each fade with UiMotion.Spring over p = elapsed/200, clamped to 1, or jumps to 1
        /// when motion is off. A finished fade toward 0 is removed, so ShowsPorts stops matching
        /// it, while a finished fade toward 1 stays until hover leaves. The loop walks a copy
        /// because entries are removed inside it. Returns true while any fade is still under way.
        /// </summary>
        private bool TickHoverPorts(long now)
        {
            bool active = false;
            foreach (var pair in hoverPorts.ToArray())
            {
                PortMotion motion = pair.Value;
                float p = UiMotion.Enabled ? Math.Min(1f, (now - motion.At) / 200f) : 1f;
                motion.Value = motion.From + (motion.To - motion.From) * UiMotion.Spring(p);
                FlowNode changed = FindNode(pair.Key);
                if (changed != null) MarkWorldDirty(DisplayBounds(changed), 200f);
                InvalidateNode(pair.Key, 200);
                if (p >= 1f && motion.To == 0f) hoverPorts.Remove(pair.Key);
                else active |= p < 1f;
            }
            return active;
        }

        private bool ShowsPorts(FlowNode n)
        {
            // Ports show only in edit mode with no connection or pointer gesture, and only on the
            // single selected node, the hovered node, or a node whose fade entry still exists, so
            // a node that is fading out keeps drawing.
            return !ViewOnly && !IsConnecting && !IsPointerGestureActive && ((_selectedNodeIds.Contains(n.Id) && SelectionCount == 1) || _hoverNodeId == n.Id || hoverPorts.ContainsKey(n.Id));
        }
        /// <summary>
        /// Tests the selected node first, so where its ports overlap the hovered node's ports, the
        /// selected node wins.
        /// </summary>
        private FlowNode PortNodeAt(PointF world)
        {
            FlowNode selected = FindNode(_selectedNodeId);
            if (HitPort(selected, world) != null) return selected;
            FlowNode hover = FindNode(_hoverNodeId);
            return HitPort(hover, world) == null ? null : hover;
        }

        /// <summary>
        /// Start and End nodes never arm. Everything else resets the hold state and starts the 400
        /// ms delay. Tooltip and hover ports are cleared so they do not compete with the hold hint.
        /// _dragNode must already be set.
        /// </summary>
        private void ArmSticker()
        {
            if (_dragNode.Kind == NodeKind.Start || _dragNode.Kind == NodeKind.End) return;
            holdStart = manipulationClock.ElapsedMilliseconds; holdFill = lift = 0; liftStart = -1;
            stickerDetached = stickerAmbiguous = stickerDetachNone = false;
            holdDelay.Start();
            _toolTip.Hide(this);
            _toolTip.SetToolTip(this, string.Empty);
            SetHoverNode(null);
            holdHintReported = false;
            RequestFrameRepaint();
        }

        /// <summary>
        /// Returns every hold and lift field to idle, with timestamps at -1, levels at 0 and flags
        /// off. It hides the trash and drops the cloned insertion document. The frame timer is left
        /// running; TickManipulation stops it on its own.
        /// </summary>
        private void ClearSticker()
        {
            SetTrashReveal(false);
            blockedBypass.Clear(); bypassExited = false; holdDelay.Stop();
            holdStart = liftStart = -1; holdFill = lift = 0; stickerDetached = stickerAmbiguous = stickerDetachNone = false;
            insertionDocument = null;
        }

        /// <summary>
        /// Advances one frame. Every animation reads the same now, so they stay in step, and the
        /// timer stops only after all of them report idle.
        /// </summary>
        private void TickManipulation()
        {
            long now = manipulationClock.ElapsedMilliseconds;
            bool activePorts = TickHoverPorts(now);
            bool activeTrash = TickTrash(now); bool activeFlight = TickClipboardFlight(now);
            if (holdStart >= 0 && _dragNode != null && !ViewOnly)
            {
                if (!holdHintReported && now - holdStart >= 400)
                {
                    holdHintReported = true;
                    Report("Tieni premuto");
                }
                // holdFill ramps from 0 to 1 over HoldDuration after HoldGrace has passed. With
                // grace g and duration d, a hold lasting g + d/2 gives 0.5; anything shorter than
                // g clamps to 0.
                holdFill = Math.Max(0f, Math.Min(1f, (now - holdStart - HoldGrace) / (float)HoldDuration));
                // Testing liftStart < 0 makes the lift branch run only once per hold.
                if (holdFill >= 1f && liftStart < 0)
                {
                    liftStart = now; SetTrashReveal(true);
                    _dragging = true;
                    bool owns = _diagram.Edges.Any(e => e.From == _dragNode.Id || e.To == _dragNode.Id);
                    bool sticker = _dragNode.Kind != NodeKind.Start && _dragNode.Kind != NodeKind.End;
                    // With edges present, no outgoing edge sets DetachNone. Detached means that
                    // case or a single continuation from FlowPlacement.Continuation. Ambiguous is
                    // a Decision that has edges but fits neither case.
                    stickerDetachNone = sticker && owns && !_diagram.Edges.Any(e => e.From == _dragNode.Id);
                    stickerDetached = sticker && owns && (stickerDetachNone || FlowPlacement.Continuation(_diagram, _dragNode.Id) != null);
                    stickerAmbiguous = sticker && owns && !stickerDetached && _dragNode.Kind == NodeKind.Decision;
                    if (stickerDetached || stickerAmbiguous)
                    {
                        blockedBypass.Clear(); bypassExited = false;
                        // Incoming edges are listed in blockedBypass before the document is
                        // cloned.
                        foreach (FlowEdge incoming in _diagram.Edges.Where(e => e.To == _dragNode.Id)) blockedBypass.Add(incoming.Id);
                        // The clone lets the drag preview a bypass while the live diagram stays
                        // unchanged. Disconnect serves the no-outgoing and ambiguous cases, and
                        // Detach the single-continuation case, before CaptureInsertRoutes runs.
                        insertionDocument = DiagramIO.Clone(_diagram);
                        if (stickerDetachNone || stickerAmbiguous) FlowPlacement.Disconnect(insertionDocument, _dragNode.Id);
                        else FlowPlacement.Detach(insertionDocument, _dragNode.Id);
                        CaptureInsertRoutes();
                        Report(stickerAmbiguous
                            ? "Decisione sollevata: nel vuoto si stacca senza menu. I vecchi rami restano liberi."
                            : "Blocco sollevato: trascina oppure rilascia per staccarlo.");
                    }
                    else
                        Report("Blocco sollevato. Trascina per spostarlo.");
                }
                // lift eases from 0 to 1 over 320 ms after the lift begins.
                if (liftStart >= 0) lift = UiMotion.Enabled ? UiMotion.Spring(Math.Min(1f, (now - liftStart) / 320f)) : 1f;
            }
            if (paletteNode != null)
                paletteReveal = UiMotion.Enabled ? UiMotion.Spring(Math.Min(1f, (now - paletteStart) / 320f)) : 1f;
            {
                if (arrangeCamera)
                {
                    // Interpolates pan and zoom between the stored endpoints, with zoom clamped to
                    // 0.18–2.5. At the end it snaps to the stored targets so no interpolation
                    // residue remains.
                    float p = UiMotion.Enabled ? UiMotion.Spring(Math.Min(1f, (now - settleStart) / (float)SettleDuration))
                        : 1f;
                    _panX = arrangeFromX + (arrangeToX - arrangeFromX) * p;
                    _panY = arrangeFromY + (arrangeToY - arrangeFromY) * p;
                    _zoom = Math.Max(.18f, Math.Min(2.5f, arrangeFromZoom + (arrangeToZoom - arrangeFromZoom) * p));
                    RaiseViewChanged();
                    if (!UiMotion.Enabled || now - settleStart >= SettleDuration)
                    { _panX = arrangeToX; _panY = arrangeToY; _zoom = arrangeToZoom; arrangeCamera = false; }
                }
                // Once the settle time has passed, clearing settleFrom stops DisplayBounds from
                // interpolating.
                if (settleFrom != null && (!UiMotion.Enabled || now - settleStart >= SettleDuration))
                    settleFrom = null;
                {
                    if (landingId != null)
                    {
                        // Over 360 ms, a peeled landing drops its lift from 1 to 0. Otherwise it
                        // wobbles by sin(3πp)·e^(-5p), a damped one-and-a-half cycles; at p = 1/6
                        // that is 1 × e^(-0.83), about 0.43.
                        float p = Math.Min(1f, (now - landingAt) / 360f);
                        landingLift = landingPeeled && UiMotion.Enabled
                            ? 1f - UiMotion.Spring(p) : 0f;
                        landingPulse = !landingPeeled && UiMotion.Enabled ? (float)(Math.Sin(p * Math.PI * 3) * Math.Exp(-5 * p)) : 0f;
                        if (!UiMotion.Enabled || p >= 1f) { landingId = null; landingLift = landingPulse = 0; }
                    }
                    RequestFrameRepaint();
                    // The timer stops only when every animation is idle. A hold counts as idle
                    // before it is armed or 320 ms after its lift, so fill keeps advancing while a
                    // hold has not lifted yet.
                    if (!TickSizeMotion(now) && !activeTrash && !activeFlight && !activePorts && landingId == null &&
                        (holdStart < 0 || (liftStart >= 0 && now - liftStart >= 320)) &&
                        (paletteNode == null || now - paletteStart >= 320) && settleFrom == null)
                        manipulationTimer.Stop();
                }
            }
        }

        /// <summary>
        /// Probes each branch on its own fresh clone, so the true test cannot change the false
        /// test's result. The dialog then gets both availabilities and its choice is returned.
        /// </summary>
        private string ChooseDetachBranch(FlowNode n)
        {
            bool trueAvailable = FlowPlacement.DetachVia(DiagramIO.Clone(_diagram), n.Id, "true");
            bool falseAvailable = FlowPlacement.DetachVia(DiagramIO.Clone(_diagram), n.Id, "false");
            return BranchContinuationDialog.Choose(FindForm(), n,
                "Quale ramo continua nel punto precedente?\nLe caselle di entrambi i rami restano sul foglio.", "Stacca la decisione",
                true, trueAvailable, falseAvailable, false);
        }

        private bool IsManipulationOverlay(FlowNode node)
        {
            // Export rendering never draws an overlay. Otherwise the held node and the landing
            // node are drawn above the rest.
            return !_exportRendering && ((holdStart >= 0 && _dragNode == node) || landingId == node.Id);
        }

        private void PaintManipulationNode(Graphics g)
        {
            // While a hold is active the held node takes precedence over a landing node. Nothing
            // is drawn when the id has no visual in _nodeIndex.
            string id = holdStart >= 0 && _dragNode != null ? _dragNode.Id : landingId;
            NodeVisual visual;
            if (id != null && _nodeIndex.TryGetValue(id, out visual))
                DrawNode(g, visual, true, _zoom);
        }

        private void PaintHoldHint(Graphics g)
        {
            // The hint hides over a ready trash, during the first 400 ms of a hold, and while a
            // drag shows an insert preview of strength 0.1 or more.
            if (TrashReady && TrashBounds().Contains(_lastMouse)) return;
            if (holdStart < 0 || manipulationClock.ElapsedMilliseconds - holdStart < 400 || _dragNode == null
                || (_dragging && insertHover != null && insertStrength >= .1f)) return;
            // Fades the hint in over the 160 ms after the 400 ms mark.
            float hintFade = UiMotion.Enabled
                ? Math.Max(0f, Math.Min(1f, (manipulationClock.ElapsedMilliseconds - holdStart - 400) / 160f))
                : 1f;
            int alpha = (int)(255 * hintFade);
            string text = liftStart >= 0 ? (stickerAmbiguous ? "Pronto: trascina o rilascia per staccare" : stickerDetached ? "Pronto: trascina o rilascia per staccare" : "Pronto: trascina per spostare") :
                (holdFill > 0 ? "Mantieni premuto · stacco in corso" : "Tieni premuto");
            RectangleF n = GetNodeBounds(_dragNode);
            PointF p = WorldToClient(new PointF(n.Left + n.Width / 2f, n.Top));
            Size textSize = TextRenderer.MeasureText(text, Font);
            // Sits 38 px above the node's top centre with 12 px padding. It stays at least 6 px
            // from the top and left edges, and keeps 26 px clear on the right for the text box.
            Rectangle rect = new Rectangle(Math.Max(6, Math.Min(ClientSize.Width - textSize.Width - 26, (int)p.X - textSize.Width / 2 - 12)), Math.Max(6, (int)p.Y - textSize.Height - 38), textSize.Width + 24, textSize.Height + 24);
            using (GraphicsPath path = Ui.Rounded(rect, 9)) using (var f = new SolidBrush(Color.FromArgb(alpha, Ui.Surface))) using (var border = new Pen(Color.FromArgb(alpha, Ui.Blue), 1.2f))
            { g.FillPath(f, path); g.DrawPath(border, path); }
            using (var brush = new SolidBrush(Color.FromArgb(alpha, Ui.Ink))) g.DrawString(text, Font, brush, new RectangleF(rect.X + 12, rect.Y + 7, rect.Width - 24, textSize.Height));
            Rectangle bar = new Rectangle(rect.X + 12, rect.Bottom - 8, rect.Width - 24, 3);
            using (var b = new SolidBrush(Color.FromArgb(alpha, Ui.Line))) g.FillRectangle(b, bar);
            // A 3 px progress bar on the box's bottom edge fills in proportion to holdFill.
            if (holdFill > 0) using (var fillBrush = new SolidBrush(Color.FromArgb(alpha, Ui.Blue))) g.FillRectangle(fillBrush, bar.X, bar.Y, bar.Width * Math.Min(1f, holdFill), bar.Height);
        }

        private void StartLanding(string id, bool peeled = false)
        {
            // A peeled landing starts fully lifted and settles down; otherwise it starts flat and
            // only pulses.
            landingId = id; landingAt = manipulationClock.ElapsedMilliseconds; landingPeeled = peeled; landingLift = peeled && UiMotion.Enabled ? 1f : 0f; landingPulse = 0;
            manipulationTimer.Start();
        }

        private Dictionary<string, PointF> ModelPositions()
        { return _diagram.Nodes.ToDictionary(n => n.Id, n => new PointF(n.X, n.Y)); }

        /// <summary>
        /// Cancels gestures and records the displayed positions, so an arrangement already settling
        /// starts from where the boxes are seen. It then runs arrange and fits the view to obtain
        /// the target camera. With motion on, it rewinds pan and zoom to the old values and
        /// animates both camera and boxes from one start time.
        /// </summary>
        internal void ArrangeAnimated(Action arrange)
        {
            if (_diagram == null) return;
            CancelPointerGesture(true, true); CancelConnection(false); landingId = null; ClearSticker();
            var before = _diagram.Nodes.ToDictionary(n => n.Id, n => { RectangleF b = DisplayBounds(n); return new PointF(b.X, b.Y); });
            float fromX = _panX, fromY = _panY, fromZoom = _zoom;
            // Clearing settleFrom first stops an earlier settle from influencing DisplayBounds
            // during the new layout.
            settleFrom = null; arrangeCamera = false;
            arrange(); EnsureScene(); FitToView();
            if (UiMotion.Enabled)
            {
                arrangeFromX = fromX; arrangeFromY = fromY; arrangeFromZoom = fromZoom;
                arrangeToX = _panX; arrangeToY = _panY; arrangeToZoom = _zoom;
                _panX = fromX; _panY = fromY; _zoom = fromZoom; arrangeCamera = true;
                AnimatePlacement(before);
                RaiseViewChanged();
            }
            RequestFrameRepaint();
        }

        private void AnimatePlacement(Dictionary<string, PointF> before)
        {
            // settleStart also times the camera move in TickManipulation, so boxes and view finish
            // together.
            settleFrom = before; settleStart = manipulationClock.ElapsedMilliseconds;
            manipulationTimer.Start(); RequestFrameRepaint();
        }

        /// <summary>
        /// A pending drop position overrides everything and holds the box where it was dropped.
        /// Otherwise, during a settle, the box slides from its old spot to the model spot: from
        /// X=100 to X=300 at p=0.5 gives 200. Export rendering ignores both.
        /// </summary>
        private RectangleF DisplayBounds(FlowNode n)
        {
            RectangleF r = GetNodeBounds(n); r.Size = DisplaySize(n); PointF from;
            if (!_exportRendering && pendingDropPositions != null && pendingDropPositions.TryGetValue(n.Id, out from))
            {
                r.Location = from;
                return r;
            }
            if (!_exportRendering && settleFrom != null && settleFrom.TryGetValue(n.Id, out from))
            {
                float p = UiMotion.Enabled ? UiMotion.Spring(Math.Min(1f, (manipulationClock.ElapsedMilliseconds - settleStart) / (float)SettleDuration)) : 1f;
                r.X = from.X + (r.X - from.X) * p; r.Y = from.Y + (r.Y - from.Y) * p;
            }
            return r;
        }

        private bool SkipStickerEdge(FlowEdge e)
        {
            // Hides the edges of a pending detached drop, and those of a lifted detachable block
            // once it rises, so the old links vanish while the bypass preview is drawn.
            if (!_exportRendering && pendingDropDetached && (e.From == pendingDropId || e.To == pendingDropId)) return true;
            return !_exportRendering && (stickerDetached || stickerAmbiguous) && lift > 0f && _dragNode != null && (e.From == _dragNode.Id || e.To == _dragNode.Id);
        }

        private void PaintStickerConnections(Graphics g)
        {
            // Draws the bypass from each incoming source to the continuation, or to every distinct
            // outgoing target for an ambiguous decision. Blocks with no outgoing edge have no
            // bypass to draw.
            if (!(stickerDetached || stickerAmbiguous) || stickerDetachNone || _dragNode == null || lift <= 0 || _diagram == null) return;
            IEnumerable<string> preferred = stickerAmbiguous
                ? _diagram.Edges.Where(e => e.From == _dragNode.Id).Select(e => e.To).Distinct()
                : new[] { FlowPlacement.Continuation(_diagram, _dragNode.Id) };
            foreach (string preferredTarget in preferred)
            {
                FlowNode target = FindNode(preferredTarget);
                if (target == null) continue;
                foreach (FlowEdge link in _diagram.Edges.Where(e => e.To == _dragNode.Id))
                {
                FlowNode source = FindNode(link.From);
                if (source == null) continue;
                var route = RouteEdge(source, target, link.Branch);
                // Prefix trims the route to the lifted fraction, so the line grows with lift.
                // Opacity rises as 90 + 165·lift, with a fixed 110 for an ambiguous decision.
                var prefix = Prefix(route.ToArray(), lift);
                if (prefix.Count > 1)
                    using (Pen pen = new Pen(Color.FromArgb(stickerAmbiguous ? 110 : Math.Min(255, (int)(90 + 165 * lift)), Ui.Blue), 2 / _zoom)
                        { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                        g.DrawLines(pen, prefix.ToArray());
                // The arrowhead appears only at full lift, once the whole route is drawn.
                if (lift >= 1f && route.Count > 1) DrawArrow(g, route[route.Count - 2], route[route.Count - 1], Ui.Blue, 8 / _zoom);
                }
            }
        }

        private GraphicsState BeginStickerPaint(Graphics g, FlowNode node, RectangleF bounds, bool interactive)
        {
            // Returns null when the node is neither the held node nor the landing node. Otherwise
            // the caller must restore the returned state.
            if (!interactive || (_dragNode != node || holdStart < 0) && landingId != node.Id) return null;
            float level = landingId == node.Id ? landingLift : lift;
            var state = g.Save();
            if (landingId == node.Id && !landingPeeled && landingPulse != 0)
            {
                g.TranslateTransform(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2);
                // The pulse squashes the node around its centre: 1.2% wider and 1.8% shorter per
                // unit of pulse, reversed on negative swings.
                g.ScaleTransform(1 + .012f * landingPulse, 1 - .018f * landingPulse);
                g.TranslateTransform(-bounds.Left - bounds.Width / 2, -bounds.Top - bounds.Height / 2);
            }
            if (level != 0)
            {
                PointF center = new PointF(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2);
                // At full lift the block rises 10 screen pixels, tilts 3 degrees and grows by 3.5%
                // around its centre. Dividing by _zoom keeps the rise constant on screen. The tilt is
                // left out under Mono, where libgdiplus can stop drawing the rest of a tilted frame.
                g.TranslateTransform(center.X, center.Y - 10 * level / _zoom); if (NativeTheme.IsWindows) g.RotateTransform(-3 * level); g.ScaleTransform(1 + .035f * level, 1 + .035f * level); g.TranslateTransform(-center.X, -center.Y);
                // The shadow is offset 3 px right and 9 px down, with opacity up to 40 at full
                // lift.
                using (GraphicsPath shadow = NodeShape(node.Kind, new RectangleF(bounds.X + 3, bounds.Y + 9, bounds.Width, bounds.Height))) using (var s = new SolidBrush(Color.FromArgb((int)(40 * Math.Max(0, Math.Min(1, level))), 0, 0, 0))) g.FillPath(s, shadow);
            }
            return state;
        }

        private void PaintHoldFill(Graphics g, FlowNode node, RectangleF bounds, bool interactive)
        {
            if (!interactive) return;
            // Fills the node from the bottom up in proportion to holdFill, clipped to the node's
            // shape, with the gradient fading upward.
            if (_dragNode == node && holdFill > 0 && holdStart >= 0)
            {
                var state = g.Save();
                using (GraphicsPath clip = NodeShape(node.Kind, bounds)) g.SetClip(clip, CombineMode.Intersect);
                RectangleF fillArea = new RectangleF(bounds.X, bounds.Bottom - bounds.Height * holdFill, bounds.Width, bounds.Height * holdFill);
                using (var brush = new LinearGradientBrush(bounds, Color.FromArgb(80, Ui.Blue), Color.FromArgb(20, Ui.Blue), 90)) g.FillRectangle(brush, fillArea);
                g.Restore(state);
            }
            float level = landingId == node.Id ? landingLift : (_dragNode == node ? lift : 0);
            if (level <= 0) return;
            // A folded-corner tab grows to 23 px at full lift or landing level.
            var tab = new[] { new PointF(bounds.Right - 23 * level, bounds.Top), new PointF(bounds.Right, bounds.Top + 23 * level), new PointF(bounds.Right - 23 * level, bounds.Top + 23 * level) };
            using (var brush = new SolidBrush(UiMotion.Blend(Ui.Surface, Ui.Blue, .22f))) g.FillPolygon(brush, tab); }

        protected override void OnDragEnter(DragEventArgs e)
        {
            base.OnDragEnter(e);
            PaletteBlock block = e.Data.GetData(typeof(PaletteBlock)) as PaletteBlock;
            // Only palette payloads are accepted, and only when editing is allowed and another
            // node may be added; anything else gets DragDropEffects.None.
            if (block == null || ViewOnly || _diagram == null || !CanAddNode())
            {
                e.Effect = DragDropEffects.None; return;
            }
            BeginPalettePreview(block.Kind, PointToClient(new Point(e.X, e.Y)), block.ChooseIo);
            e.Effect = DragDropEffects.Copy;
        }
        protected override void OnDragOver(DragEventArgs e)
        {
            base.OnDragOver(e);
            // With no preview, for example after the entry was refused, the drag keeps showing no
            // drop.
            if (paletteNode == null || ViewOnly) { e.Effect = DragDropEffects.None; return; }
            MovePalettePreview(PointToClient(new Point(e.X, e.Y)));
            e.Effect = DragDropEffects.Copy;
        }
            /// <summary>
            /// Leaving the canvas discards the preview without committing anything.
            /// </summary>
            protected override void OnDragLeave(EventArgs e)
            {
                base.OnDragLeave(e);
                EndPalettePreview();
            }
        protected override void OnDragDrop(DragEventArgs e)
        {
            base.OnDragDrop(e);
            if (paletteNode == null) return;
            // Moves to the exact drop point first, so the commit uses the final position and
            // insert preview.
            MovePalettePreview(PointToClient(new Point(e.X, e.Y)));
            CommitPaletteDrop();
        }

        /// <summary>
        /// Adds the candidate only to a clone of the diagram. It becomes the dragged node with
        /// _dragging set, so the insert-preview code treats it like a block being moved.
        /// </summary>
        internal void BeginPalettePreview(NodeKind kind, Point point, bool chooseIo = false)
        {
            paletteChooseIo = chooseIo;
            CancelPointerGesture(false, false); settleFrom = null;
            paletteNode = CreateNodeCandidate(kind, ClientToWorld(point));
            _dragNode = paletteNode; _dragging = true;
            insertionDocument = DiagramIO.Clone(_diagram); insertionDocument.Nodes.Add(paletteNode);
            paletteStart = manipulationClock.ElapsedMilliseconds; paletteReveal = 0;
            CaptureInsertRoutes(); MovePalettePreview(point); manipulationTimer.Start();
        }

        internal void MovePalettePreview(Point point)
        {
            if (paletteNode == null) return;
            PointF p = ClientToWorld(point);
            RectangleF bounds = GetNodeBounds(paletteNode);
            // Centres the candidate on the pointer and clamps both coordinates to ±99900 world
            // units.
            paletteNode.X = Math.Max(-99900, Math.Min(99900, p.X - bounds.Width / 2));
            paletteNode.Y = Math.Max(-99900, Math.Min(99900, p.Y - bounds.Height / 2));
            UpdateInsertPreview();
            RequestFrameRepaint();
        }

        private void PaintPalettePreview(Graphics g)
        {
            if (paletteNode == null) return;
            RectangleF bounds = GetNodeBounds(paletteNode);
            var state = g.Save();
            g.TranslateTransform(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2);
            // The preview grows from 88% to full size as paletteReveal goes from 0 to 1, and is
            // outlined in blue.
            float scale = .88f + .12f * paletteReveal;
            g.ScaleTransform(scale, scale);
            g.TranslateTransform(-bounds.Left - bounds.Width / 2, -bounds.Top - bounds.Height / 2);
            using (var visual = new NodeVisual { Model = paletteNode, Id = paletteNode.Id, Kind = paletteNode.Kind, Bounds = bounds }) DrawNode(g, visual, true, _zoom);
            using (var path = NodeShape(paletteNode.Kind, bounds)) using (var pen = new Pen(Ui.Blue, 2f / _zoom)) g.DrawPath(pen, path);
            g.Restore(state);
        }

        /// <summary>
        /// Does nothing when no preview exists. Otherwise it drops the candidate and resets pointer
        /// state.
        /// </summary>
        internal void EndPalettePreview()
        {
            if (paletteNode == null) return;
            paletteNode = null; ClearPointerState(); RequestFrameRepaint();
        }
    }
}
