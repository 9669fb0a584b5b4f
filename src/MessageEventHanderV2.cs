/*
 * Signature for a parsed client request and its frame serial.
 */
using Evritra.Voice.Common;

namespace Evritra.Voice.Message
{
    public delegate void MessageEventHanderV2(ClientType clientType, ClientMessage msg, ushort serialnum);
}
