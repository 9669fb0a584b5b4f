namespace Evritra.Voice.Common
{
    /// <summary>
    /// Message a client sends as the JSON text of a request
    /// </summary>
    public class ClientMessage
    {
        public string Version { get; set; }
        public string Msg { get; set; }
        public string Command { get; set; }
        public ClientMessageContent Content { get; set; }
    }
}
