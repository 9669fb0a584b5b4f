/*
 * Signature for lifecycle notices; ctx is the client the notice concerns.
 */
using Evritra.Voice.Common;

namespace Evritra.Voice.Message
{
    public delegate void NotifyEventHanler(MessageNotify notify, ClientType clientType, ClientContext ctx, int data);
}
