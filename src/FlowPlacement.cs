/*
 * Takes blocks out of the flow and pushes blocks apart on the canvas. Continuation, Detach and
 * DetachVia remove a block while joining its incoming edges to the block it led to, and refuse
 * when that would link a node to itself. Disconnect simply drops every edge touching a block.
 * Reflow and Grow keep an anchor fixed and shove overlapping or too-close blocks away through a
 * work queue, judging directions by bounds recorded before any move.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Drasaza
{
    internal static class FlowPlacement
    {
        // null = estremo o collegamento molteplice: non è un passo che una freccia può riattaccare.
        internal static string Continuation(Diagram d, string id)
        {
            var n = d.Nodes.FirstOrDefault(x => x.Id == id);
            if (n == null || n.Kind == NodeKind.Start || n.Kind == NodeKind.End) return null;
            var outgoing = d.Edges.Where(e => e.From == id).ToArray();
            // A block with no edges at all gives an empty string, which Detach treats as success
            // with nothing to rewire; a block with only incoming edges has nowhere to send them.
            if (outgoing.Length == 0)
                return d.Edges.Any(e => e.To == id) ? null : "";
            string target = outgoing[0].To;
            if (target == id || !d.Nodes.Any(x => x.Id == target && x.Kind != NodeKind.Start)) return null;
            // A decision may have several outgoing edges, but only if all of them reach one block;
            // an edge from that block back into this one would become a self-link once rerouted.
            if (outgoing.Any(e => e.To != target) ||
                d.Edges.Any(e => e.To == id && e.From == target)) return null;
            if (n.Kind != NodeKind.Decision && (outgoing.Length != 1 || outgoing[0].Branch != "next"))
                return null;
            return target;
        }

        // Il blocco scollegato lascia il percorso riunito; a riposo resta libero.
        internal static bool Detach(Diagram d, string id)
        {
            // Il passo va letto prima di toccare i collegamenti, altrimenti si perde il punto
            // in cui richiudere il percorso e lo si spacca senza preavviso.
            string target = Continuation(d, id);
            if (target == null) return false;
            foreach (var edge in d.Edges.Where(e => e.To == id)) edge.To = target;
            d.Edges.RemoveAll(e => e.From == id);
            return true;
        }

        internal static bool Disconnect(Diagram d, string id)
        {
            var n = d.Nodes.FirstOrDefault(x => x.Id == id);
            if (n == null || n.Kind == NodeKind.Start || n.Kind == NodeKind.End) return false;
            return d.Edges.RemoveAll(e => e.From == id || e.To == id) > 0;
        }

        internal static bool DetachVia(Diagram d, string id, string branch)
        {
            var n = d.Nodes.FirstOrDefault(x => x.Id == id);
            var e = d.Edges.FirstOrDefault(x => x.From == id && x.Branch == branch);
            // The chosen branch alone decides where incoming edges go, and then every outgoing
            // edge of the decision is removed, the other branches included.
            if (n == null || n.Kind != NodeKind.Decision || e == null ||
                e.To == id || !d.Nodes.Any(x => x.Id == e.To && x.Kind != NodeKind.Start) ||
                d.Edges.Any(x => x.To == id && x.From == e.To)) return false;
            string target = e.To;
            foreach (var edge in d.Edges.Where(x => x.To == id)) edge.To = target;
            d.Edges.RemoveAll(x => x.From == id);
            return true;
        }

        internal static void Reflow(Diagram d, string anchorId, string sourceId, string targetId, bool forward)
        {
            Reflow(d, anchorId, sourceId, targetId, forward, false);
        }
        internal static void Grow(Diagram d, string anchorId)
        {
            Reflow(d, anchorId, null, null, false, true);
        }
        static void Reflow(Diagram d, string anchorId, string sourceId, string targetId, bool forward, bool resizing)
        {
            var anchor = d.Nodes.FirstOrDefault(n => n.Id == anchorId);
            if (anchor == null) return;
            // Bounds of every block before any move; side choices below read these, so a block's
            // earlier pushes do not change where its neighbours are sent.
            var boxes = d.Nodes.ToDictionary(n => n.Id, n => FlowCanvas.GetNodeBounds(n));
            var active = new Queue<FlowNode>();
            var queued = new HashSet<string>();
            // Removing an id on dequeue lets the same block be pushed and processed again later.
            Action<FlowNode> enqueue = n => { if (n != null && queued.Add(n.Id)) active.Enqueue(n); };
            var source = d.Nodes.FirstOrDefault(n => n.Id == sourceId);
            var target = d.Nodes.FirstOrDefault(n => n.Id == targetId);
            RectangleF moved = FlowCanvas.GetNodeBounds(anchor);
            // When forward, a non-decision source that sits too close is lifted to 56 units above
            // the anchor, and a target that sits too close is dropped to 56 units below it.
            if (forward && source != null)
            {
                var b = FlowCanvas.GetNodeBounds(source);
                if (source.Kind != NodeKind.Decision && b.Bottom + 56f > moved.Top)
                {
                    source.Y = Clamp(moved.Top - b.Height - 56f);
                    enqueue(source);
                }
            }
            if (forward && target != null && target != anchor && target.Y < moved.Bottom + 56f)
            {
                target.Y = Clamp(moved.Bottom + 56f);
                enqueue(target);
            }
            enqueue(anchor);
            // Caps the total number of dequeues, e.g. 5 blocks give 72, so chains of mutual pushes
            // stop even if overlaps never settle.
            int budget = d.Nodes.Count * 12 + 12;
            while (active.Count > 0 && budget-- > 0)
            {
                var current = active.Dequeue(); queued.Remove(current.Id);
                var r = FlowCanvas.GetNodeBounds(current);
                var p = r; p.Inflate(18f, 18f);
                // The anchor never moves; any other block that meets the current one's bounds,
                // grown by 18 on each side, is pushed just outside that margin.
                foreach (var node in d.Nodes) { if (node == current || node == anchor) continue;
                    var o = FlowCanvas.GetNodeBounds(node); if (!p.IntersectsWith(o)) continue;
                    var old = boxes[node.Id]; var currentOld = boxes[current.Id];
                    // Blocks roughly in one column move vertically: old widths of 120 and 100
                    // allow an X offset under 65, so an offset of 40 pushes up or down and one of
                    // 80 pushes sideways.
                    bool vertical = node == target || node == source ||
                        Math.Abs(old.X - currentOld.X) < Math.Min(old.Width, currentOld.Width) * 0.65f;
                    if (vertical)
                    {
                        // The target always goes below and the source above; Grow compares
                        // original tops with the current block, while other reflows compare
                        // centres with the anchor's.
                        bool below = node == target ||
                            (node != source && (resizing
                                ? old.Top >= boxes[current.Id].Top
                                : old.Top + old.Height / 2 >= moved.Top + moved.Height / 2));
                        float v = below ? p.Bottom : p.Top - o.Height;
                        // A push past the coordinate limit flips to the other side of the margin
                        // rather than stopping at the limit.
                        if (v > 99900f) v = p.Top - o.Height;
                        if (v < -99900f) v = p.Bottom;
                        node.Y = Clamp(v);
                    }
                    else { bool right = old.Left + old.Width / 2 >= moved.Left + moved.Width / 2;
                        float h = right ? p.Right : p.Left - o.Width;
                        if (h > 99900f) h = p.Left - o.Width;
                        if (h < -99900f) h = p.Right; node.X = Clamp(h);
                    }
                    enqueue(node); }
                foreach (var edge in d.Edges.Where(e => e.From == current.Id)) {
                    var next = d.Nodes.FirstOrDefault(x => x.Id == edge.To);
                    if (next == null || next == anchor || next == source) continue;
                    var b = boxes[next.Id];
                    // A successor that started below the current block is kept at least 56 units
                    // under it; successors that started above are left where they are.
                    if (b.Top <= boxes[current.Id].Top || next.Y >= r.Bottom + 56f) continue;
                    next.Y = Clamp(r.Bottom + 56f); enqueue(next);
                }
            }
        }

        /// <summary>
        /// Keeps coordinates within ±99900, the same bound the flip checks above rely on.
        /// </summary>
        static float Clamp(float v) { return Math.Max(-99900f,
            Math.Min(99900f, v)); }
    }
}
