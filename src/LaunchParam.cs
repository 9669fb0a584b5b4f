using Evritra.Voice.Common;

namespace Evritra.Voice.Message
{
    /// <summary>
    /// Launch parameter
    /// </summary>
    public class LaunchParam
    {
        /// <summary>
        /// The launch parameter specific by user
        /// such as dispatch and gameshow
        /// </summary>
        public string Parameter { get; set; }

        /// <summary>
        /// Message sent to LVA, such as json protocol
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Callback for Message
        /// </summary>
        public MessageCallback Callback { get; set; }
    }
}
