/*
 * Lifecycle states of the pipe server: unstarted, starting, started.
 */
namespace Evritra.Voice.Message
{
    public enum NamedPipeServerState
    {
        unstart,
        starting,
        started,
    }
}
