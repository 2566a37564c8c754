/*
 * Places a diagram's nodes in columns by walking edges from entry nodes and stacking each chain
 * vertically, with decision branches side by side. The constructor builds the node map and the
 * sorted outgoing-edge map once. Run then takes each unplaced root in a fixed order and calls
 * Build, which marks nodes in the shared placed set so each node is positioned at most once. At a
 * decision, Join and Reach find where the two branches meet; both branches stop there and the walk
 * continues below them. Results are written into the nodes' X and Y.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Drasaza
{
    /// <summary>Deterministic compact layout for generated decision diagrams.</summary>
    internal sealed class FlowLayout
    {
        /// <summary>
        /// Gap is the horizontal space between two branches; RowGap is the vertical space between
        /// stacked rows.
        /// </summary>
        private const float Gap = 96f, RowGap = 72f;
        private readonly Diagram diagram;
        private readonly Dictionary<string, FlowNode> nodes;
        private readonly HashSet<string> placed = new HashSet<string>();
        private readonly Dictionary<string, List<FlowEdge>> outgoing;

        private FlowLayout(Diagram d)
        {
            diagram = d;
            // When ids repeat, the first node with that id is kept.
            nodes = d.Nodes.GroupBy(n => n.Id).ToDictionary(g => g.Key, g => g.First());
            // Edges touching unknown nodes are dropped. Each node's edges are ordered "true",
            // "false", then others, with ties broken by target id, so edges[0] is the true branch
            // when one exists.
            outgoing = d.Edges.Where(e => nodes.ContainsKey(e.From) && nodes.ContainsKey(e.To)).GroupBy(e => e.From)
                .ToDictionary(g => g.Key, g => g.OrderBy(e => e.Branch == "true" ? 0 : e.Branch == "false" ? 1 : 2)
                .ThenBy(e => e.To, StringComparer.Ordinal).ToList());
        }

        internal static void Arrange(Diagram d)
        {
            if (d == null || d.Nodes.Count == 0) return;
            new FlowLayout(d).Run();
        }

        private void Run()
        {
            float left = 48f;
            // Start nodes sort first, then nodes with no incoming edge, then the rest; ties are
            // broken by id.
            var indegree = diagram.Edges.Select(e => e.To).ToLookup(x => x);
            var order = diagram.Nodes.OrderBy(n => n.Kind == NodeKind.Start ? 0 : indegree[n.Id].Any() ? 2 : 1)
                .ThenBy(n => n.Id, StringComparer.Ordinal).ToList();
            foreach (FlowNode start in order)
            {
                if (placed.Contains(start.Id)) continue;
                // Each root builds a region whose x values are relative to its centre. Regions are
                // laid out left to right with 144 units between them.
                Region r = Build(start.Id, null, new HashSet<string>(), 0);
                foreach (Placement p in r.Items)
                {
                    RectangleF b = FlowCanvas.GetNodeBounds(p.Node);
                    // Centres each node on its placement x. For example, left 48, region width
                    // 200, p.X -60 and node width 120 give 48+100-60-60 = 28.
                    p.Node.X = left + r.Width / 2 + p.X - b.Width / 2;
                    p.Node.Y = 48f + p.Y;
                }
                left += r.Width + 144f;
            }
        }

        /// <summary>
        /// Walks a chain from start until it reaches stop, an unknown node, an already placed node
        /// or a node on the current path (a cycle). Placements are relative to the region's top
        /// centre.
        /// </summary>
        private Region Build(string start, string stop, HashSet<string> ancestors, int depth)
        {
            Region result = new Region();
            string id = start;
            var path = new HashSet<string>(ancestors);
            while (id != null && id != stop && nodes.ContainsKey(id) && !placed.Contains(id) && !path.Contains(id))
            {
                FlowNode node = nodes[id];
                placed.Add(id); path.Add(id);
                RectangleF bounds = FlowCanvas.GetNodeBounds(node);
                // The first row sits at 0; later rows go below the current height plus RowGap.
                float y = result.Items.Count == 0 ? 0 : result.Height + RowGap;
                result.Items.Add(new Placement { Node = node, X = 0, Y = y });
                result.Width = Math.Max(result.Width, bounds.Width); result.Height = y + bounds.Height;
                if (!outgoing.TryGetValue(id, out var allEdges)) break;
                // Self-loops and back edges to nodes on the current path are ignored.
                var edges = allEdges.Where(e => e.To != id && !path.Contains(e.To)).ToList();
                if (edges.Count == 0) break;
                // depth < 64 caps nested branching; beyond it, a decision just follows its first
                // edge.
                if (node.Kind == NodeKind.Decision && edges.Count > 1 && depth < 64)
                {
                    string join = Join(edges[0].To, edges[1].To, path, stop);
                    if (join == null)
                    {
                        bool r1 = Returns(edges[0].To, id), r2 = Returns(edges[1].To, id);
                        if (r1 != r2) join = r1 ? edges[1].To : edges[0].To;
                    }
                    Region yes = Build(edges[0].To, join ?? stop, path, depth + 1), no = Build(edges[1].To, join ?? stop, path, depth + 1);
                    // Each branch is centred off units left or right: the larger of half the
                    // decision's width and half the wider branch, plus half of Gap. For example,
                    // branch widths 100 and 180 with a 120-wide decision give off = max(60+48,
                    // 90+48) = 138.
                    float widest = Math.Max(yes.Width, no.Width), off = Math.Max(bounds.Width / 2 + Gap / 2, widest / 2 + Gap / 2), rowY = result.Height + RowGap;
                    result.Add(yes, -off, rowY); result.Add(no, off, rowY);
                    result.Width = Math.Max(result.Width, 2 * off + widest); result.Height = rowY + Math.Max(yes.Height, no.Height);
                    // Continues from the join; a null join ends the chain.
                    id = join; continue;
                }
                id = edges[0].To;
            }
            return result;
        }

        /// <summary>
        /// Breadth-first distances from start along outgoing edges, skipping blocked nodes and not
        /// expanding past stop. Start is at distance 0 unless it is blocked, in which case the
        /// result is empty.
        /// </summary>
        private Dictionary<string, int> Reach(string start, HashSet<string> blocked, string stop)
        {
            var result = new Dictionary<string, int>(); var queue = new Queue<string>();
            if (blocked.Contains(start)) return result;
            result[start] = 0; queue.Enqueue(start);
            while (queue.Count > 0) { string id = queue.Dequeue(); if (id == stop || !outgoing.TryGetValue(id, out var edges)) continue;
                foreach (FlowEdge edge in edges) if (!blocked.Contains(edge.To) && !result.ContainsKey(edge.To)) { result[edge.To] = result[id] + 1; queue.Enqueue(edge.To); } }
            return result;
        }

        private string Join(string a, string b, HashSet<string> path, string stop)
        {
            var ra = Reach(a, path, stop); var rb = Reach(b, path, stop);
            // Picks the unplaced node reachable from both branches with the smallest longer
            // distance, then the smallest total, then the lowest id; returns null if there is
            // none.
            return ra.Keys.Where(k => rb.ContainsKey(k) && !placed.Contains(k)).OrderBy(k => Math.Max(ra[k], rb[k])).ThenBy(k => ra[k] + rb[k])
                .ThenBy(k => k, StringComparer.Ordinal).FirstOrDefault();
        }

        /// <summary>
        /// True when start can reach header through any path, with nothing blocked and no stop.
        /// </summary>
        private bool Returns(string start, string header) { return Reach(start, new HashSet<string>(), null).ContainsKey(header); }

        private sealed class Placement { internal FlowNode Node; internal float X, Y; }
        private sealed class Region
        {
            internal readonly List<Placement> Items = new List<Placement>();
            internal float Width, Height;
            /// <summary>
            /// Copies the placements shifted by x and y; Width and Height are left to the caller.
            /// </summary>
            internal void Add(Region other, float x, float y)
            {
                foreach (Placement p in other.Items) Items.Add(new Placement { Node = p.Node, X = p.X + x, Y = p.Y + y });
            }
        }
    }
}
