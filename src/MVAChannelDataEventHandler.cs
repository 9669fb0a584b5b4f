/*
 * Defines a callback shape taking a client context, a byte payload and a ushort serial number.
 */
using Evritra.Voice.Common;

namespace Evritra.Voice.Message
{
    public delegate void MVAChannelDataEventHandler(ClientContext ctx, byte[] data,ushort serialnum);
}
