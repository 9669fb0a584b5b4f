/*
 * Called when a host request ends; on Timeout the message is null.
 */
namespace Evritra.Voice.Common
{
    public delegate void MessageCallback(MsgFinishReason reason, string message);
}
