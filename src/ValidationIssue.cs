/*
 * Holds one diagnostic about a diagram; ToString returns only its message.
 */
namespace Drasaza
{
    public sealed class ValidationIssue
    {
        public Severity Severity;
        public string   NodeId;
        public string   Message;
        public string   Suggestion;
        public string   Code;

        public override string ToString()
        {
            return Message;
        }
    }
}
