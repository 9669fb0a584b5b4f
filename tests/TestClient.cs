/*
 * Plays the client side of the pipe protocol. It connects to the name the registry holds and
 * writes frames built by ChannelPackage.PackageBuffer. It reads frames back header first, then as
 * many content bytes as the header gives. The header read is bounded to five seconds and a closed
 * pipe reads as null, so tests can tell silence from closure.
 */
using System;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using Evritra.Voice.Common;
using Xunit;

namespace Evritra.Voice.Message.Tests
{
    /// <summary>
    /// A pipe client as JOBS.md describes it: finds the pipe in the registry and frames its messages.
    /// </summary>
    internal class TestClient : IDisposable
    {
        private readonly NamedPipeClientStream _pipe;

        public TestClient()
        {
            // The name must already be stored; Connect waits up to 5 seconds for a free server
            // instance.
            _pipe = new NamedPipeClientStream(".", RegistryManager.GetNamedpipeName(null), PipeDirection.InOut);
            _pipe.Connect(5000);
        }

        public static string RegisterRequest(string clientType)
        {
            // The $type and $value wrapper lets Json.NET's type handling turn the inner value into
            // a ClientType; clientType is inserted raw, so it may be a quoted name or a bare
            // number such as 7.
            return "{\"Version\":\"2.0\",\"Msg\":\"Connect\",\"Command\":\"Connect_Register\",\"Content\":{\"Content\":" +
                "{\"$type\":\"Evritra.Voice.Common.ClientType, Evritra.Voice.Message\",\"$value\":" + clientType + "}}}";
        }

        public void Send(PackageType type, ushort serial, byte[] content)
        {
            byte[] frame = ChannelPackage.PackageBuffer((byte)type, serial, content, content.Length);
            _pipe.Write(frame, 0, frame.Length);
            // Flush pushes the whole frame out before any read that waits for the server's answer.
            _pipe.Flush();
        }

        public void Send(PackageType type, ushort serial, string text)
        {
            Send(type, serial, Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// Sends a register request and returns the text of its response
        /// </summary>
        public string Register(string clientType)
        {
            // The fixed serial 41 lets the response be matched to this request.
            Send(PackageType.Request, 41, RegisterRequest(clientType));
            ChannelPackageHeader hdr;
            string text = Read(out hdr);
            Assert.Equal((byte)PackageType.Response, hdr.type);
            Assert.Equal(41, hdr.serialnum);
            return text;
        }

        /// <summary>
        /// Reads one frame; null when the server closed the pipe
        /// </summary>
        public string Read(out ChannelPackageHeader hdr)
        {
            // The header is read on a task so the 5-second wait can fail the test rather than
            // block; the content read has no such bound.
            Task<byte[]> header = Task.Run(() => ReadBytes(ChannelPackage.HeaderSize));
            Assert.True(header.Wait(5000), "no frame in time");
            // On a closed pipe the header stays default, so its type and serial read as 0.
            hdr = header.Result == null ? default(ChannelPackageHeader) : ChannelPackage.GetHeader(header.Result);
            byte[] content = header.Result == null ? null : ReadBytes(hdr.contentLength);
            return content == null ? null : Encoding.UTF8.GetString(content);
        }

        private byte[] ReadBytes(int count)
        {
            byte[] buffer = new byte[count];
            // Loops because a pipe read may return fewer bytes than asked for; 0 means the stream
            // ended.
            for (int read = 0, n; read < count; read += n)
            {
                n = _pipe.Read(buffer, read, count - read);
                if (n <= 0)
                {
                    return null;
                }
            }
            return buffer;
        }

        public void Dispose()
        {
            _pipe.Dispose();
        }
    }
}
