/*
 * Defines a callback shape taking a client context, a string message and a ushort serial number.
 */
using Evritra.Voice.Common;

namespace Evritra.Voice.Message
{
    public delegate void MVAChannelMessageEventHandler(ClientContext ctx, string message, ushort serialnum);

}
