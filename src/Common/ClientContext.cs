using System.Collections.Generic;
using System.IO.Pipes;
using Evritra.Voice.Message;

namespace Evritra.Voice.Common
{
    /// <summary>
    /// One connected client: its pipe stream, its registration and the bytes read from it
    /// </summary>
    public class ClientContext
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public ClientType ClientType { get; set; }
        public bool IsRegistered { get; set; }
        public NamedPipeServerStream Client { get; set; }

        /// <summary>
        /// Bytes read but not yet cut into whole frames
        /// </summary>
        public List<byte> ReadCache { get; } = new List<byte>();

        public byte[] readBuffer = new byte[ChannelServer.MaxBufferSize];
    }
}
