/*
 * Tracks at most one client context per client type for the channel server singleton, and passes
 * that client's traffic on to subscribers. Initial hooks the channel's message, data and notify
 * events and then starts the channel; Uninitial reverses both steps. Version 2.0
 * Connect/Connect_Register messages run registration under a lock on the shared dictionary and
 * reply with a serialized result. Other version 2.0 messages go to MessageEventV2 and raw bytes go
 * to DataEvent. Channel notifications turn disconnect, start and stop into NotifyEvent calls, and
 * a stop clears every registration.
 */
using System;
using System.Collections.Generic;
using Evritra.Voice.Common;
using Newtonsoft.Json;

namespace Evritra.Voice.Message
{
	public class MVAServerMessageController
	{
		private static string ClassName = typeof(MVAServerMessageController).Name;
		private static MVAServerMessageController _sInstance = null;
		private static object _sLock = new object();
		/// <summary>
		/// Maps each client type to the context that holds it, and is also the lock object for
		/// every read or change of the map.
		/// </summary>
		private Dictionary<ClientType, ClientContext> _registeredClientList;
		public MessageEventHanderV2 MessageEventV2;
		public DataEventHandler DataEvent;
		public NotifyEventHanler NotifyEvent;

		private MVAServerMessageController()
		{
			this._registeredClientList = new Dictionary<ClientType, ClientContext>();
		}

		/// <summary>
		/// The outer null test avoids locking once the instance exists, and the inner test stops
		/// two threads that both saw null from each building one.
		/// </summary>
		public static MVAServerMessageController Instance
		{
			get
			{
				if (_sInstance == null)
				{
					lock (_sLock)
					{
						if (_sInstance == null)
						{
							_sInstance = new MVAServerMessageController();
						}
					}
				}
				return _sInstance;
			}
		}

		/// <summary>
		/// The handlers are attached before StartChannel so that events raised once the channel
		/// runs are not missed; the method always returns true.
		/// </summary>
		public bool Initial()
		{
			ChannelServer.Instance.ChannelMessageEvent += OnChannelMessageEvent;
			ChannelServer.Instance.ChannelDataEvent += OnChannelDataEvent;
			ChannelServer.Instance.ChannelNotifyEvent += OnChannelNotifyEvent;
			ChannelServer.Instance.StartChannel();
			return true;
		}

		/// <summary>
		/// The channel is stopped before the handlers are detached, so notifications raised while
		/// stopping can still clear registrations.
		/// </summary>
		public void Uninitial()
		{
			ChannelServer.Instance.StopChannel();
			ChannelServer.Instance.ChannelNotifyEvent -= OnChannelNotifyEvent;
			ChannelServer.Instance.ChannelDataEvent -= OnChannelDataEvent;
			ChannelServer.Instance.ChannelMessageEvent -= OnChannelMessageEvent;
		}

		public bool IsClientRegistered(ClientType clientType)
		{
			lock (this._registeredClientList)
			{
				if (this._registeredClientList.ContainsKey(clientType))
					return true;
			}

			return false;
		}

		/// <summary>
		/// Messages that fail to parse, a null message and any version other than 2.0 are dropped
		/// with no reply, and exceptions are logged by their message only.
		/// </summary>
		private void OnChannelMessageEvent(ClientContext ctx, string message, ushort serialnum)
		{
			try
			{
				ClientMessage msg;
				if (MessageParser.ParseStringToMessage<ClientMessage>(message, out msg))
				{
					if (msg != null)
					{
						if (msg.Version.Equals("2.0", StringComparison.OrdinalIgnoreCase))
						{
							// Msg is matched ignoring case, while Command uses the default
							// case-sensitive ordinal comparison.
							if (msg.Msg.Equals("Connect", StringComparison.OrdinalIgnoreCase) && msg.Command.Equals("Connect_Register"))
							{
								lock (this._registeredClientList)
								{
									ClientType type;
									object ctype = msg.Content?.Content;
									// If Content is null or is not a boxed ClientType, handling
									// ends with no reply and no change.
									if (ctype is ClientType)
									{
										type = (ClientType)ctype;
										// Name and type are set before any check, so a refused
										// context still carries the requested type when it later
										// disconnects.
										ctx.Name = type.ToString();
										ctx.ClientType = type;
										if (!CertificateValidator.Instance.CertificateValidate(ctx))
										{
											string m = JsonConvert.SerializeObject(new RegisterResultData
											{
												Version = "2.0",
												Result = false,
												ResultCode = (int)ResultCode.ReigsterCertificateError
											});
											ChannelServer.Instance.ResponseMessage(ctx, m, serialnum, false);
											ChannelServer.Instance.ReleaseClientContext(ctx);
											return;
										}

										if (type == ClientType.INVALID_CLIENT)
										{
											string m = JsonConvert.SerializeObject(new RegisterResultData
											{
												Version = "2.0",
												Result = false,
												ResultCode = (int)ResultCode.ClientTypeNotSupported
											});
											ChannelServer.Instance.ResponseMessage(ctx, m, serialnum, false);
											ChannelServer.Instance.ReleaseClientContext(ctx);
											return;
										}

										// The old holder is marked INVALID_CLIENT, so any later
										// message or data from it releases it, and it no longer
										// matches any key, because INVALID_CLIENT is never added.
										if (this._registeredClientList.ContainsKey(type))
										{
											// kicked out old register
											this._registeredClientList[type].ClientType = ClientType.INVALID_CLIENT;
											ChannelServer.Instance.ReleaseClientContext(this._registeredClientList[type]);
											this._registeredClientList.Remove(type);
										}
										else if(type != ClientType.COMMON_MONITOR_CLIENT)
										{
											string m = JsonConvert.SerializeObject(new RegisterResultData
											{
												Version = "2.0",
												Result = false,
												ResultCode = (int)ResultCode.ClientTypeCapacityFull
											});
											ChannelServer.Instance.ResponseMessage(ctx, m, serialnum, false);
											ChannelServer.Instance.ReleaseClientContext(ctx);
											return;
										}

										// The reply and the ClientLogin notification both run
										// while the dictionary lock is still held.
										ctx.IsRegistered = true;
										this._registeredClientList.Add(type, ctx);

										Logger.Instance.Info(ClassName, "OnChannelMessageEvent", "New Client: {0} is Registered", type.ToString());
										string registerResult = JsonConvert.SerializeObject(new RegisterResultData
										{
											Version = "2.0",
											Result = true,
											ResultCode = (int)ResultCode.Success
										});
										ChannelServer.Instance.ResponseMessage(ctx, registerResult, serialnum, false);
										NotifyEvent?.Invoke(MessageNotify.ClientLogin, type, ctx, 0);
									}
								}
								return;
							}

							// Ordinary messages are checked only for a valid ClientType; unlike
							// the data path, IsRegistered is not checked here.
							if (ctx.ClientType == ClientType.INVALID_CLIENT)
							{
								ChannelServer.Instance.ReleaseClientContext(ctx);
								return;
							}
							MessageEventV2?.Invoke(ctx.ClientType, msg, serialnum);
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ClassName, "OnChannelMessageEvent", "Exception: " + ex.Message);
				return;
			}
			
		}

		/// <summary>
		/// Data from a replaced context releases that context, while data from a context that never
		/// registered is dropped and the context is kept.
		/// </summary>
		private void OnChannelDataEvent(ClientContext ctx, byte[] data, ushort serialnum)
		{
			if (ctx.ClientType == ClientType.INVALID_CLIENT)
			{
				ChannelServer.Instance.ReleaseClientContext(ctx);
				return;
			}
			if (!ctx.IsRegistered)
			{
				return;
			}
			DataEvent?.Invoke(ctx.ClientType, data, serialnum);
		}

		private void OnChannelNotifyEvent(ChannelEvent evt, object data)
		{
			switch (evt)
			{
				case ChannelEvent.Connect:
					break;
				case ChannelEvent.Disconnect:
					{
						ClientContext ctx = (ClientContext)data;
						if (ctx != null)
						{
							lock (this._registeredClientList)
							{
								ClientContext registered;
								// A replaced context carries INVALID_CLIENT, so it matches no key
								// and its logout is reported with INVALID_CLIENT.
								if (this._registeredClientList.TryGetValue(ctx.ClientType, out registered))
								{
									// A client refused for a type that another context holds leaves
									// that registration in place and reports no logout for it.
									if (registered != ctx)
										break;
									this._registeredClientList.Remove(ctx.ClientType);
								}
							}
							// This also runs when no entry exists for the type, so a context that
							// never registered still produces ClientLogout.
							NotifyEvent?.Invoke(MessageNotify.ClientLogout, ctx.ClientType, ctx, 0);
						}
						break;
					}
				case ChannelEvent.Started:
					NotifyEvent?.Invoke(MessageNotify.ServerStart, ClientType.INVALID_CLIENT, null, 0);
					break;
				case ChannelEvent.Halt:
				// A logout is reported for each registered client inside the lock before the map
				// is cleared, and ServerStop follows after the lock is released.
				case ChannelEvent.Stopped:
					lock (this._registeredClientList)
					{
						foreach (KeyValuePair<ClientType, ClientContext> item in this._registeredClientList)
						{
							NotifyEvent?.Invoke(MessageNotify.ClientLogout, item.Key, item.Value, 0);
						}
						this._registeredClientList.Clear();
					}
					NotifyEvent?.Invoke(MessageNotify.ServerStop, ClientType.INVALID_CLIENT, null, 0);
					break;
				default:
					break;
			}
		}
	}
}
