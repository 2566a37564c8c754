using System.Linq;
using System.Runtime.Serialization;

namespace Drasaza
{
    /// <summary>
    /// One lesson of the course in "Drasaza.Tutor.curriculum.json". unit is "f01".."f06";
    /// assessment is "message", "labels" or absent; variables are "name|description|contract".
    /// </summary>
    [DataContract]
    internal sealed class TutorLesson
    {
        [DataMember] public string id;
        [DataMember] public string unit;
        [DataMember] public string title;
        [DataMember] public string goal;
        [DataMember] public string explanation;
        [DataMember] public string reading;
        [DataMember] public string example;
        [DataMember] public string warning;
        [DataMember] public string criteria;
        [DataMember] public string assessment;
        [DataMember] public bool guided;
        [DataMember] public string[] skills = new string[0];
        [DataMember] public string[] terms = new string[0];
        [DataMember] public string[] variables = new string[0];
        [DataMember] public TutorPart[] nodes = new TutorPart[0];
        [DataMember] public TutorLink[] edges = new TutorLink[0];
        [DataMember] public TutorStep[] steps = new TutorStep[0];
        [DataMember] public TutorTrial[] trials = new TutorTrial[0];

        internal TutorPart Part(string id) { return nodes.FirstOrDefault(p => p.id == id); }

        /// <summary>
        /// The reference diagram: every part with its answer as text (a blank Start or End reads
        /// Inizio or Fine) and every edge. Each call builds a fresh diagram, since
        /// Tutor.StatementContext writes to it.
        /// </summary>
        internal Diagram Solution()
        {
            var d = new Diagram { Title = title };
            foreach (var p in nodes)
                d.Nodes.Add(new FlowNode { Id = p.id, Kind = (NodeKind)p.kind,
                    Text = !string.IsNullOrEmpty(p.answer) ? p.answer : p.kind == (int)NodeKind.Start ? "Inizio" : p.kind == (int)NodeKind.End ? "Fine" : "" });
            foreach (var e in edges) d.Edges.Add(new FlowEdge { From = e.a, To = e.b, Branch = e.branch });
            return d;
        }

        /// <summary>
        /// The learner's first sheet: the solution without the parts an Add step creates, with
        /// blank text where a Write step fills a part in, and without the edges a Connect step
        /// draws, so that doing the steps in order rebuilds the solution.
        /// </summary>
        internal Diagram Seed()
        {
            var d = Solution();
            d.Nodes.RemoveAll(n => steps.Any(s => s.action == Tutor.Add && s.node == n.Id));
            d.Edges.RemoveAll(e => Tutor.Find(d, e.From) == null || Tutor.Find(d, e.To) == null ||
                                   steps.Any(s => s.action == Tutor.ConnectAction && s.a == e.From && s.b == e.To && s.branch == e.Branch));
            foreach (var n in d.Nodes.Where(n => steps.Any(s => s.action == Tutor.Write && s.node == n.Id))) n.Text = "";
            Tutor.Arrange(d);
            return d;
        }
    }
}
