using System;
using System.Runtime.Serialization;

namespace Drasaza
{
    /// <summary>
    /// An arrow from one block to another. Branch is "next", or "true"/"false" out of a decision.
    /// </summary>
    [DataContract]
    public sealed class FlowEdge
    {
        [DataMember] public string Id = Guid.NewGuid().ToString("N");
        [DataMember] public string From;
        [DataMember] public string To;
        [DataMember] public string Branch = "next";
    }
}
