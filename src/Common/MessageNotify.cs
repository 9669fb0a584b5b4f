/*
 * Lifecycle notices the controller passes to NotifyEvent about clients and the server.
 */
namespace Evritra.Voice.Common
{
    public enum MessageNotify
    {
        ClientLogin,
        ClientLogout,
        ServerStart,
        ServerStop,
    }
}
