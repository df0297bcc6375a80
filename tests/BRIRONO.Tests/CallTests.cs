/*
 * Runs the client's logon, user-list and call flows end to end against a CallServer started in
 * this process on a free loopback port. BrironoCFApi acts as the logged-on client and Peer objects
 * as the other parties. Client calls go through PumpContext.Run. The tests mostly synchronize by
 * waiting for named events in RecordingGui logs rather than by sleeping. State builds up in
 * layers, each helper using the one before: LogOn, then AliceAnd for a visible peer, then CallBob
 * for an answered call. The class sits in the xUnit collection "Alone", so its tests don't run in
 * parallel with others in that collection, which matters because BrironoCFApi.WebSocket is static.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BRIRONO.Conference.Framework.CallServerStandIn;
using BRIRONO.Conference.Framework.ClientCommLib;
using Xunit;
using CAPI = BRIRONO.Conference.Framework.ClientCommLib.BrironoCFApi.CAPI;

namespace BRIRONO.Tests
{
    /// <summary>
    /// Another endpoint in this process: a bare ClientWebSocket (BrironoCFApi.WebSocket is static)
    /// with a second engine handle for its side of the room. It records what the server sends.
    /// </summary>
    internal sealed class Peer
    {
        public readonly RecordingGui Log = new RecordingGui();
        public readonly ClientWebSocket Ws;
        public readonly IntPtr Engine = CAPI.CreateBrironoCF(BrironoCFApi.EngineType.Agora, new IntPtr[8], 8);
        /// <summary>
        /// Stays 0 until EndpointRegistered arrives. Tests read it only after waiting for
        /// SetEndpointVisible:Response, which is sent only after registration.
        /// </summary>
        public int Id;

        public Peer(PumpContext ctx, string url)
        {
            Ws = new ClientWebSocket(ctx.NewHelper());
            Ws.OnClose += code => Log.Record("Close:" + code);
            // Mirrors the client's own message handling. Registration sets up the engine, acks and
            // turns visible. An incoming call request is stored for HandleIncomingCall. An
            // accepted answer or a successful outgoing call joins the engine room. A
            // CallTerminated for the current call leaves it.
            Ws.OnMessage += m =>
            {
                if (m.Command == MessageCommand.EndpointRegistered)
                {
                    Id = m.GetJsonDataObject<EndpointRegisteredParams>().Id;
                    CAPI.InitAgora_BrironoCF(Engine, "key", 0, 0, false, false);
                    // The engine gets the server's endpoint id as its uid; CallBob waits for
                    // OnUserJoined naming this id.
                    CAPI.SetUid_BrironoCF(Engine, Id);
                    Ws.SendRegisterAck();
                    // Without this the peer never appears in user lists or as a call target,
                    // because CallServer skips endpoints that are not visible in both.
                    Ws.SetVisible(true);
                }
                else if (m.Command == MessageCommand.IncomingCall && m.Direction == MessageDirection.Request)
                    Ws._incomingCallMsg = m;
                else if (m.Command == MessageCommand.IncomingCall && m.Success && m.GetJsonDataObject<IncomingCallResponseParams>().Accept)
                    JoinRoom(m.GetJsonDataObject<IncomingCallResponseParams>().ChannelId);
                else if (m.Command == MessageCommand.OutgoingCall && m.Success)
                    JoinRoom(m.GetJsonDataObject<OutgoingCallResponseParams>().CallId);
                else if (m.Command == MessageCommand.CallTerminated && m.GetJsonDataObject<CallTerminatedParams>().CallId == Ws._callId)
                {
                    Ws._callId = 0;
                    CAPI.Leave_BrironoCF(Engine);
                }
                // The entry is Command:Reasons for terminations, Command:Direction on success and
                // Command:ErrorCode on failure. These give strings such as CallTerminated:AllAlone
                // or IncomingCall:Request, which the tests wait for.
                Log.Record(m.Command + ":" + (m.Command == MessageCommand.CallTerminated ? m.GetJsonDataObject<CallTerminatedParams>().Reasons.ToString()
                    : m.Success ? m.Direction.ToString() : m.ErrorCode.ToString()));
            };
            ctx.Run(() => Ws.Connect(url));
        }

        private void JoinRoom(long callId)
        {
            // _callId is set before joining, so a CallTerminated that arrives afterwards matches
            // it.
            Ws._callId = callId;
            CAPI.JoinRoom_BrironoCF(Engine, IntPtr.Zero, callId.ToString());
        }
    }

    /// <summary>
    /// The client's jobs against the call server stand-in, through BrironoCFApi and ClientWebSocket.
    /// The logged-on user of BrironoCFApi is Alice; Bob and Carol are peers.
    /// </summary>
    [Collection("Alone")]
    public class CallTests : IDisposable
    {
        private const string Alice = "alice@example.com", Bob = "bob@example.com", Carol = "carol@example.com";
        private readonly PumpContext _ctx = new PumpContext();
        private readonly RecordingGui _gui = new RecordingGui();
        private readonly BrironoCFApi _api;
        private readonly CallServer _server;
        private readonly string _url;
        private readonly List<Peer> _peers = new List<Peer>();
        /// <summary>
        /// Counts OpenWebSocket calls, refused ones included, because Dispose waits for that many
        /// OnWebSocketClose events.
        /// </summary>
        private int _logons;

        public CallTests()
        {
            // Port 0 lets the OS choose a free port. The listener is stopped at once so that
            // CallServer can bind the same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _url = "ws://127.0.0.1:" + port + "/ws";
            _server = new CallServer(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-data.json"),
                TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(1));
            _server.Start();
            _api = new BrironoCFApi(_gui, _ctx.NewHelper());
        }

        public void Dispose()
        {
            // Logging out is skipped when nothing logged on. Otherwise every logon, accepted or
            // refused, is expected to produce one close event.
            if (_logons > 0)
            {
                _ctx.Run(() => _api.LogOut());
                _gui.WaitFor("OnWebSocketClose", _logons);
            }
            foreach (var p in _peers)
            {
                _ctx.Run(() => p.Ws.Close());
                // Each peer's own engine handle also leaves its room.
                CAPI.Leave_BrironoCF(p.Engine);
            }
            _server.Stop();
        }

        private void LogOn(string user, string pass)
        {
            _logons++;
            _ctx.Run(() => _api.OpenWebSocket(_url, user, pass, "test-machine", false));
        }

        /// <summary>
        /// A peer logged on as name@example.com, with the URL BrironoCFApi.OpenWebSocket builds.
        /// </summary>
        private Peer NewPeer(string name, bool force = false)
        {
            // The query mirrors a user logon: u is the account, p the password built as name-pw,
            // and f the force flag. A bool formats as True or False, and CallServer forces only
            // when f equals True, ignoring case.
            var p = new Peer(_ctx, string.Format("{0}?u={1}@example.com&p={1}-pw&n=peer&r={2}&t={3}&f={4}",
                _url, name, SVNINFO.RevisionNumber, (int)ClientType.AppWindows, force));
            _peers.Add(p);
            return p;
        }

        private static List<EndpointName> To(EndpointNameType type, string name) =>
            new List<EndpointName> { new EndpointName { Type = type, Name = name } };

        /// <summary>
        /// Alice logged on and a peer visible to her.
        /// </summary>
        private Peer AliceAnd(string name)
        {
            LogOn(Alice, "alice-pw");
            _gui.WaitFor("UpdateUserList");
            var peer = NewPeer(name);
            peer.Log.WaitFor("SetEndpointVisible:Response");
            // The first UpdateUserList came when Alice turned visible. The second follows the peer
            // turning visible, because CallServer resends lists to every visible endpoint on each
            // visibility change.
            _gui.WaitFor("UpdateUserList", 2);
            return peer;
        }

        /// <summary>
        /// Alice calls Bob, who answers; both are in the engine's room.
        /// </summary>
        private Peer CallBob()
        {
            var bob = AliceAnd("bob");
            // The conference flag is true, but with a single target CallServer makes the call
            // Normal anyway.
            _ctx.Run(() => BrironoCFApi.WebSocket.Call(To(EndpointNameType.User, Bob), true));
            _gui.WaitFor("OnCallStarted");
            bob.Log.WaitFor("IncomingCall:Request");
            _ctx.Run(() => bob.Ws.HandleIncomingCall(true));
            // The engine reports Bob's id joining, so both sides share the room.
            _gui.WaitFor("OnUserJoined:" + bob.Id);
            return bob;
        }

        [Fact]
        public void LogonReachesReadyAndWrongPasswordIsRefused()
        {
            LogOn(Alice, "alice-pw");
            _gui.WaitFor("OnReady");
            Assert.Equal("Alice", _gui.Ready.DisplayName);
            // Both values come from sample-data.json.
            Assert.Equal("stand-in-api-key", _gui.Ready.APIKey);
            Assert.True(_ctx.Run(() => _api.IsConnected()));

            _ctx.Run(() => _api.LogOut());
            _gui.WaitFor("OnWebSocketClose:1000");
            LogOn(Alice, "wrong-pw");
            // A refusal arrives as the socket close code, which is the TerminateReason value.
            _gui.WaitFor("OnWebSocketClose:" + (int)TerminateReason.InvalidCredentials);
            // Only the first logon reached OnReady.
            Assert.Single(_gui.Events, "OnReady");
        }

        [Fact]
        public void PasswordHoldingUrlSymbolsLogsOn()
        {
            // The password holds characters that have meaning in a URL query; the logon succeeds
            // only if the password reaches the server intact.
            LogOn("dave@example.com", "Dave#2026&Co+");
            _gui.WaitFor("OnReady");
            Assert.Equal("Dave", _gui.Ready.DisplayName);
        }

        [Fact]
        public void KioskLogsOnWithTheAuthKey()
        {
            _logons++;
            // The kiosk overload sends the company's kiosk key and a kiosk name instead of user
            // credentials.
            _ctx.Run(() => _api.OpenWebSocket(_url, "kiosk-auth-key", "Lobby"));
            _gui.WaitFor("OnReady");
            Assert.Equal("Lobby", _gui.Ready.DisplayName);
        }

        [Fact]
        public void UserListArrivesAndAnEntryUpdateFollowsACall()
        {
            var bob = AliceAnd("bob");
            // Alice is left out of her own list, so Bob is the only user.
            var bobEntry = _gui.UserList.Users.Single();
            Assert.Equal(Bob, bobEntry.Name);
            Assert.Equal("Bob", bobEntry.DisplayName);
            Assert.Equal(bob.Id, bobEntry.EndpointId);
            Assert.False(bobEntry.IsOnCall);
            Assert.Equal("Support", _gui.UserList.Groups.Single().Name);

            // Bob calling Alice puts Bob in the channel at once. Alice therefore gets an entry
            // update with IsOnCall true before she answers.
            _ctx.Run(() => bob.Ws.Call(To(EndpointNameType.User, Alice), true));
            _gui.WaitFor("UpdateUserListEntry:" + Bob + ":True");
        }

        [Fact]
        public void AnsweredCallStartsAndHangingUpEndsIt()
        {
            var bob = CallBob();
            _ctx.Run(() => _api.Leave());
            // The server echoes Alice's own reason back to her, and the GUI reports it as Unknown.
            // Bob, left as the only member of an answered channel, is ended with AllAlone.
            _gui.WaitFor("OnCallEnded:Unknown");
            bob.Log.WaitFor("CallTerminated:AllAlone");
            Assert.Equal(0, _ctx.Run(() => BrironoCFApi.WebSocket._callId));
        }

        [Fact]
        public void RoomLostByTheEngineEndsTheCallWithEngineErrorOnce()
        {
            var bob = CallBob();
            long callId = _ctx.Run(() => BrironoCFApi.WebSocket._callId);
            // Deleting this path under the temp folder is how the test makes the engine lose
            // Alice's room. The client is then expected to end the call with EngineError.
            File.Delete(Path.Combine(Path.GetTempPath(), "BRIRONO_CF_rooms", callId.ToString(), _gui.Ready.Id.ToString()));

            bob.Log.WaitFor("CallTerminated:AllAlone");
            _gui.WaitFor("OnCallEnded:EngineError");
            // Allows up to 10 seconds for the client to clear its call id.
            Assert.True(SpinWait.SpinUntil(() => _ctx.Run(() => BrironoCFApi.WebSocket._callId) == 0, 10000));
            // EngineError must be the only call-ended event, not one of two.
            Assert.Single(_gui.Events, e => e.StartsWith("OnCallEnded:"));
        }

        [Fact]
        public void CallingNobodyOnlineEndsWithNoEndpointsAvailable()
        {
            LogOn(Alice, "alice-pw");
            _gui.WaitFor("OnReady");
            _ctx.Run(() => BrironoCFApi.WebSocket.Call(To(EndpointNameType.User, Carol), true));
            _gui.WaitFor("OnCallEnded:NoEndpointsAvailable");
            Assert.DoesNotContain("OnCallStarted", _gui.Events);
        }

        [Fact]
        public void IncomingCallsAreOfferedOneAtATime()
        {
            var bob = AliceAnd("bob");
            var carol = NewPeer("carol");
            // The third list is the one sent when Carol turns visible.
            _gui.WaitFor("UpdateUserList", 3);

            _ctx.Run(() => bob.Ws.Call(To(EndpointNameType.User, Alice), true));
            _gui.WaitFor("OnIncomingCall:Bob");
            _ctx.Run(() => carol.Ws.Call(To(EndpointNameType.User, Alice), true));
            carol.Log.WaitFor("OutgoingCall:Response");
            // Gives a second OnIncomingCall time to show up; it must not appear while Bob's call
            // is still pending.
            Thread.Sleep(500);
            Assert.Single(_gui.Events, e => e.StartsWith("OnIncomingCall:"));

            // Alice is the only target offered Bob's call, so rejecting it ends that channel with
            // Rejected. Carol's waiting call is then offered.
            _ctx.Run(() => BrironoCFApi.WebSocket.HandleIncomingCall(false));
            _gui.WaitFor("OnIncomingCallStatus:False");
            bob.Log.WaitFor("CallTerminated:Rejected");
            _gui.WaitFor("OnIncomingCall:Carol");

            _ctx.Run(() => BrironoCFApi.WebSocket.HandleIncomingCall(true));
            _gui.WaitFor("OnIncomingCallStatus:True");
            _gui.WaitFor("OnUserJoined:" + carol.Id);
        }

        [Fact]
        public void QueueCallTakenElsewhereIsWithdrawn()
        {
            var bob = AliceAnd("bob");
            var carol = NewPeer("carol");
            _gui.WaitFor("UpdateUserList", 3);

            // The Support group reaches Alice and Carol; two targets with the conference flag
            // false make a Queue call.
            _ctx.Run(() => bob.Ws.Call(To(EndpointNameType.Group, "Support"), false));
            _gui.WaitFor("OnIncomingCall:Bob");
            Assert.Equal(IncomingCallType.Queue, _gui.IncomingCall.GetJsonDataObject<IncomingCallParams>().CallType);
            carol.Log.WaitFor("IncomingCall:Request");
            // Carol answers first, so CallServer withdraws Alice's offer with a CallAnswered
            // failure. The client is expected to report AlreadyAnswered, show the notice and drop
            // its stored incoming call.
            _ctx.Run(() => carol.Ws.HandleIncomingCall(true));

            _gui.WaitFor("OnCallEnded:AlreadyAnswered");
            Assert.Contains("NotifyMsg:Call already answered by someone else", _gui.Events);
            Assert.Null(_ctx.Run(() => BrironoCFApi.WebSocket._incomingCallMsg));
        }

        [Fact]
        public void OtherSideHangingUpLeavesUsAlone()
        {
            var bob = CallBob();
            // Bob's own reason is echoed back to him as Unknown. Alice, alone in the answered
            // channel, is ended with AllAlone.
            _ctx.Run(() => bob.Ws.LeaveCall());
            bob.Log.WaitFor("CallTerminated:Unknown");
            _gui.WaitFor("OnCallEnded:AllAlone");
        }

        [Fact]
        public void SecondLogonIsRefusedUnlessForced()
        {
            LogOn(Alice, "alice-pw");
            _gui.WaitFor("OnReady");
            // Without f=True, the second logon for an account that is already connected is closed
            // with UserEndpointLimit.
            NewPeer("alice").Log.WaitFor("Close:" + (int)TerminateReason.UserEndpointLimit);

            // With f=True, CallServer sends Alice's first connection KillConnection with
            // UserForcedLogin and drops it. Alice's client reports that reason as its close code.
            NewPeer("alice", force: true).Log.WaitFor("EndpointRegistered");
            _gui.WaitFor("OnWebSocketClose:" + (int)TerminateReason.UserForcedLogin);
        }

        [Fact]
        public void PingMismatchEndsTheCallAfter15Seconds()
        {
            var bob = CallBob();
            var start = DateTime.UtcNow;
            _ctx.Run(() => BrironoCFApi.WebSocket._callId = 0);     // The client forgets the call the server has it in

            // Pings arrive every second and still name Alice's channel while her _callId is 0. The
            // test expects the call to end no sooner than 15 seconds later, leaving Bob AllAlone,
            // and waits up to 30 seconds for that.
            bob.Log.WaitFor("CallTerminated:AllAlone", timeoutMs: 30000);
            Assert.True(DateTime.UtcNow - start >= TimeSpan.FromSeconds(15));
        }
    }
}
