/*
 * Runs a named-pipe server that serves one client at a time. A background thread creates a pipe
 * instance and waits asynchronously for a connection. It then blocks on a gate until the client
 * list is empty or the channel stops, and only then opens the next instance. Each connected client
 * gets a ClientContext whose reads collect in ReadCache, where whole frames are cut out: requests
 * go to ChannelMessageEvent, and responses go to the callback registered under their serial
 * number. An outgoing request with a callback gets a fresh nonzero serial and a 10-second timer,
 * and whichever of the matching response or the timer comes first removes and runs the callback.
 * Callers reach the server through Instance, call StartChannel before any traffic, and call
 * StopChannel to dispose the pipe and all clients.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.IO;

using Evritra.Voice.Common;
using System.Runtime.InteropServices;
using System.Collections.ObjectModel;

namespace Evritra.Voice.Message
{
    /// <summary>
    /// Holds the pipe instance currently waiting for a client; ChannelServer fills in only Server.
    /// </summary>
    internal class ServerListener
    {
        public string Name { get; set; }
        public string Id { get; set; }
        public NamedPipeServerStream Server { get; set; }
    }

    public class ChannelServer
    {
        static readonly string ClassName = "ChannelServer";

        private static ChannelServer _sInstance;
        private static object _sLock = new object();
        /// <summary>
        /// Passed as the maximum number of pipe instances, so the OS allows only one open instance
        /// of this pipe name at a time.
        /// </summary>
        public const int MaxServer = 1;
        /// <summary>
        /// Used as both the in and out pipe buffer sizes, and as the byte count for follow-up
        /// reads.
        /// </summary>
        public const int MaxBufferSize = 4096;
        /// <summary>
        /// Same marshaled header size as ChannelPackage.HeaderSize; frames in ReadCache are cut
        /// with it.
        /// </summary>
        private static int HEADER_SIZE = Marshal.SizeOf(typeof(ChannelPackageHeader));

        /// <summary>
        /// Default name, kept when StartChannel is called with isRandomName set to false.
        /// </summary>
        private string _pipeName = "LVADmessagepipe";

        private List<ServerListener> _currentListener;
        private ObservableCollection<ClientContext> _clientContexts;

        private NamedPipeServerState _namedPipeServerState;
        /// <summary>
        /// Marked volatile because StopChannel writes it on the caller's thread, while the listener
        /// thread and the pipe callbacks poll it.
        /// </summary>
        private volatile bool _isNamedPipeServerExit;
        /// <summary>
        /// Manual-reset gate the listener thread blocks on between pipe instances. It is reset at
        /// the top of each loop pass and set when the client list empties or the channel stops.
        /// </summary>
        private EventWaitHandle _namedPipeListenDone;
        /// <summary>
        /// Listener thread of the last start; StopChannel waits for it to end.
        /// </summary>
        private Thread _acceptClientThread;

        // message callback 
        private Dictionary<UInt16, MessageCallbackItem> _messageCbList;
        /// <summary>
        /// Last serial handed out. It starts at 1, so the first registered callback gets 2; 0 is
        /// never handed out because it marks a message with no callback.
        /// </summary>
        private UInt16 _lastSerialnum;

        internal event MVAChannelNotifyEventHandler ChannelNotifyEvent;
        internal event MVAChannelMessageEventHandler ChannelMessageEvent;
        internal event MVAChannelDataEventHandler ChannelDataEvent;

        private ChannelServer()
        {
            _namedPipeServerState = NamedPipeServerState.unstart;
            _namedPipeListenDone = new EventWaitHandle(false, EventResetMode.ManualReset);

            _currentListener = new List<ServerListener>();
            _clientContexts = new ObservableCollection<ClientContext>();
            // Subscribing here means any removal that empties the list wakes the listener thread
            // to open a new pipe instance.
            _clientContexts.CollectionChanged += ClientContexts_CollectionChanged;

            _messageCbList = new Dictionary<ushort, MessageCallbackItem>();
            _lastSerialnum = 0x01;
        }

        private void ClientContexts_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Fires on add, remove and clear alike; only a count of zero matters. Example: the
            // single client disconnects, RemoveClientContext drops the count from 1 to 0, the gate
            // opens and AcceptClientProc loops to a new instance.
            if (this._clientContexts.Count < 1)
            {
                this._namedPipeListenDone.Set();
            }
        }

        /// <summary>
        /// Stops the channel on collection if StopChannel was never called.
        /// </summary>
        ~ChannelServer()
        {
            if (!_isNamedPipeServerExit)
            {
                StopChannel();
            }
        }

        public static ChannelServer Instance
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once the instance exists,
                // and the inner test keeps two racing first callers from building two instances.
                if (_sInstance == null)
                {
                    lock (_sLock)
                    {
                        if (_sInstance == null)
                        {
                            _sInstance = new ChannelServer();
                        }
                    }
                }

                return _sInstance;
            }
        }

        /// <summary>
        /// Start channel server, listen new client
        /// </summary>
        /// <returns>result</returns>
        public bool StartChannel(bool isRandomName = true)
        {
            // A start request while starting or started is refused, so a second listener thread is
            // not launched.
            if (_namedPipeServerState == NamedPipeServerState.started ||
                _namedPipeServerState == NamedPipeServerState.starting)
            {
                Logger.Instance.Warn(ClassName, "StartChannel", "NamedPipServer has start");
                return false;
            }

            if (isRandomName)
            {
                // The fresh GUID name is used only if RegistryManager.SetNamedpipeName reports
                // success. Otherwise the name comes from RegistryManager.GetNamedpipeName, which
                // is given the current name.
                Guid pipeGuid = Guid.NewGuid();
                string newPipeName = pipeGuid.ToString();
                if (RegistryManager.SetNamedpipeName(newPipeName))
                {
                    Logger.Instance.Info(ClassName, "StartChannel", "New namedpipe name=" + newPipeName + ".");
                    this._pipeName = newPipeName;
                }
                else
                {
                    this._pipeName = RegistryManager.GetNamedpipeName(this._pipeName);
                }
            }
            
            // The state moves to started, and Started is raised, on the listener thread once the
            // first pipe instance exists. A true return therefore means the thread was launched,
            // not that clients can already connect.
            _namedPipeServerState = NamedPipeServerState.starting;
            _isNamedPipeServerExit = false;

            _acceptClientThread = new Thread(AcceptClientProc)
            {
                Name = "NamedPipeListen",
                IsBackground = true,
            };
            _acceptClientThread.Start(null);

            return true;
        }

        /// <summary>
        /// Stop channel server
        /// </summary>
        public void StopChannel()
        {
            // The exit flag is set before the gate opens, so the woken listener loop sees it,
            // ends, and raises Stopped.
            _isNamedPipeServerExit = true;
            _namedPipeListenDone.Set();

            // Clearing the client list raises CollectionChanged with a count of zero, which sets
            // the already-open gate again. It goes first: the listener may still hold the pipe of
            // the connected client, and disposing that before its context is cleared would raise
            // Disconnect.
            RemoveAllClientContext();
            // Disposing the waiting pipe ends its pending BeginWaitForConnection.
            // AcceptClientCallback then either sees the exit flag or catches the resulting
            // exception.
            ReleaseListener();
            // Stopped is raised by the listener thread as it ends, so it has reached the
            // subscribers by the time this returns.
            _acceptClientThread?.Join();

            _namedPipeServerState = NamedPipeServerState.unstart;

            Logger.Instance.Info(ClassName, "StopChannel", "NamedPipServer end");
        }

        /// <summary>
        /// Send message to specific client 
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="message"></param>
        /// <param name="callback"></param>
        /// <returns></returns>
        public bool SendMessage(ClientContext ctx, string message, MessageCallback callback = null, bool encrypt = false)
        {
            try
            {
                if (ctx == null)
                {
                    Logger.Instance.Error(ClassName, "SendMessage", "device is NULL");
                    return false;
                }

                // Locking on the context keeps one message's header and content from interleaving
                // with another send or response to the same client.
                lock (ctx)
                {
                    byte[] buf = Encoding.UTF8.GetBytes(message);
                    UInt16 serial = 0x00;

                    // Registering before the write lets a fast reply find its serial. Without a
                    // callback serial 0 is sent, and a reply carrying 0 is never matched. If the
                    // write throws, the registered callback still ends with a Timeout call after
                    // 10 seconds.
                    if (callback != null)
                    {
                        serial = PushCallback(callback);
                    }

                    Logger.Instance.Debug(ClassName, "SendMessage", 
                        string.Format("serialnum {0}, message {1}", serial, message));

                    byte packetType = (byte)PackageType.Request;
                    // The encrypt flag only changes the type byte; the content written is the
                    // UTF-8 text exactly as passed.
                    if (encrypt == true)
                    {
                        packetType = (byte)PackageType.RequestEncrypt;
                    }
                    byte[] newBuffer = ChannelPackage.PackageBuffer(packetType, serial, buf, buf.Length);
                    Logger.Instance.Debug(ClassName, "SendMessage",
                        string.Format("buffer len [{0}]", newBuffer.Length));
                    // The write is started but not awaited, so a true result means the write was
                    // issued.
                    ctx.Client.WriteAsync(newBuffer, 0, newBuffer.Length);

                    return true;
                }

            }
            catch (Exception e)
            {
                Logger.Instance.Error(ClassName, "SendMessage", "Send Message Exception : " + e.Message);
            }

            return false;
        }

        /// <summary>
        /// Response Message
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="message"></param>
        /// <param name="serialnum"></param>
        /// <returns></returns>
        public bool ResponseMessage(ClientContext ctx, string message, UInt16 serialnum, bool encrypt = false)
        {
            try
            {
                // A context whose Client was set to null by RemoveClientContext is refused here.
                if ((ctx == null) || (ctx.Client == null))
                {
                    Logger.Instance.Error(ClassName, "ResponseMessage", "device is NULL");
                    return false;
                }

                lock (ctx)
                {
                    var buf = Encoding.UTF8.GetBytes(message);
                    // The serial from the request is echoed back unchanged, so the peer can pair
                    // this response with its pending request.
                    byte packetType = (byte)PackageType.Response;
                    if (encrypt == true)
                    {
                        packetType = (byte)PackageType.ResponseEncrypt;
                    }
                    var newBuffer = ChannelPackage.PackageBuffer(packetType, serialnum, buf, buf.Length);
                    Logger.Instance.Debug(ClassName, "ResponseMessage",
                        string.Format("buffer len [{0}]", newBuffer.Length));
                    // Written before returning, so a release right after it cannot cut the frame.
                    ctx.Client.Write(newBuffer, 0, newBuffer.Length);

                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(ClassName, "ResponseMessage", "Exception : " + e.Message);
            }

            return false;
        }

        /// <summary>
        /// Disconnect device
        /// the device may be removed from context
        /// </summary>
        /// <param name="ctx"></param>
        public bool ReleaseClientContext(ClientContext ctx)
        {
            // Closes the stream and drops the context; if that leaves no clients, the listener
            // thread opens a new pipe instance.
            return RemoveClientContext(ctx);
        }

        private void AcceptClientProc(object data)
        {
            Logger.Instance.Info(ClassName, "AcceptClientProc", "Listen started");
            int retryCount = 0;

            while (_isNamedPipeServerExit == false)
            {
                try
                {
                    Logger.Instance.Info(ClassName, "AcceptClientProc", "Start NamedPipeServerStream");
                    // The gate is reset before the new instance exists, so a set left over from an
                    // earlier disconnect cannot make this pass fall straight through.
                    _namedPipeListenDone.Reset();
                    // A StopChannel that set the gate before this reset has already set the exit flag.
                    if (_isNamedPipeServerExit)
                    {
                        break;
                    }

                    // Allow authenticated users, deny network
                    var authenticatedUsers = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
                    // Authenticated local users may read, write and create instances. The deny
                    // entry for the network SID takes precedence, so remote callers are refused
                    // even when they are authenticated.
                    var pipeSecurity = new PipeSecurity();
                    pipeSecurity.SetAccessRule(new PipeAccessRule(authenticatedUsers, PipeAccessRights.ReadWrite | PipeAccessRights.CreateNewInstance, AccessControlType.Allow));
                    var networkUser = new SecurityIdentifier(WellKnownSidType.NetworkSid, null);
                    pipeSecurity.AddAccessRule(new PipeAccessRule(networkUser, PipeAccessRights.FullControl, AccessControlType.Deny));

                    // The Asynchronous option lets BeginWaitForConnection and BeginRead complete
                    // on callbacks; MaxServer caps this name at one instance. Access rules apply on
                    // Windows only: elsewhere the pipe refuses any PipeSecurity.
                    var namedPipeServer = new NamedPipeServerStream(_pipeName, PipeDirection.InOut,
                        MaxServer, PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
                        MaxBufferSize, MaxBufferSize, Environment.OSVersion.Platform == PlatformID.Win32NT ? pipeSecurity : null,
                        System.IO.HandleInheritability.None);

                    // Only the newest listener is kept, so StopChannel disposes the instance that
                    // is currently waiting.
                    UpdateListener(new ServerListener()
                    {
                        Server = namedPipeServer,
                    });

                    // Only the first successful pass changes the state and raises Started; passes
                    // made after a client leaves stay silent.
                    if (_namedPipeServerState == NamedPipeServerState.starting)
                    {
                        _namedPipeServerState = NamedPipeServerState.started;
                        ChannelNotifyEvent?.Invoke(ChannelEvent.Started, null);
                    }

                    namedPipeServer.BeginWaitForConnection(new AsyncCallback(AcceptClientCallback), namedPipeServer);

                    // Blocks until the connected client is gone or StopChannel runs. The accepted
                    // pipe stays open meanwhile, and the next pass then builds a new instance for
                    // the next client.
                    _namedPipeListenDone.WaitOne();
                }
                catch (Exception e)
                {
                    Logger.Instance.Error(ClassName, "AcceptClientProc", "EX : " + e.Message);
                    // On failure with one client connected, the thread waits on the gate with no
                    // time limit, until that client leaves or the channel stops. Otherwise, as when
                    // the name is taken with no client, it retries after 10 seconds for five
                    // attempts, then every 10 minutes; the gate can cut either wait short.
                    if ((_clientContexts != null) && (_clientContexts.Count == 1))
                    {
                        _namedPipeListenDone.WaitOne();
                    }
                    else
                    {
                        if (retryCount < 5)
                        {
                            retryCount++;
                            _namedPipeListenDone.WaitOne(10 * 1000);
                        }
                        else
                        {
                            _namedPipeListenDone.WaitOne(600 * 1000);
                        }
                    }
                }
            }

            ChannelNotifyEvent?.Invoke(ChannelEvent.Stopped, null);
        }

        void AcceptClientCallback(IAsyncResult ar)
        {
            try
            {
                // A wait cut short by StopChannel disposing the pipe ends here, without touching
                // the stream.
                if (_isNamedPipeServerExit == true)
                {
                    Logger.Instance.Info(ClassName, "AcceptClientCallback", "NamedPipeServer exit");
                    return;
                }

                var namedPipeServerStream = ar.AsyncState as NamedPipeServerStream;
                if (namedPipeServerStream == null)
                {
                    Logger.Instance.Error(ClassName, "AcceptClientCallback", "NamedPipeServerStream is NULL");
                    return;
                }

                // EndWaitForConnection completes the accept and rethrows any failure of the wait,
                // which the handlers below catch.
                namedPipeServerStream.EndWaitForConnection(ar);
                if (namedPipeServerStream.IsConnected == false)
                {
                    Logger.Instance.Error(ClassName, "AcceptClientCallback", "NamedPipeServerStream.IsConnected=false");
                    // No context is added, so the instance is released and the gate opened here
                    // for the listener to build the next one.
                    ReleaseListener();
                    _namedPipeListenDone.Set();
                    return;
                }

                ClientContext ctx = new ClientContext();
                ctx.Client = namedPipeServerStream;
                // The Id is a timestamp to hundredths of a second. AddClientContext refuses a
                // second context with the same Id, compared case-insensitively.
                ctx.Id = DateTime.Now.ToString("yyyyMMddHHmmssff");
                AddClientContext(ctx);

                // Connect handlers run before the first read is started, so no message from this
                // client is dispatched before they return.
                ChannelNotifyEvent?.Invoke(ChannelEvent.Connect, ctx);

                ctx.Client.BeginRead(ctx.readBuffer, 0, ctx.readBuffer.Length,
                    new AsyncCallback(NamedPipeReadCallback), ctx);
            }
            catch (OperationCanceledException e)
            {
                Logger.Instance.Info(ClassName, "AcceptClientCallback", "OperationCanceledException={0}", e.Message);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(ClassName, "AcceptClientCallback", "Exception={0}", e.Message);
                // A failed wait of the instance still listening, before any context was added, is
                // handled as above; one left over from an earlier start is only logged.
                if ((_clientContexts.Count < 1) && _currentListener.Any(info => info.Server == ar.AsyncState))
                {
                    ReleaseListener();
                    _namedPipeListenDone.Set();
                }
            }
        }


        private void NamedPipeReadCallback(IAsyncResult ar)
        {
            var ctx = ar.AsyncState as ClientContext;
            // A read that completes after RemoveClientContext set Client to null stops here,
            // without raising Disconnect.
            if ((ctx == null) || (ctx.Client == null))
            {
                Logger.Instance.Error(ClassName, "NamedPipeReadCallback", "ClientContext is null");
                return;
            }

            try
            {
                int recvLen = ctx.Client.EndRead(ar);
                Logger.Instance.Debug(ClassName, "NamedPipeReadCallback", "Recv NamedPipe data {0}", recvLen);
                // Zero bytes means the client closed its end; the context is released before
                // Disconnect is raised.
                if (recvLen <= 0)
                {
                    Logger.Instance.Info(ClassName, "NamedPipeReadCallback", "client {0} closed", ctx.Name);
                    RemoveClientContext(ctx);

                    ChannelNotifyEvent?.Invoke(ChannelEvent.Disconnect, ctx);
                    return;
                }

                // Bytes are appended because one read can hold part of a message or several
                // messages. The loop below cuts out whole frames and leaves any tail for the next
                // read.
                ctx.ReadCache.AddRange(ctx.readBuffer.Take(recvLen));
                // Strictly greater is enough: content length must be at least 1, so a complete
                // frame is always longer than the header.
                while (ctx.ReadCache.Count > HEADER_SIZE)
                {
                    // Got header info and compare event id, length and full event message
                    byte[] hdrBuf = new byte[HEADER_SIZE];
                    ctx.ReadCache.CopyTo(0, hdrBuf, 0, hdrBuf.Length);

                    ChannelPackageHeader hdr = ChannelPackage.GetHeader(hdrBuf);
                    // On a bad marker the whole cache is discarded, and parsing restarts with the
                    // bytes of the next read.
                    if (hdr.flag != ChannelPackage.PACK_FLAG)
                    {
                        Logger.Instance.Info(ClassName, "NamedPipeReadCallback", "header flag check failed");
                        ctx.ReadCache.Clear();
                        break;
                    }

                    // A zero or negative content length is handled like a bad header: the cache is
                    // dropped.
                    if (hdr.contentLength <= 0)
                    {
                        Logger.Instance.Error(ClassName, "NamedPipeReadCallback", "can't found header in cache");
                        ctx.ReadCache.Clear();
                        break;
                    }

                    // Example: the cache holds HeaderSize + 3 bytes but contentLength is 10. The
                    // loop stops and keeps the bytes until later reads bring the other 7.
                    if (ctx.ReadCache.Count - HEADER_SIZE < hdr.contentLength)
                    {
                        break;
                    }

                    byte[] messageBuf = new byte[HEADER_SIZE + hdr.contentLength];
                    ctx.ReadCache.CopyTo(0, messageBuf, 0, messageBuf.Length);
                    // The frame is removed before dispatch, so the next iteration starts at the
                    // following header.
                    ctx.ReadCache.RemoveRange(0, messageBuf.Length);

                    byte[] buffer = ChannelPackage.UnpackageBuffer(hdr, messageBuf);
                    if (buffer == null)
                    {
                        Logger.Instance.Error(ClassName, "NamedPipeReadCallback", "Unpackage Error");
                        ctx.ReadCache.Clear();
                        break;
                    }
                    string msgContent = Encoding.UTF8.GetString(buffer, 0, buffer.Length);

                    // Types other than the five handled here are consumed from the cache and
                    // dropped.
                    PackageType pkgType = (PackageType)hdr.type;
                    switch (pkgType)
                    {
                        case PackageType.Request:
                        case PackageType.RequestEncrypt:
                            {
                                if (this.ChannelMessageEvent != null)
                                {
                                    // hdr and msgContent are declared inside the loop, so each
                                    // task captures its own frame's values. Task.Run keeps a slow
                                    // handler from delaying the next read.
                                    Task.Run(() => ChannelMessageEvent(ctx, msgContent, hdr.serialnum));
                                    Logger.Instance.Debug(ClassName, "NamedPipeReadCallback", "Recv Request {0}", msgContent);
                                }
                            }
                            break;
                        case PackageType.Response:
                        case PackageType.ResponseEncrypt:
                            {
                                Logger.Instance.Debug(ClassName, "NamedPipeReadCallback", "Recv Response {0}", msgContent);
                                // PopupCallback removes the entry and stops its timer, so a reply
                                // arriving after the 10-second timeout finds nothing and is only
                                // logged.
                                var callback = PopupCallback(hdr.serialnum);
                                if (callback != null)
                                {
                                    Task.Run(() => callback(MsgFinishReason.ClientFinish, msgContent));
                                }
                                else
                                {
                                    Logger.Instance.Warn(ClassName, "NamedPipeReadCallback", 
                                        string.Format("Response no callback serialnum {0}", hdr.serialnum));
                                }
                            }
                            break;
                        case PackageType.Data:
                            if (this.ChannelDataEvent != null)
                            {
                                Task.Run(() => ChannelDataEvent(ctx, buffer, hdr.serialnum));
                            }
                            break;
                    }
                }

                // Begin next read
                ctx.Client.BeginRead(ctx.readBuffer, 0, MaxBufferSize,
                    new AsyncCallback(NamedPipeReadCallback), ctx);
            }
            catch (Exception e)
            {
                Logger.Instance.Warn(ClassName, "NamedPipeReadCallback", "Exception {0} disconnect - {1}",
                    ctx.Name, e.Message);

                // A context released while this read ran (Client cleared) stops here, as at the
                // top, without raising Disconnect.
                if (ctx.Client == null)
                {
                    return;
                }

                // Any other failure while reading or parsing ends the client's session: the stream
                // is released and Disconnect is raised.
                RemoveClientContext(ctx);

                ChannelNotifyEvent?.Invoke(ChannelEvent.Disconnect, ctx);
            }
        }


        #region Callback operation

        /// <summary>
        /// Push callback to list
        /// </summary>
        /// <param name="callback"></param>
        /// <returns></returns>
        private UInt16 PushCallback(MessageCallback callback)
        {
            // Serial 0, meaning no reply tracking, is returned when there is no callback.
            if ((_messageCbList == null) || (callback == null))
            {
                return 0x00;
            }

            // The counter and the table are changed under the lock that PopupCallback and the
            // timer handler take, so no removal or other send runs in between.
            lock (_messageCbList)
            {
                _lastSerialnum++;


                // Wrap-around: from 0xFFFE the increment gives 0xFFFF, and from 0xFFFF it overflows to
                // 0. Both cases restart numbering at 1, so 0 and 0xFFFF are never handed out here.
                if (_lastSerialnum >= 0xFFFF || _lastSerialnum == 0x00)
                {
                    Logger.Instance.Info(ClassName, "PushCallback", "serial number is 0xff");
                    _lastSerialnum = 0x01;
                }

                // Scans upward from the new value for a serial with no pending callback. Example: if
                // serials 5 and 6 are still waiting and the counter reaches 5, the new callback gets
                // 7.
                while (_lastSerialnum < 0xFFFF)
                {
                    if (_messageCbList.ContainsKey(_lastSerialnum) == false)
                    {
                        MessageCallbackItem cbItem = new MessageCallbackItem();
                        cbItem.Callback = callback;
                        // One-shot 10-second timer carrying the serial as its state;
                        // OnSendMessageTimer uses the serial to find and expire this entry.
                        cbItem.OverTimer = new Timer(this.OnSendMessageTimer, _lastSerialnum, 10000, Timeout.Infinite);
                        _messageCbList.Add(_lastSerialnum, cbItem);

                        Logger.Instance.Info(ClassName, "PushCallback", string.Format("Add Msg callback {0}", _lastSerialnum));
                        return _lastSerialnum;
                    }
                    _lastSerialnum++;
                }

                // Reached only when every serial from the counter up to 0xFFFE is pending. All pending
                // callbacks are ended with Timeout, the table is emptied, and the new callback takes
                // serial 1.
                Logger.Instance.Error(ClassName, "PushCallback", "Callback list overflow, empty list.");
                foreach (MessageCallbackItem cbItem in _messageCbList.Values)
                {
                    cbItem.OverTimer.Dispose();
                    cbItem.Callback?.Invoke(MsgFinishReason.Timeout, null);
                }
                _messageCbList.Clear();
                _lastSerialnum = 0x01;

                MessageCallbackItem cbItemNew = new MessageCallbackItem();
                cbItemNew.Callback = callback;
                cbItemNew.OverTimer = new Timer(this.OnSendMessageTimer, _lastSerialnum, 10000, 10000);
                _messageCbList.Add(_lastSerialnum, cbItemNew);

                return _lastSerialnum;
            }
        }

        /// <summary>
        /// Get callback by serial number and remove it
        /// </summary>
        /// <param name="serialnum"></param>
        /// <returns></returns>
        private MessageCallback PopupCallback(UInt16 serialnum)
        {
            // Serial 0 marks a message sent without a callback, so it never matches an entry.
            if ((_messageCbList == null) || serialnum == 0x00)
            {
                return null;
            }

            // Removal happens under the same lock the timer handler takes, so a response and a
            // timeout for one serial cannot both run the callback.
            lock (_messageCbList)
            {
                if (_messageCbList.ContainsKey(serialnum))
                {
                    MessageCallbackItem cbItem = _messageCbList[serialnum];
                    _messageCbList.Remove(serialnum);
                    cbItem.OverTimer.Dispose();

                    return cbItem.Callback;
                }
            }

            return null;
        }

        private void OnSendMessageTimer(object obj)
        {
            try
            {
                lock (_messageCbList)
                {
                    // The state captured when the timer was created is the serial, converted back
                    // to UInt16 here.
                    var serialnumber = Convert.ToUInt16(obj);
                    Logger.Instance.Warn(ClassName, "OnSendMessageTimer", 
                        string.Format("message {0} Timeout", serialnumber));

                    // A missing key means the response already arrived and PopupCallback removed
                    // the entry.
                    if (_messageCbList.ContainsKey(serialnumber))
                    {
                        var callbackItem = _messageCbList[serialnumber];
                        callbackItem.OverTimer.Dispose();
                        _messageCbList.Remove(serialnumber);

                        // The callback runs on the timer thread with the lock held, so responses
                        // and other timeouts wait until it returns.
                        callbackItem.Callback?.Invoke(MsgFinishReason.Timeout, null);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(ClassName, "OnSendMessageTimer", "Exception : " + e.Message);
            }
        }
        #endregion

        #region Private - Client operator

        /// <summary>
        /// Add client context
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        private bool AddClientContext(ClientContext ctx)
        {
            if (_clientContexts == null)
            {
                return false;
            }

            lock (_clientContexts)
            {
                try
                {
                    if (ctx == null)
                    {
                        return false;
                    }

                    // A context whose Id is already present is not added, and false is returned.
                    ClientContext item = _clientContexts.FirstOrDefault(info => info.Id.Equals(ctx.Id, StringComparison.OrdinalIgnoreCase));
                    if (item == null)
                    {
                        _clientContexts.Add(ctx);
                        return true;
                    }

                    return false;
                }
                catch (Exception e)
                {
                    Logger.Instance.Error(ClassName, "AddClientContext", "Exception : " + e.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Remove client context from list
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        private bool RemoveClientContext(ClientContext ctx)
        {
            if (_clientContexts == null)
            {
                return false;
            }

            lock (_clientContexts)
            {
                try
                {
                    if (ctx == null)
                    {
                        return false;
                    }

                    // The stream is closed even if the context turns out not to be in the list.
                    // Client is cleared first, so the read that the close completes stops without
                    // raising Disconnect.
                    var client = ctx.Client;
                    ctx.Client = null;
                    if (client != null)
                    {
                        if (client.IsConnected)
                        {
                            client.Disconnect();
                        }
                        client.Dispose();
                    }

                    ClientContext item = _clientContexts.FirstOrDefault(info => info.Id.Equals(ctx.Id, StringComparison.OrdinalIgnoreCase));
                    if (item != null)
                    {
                        // Removing the last context raises CollectionChanged with a count of zero,
                        // which opens the gate so the listener loop runs its next pass.
                        _clientContexts.Remove(ctx);
                        return true;
                    }

                    return false;
                }
                catch (Exception e)
                {
                    Logger.Instance.Error(ClassName, "RemoveClientContext", "Exception : " + e.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Remove all client context from list
        /// </summary>
        /// <returns></returns>
        private bool RemoveAllClientContext()
        {
            if (_clientContexts == null)
            {
                return false;
            }

            lock (_clientContexts)
            {
                try
                {
                    foreach (var ctx in _clientContexts)
                    {
                        // Cleared first, as in RemoveClientContext, so no Disconnect is raised.
                        var client = ctx.Client;
                        ctx.Client = null;
                        if (client != null)
                        {
                            if (client.IsConnected)
                            {
                                client.Disconnect();
                            }
                            client.Dispose();
                        }
                    }

                    _clientContexts.Clear();

                    return true;
                }
                catch (Exception e)
                {
                    Logger.Instance.Error(ClassName, "RemoveAllClientContext", "Exception : " + e.Message);
                    return false;
                }
            }
        }
        #endregion

        #region Private - Listener operator

        private bool ReleaseListener()
        {
            if (_currentListener == null)
            {
                return false;
            }

            try
            {
                foreach (var info in _currentListener)
                {
                    if (info.Server != null)
                    {
                        if (info.Server.IsConnected)
                        {
                            info.Server.Disconnect();
                        }
                        info.Server.Dispose();
                        info.Server = null;
                    }
                }
                _currentListener.Clear();

                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error(ClassName, "ReleaseListener", "Exception : " + e.Message);
                return false;
            }

        }

        private bool UpdateListener(ServerListener listener)
        {
            if (listener == null)
            {
                return false;
            }

            lock (_currentListener)
            {
                // Clearing first keeps at most one listener entry.
                _currentListener.Clear();
                _currentListener.Add(listener);

                return true;
            }
        }

        #endregion

        private void RemoveAllEvent()
        {
            if (ChannelNotifyEvent != null)
            {
                ChannelNotifyEvent = null;
            }

            if (ChannelMessageEvent != null)
            {
                ChannelMessageEvent = null;
            }
        }
    }
}
