using System;
using System.Collections.Generic;
using System.Diagnostics;

using WebSocketSharp;

namespace BRIRONO.Conference.Framework.ClientCommLib {
	/// <summary>
	/// The signalling socket to the call server. Its events are raised through the
	/// SynchronizationHelper, in the order the frames arrive, and never block the socket's thread.
	/// </summary>
	internal class ClientWebSocket {
		public delegate void OnOpenHandler();
		public delegate void OnCloseHandler(int closeStatusCode);
		public delegate void OnErrorHandler(string msg, Message origMsg, int? closeStatusCode);
		public delegate void OnMessageHandler(Message m);
		public delegate void OnBinaryMessageHandler(BinaryMessageBase m);

		public event OnOpenHandler OnOpen;
		public event OnCloseHandler OnClose;
		public event OnErrorHandler OnError;
		public event OnMessageHandler OnMessage;
		public event OnBinaryMessageHandler OnBinaryMessage;

		SynchronizationHelper _syncHelper;
		readonly Stopwatch _clock = Stopwatch.StartNew();
		/// <summary>
		/// Incoming call requests that arrived while a call or another offer was active, oldest first.
		/// </summary>
		readonly List<Message> _incomingCallQueue = new List<Message>();

		public WebSocket _ws;
		/// <summary>
		/// The call (channel) this endpoint is on; 0 = no call.
		/// </summary>
		public long _callId;
		/// <summary>
		/// Set when this client asked to leave the call, so the engine's leave is not taken for an
		/// error.
		/// </summary>
		public bool _leavingCall;
		/// <summary>
		/// The IncomingCall request on screen; null when none.
		/// </summary>
		public Message _incomingCallMsg;
		/// <summary>
		/// GetElapsedMillis() of the first InCallPing that did not match; 0 = none.
		/// </summary>
		public long _badInCallPingMillis;

		public ClientWebSocket(SynchronizationHelper syncHelper) {
			_syncHelper = syncHelper;
		}

		public bool IsConnected { get { return _ws != null && _ws.ReadyState == WebSocketState.Open; } }

		public long GetElapsedMillis() { return _clock.ElapsedMilliseconds; }

		public void Connect(string url) {
			_ws = new WebSocket(url);
			_ws.OnOpen += (s, e) => _syncHelper.InvokeAsync(() => OnOpen?.Invoke());
			_ws.OnClose += (s, e) => _syncHelper.InvokeAsync(() => OnClose?.Invoke(e.Code));
			_ws.OnError += (s, e) => _syncHelper.InvokeAsync(() => OnError?.Invoke(e.Message, null, null));
			_ws.OnMessage += (s, e) => {
				if (e.IsBinary) {
					BinaryMessageBase bm = BinaryMessageBase.FromBinary(e.RawData);
					_syncHelper.InvokeAsync(() => OnBinaryMessage?.Invoke(bm));
				} else if (e.IsText) {
					Message m = JsonableObj.FromJson<Message>(e.Data);
					_syncHelper.InvokeAsync(() => OnMessage?.Invoke(m));
				}
			};
			_ws.ConnectAsync();
		}

		// Closes never wait for the server: they may be asked for while an event is handled.
		public void Close() {
			_ws?.CloseAsync(CloseStatusCode.Normal);
		}

		public void Close(int code) {
			_ws?.CloseAsync((ushort)code);
		}

		#region ---------------------- Sends ----------------------

		/// <summary>
		/// False, and OnError with the message, where it could not be sent.
		/// </summary>
		bool Send(Message m) {
			string err = "Web socket is not connected";
			if (IsConnected) {
				try {
					_ws.Send(m.ToJson());
					return true;
				} catch (Exception e) {
					err = e.Message;
				}
			}
			_syncHelper.InvokeAsync(() => OnError?.Invoke(err, m, null));
			return false;
		}

		public bool ForceSend(Message m) { return Send(m); }

		/// <summary>
		/// Answers the server's EndpointRegistered.
		/// </summary>
		public bool SendRegisterAck() {
			return Send(new Message(MessageCommand.EndpointRegistered) { Direction = MessageDirection.Response });
		}

		public bool SetVisible(bool visible) {
			return Send(new Message(MessageCommand.SetEndpointVisible) {
				JsonDataObject = new SetEndpointVisibleParams { Visible = visible }
			});
		}

		public bool Call(List<EndpointName> endpoints, bool isConference) {
			return Send(new Message(MessageCommand.OutgoingCall) {
				JsonDataObject = new OutgoingCallParams { Endpoints = endpoints, IsConference = isConference }
			});
		}

		/// <summary>
		/// Answers the offer on screen (_incomingCallMsg) and clears it.
		/// </summary>
		public bool HandleIncomingCall(bool answered) {
			if (_incomingCallMsg == null)
				return false;
			long channelId = _incomingCallMsg.GetJsonDataObject<IncomingCallParams>().ChannelId;
			_incomingCallMsg = null;
			return Send(new Message(MessageCommand.IncomingCall) {
				Direction = MessageDirection.Response,
				JsonDataObject = new IncomingCallResponseParams { Accept = answered, ChannelId = channelId }
			});
		}

		/// <summary>
		/// Tells the server this endpoint leaves _callId. _callId stays until the server confirms
		/// with CallTerminated.
		/// </summary>
		public bool LeaveCall() {
			if (_callId == 0)
				return true;
			_leavingCall = true;
			return Send(new Message(MessageCommand.CallTerminated) {
				JsonDataObject = new CallTerminatedParams { CallId = _callId, Reasons = CallTerminateReasons.Unknown }
			});
		}

		#endregion

		#region ---------------------- Incoming call queue ----------------------

		public void QueueIncomingCallRequest(Message m) {
			_incomingCallQueue.Add(m);
		}

		public void RemoveQueuedIncomingCallRequest(long callId) {
			_incomingCallQueue.RemoveAll(q => q.GetJsonDataObject<IncomingCallParams>()?.ChannelId == callId);
		}

		/// <summary>
		/// Hands the oldest queued offer back to OnMessage once no call and no offer is active.
		/// </summary>
		public void ProcessNextIncomingCallFromQueueAsync() {
			_syncHelper.InvokeAsync(() => {
				if (_incomingCallQueue.Count == 0 || _callId != 0 || _incomingCallMsg != null)
					return;
				Message m = _incomingCallQueue[0];
				_incomingCallQueue.RemoveAt(0);
				OnMessage?.Invoke(m);
			});
		}

		#endregion
	}
}
