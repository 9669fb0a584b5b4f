/*
 * Defines a callback shape taking a ChannelEvent value and an untyped data object.
 */
namespace Evritra.Voice.Message
{
    public delegate void MVAChannelNotifyEventHandler(ChannelEvent evt, object data);

}
