/*
 * Declares enums for node kinds, runtime states and severity levels; each type's default value is
 * its first member.
 */
namespace Drasaza
{
    public enum NodeKind
    {
        Start, End, Process, Decision, Input, Output
    }

    public enum RuntimeState
    {
        Ready, Running, WaitingForInput, Completed, Error
    }

    public enum Severity
    {
        Error, Warning, Info
    }
}
