namespace Evritra.Voice.Common
{
    /// <summary>
    /// Kind of client on the pipe; a context that has not registered is INVALID_CLIENT
    /// </summary>
    public enum ClientType
    {
        INVALID_CLIENT = 0,
        COMMON_MONITOR_CLIENT,
    }
}
