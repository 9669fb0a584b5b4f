using System;
using System.Collections.Concurrent;
using System.Text;
using Evritra.Voice.Common;
using Xunit;

namespace Evritra.Voice.Message.Tests
{
    /// <summary>
    /// Runs the controller as the host does, with a client on the real pipe.
    /// </summary>
    public class MVAServerMessageControllerTests : IDisposable
    {
        private const string RegisteredResult = "{\"Version\":\"2.0\",\"Result\":true,\"ResultCode\":0}";
        private readonly MVAServerMessageController _controller = MVAServerMessageController.Instance;
        private readonly BlockingCollection<Tuple<MessageNotify, ClientType, ClientContext>> _notifications =
            new BlockingCollection<Tuple<MessageNotify, ClientType, ClientContext>>();
        private readonly BlockingCollection<object[]> _received = new BlockingCollection<object[]>();
        private bool _stopped;

        public MVAServerMessageControllerTests()
        {
            _controller.NotifyEvent = (notify, type, ctx, data) => _notifications.Add(Tuple.Create(notify, type, ctx));
            _controller.MessageEventV2 = (type, msg, serial) => _received.Add(new object[] { type, msg, serial });
            _controller.DataEvent = (type, data, serial) => _received.Add(new object[] { type, data, serial });
            Assert.True(_controller.Initial());
            Expect(MessageNotify.ServerStart);
        }

        public void Dispose()
        {
            if (!_stopped)
            {
                Stop();
            }
        }

        private void Stop()
        {
            _controller.Uninitial();
            _stopped = true;
            while (Expect(null).Item1 != MessageNotify.ServerStop)
            {
            }
        }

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

        private ClientContext RegisterMonitor(TestClient client)
        {
            Assert.Equal(RegisteredResult, client.Register("\"COMMON_MONITOR_CLIENT\""));
            var login = Expect(MessageNotify.ClientLogin);
            Assert.Equal(ClientType.COMMON_MONITOR_CLIENT, login.Item2);
            return login.Item3;
        }

        private static void AssertClosed(TestClient client)
        {
            ChannelPackageHeader hdr;
            Assert.Null(client.Read(out hdr));
        }

        [Fact]
        public void ClientRegistersOnFreshPipe()
        {
            Guid name;
            Assert.True(Guid.TryParse(RegistryManager.GetNamedpipeName(null), out name));
            using (var client = new TestClient())
            {
                RegisterMonitor(client);
                Assert.True(_controller.IsClientRegistered(ClientType.COMMON_MONITOR_CLIENT));
            }
        }

        [Theory]
        [InlineData("\"INVALID_CLIENT\"", ResultCode.ClientTypeNotSupported)]
        [InlineData("7", ResultCode.ClientTypeCapacityFull)]
        public void RefusedRegistrationIsAnsweredAndReleased(string clientType, ResultCode code)
        {
            using (var client = new TestClient())
            {
                Assert.Equal("{\"Version\":\"2.0\",\"Result\":false,\"ResultCode\":" + (int)code + "}", client.Register(clientType));
                AssertClosed(client);
            }
            Assert.False(_controller.IsClientRegistered(ClientType.INVALID_CLIENT));
            Assert.False(_controller.IsClientRegistered((ClientType)7));
        }

        [Fact]
        public void NewClientTakesOverReleasedType()
        {
            using (var first = new TestClient())
            {
                ChannelServer.Instance.ReleaseClientContext(RegisterMonitor(first));
                AssertClosed(first);
                Assert.True(_controller.IsClientRegistered(ClientType.COMMON_MONITOR_CLIENT));
            }
            using (var second = new TestClient())
            {
                RegisterMonitor(second);
                Assert.True(_controller.IsClientRegistered(ClientType.COMMON_MONITOR_CLIENT));
            }
        }

        [Fact]
        public void ClosedClientLogsOutAndNextOneRegisters()
        {
            using (var client = new TestClient())
            {
                RegisterMonitor(client);
            }
            Assert.Equal(ClientType.COMMON_MONITOR_CLIENT, Expect(MessageNotify.ClientLogout).Item2);
            Assert.False(_controller.IsClientRegistered(ClientType.COMMON_MONITOR_CLIENT));
            using (var client = new TestClient())
            {
                RegisterMonitor(client);
            }
        }

        [Fact]
        public void StopLogsOutRegisteredClient()
        {
            using (var client = new TestClient())
            {
                RegisterMonitor(client);
                _controller.Uninitial();
                _stopped = true;
                Assert.Equal(ClientType.COMMON_MONITOR_CLIENT, Expect(MessageNotify.ClientLogout).Item2);
                Expect(MessageNotify.ServerStop);
                AssertClosed(client);
            }
        }
    }
}
