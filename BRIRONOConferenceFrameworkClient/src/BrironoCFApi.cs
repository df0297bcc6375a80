/*
 * Wraps a native conference engine in a managed API and ties it to a server WebSocket that signals
 * calls. The constructor gives the native library a fixed-order table of callback pointers. Those
 * callbacks log, report stats, end calls on engine errors and paint a placeholder SVG when there
 * is no video. Server messages drive the lifecycle: the socket opens, a 20-second watchdog waits
 * for EndpointRegistered, which initialises the engine, and call messages then set the shared call
 * id and join or leave engine rooms. The static WebSocket and its _callId, where 0 means no call,
 * are the state that every path checks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;

using Newtonsoft.Json;

using Svg;

using WebSocketSharp;

using BRIRONO.Conference.Framework.Logging;
using BRIRONO.Shared.UtilityLib;
using System.Web;

namespace BRIRONO.Conference.Framework.ClientCommLib {
	internal partial class BrironoCFApi : RefObject {
		/// <summary>
		/// Every native callback except OnDrawNoVideo hands its GUI work to this helper's Invoke
		/// instead of calling MainWnd directly; the socket is built with it too.
		/// </summary>
		SynchronizationHelper _syncHelper;
		/// <summary>
		/// The native side keeps only the raw function pointers, so this array is what keeps the
		/// eight delegates reachable for as long as this object lives.
		/// </summary>
		Delegate[] _callbackDelegates;
		/// <summary>
		/// Registration watchdog started by OnWebSocketOpen; null once registration succeeds, the
		/// socket closes or the timeout has fired.
		/// </summary>
		ActionScheduler.ScheduledAction _epRegTimeout;
		/// <summary>
		/// Reset by JoinRoom and checked on CallTerminated, so that OnCallEnded is reported only
		/// once per call.
		/// </summary>
		bool _sentOnCallEnded = false;		// Used if we have to end call due to Agora error or signal failure (i.e. not a regular shutdown)
		/// <summary>
		/// Loaded by InitAgora; set back to null if drawing fails, which turns OnDrawNoVideo into a
		/// no-op from then on.
		/// </summary>
		SvgDocument _noVideoSvg;
		/// <summary>
		/// Cached placeholder image, rebuilt only when the requested size changes.
		/// </summary>
		Bitmap _lastNoVidBmp;

		public static string VIDDEVICE_PRIMARY_MONITOR = "primon";
		public static string VIDDEVICE_ALL_MONITORS = "scr";
		public static string VIDDEVICE_NONE = "none";

		/// <summary>
		/// Engine return code with optional text; errCode 0 means success, and JoinRoom leaves msg
		/// null.
		/// </summary>
		public class Result {
			public int errCode = 0;
			public string msg = null;
			public Result(int eCode = 0, string m = null) { errCode = eCode; msg = m; }
		}

		public IBrironoCFGui MainWnd { get; internal set; }
		/// <summary>
		/// Static, so one socket and its call state are shared by every instance of this class.
		/// </summary>
		public static ClientWebSocket WebSocket { get; private set; }

		/// <summary>
		/// Failures are only logged: if CreateBrironoCF returns zero or throws, the object is still
		/// built, and later calls pass _p on as it is.
		/// </summary>
		public BrironoCFApi(IBrironoCFGui guiHandler, SynchronizationHelper syncHelper) {
			_syncHelper = syncHelper;
			MainWnd = guiHandler;
			try {
				// _callbackDelegates contains delegates that can be called from native code => No GCed because pinned
				IntPtr[] fnPtrs = new IntPtr[8];
				_callbackDelegates = new Delegate[fnPtrs.Length];
				_callbackDelegates[0] = new ExDel.OnError(OnError);
				fnPtrs[0] = Marshal.GetFunctionPointerForDelegate(_callbackDelegates[0]);
				_callbackDelegates[1] = new ExDel.OnLeave(OnLeave);
				fnPtrs[1] = Marshal.GetFunctionPointerForDelegate(_callbackDelegates[1]);
				_callbackDelegates[2] = new ExDel.OnMsg(OnMsg);
				fnPtrs[2] = Marshal.GetFunctionPointerForDelegate(_callbackDelegates[2]);
				_callbackDelegates[3] = new ExDel.OnAgoraStats(OnAgoraStats);
				fnPtrs[3] = Marshal.GetFunctionPointerForDelegate(_callbackDelegates[3]);
				_callbackDelegates[4] = new ExDel.OnWarning(OnWarning);
				fnPtrs[4] = Marshal.GetFunctionPointerForDelegate(_callbackDelegates[4]);
				_callbackDelegates[5] = new ExDel.OnUserJoined(OnUserJoined);
				fnPtrs[5] = Marshal.GetFunctionPointerForDelegate(_callbackDelegates[5]);
				_callbackDelegates[6] = new ExDel.OnUpdateGui(OnUpdateGui);
				fnPtrs[6] = Marshal.GetFunctionPointerForDelegate(_callbackDelegates[6]);
				_callbackDelegates[7] = new ExDel.OnDrawNoVideo(OnDrawNoVideo);
				fnPtrs[7] = Marshal.GetFunctionPointerForDelegate(_callbackDelegates[7]);

				_p = CAPI.CreateBrironoCF(EngineType.Agora, fnPtrs, fnPtrs.Length);
				if (_p == IntPtr.Zero) MainWnd.LogErr("CreateBrironoCF failed");
			} catch (Exception e) {
				MainWnd.LogErr("Could not initialize BrironoCF.  " + e.Message);
			}
		}

		#region ---------------------- API Callbacks ----------------------

		private void OnError(string msg) {
			if (MainWnd == null)
				return;
			_syncHelper.Invoke(() => {
				MainWnd.LogErr("KioCall error: " + msg);
			});
		}

		private void OnWarning(string msg) {
			if (MainWnd == null)
				return;
			_syncHelper.Invoke(() => {
				MainWnd.LogWarn("KioCall warning: " + msg);
			});
		}

		private void OnMsg(string msg) {
			if (MainWnd == null)
				return;
			_syncHelper.Invoke(() => {
				MainWnd.LogInfo("KioCall message: " + msg);
			});
		}

		/// <summary>
		/// Handles a leave started by the engine. It is ignored when no call is active, and ignored
		/// again inside Invoke if the socket is already leaving the call on purpose. Otherwise it
		/// sets _sentOnCallEnded first, so that a later CallTerminated from the server does not
		/// report the end a second time. It then runs the native leave tasks, tells the server and
		/// reports EngineError.
		/// </summary>
		private void OnLeave() {
			if (!IsCallActive())
				return;
			_syncHelper.Invoke(() => {
				if (!WebSocket._leavingCall) {
					_sentOnCallEnded = true;
					CAPI.DoOnLeaveTasks_BrironoCF(_p);
					WebSocket.LeaveCall();
					MainWnd.OnCallEnded(CallTerminateReasons.EngineError);
				}
			});
		}

		private void OnAgoraStats(int users, int callSec, int rxBytes, int txBytes) {
			if (MainWnd == null)
				return;
			_syncHelper.Invoke(() => {
				MainWnd.OnCallStats(users, callSec, rxBytes, txBytes);
			});
		}

		private void OnUserJoined(int uid) {
			if (MainWnd == null)
				return;
			_syncHelper.Invoke(() => {
				MainWnd.OnUserJoined(uid);
			});
		}

		private void OnUpdateGui() {
			if (MainWnd == null)
				return;
			_syncHelper.Invoke(() => {
				MainWnd.OnUpdateGui();
			});
		}

		/// <summary>
		/// Unlike the other callbacks, this one draws straight onto the native window on the
		/// calling thread, not through _syncHelper. The SVG is fitted into 60% of the area and
		/// centred. For example, a 100x50 SVG with bounds at 0,0 in an 800x600 window fits to
		/// 480x240 at scale 4.8, and the leftover 320 and 360 are halved to offsets of 160 and 180.
		/// </summary>
		private void OnDrawNoVideo(IntPtr /*HWND*/ wnd, int maxW, int maxH) {
			if (_noVideoSvg == null || MainWnd == null)
				return;

			try {
				float svgMarginPct = 0.6f;
				float imgScaleFact;
				SizeF imgSize = ProportionalSize(maxW * svgMarginPct, maxH * svgMarginPct, _noVideoSvg.Bounds.Width, _noVideoSvg.Bounds.Height, out imgScaleFact);
				float xOffset = maxW - imgSize.Width;
				float yOffset = maxH - imgSize.Height;
				xOffset = xOffset > 2 ? xOffset / 2 : 0;		// If xOffset is really small it'll cause us to re-create SVG bmp every time for no good reason
				yOffset = yOffset > 2 ? yOffset / 2 : 0;
				// Subtracting the bounds origin puts the SVG's own top-left corner at the computed
				// offset, because its drawing coordinates need not start at 0,0.
				xOffset = xOffset - _noVideoSvg.Bounds.X;
				yOffset = yOffset - _noVideoSvg.Bounds.Y;
				// The cache is keyed on size only, so a different offset at the same size reuses
				// the old bitmap.
				if (_lastNoVidBmp == null || _lastNoVidBmp.Width != maxW || _lastNoVidBmp.Height != maxH) {
					_lastNoVidBmp?.Dispose();
					_lastNoVidBmp = new Bitmap(maxW, maxH, PixelFormat.Format24bppRgb);       // Remember: SVG bounds not necessarily in reference to image size
					using (Graphics g = Graphics.FromImage(_lastNoVidBmp)) {
						g.TranslateTransform(xOffset, yOffset);
						g.ScaleTransform(imgScaleFact, imgScaleFact);
						g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
						_noVideoSvg.Draw(g);
					}
				}
				// Every call repaints the window from the cached bitmap at 0,0, even when nothing
				// was rebuilt.
				using (Graphics g = Graphics.FromHwnd(wnd)) {
					g.DrawImageUnscaled(_lastNoVidBmp, 0, 0);
				}
			} catch (Exception e) {
				// Clearing the SVG after a failure stops every later call from retrying and
				// logging the same error.
				MainWnd.LogErr("Could not draw SVG. " + e.Message);
				_noVideoSvg = null;
			}
		}

		private float ProportionalScaleFactor(float newSz, float sz) {
			return newSz / sz;
		}

		/// <summary>
		/// Fits w x h inside maxW x maxH and keeps the aspect ratio. It scales to the width first
		/// and, if the height then overflows, rescales to the height. Example: 100x100 into 480x360
		/// gives 480x480 at 4.8, which is too tall, so 3.6 gives 360x360. The factor used comes
		/// back through scaleFactReturn.
		/// </summary>
		private SizeF ProportionalSize(float maxW, float maxH, float w, float h, out float scaleFactReturn) {
			float newFactor = ProportionalScaleFactor(maxW, w);
			SizeF result = new SizeF(w * newFactor, h * newFactor);
			if (result.Width > maxW || result.Height > maxH) {
				newFactor = ProportionalScaleFactor(maxH, h);
				result.Width = w * newFactor;
				result.Height = h * newFactor;
			}
			scaleFactReturn = newFactor;
			return result;
		}

		#endregion

		/// <summary>
		/// Initialises the engine with the GUI's preview size limits, then loads the placeholder
		/// SVG whatever the engine returned. An SVG load failure is only logged and does not change
		/// the returned code.
		/// </summary>
		public int InitAgora(string apiKey, string noVidSvgPath) {
			int err = CAPI.InitAgora_BrironoCF(_p, apiKey, MainWnd.PreviewMaxWidth, MainWnd.PreviewMaxHeight, MainWnd.PreviewMaxWidthIsPx,
				MainWnd.PreviewMaxHeightIsPx);
			if (err != 0) MainWnd.LogErr("Error " + err + " calling InitAgora_BrironoCF");
			try {
				_noVideoSvg = SvgDocument.Open(noVidSvgPath);
			} catch (Exception e) {
				MainWnd.LogErr("Could not load SVG: " + noVidSvgPath + ". " + e.Message);
			}
			return err;
		}

		/// <summary>
		/// Leaves any call first, so the call is dropped before the socket closes.
		/// </summary>
		public void LogOut() {
			Leave();
			WebSocket.Close();
		}

		/// <summary>
		/// True only if the engine reports connected and the socket exists and is connected; the
		/// engine is asked first, even when WebSocket is null.
		/// </summary>
		public bool IsConnected() { return CAPI.IsConnected_BrironoCF(_p) && WebSocket != null && WebSocket.IsConnected; }

		/// <summary>
		/// Reads a native array of ANSI string pointers that ends in a null entry. It copies each
		/// string, then frees each string and finally the array itself with MemFree, so ownership
		/// of the list passes to this method. A null list gives an empty array.
		/// </summary>
		private static unsafe string[] ProcessDeviceList(IntPtr* pList) {
			IntPtr* ls = pList;
			List<string> res = new List<string>();
			if (ls == null)
				return res.ToArray();
			while (*ls != IntPtr.Zero) {
				res.Add(Marshal.PtrToStringAnsi(*ls));
				// The post-increment frees the current string and then moves to the next slot.
				CAPI.MemFree(*ls++);
			}
			CAPI.MemFree(new IntPtr(pList));
			return res.ToArray();
		}

		// Video devices
		public unsafe string[] GetAllVideoDevices() { return ProcessDeviceList(CAPI.GetAllVideoDevices_BrironoCF(_p)); }
		/// <summary>
		/// The static _Util_ variants list devices without an engine handle, so they need no
		/// constructed instance.
		/// </summary>
		internal static unsafe string[] _Util_GetAllVideoDevices() { return ProcessDeviceList(CAPI.Util_GetAllVideoDevicesBrironoCF()); }

		// Speaker devices
		public unsafe string[] GetAllSpeakerDevices() { return ProcessDeviceList(CAPI.GetAllSpeakerDevices_BrironoCF(_p)); }
		internal static unsafe string[] _Util_GetAllSpeakerDevices() { return ProcessDeviceList(CAPI.Util_GetAllSpeakerDevicesBrironoCF()); }

		// Mic devices
		public unsafe string[] GetAllMicDevices() { return ProcessDeviceList(CAPI.GetAllMicDevices_BrironoCF(_p)); }
		internal static unsafe string[] _Util_GetAllMicDevices() { return ProcessDeviceList(CAPI.Util_GetAllMicDevicesBrironoCF()); }

		// Current devices
		public string GetCurrentVideoDeviceId() { return Marshal.PtrToStringAnsi(CAPI.GetCurrentVideoDeviceId_BrironoCF(_p)); }

		public void OnExit()
		{
		}

		#region ---------------------- WebSocket ----------------------

		/// <summary>
		/// Replaces the static socket with a new one and wires its events to the handlers below
		/// before connecting.
		/// </summary>
		void OpenWebSocket(string fullUrl) {
			WebSocket = new ClientWebSocket(_syncHelper);
			WebSocket.OnOpen += new ClientWebSocket.OnOpenHandler(OnWebSocketOpen);
			WebSocket.OnClose += new ClientWebSocket.OnCloseHandler(OnWebSocketClose);
			WebSocket.OnError += new ClientWebSocket.OnErrorHandler(OnWebSocketError);
			WebSocket.OnMessage += new ClientWebSocket.OnMessageHandler(OnWebSocketMessage);
			WebSocket.OnBinaryMessage += new ClientWebSocket.OnBinaryMessageHandler(OnWebSocketBinaryMessage);
			WebSocket.Connect(fullUrl);
		}

		/// <summary>
		/// User login query: u, p and n are URL-encoded, r and t carry the client revision and
		/// numeric type, and f carries the force-logoff flag as True or False.
		/// </summary>
		public void OpenWebSocket(string url, string username, string password, string machineName, bool ForceLogoffOtherUsers) {
			url = string.Format("{0}?u={1}&p={2}&n={3}&r={4}&t={5}&f={6}", url, HttpUtility.UrlEncode(username), HttpUtility.UrlEncode(password),
				HttpUtility.UrlEncode(machineName), MainWnd.ClientInfo.Revision, (int)MainWnd.ClientInfo.Type, ForceLogoffOtherUsers.ToString());
			OpenWebSocket(url);
		}

		/// <summary>
		/// Kiosk login query, with c for the auth value and k for the kiosk name, and no
		/// force-logoff flag.
		/// </summary>
		public void OpenWebSocket(string url, string auth, string kioskName) {
			url = string.Format("{0}?c={1}&k={2}&r={3}&t={4}", url, HttpUtility.UrlEncode(auth), HttpUtility.UrlEncode(kioskName),
				MainWnd.ClientInfo.Revision, (int)MainWnd.ClientInfo.Type);
			OpenWebSocket(url);
		}

		/// <summary>
		/// Ends any earlier watchdog, then starts a new 20-second one; a successful
		/// EndpointRegistered must arrive before it fires or the socket is closed.
		/// </summary>
		void OnWebSocketOpen() {
			if (_epRegTimeout != null) {
				_epRegTimeout.EndJob();
				_epRegTimeout.Dispose();
				_epRegTimeout = null;
			}
			_epRegTimeout = ActionScheduler.DoOnce(OnEPRegTimeout, TimeSpan.FromSeconds(20));
			MainWnd.OnWebSocketOpen();
		}

		/// <summary>
		/// Runs from the scheduler and moves its work onto _syncHelper. A null _epRegTimeout means
		/// registration or a close already cleared it, so nothing happens; otherwise the socket
		/// closes with the RegisterTimeout code.
		/// </summary>
		void OnEPRegTimeout() {
			_syncHelper.Invoke(() => {
				lock (WebSocket) {
					if (_epRegTimeout == null)
						return;
					_epRegTimeout.EndJob();
					_epRegTimeout.Dispose();
					_epRegTimeout = null;
					WebSocket.Close((int)TerminateReason.RegisterTimeout);      // Do DAL_API: DeviceAuthException
				}
			});
		}

		/// <summary>
		/// Any close, normal or not, stops the watchdog, leaves the call and resets _callId to 0
		/// before the GUI is told.
		/// </summary>
		void OnWebSocketClose(int closeStatusCode) {
			if (_epRegTimeout != null) {
				_epRegTimeout.EndJob();
				_epRegTimeout.Dispose();
				_epRegTimeout = null;
			}
			if (closeStatusCode == (int)CloseStatusCode.Normal)
				MainWnd?.LogInfo("Web socket closed");
			else
				MainWnd?.LogErr("Web socket closed, status code " + closeStatusCode);
			Leave();        // Going to force off the phone
			WebSocket._callId = 0;
			MainWnd?.OnWebSocketClose(closeStatusCode);
		}

		/// <summary>
		/// Handled like a close: log, leave, reset the call id, close the socket, then notify the
		/// GUI. When origMsg is set, its command is appended to the text the GUI receives.
		/// </summary>
		void OnWebSocketError(string msg, Message origMsg, int? closeStatusCode) {
			if (MainWnd == null)
				return;
			if (origMsg != null)
				msg += ": Failed to send msg: " + origMsg.Command;

			MainWnd.LogErr("Web socket error: " + msg + (closeStatusCode != null ? ": close status code " + closeStatusCode : ""));
			Leave();        // Going to force off the phone
			WebSocket._callId = 0;
			WebSocket.Close();
			MainWnd.OnWebSocketError(msg, origMsg, closeStatusCode);
		}

		/// <summary>
		/// Only InCallPing is handled. It compares the server's channel id with the local _callId
		/// to find disagreement about the current call.
		/// </summary>
		void OnWebSocketBinaryMessage(BinaryMessageBase m) {
			if (MainWnd == null)
				return;
			switch (m.Command) {
				case BinaryMessageCommand.InCallPing:
					InCallPingBinaryMessage bmsg = m as InCallPingBinaryMessage;
					if (bmsg == null)
						return;
					long cId = WebSocket._callId;       // Use our local var because might be twice as slow to access WebSocket
					bool serverOnCall = false, clientOnCall = false, notMatch = false;
					// There are three kinds of mismatch: the server sees a call and the client
					// none, the client sees a call and the server none, or both see different
					// calls. Matching states, where both are idle or share the same id, clear the
					// bad-ping time.
					if (cId == 0 && bmsg.ChannelId != null) { /*Server thinks ep is on call*/ serverOnCall = true; } else if (cId != 0 && bmsg.ChannelId == null) { /*On call, but server doesn't think so*/ clientOnCall = true; } else if (cId != 0 && cId != bmsg.ChannelId) { /*Server thinks ep is on other call*/ notMatch = true; } else {// We're fine, either not on call for both, or on same call for both
						WebSocket._badInCallPingMillis = 0;
						break;
					}
					// If we get here, then there was a mismatch!
					if (WebSocket._badInCallPingMillis == 0) {      // Set bad ping indicator?
						WebSocket._badInCallPingMillis = WebSocket.GetElapsedMillis();
						break;
					} else {
						// We've done this once already (and more than 15 seconds ago): hang up due to channel mismatch
						if (WebSocket.GetElapsedMillis() - WebSocket._badInCallPingMillis > 15000) {
							string cIdS = cId != 0 ? cId.ToString() : "[NULL]", sIdS = bmsg?.ChannelId?.ToString() ?? "[NULL]";
							Logging.Log.Warn($"ChannelId mismatch during BinaryInCallPing from server.  Server Id: {sIdS}, Client Id: {cIdS}");
							// Each case asks the server to end the ids it holds that disagree. The
							// local call is left only in the two cases where the client had one.
							if (serverOnCall) {     // Server thinks EP is on call, but EP is not
								Message terminateMsg = new Message(MessageCommand.CallTerminated) {
									JsonDataObject = new CallTerminatedParams { CallId = bmsg.ChannelId.Value, Reasons = CallTerminateReasons.PingMismatch }
								};
								WebSocket.ForceSend(terminateMsg);
							} else if (clientOnCall) {       // EP on call, but server doesn't know it
								Message terminateMsg = new Message(MessageCommand.CallTerminated) {
									JsonDataObject = new CallTerminatedParams { CallId = cId, Reasons = CallTerminateReasons.PingMismatch }
								};
								WebSocket.ForceSend(terminateMsg);
								WebSocket._callId = 0;
								Leave();
							} else {            // Both doing calls, but different ones
								Message terminateMsg = new Message(MessageCommand.CallTerminated) {
									JsonDataObject = new CallTerminatedParams { CallId = bmsg.ChannelId.Value, Reasons = CallTerminateReasons.PingMismatch }
								};
								WebSocket.ForceSend(terminateMsg);
								terminateMsg = new Message(MessageCommand.CallTerminated) {
									JsonDataObject = new CallTerminatedParams { CallId = cId, Reasons = CallTerminateReasons.PingMismatch }
								};
								WebSocket.ForceSend(terminateMsg);
								WebSocket._callId = 0;
								Leave();
							}
						}
						// Else, we just fall through and keep on waiting for another IncallPing
					}
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Maps the server's encryption mode to the engine's mode string; any other mode yields
		/// null, which makes JoinRoom join without encryption.
		/// </summary>
		string EncrModeToStr(CallEncryptionModes em) {
			switch (em) {
				case CallEncryptionModes.AgoraAES128: return "aes-128-xts";
				case CallEncryptionModes.AgoraAES256: return "aes-256-xts";
			}
			return null;
		}

		void OnWebSocketMessage(Message m) {
			if (MainWnd == null)
				return;
			// A failure is logged and dropped unless its code is CallAnswered or its command is
			// OutgoingCall. Those failures fall through unlogged to the switch, whose cases check
			// m.Success themselves.
			if (!m.Success) {
				if (m.ErrorCode != ErrorCodes.CallAnswered && m.Command != MessageCommand.OutgoingCall) {      // Common, noisy failure when EP sends denial of incoming call that's already taken
					MainWnd.LogErr("Error " + m.ErrorCode + " from server for command:" + m.Command + ": " +
						m.ErrorMessage);
					return;
				}
			}
			switch (m.Command) {
				// Registration order: stop the watchdog, require an API key, initialise the
				// engine, acknowledge, set the engine uid, tell the GUI, then make the endpoint
				// visible. Any failure closes the socket. Nothing happens when the watchdog is
				// already gone, so a late or repeated registration is ignored.
				case MessageCommand.EndpointRegistered:
					if (m.Success && _epRegTimeout != null) {       // Important to check m.Success in case we got a PassPhraseChange within timeout value
						if (_epRegTimeout != null) {
							_epRegTimeout.EndJob();
							_epRegTimeout.Dispose();
							_epRegTimeout = null;
						}
						EndpointInfo epInfo = m.GetJsonDataObject<EndpointRegisteredParams>();
						if (string.IsNullOrEmpty(epInfo.APIKey)) {
							MainWnd.LogErr("Agora API key is not set up");
							WebSocket.Close();
							return;
						}
						int err = InitAgora(epInfo.APIKey, MainWnd.NoVidSvgPath);
						if (err != 0) {
							MainWnd.LogErr("InitAgora failed. Invalid API key? Error " + err);
							WebSocket.Close();
							return;
						}
						WebSocket.SendRegisterAck();
						SetUid(epInfo.Id);
						MainWnd.OnReady(epInfo);
						if (!WebSocket.SetVisible(true)) {
							MainWnd.LogErr("Web socket SetVisible failed");
							WebSocket.Close();
						}
					}
					break;
				case MessageCommand.GetUserList:
					// User list updates are applied only while both the engine and the socket
					// report connected.
					if (m.Success && IsConnected()) {
						UserListResponseParams ulrParams = m.GetJsonDataObject<UserListResponseParams>();
						MainWnd.UpdateUserList(ulrParams);
					}
					break;
				case MessageCommand.UpdateUserListEntry:
					if (m.Success && IsConnected()) {
						UserListEntry userEntry = m.GetJsonDataObject<UpdateUserListEntryParams>();
						MainWnd.UpdateUserListEntry(userEntry);
					}
					break;
				case MessageCommand.OutgoingCall:
					// The server's call id becomes _callId and, as a string, the room name; if the
					// join fails, the call is left on the server.
					if (m.Success) {
						OutgoingCallResponseParams resParams = m.GetJsonDataObject<OutgoingCallResponseParams>();
						WebSocket._callId = resParams.CallId;
						Result res = JoinRoom(WebSocket._callId.ToString(), resParams.EncryptionKey, EncrModeToStr(resParams.EncryptionMode), (int)MainWnd.AgoraVideoProfile, MainWnd.SwapVideoProfileWH);
						if (res.errCode != 0) {
							MainWnd.LogErr("JoinRoom failed, err " + res.errCode + ": " + res.msg);
							WebSocket.LeaveCall();
						}
					} else {
						// NoEndpointsAvailable is passed on as its own reason; any other failure
						// is logged and reported as Unknown.
						if (m.ErrorCode == ErrorCodes.NoEndpointsAvailable)
							MainWnd.OnCallEnded(CallTerminateReasons.NoEndpointsAvailable);
						else {
							MainWnd.LogErr("Call failed, err " + m.ErrorCode);
							MainWnd.OnCallEnded(CallTerminateReasons.Unknown);
						}
					}
					break;
				case MessageCommand.IncomingCall:
					if (m.Success) {
						// An incoming request is shown only when there is no call and no incoming
						// call pending; otherwise it is queued.
						if (m.Direction == MessageDirection.Request) {
							if (WebSocket._callId == 0 && WebSocket._incomingCallMsg == null) {
								WebSocket._incomingCallMsg = m;
								MainWnd.OnIncomingCall(m);
							} else {
								WebSocket.QueueIncomingCallRequest(m);
							}
						} else {
							// This is the reply to our answer. An accept with a successful join
							// reports true and returns without touching the queue. A decline or a
							// failed join reports false and moves to the next queued request.
							IncomingCallResponseParams resParams = m.GetJsonDataObject<IncomingCallResponseParams>();
							if (resParams.Accept) {
								WebSocket._callId = resParams.ChannelId;
								Result res = JoinRoom(WebSocket._callId.ToString(), resParams.EncryptionKey, EncrModeToStr(resParams.EncryptionMode), (int)MainWnd.AgoraVideoProfile, MainWnd.SwapVideoProfileWH);
								if (res.errCode != 0) {
									MainWnd.LogErr("JoinRoom failed, err " + res.errCode + ": " + res.msg);
								} else {
									MainWnd.OnIncomingCallStatus(true);
									return;
								}
							}
							MainWnd.OnIncomingCallStatus(false);
							WebSocket.ProcessNextIncomingCallFromQueueAsync();
						}
					} else {
						// A failed incoming-call message drops its channel from the queue. If that
						// channel is the call on screen, the pending slot is cleared and the user
						// is told it was answered elsewhere. A missing id reads as 0 and skips
						// both steps, and the queue is advanced either way.
						long callId = m?.GetJsonDataObject<IncomingCallResponseParams>()?.ChannelId ?? 0, activeId = WebSocket?._incomingCallMsg?.GetJsonDataObject<IncomingCallParams>()?.ChannelId ?? 0;
						if (callId != 0) {
							WebSocket.RemoveQueuedIncomingCallRequest(callId);
							if (activeId != 0 && callId == activeId) {		// We just lost the active incoming call
								WebSocket._incomingCallMsg = null;
								MainWnd.NotifyMsg("Call already answered by someone else");
								MainWnd.OnCallEnded(CallTerminateReasons.AlreadyAnswered);
							}
						}
						WebSocket.ProcessNextIncomingCallFromQueueAsync();
					}
					break;
				case MessageCommand.CallTerminated:
					// The ended id is matched against both the active call and the pending
					// incoming call, since it may be either. OnCallEnded fires here only if
					// OnLeave has not already reported this call's end.
					if (m.Success) {
						CallTerminatedParams endParms = m.GetJsonDataObject<CallTerminatedParams>();
						WebSocket.RemoveQueuedIncomingCallRequest(endParms.CallId);
						if (endParms.CallId == WebSocket._callId) {
							WebSocket._callId = 0;
							Leave();
							if (!_sentOnCallEnded) {
								CAPI.DoOnLeaveTasks_BrironoCF(_p);
								MainWnd.OnCallEnded(endParms.Reasons);
							}
						}
						long activeId = WebSocket?._incomingCallMsg?.GetJsonDataObject<IncomingCallParams>()?.ChannelId ?? 0;
						if (activeId == endParms.CallId) {
							WebSocket._incomingCallMsg = null;
							MainWnd.OnIncomingCallStatus(false);
							WebSocket.ProcessNextIncomingCallFromQueueAsync();
						}
					}
					break;
				// After the call is left, the server's reason code becomes the WebSocket close
				// code.
				case MessageCommand.KillConnection:
					if (m.Success) {
						Leave();
						TerminateParams termParams = m.GetJsonDataObject<TerminateParams>();
						WebSocket.Close((int)termParams.Reason);
					}
					break;
				default:
					break;
			}
		}

		#endregion

		/// <summary>
		/// A call counts as active only while the socket exists, _callId is nonzero and a GUI is
		/// attached.
		/// </summary>
		public bool IsCallActive() {
			return WebSocket != null && WebSocket._callId != 0 && MainWnd != null;
		}

		public void SetUid(int uid) {
			CAPI.SetUid_BrironoCF(_p, uid);
		}

		/// <summary>
		/// roomName is the call id as a string. With no encryption mode the password is
		/// dropped so the engine joins unencrypted.
		/// </summary>
		public Result JoinRoom(string roomName, string pw, string encrMode, int agoraVidProfile, bool swapWH) {
			if (encrMode == null)       // Don't specify pw if encrMode is mull
				pw = null;
			// Both end-of-call flags are cleared before joining, so the new call's end is reported
			// once, whether by the engine or by the server.
			WebSocket._leavingCall = _sentOnCallEnded = false;
			Result engRes = new Result(CAPI.JoinRoom_BrironoCF(_p, MainWnd.RenderSurfaceHandle, roomName, null, pw, encrMode, agoraVidProfile, swapWH));
			// After a successful join: speaker set to 90, the current mute state applied again to
			// the engine, preview turned on, then the GUI notified. On failure none of this runs
			// and only the code is returned.
			if (engRes.errCode == 0) {
				SetSpeakerVolume(90);
				MuteMic(IsMicMuted());
				SetPreview(true);
				MainWnd.OnCallStarted();
			}
			return engRes;
		}

		/// <summary>
		/// The server is told only when the socket's connection is alive, but the native leave runs
		/// whenever a socket object exists. With no socket object, nothing is done.
		/// </summary>
		public void Leave() {
			if (WebSocket != null) {
				if (WebSocket._ws.IsAlive)                      // If not NOT alive, then we're connected & registered
					WebSocket.LeaveCall();
				CAPI.Leave_BrironoCF(_p);
			}
		}

		public bool IsScreenShared() {
			return CAPI.IsScreenShared_BrironoCF(_p);
		}

		/// <summary>
		/// Both of these always return false.
		/// </summary>
		public bool IsScreenAndVideoShared() { return false; }
		public bool ShareScreenWhileOnCall() { bool connected = IsConnected(); return false; }

		public void UnshareScreen() {
		}

		public int SetVideoDevice(string v) {
			return CAPI.SetVideoDeviceById_BrironoCF(_p, v);
		}

		/// <summary>
		/// The GUI preview state changes only when the engine accepts the change, and the engine's
		/// result is returned.
		/// </summary>
		public bool SetPreview(bool on) {
			if (CAPI.SetPreview_BrironoCF(_p, on)) {
				if (MainWnd != null)
					MainWnd.PreviewGuiState = on;
				return true;
			}
			return false;
		}

		public bool IsPreviewEnabled() {
			return CAPI.IsPreviewEnabled_BrironoCF(_p);
		}

		/// <summary>
		/// The GUI shows the volume read back from the engine, not the requested one.
		/// Convert.ToInt32 rounds it to the nearest integer with ties to even, so 89.5 shows 90 and
		/// 90.5 also shows 90.
		/// </summary>
		public void SetSpeakerVolume(double perc) {
			CAPI.SetSpeakerVolume_BrironoCF(_p, perc);
			if (MainWnd != null)
				MainWnd.SpeakerGuiPercent = Convert.ToInt32(GetSpeakerVolume());
		}

		public double GetSpeakerVolume() {
			return CAPI.GetSpeakerVolume_BrironoCF(_p);
		}

		/// <summary>
		/// The GUI mute state is read back from the engine after the change.
		/// </summary>
		public void MuteMic(bool mute) {
			CAPI.MuteMic_BrironoCF(_p, mute);
			if (MainWnd != null)
				MainWnd.MicMuteGuiState = IsMicMuted();
		}

		public bool IsMicMuted() {
			return CAPI.IsMicMuted_BrironoCF(_p);
		}
	}
}
