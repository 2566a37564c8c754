/*
 * Checks whether a block can be spliced into an arrow and performs the splice. Reason returns null
 * when it is allowed, or otherwise a user message for the first rule broken. Apply reruns Reason
 * before changing anything. A non-decision block already on a path leaves that path joined behind
 * it, and its own outgoing edge is reused for the new link.
 */
using System.Linq;

namespace Drasaza
{
    internal static class FlowInsertion
    {
        internal static string Reason(Diagram d, string nodeId, string edgeId)
        {
            var n = d == null ? null : d.Nodes.FirstOrDefault(x => x.Id == nodeId);
            var edge = d == null ? null : d.Edges.FirstOrDefault(x => x.Id == edgeId);
            // A null diagram or an unknown id yields a message rather than an exception.
            if (n == null || edge == null) return "Il blocco o la freccia non sono più disponibili.";
            if (n.Kind == NodeKind.Start || n.Kind == NodeKind.End)
                return "Inizio e Fine restano agli estremi del percorso.";
            if (edge.From == nodeId || edge.To == nodeId)
                return "Questa freccia è già collegata al blocco.";
            if (edge.From == edge.To ||
                !d.Nodes.Any(x => x.Id == edge.From) ||
                !d.Nodes.Any(x => x.Id == edge.To))
                return "Scegli una freccia con due estremi validi.";
            // First cannot throw here because the check above already proved that both endpoints
            // exist.
            if (d.Nodes.First(x => x.Id == edge.From).Kind == NodeKind.End ||
                d.Nodes.First(x => x.Id == edge.To).Kind == NodeKind.Start)
                return "Scegli una freccia con partenza e arrivo validi.";

            var incoming = d.Edges.Where(x => x.To == nodeId).ToArray();
            var outgoing = d.Edges.Where(x => x.From == nodeId).ToArray();
            if (n.Kind == NodeKind.Decision)
            {
                if (incoming.Length != 0 || outgoing.Length != 0)
                    return "Per inserirla qui, usa una decisione ancora scollegata.";
            }
            else
            {
                // A non-decision block may keep at most one outgoing edge, and only a "next" one,
                // because Apply reuses that single edge as the link to the arrow's old target.
                if (outgoing.Length > 1 ||
                    (outgoing.Length == 1 && outgoing[0].Branch != "next"))
                    return "Le uscite di questo blocco vanno prima corrette.";
                if (incoming.Length > 0 && outgoing.Length != 1)
                    return "Manca una continuazione per richiudere il percorso precedente.";
                if (outgoing.Length == 1)
                {
                    if (!d.Nodes.Any(x => x.Id == outgoing[0].To && x.Kind != NodeKind.Start))
                        return "La continuazione attuale non è valida.";
                    // Apply points every incoming edge at the old continuation, so if that
                    // continuation is the block itself or already feeds it, some edge would run
                    // from a node to itself.
                    if (outgoing[0].To == nodeId ||
                        incoming.Any(x => x.From == outgoing[0].To))
                        return "Il vecchio percorso non può essere richiuso senza creare un collegamento su se stesso.";
                }
            }

            // Only a non-decision block with no outgoing edge makes Apply add an edge; a
            // decision's limit check waits for Apply because it depends on the continuation
            // chosen.
            if (n.Kind != NodeKind.Decision && outgoing.Length == 0 && d.Edges.Count >= DiagramIO.MaxEdges)
                return "Hai raggiunto il limite di collegamenti.";
            return null;
        }

        internal static bool Apply(Diagram d, string nodeId, string edgeId, string continuation)
        {
            if (Reason(d, nodeId, edgeId) != null) return false;
            var n = d.Nodes.First(x => x.Id == nodeId);
            if (n.Kind == NodeKind.Decision &&
                continuation != "true" && continuation != "false" && continuation != "none")
                return false;
            if (n.Kind == NodeKind.Decision && continuation != "none" && d.Edges.Count >= DiagramIO.MaxEdges)
                return false;
            var edge = d.Edges.First(x => x.Id == edgeId);
            string to = edge.To;
            var incoming = d.Edges.Where(x => x.To == nodeId).ToArray();
            // Reason allows at most one outgoing edge here, and a decision that reaches this point
            // has none.
            var outgoing = d.Edges.FirstOrDefault(x => x.From == nodeId);
            if (outgoing != null)
            {
                string orphan = outgoing.To;
                // Example: with P→X→Q and arrow A→B, P→X becomes P→Q, X→Q becomes X→B, and then
                // A→B becomes A→X.
                foreach (var e in incoming) e.To = orphan;
                outgoing.To = to;
            }
            else if (n.Kind != NodeKind.Decision || continuation != "none")
                d.Edges.Add(new FlowEdge {
                    From = nodeId, To = to,
                    Branch = n.Kind == NodeKind.Decision ? continuation : "next" });
            edge.To = nodeId;
            return true;
        }
    }
}
