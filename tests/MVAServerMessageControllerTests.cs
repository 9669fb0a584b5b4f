/*
 * Integration tests that drive the singleton controller and ChannelServer over a real named pipe
 * with TestClient peers. Host callbacks feed two blocking queues, one for notices and one for
 * received messages, and the tests drain them with a five-second wait per item. The constructor
 * starts the server and consumes ServerStart. Dispose stops the server unless a test already did,
 * and drains notices up to ServerStop. All tests share one controller instance and one pipe name,
 * and the assembly runs them one at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Threading;
using Evritra.Voice.Common;
using Xunit;

namespace Evritra.Voice.Message.Tests
{
    /// <summary>
    /// Runs the controller as the host does, with clients on the real pipe. Clients still open at
    /// the end are closed after the server stops, so no late logout reaches the next test.
    /// </summary>
    public class MVAServerMessageControllerTests : IDisposable
    {
        /// <summary>
        /// Exact text of a successful register answer; the server's serialization must match it
        /// character for character, with ResultCode 0 included.
        /// </summary>
        private const string RegisteredResult = "{\"Version\":\"2.0\",\"Result\":true,\"ResultCode\":0}";
        /// <summary>
        /// The inner Content is the plain string hi with no $type, so it arrives as a string.
        /// </summary>
        private const string VoiceRequest = "{\"Version\":\"2.0\",\"Msg\":\"Voice\",\"Command\":\"Voice_Start\",\"Content\":{\"Content\":\"hi\"}}";
        /// <summary>
        /// The same instance in every test; the constructor reassigns its three callbacks each
        /// time.
        /// </summary>
        private readonly MVAServerMessageController _controller = MVAServerMessageController.Instance;
        /// <summary>
        /// Each notice keeps the notice, the client type and the context, so tests can check who
        /// logged in or out.
        /// </summary>
        private readonly BlockingCollection<Tuple<MessageNotify, ClientType, ClientContext>> _notifications =
            new BlockingCollection<Tuple<MessageNotify, ClientType, ClientContext>>();
        /// <summary>
        /// Both messages and data land here as [clientType, payload, serial].
        /// </summary>
        private readonly BlockingCollection<object[]> _received = new BlockingCollection<object[]>();
        private readonly List<TestClient> _clients = new List<TestClient>();
        /// <summary>
        /// Set by tests that stop the server themselves, so Dispose neither stops it again nor
        /// waits for a second ServerStop.
        /// </summary>
        private bool _stopped;

        public MVAServerMessageControllerTests()
        {
            _controller.NotifyEvent = (notify, type, ctx, data) => _notifications.Add(Tuple.Create(notify, type, ctx));
            _controller.MessageEventV2 = (type, msg, serial) => _received.Add(new object[] { type, msg, serial });
            _controller.DataEvent = (type, data, serial) => _received.Add(new object[] { type, data, serial });
            // Initial must succeed and announce ServerStart before any client connects.
            Assert.True(_controller.Initial());
            Expect(MessageNotify.ServerStart);
        }

        public void Dispose()
        {
            if (!_stopped)
            {
                _controller.Uninitial();
                // Skips ClientLogout and other notices until ServerStop; Expect fails the test if
                // nothing comes within 5 seconds.
                while (Expect(null).Item1 != MessageNotify.ServerStop)
                {
                }
            }
            _clients.ForEach(client => client.Dispose());
        }

        /// <summary>
        /// Each client is tracked so Dispose closes it even when a test fails midway.
        /// </summary>
        private TestClient Connect()
        {
            var client = new TestClient();
            _clients.Add(client);
            return client;
        }

        /// <summary>
        /// A null notify accepts any notice; on timeout the failure text names the notice that was
        /// expected.
        /// </summary>
        private Tuple<MessageNotify, ClientType, ClientContext> Expect(MessageNotify? notify)
        {
            Tuple<MessageNotify, ClientType, ClientContext> item;
            Assert.True(_notifications.TryTake(out item, 5000), "no " + notify);
            if (notify != null)
            {
                Assert.Equal(notify, item.Item1);
            }
            return item;
        }

        private object[] Received()
        {
            object[] item;
            Assert.True(_received.TryTake(out item, 5000), "nothing reached the host");
            return item;
        }

        /// <summary>
        /// Registers as a monitor and returns the server's own context from the ClientLogin notice,
        /// which tests hand back to ChannelServer.
        /// </summary>
        private ClientContext RegisterMonitor(TestClient client)
        {
            Assert.Equal(RegisteredResult, client.Register("\"COMMON_MONITOR_CLIENT\""));
            var login = Expect(MessageNotify.ClientLogin);
            Assert.Equal(ClientType.COMMON_MONITOR_CLIENT, login.Item2);
            return login.Item3;
        }

        /// <summary>
        /// A null read means the pipe ended, so the server closed this client.
        /// </summary>
        private static void AssertClosed(TestClient client)
        {
            ChannelPackageHeader hdr;
            Assert.Null(client.Read(out hdr));
        }

        [Fact]
        public void ClientRegistersOnFreshPipe()
        {
            Guid name;
            // After Initial the registry holds a GUID as the pipe name.
            Assert.True(Guid.TryParse(RegistryManager.GetNamedpipeName(null), out name));
            RegisterMonitor(Connect());
            Assert.True(_controller.IsClientRegistered(ClientType.COMMON_MONITOR_CLIENT));
        }

        [Fact]
        public void StartRetriesWhilePipeNameIsTaken()
        {
            // Stops the controller so the test can hold the pipe name itself.
            _controller.Uninitial();
            _stopped = true;
            string name = RegistryManager.GetNamedpipeName(null);
            // A one-instance server already owns the name, so the channel cannot create its pipe
            // yet.
            using (new NamedPipeServerStream(name, PipeDirection.InOut, 1))
            {
                // StartChannel returns true while the name is taken, so starting does not wait for
                // the pipe to exist.
                Assert.True(ChannelServer.Instance.StartChannel(false));
                Thread.Sleep(500);
            }
            try
            {
                using (var client = new NamedPipeClientStream(".", name, PipeDirection.InOut))
                {
                    // This connect succeeds only if the channel creates its pipe after the blocker
                    // is disposed; 15 seconds bounds the wait.
                    client.Connect(15000);
                }
            }
            finally
            {
                // The channel is stopped directly because the controller is already stopped.
                ChannelServer.Instance.StopChannel();
            }
        }

        /// <summary>
        /// The quoted name INVALID_CLIENT is refused as not supported, while 7 names no enum member
        /// and is answered as capacity full.
        /// </summary>
        [Theory]
        [InlineData("\"INVALID_CLIENT\"", ResultCode.ClientTypeNotSupported)]
        [InlineData("7", ResultCode.ClientTypeCapacityFull)]
        public void RefusedRegistrationIsAnsweredAndReleased(string clientType, ResultCode code)
        {
            TestClient client = Connect();
            // A refusal still gets a response, with Result false and the code as an integer,
            // before the pipe closes.
            Assert.Equal("{\"Version\":\"2.0\",\"Result\":false,\"ResultCode\":" + (int)code + "}", client.Register(clientType));
            AssertClosed(client);
            Assert.False(_controller.IsClientRegistered(ClientType.INVALID_CLIENT));
            Assert.False(_controller.IsClientRegistered((ClientType)7));
        }

        [Fact]
        public void NewClientTakesOverReleasedType()
        {
            TestClient first = Connect();
            // Releasing by context closes that client's pipe, yet the type stays registered until
            // a new client registers for it.
            ChannelServer.Instance.ReleaseClientContext(RegisterMonitor(first));
            AssertClosed(first);
            Assert.True(_controller.IsClientRegistered(ClientType.COMMON_MONITOR_CLIENT));

            RegisterMonitor(Connect());
            Assert.True(_controller.IsClientRegistered(ClientType.COMMON_MONITOR_CLIENT));
        }

        [Fact]
        public void ClosedClientLogsOutAndNextOneRegisters()
        {
            TestClient first = Connect();
            RegisterMonitor(first);
            // The server sees the closed pipe as a logout carrying the client's type, and the type
            // becomes free.
            first.Dispose();
            Assert.Equal(ClientType.COMMON_MONITOR_CLIENT, Expect(MessageNotify.ClientLogout).Item2);
            Assert.False(_controller.IsClientRegistered(ClientType.COMMON_MONITOR_CLIENT));

            RegisterMonitor(Connect());
        }

        [Fact]
        public void StopLogsOutRegisteredClient()
        {
            TestClient client = Connect();
            RegisterMonitor(client);
            // Stopping logs the client out before ServerStop and then closes its pipe.
            _controller.Uninitial();
            _stopped = true;
            Assert.Equal(ClientType.COMMON_MONITOR_CLIENT, Expect(MessageNotify.ClientLogout).Item2);
            Expect(MessageNotify.ServerStop);
            AssertClosed(client);
        }

        [Fact]
        public void MessageReachesHostAndIsAnswered()
        {
            TestClient client = Connect();
            ClientContext ctx = RegisterMonitor(client);
            // Serial 7 comes back unchanged in the host event and in the response.
            client.Send(PackageType.Request, 7, VoiceRequest);
            object[] item = Received();
            var msg = (ClientMessage)item[1];
            Assert.Equal(new object[] { ClientType.COMMON_MONITOR_CLIENT, (ushort)7 }, new[] { item[0], item[2] });
            // The inner Content arrives as the string hi.
            Assert.Equal(new[] { "Voice", "Voice_Start", "hi" }, new[] { msg.Msg, msg.Command, msg.Content.Content });

            // ResponseMessage frames the text as a Response that carries the request's serial.
            Assert.True(ChannelServer.Instance.ResponseMessage(ctx, "answer", 7));
            ChannelPackageHeader hdr;
            Assert.Equal("answer", client.Read(out hdr));
            Assert.Equal(new object[] { (byte)PackageType.Response, (ushort)7 }, new object[] { hdr.type, hdr.serialnum });
        }

        [Fact]
        public void HostRequestEndsWithReplyOrTimeout()
        {
            TestClient client = Connect();
            ClientContext ctx = RegisterMonitor(client);
            var finished = new BlockingCollection<Tuple<MsgFinishReason, string>>();
            MessageCallback callback = (reason, text) => finished.Add(Tuple.Create(reason, text));
            Tuple<MsgFinishReason, string> result;

            // SendMessage picks a nonzero serial; a Response with that serial runs the callback
            // with ClientFinish and the reply text.
            Assert.True(ChannelServer.Instance.SendMessage(ctx, "question", callback));
            ChannelPackageHeader hdr;
            Assert.Equal("question", client.Read(out hdr));
            Assert.Equal((byte)PackageType.Request, hdr.type);
            Assert.NotEqual(0, hdr.serialnum);
            client.Send(PackageType.Response, hdr.serialnum, "reply");
            Assert.True(finished.TryTake(out result, 5000));
            Assert.Equal(Tuple.Create(MsgFinishReason.ClientFinish, "reply"), result);

            // With no reply, the callback gets Timeout and null text within 12 seconds.
            Assert.True(ChannelServer.Instance.SendMessage(ctx, "unanswered", callback));
            Assert.True(finished.TryTake(out result, 12000));
            Assert.Equal(Tuple.Create(MsgFinishReason.Timeout, (string)null), result);
        }

        [Fact]
        public void DataReachesHost()
        {
            TestClient client = Connect();
            RegisterMonitor(client);
            client.Send(PackageType.Data, 9, new byte[] { 1, 2, 3 });
            // Data frames reach DataEvent with their bytes and serial unchanged.
            Assert.Equal(new object[] { ClientType.COMMON_MONITOR_CLIENT, new byte[] { 1, 2, 3 }, (ushort)9 }, Received());
        }

        /// <summary>
        /// An unregistered client that sends a request or data is closed, and nothing reaches the
        /// host.
        /// </summary>
        [Theory]
        [InlineData(PackageType.Request)]
        [InlineData(PackageType.Data)]
        public void UnregisteredSenderIsReleased(PackageType type)
        {
            TestClient client = Connect();
            client.Send(type, 3, VoiceRequest);
            AssertClosed(client);
            // Checked after the pipe closed, so any delivery would already be queued.
            Assert.Equal(0, _received.Count);
        }
    }
}
