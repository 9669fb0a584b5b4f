using System.Threading;
using Evritra.Voice.Common;

namespace Evritra.Voice.Message
{
    /// <summary>
    /// A pending request: the callback to run and the timer that expires it
    /// </summary>
    internal class MessageCallbackItem
    {
        public MessageCallback Callback { get; set; }
        public Timer OverTimer { get; set; }
    }
}
