using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Drasaza
{
    /// <summary>
    /// A flowchart document: the blocks and the arrows between them. DiagramIO.CheckDocument
    /// demands version 1 and both lists.
    /// </summary>
    [DataContract]
    public sealed class Diagram
    {
        [DataMember] public int Version = 1;
        [DataMember] public string Title = "Senza titolo";
        [DataMember] public List<FlowNode> Nodes = new List<FlowNode>();
        [DataMember] public List<FlowEdge> Edges = new List<FlowEdge>();
    }
}
