using System;
using Evritra.Voice.Common;

namespace Evritra.Voice.Message.Example
{
    /// <summary>
    /// The host's part: starts the channel, prints what clients send, answers each message and
    /// asks each client that logs in one question, until a line is read from standard input.
    /// </summary>
    internal class Program
    {
        private static ClientContext _client;

        private static void Main(string[] args)
        {
            MVAServerMessageController controller = MVAServerMessageController.Instance;
            controller.NotifyEvent = (notify, clientType, ctx, data) =>
            {
                Console.WriteLine("Notify {0} {1}", notify, clientType);
                if (notify == MessageNotify.ClientLogin)
                {
                    _client = ctx;
                    ChannelServer.Instance.SendMessage(ctx, "{\"Version\":\"2.0\",\"Msg\":\"Hello\"}",
                        (reason, reply) => Console.WriteLine("Reply {0}: {1}", reason, reply));
                }
            };
            controller.MessageEventV2 = (clientType, msg, serialnum) =>
            {
                Console.WriteLine("Message {0} {1} {2} serial {3}", clientType, msg.Msg, msg.Command, serialnum);
                ChannelServer.Instance.ResponseMessage(_client, "{\"Version\":\"2.0\",\"Result\":true}", serialnum);
            };
            controller.DataEvent = (clientType, data, serialnum) =>
                Console.WriteLine("Data {0} {1} bytes serial {2}", clientType, data.Length, serialnum);

            controller.Initial();
            Console.WriteLine("Pipe {0}; press Enter to stop", RegistryManager.GetNamedpipeName(null));
            Console.ReadLine();
            controller.Uninitial();
        }
    }
}
