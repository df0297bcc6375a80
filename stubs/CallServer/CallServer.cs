// STAND-IN for the call server the client logs on to, which can't be had here. A small working
// replacement on websocket-sharp's server, bound to 127.0.0.1: logon (user or kiosk), endpoint
// registration, user lists, outgoing and incoming calls, call ends and InCallPing, speaking the
// library's own messages. Its data (company, users, groups) comes from a JSON file.
// Usage: mono CallServer.exe <port> <data.json> [ringTimeoutSeconds=30] [pingSeconds=5]
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using BRIRONO.Conference.Framework.ClientCommLib;
using Newtonsoft.Json;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace BRIRONO.Conference.Framework.CallServerStandIn
{
    internal class ServerData
    {
        public Company Company { get; set; }
        public List<string> Groups { get; set; } = new List<string>();
        public List<UserRecord> Users { get; set; } = new List<UserRecord>();

        internal class UserRecord
        {
            public string Email { get; set; }
            public string Password { get; set; }
            public string DisplayName { get; set; }
            public List<string> Groups { get; set; } = new List<string>();
        }
    }

    internal class CallServer
    {
        private readonly object _lock = new object();
        private readonly WebSocketServer _wss;
        private readonly Company _company;
        private readonly List<User> _users = new List<User>();
        private readonly List<Group> _groups = new List<Group>();
        private readonly List<Endpoint> _endpoints = new List<Endpoint>();
        private readonly Dictionary<long, Channel> _channels = new Dictionary<long, Channel>();
        private readonly TimeSpan _ringTimeout, _pingInterval;
        private Timer _pingTimer;
        private int _nextEndpointId = 1;
        private long _nextChannelId = DateTime.UtcNow.Ticks / 10000;

        private class Channel
        {
            public long Id;
            public string Key;
            public IncomingCallType Type;
            public bool Answered;
            public readonly List<Endpoint> Members = new List<Endpoint>();
            public readonly List<Endpoint> Offered = new List<Endpoint>();
            public Timer RingTimer;
        }

        /// <summary>
        /// One connected client; its socket events are handed to the server.
        /// </summary>
        private class Endpoint : WebSocketBehavior
        {
            public CallServer Server;
            public int Id;
            public EndpointNameType Type;
            public string Name, DisplayName;
            public User User;
            public bool Visible;
            public Channel Channel;

            protected override void OnOpen() => Server.LogOn(this, Context.QueryString);

            protected override void OnMessage(MessageEventArgs e)
            {
                if (e.IsText)
                    Server.Handle(this, JsonableObj.FromJson<Message>(e.Data));
            }

            protected override void OnClose(CloseEventArgs e) => Server.Disconnected(this);

            public void SendMsg(Message m) => TrySend(() => Send(m.ToJson()));

            public void SendPing() => TrySend(() => Send(new InCallPingBinaryMessage(Channel?.Id).ToBinary()));

            private void TrySend(Action send)
            {
                try { send(); }
                catch (InvalidOperationException) { }   // Closing or closed: its OnClose cleans up
            }

            public void Refuse(TerminateReason reason) => Context.WebSocket.CloseAsync((ushort)reason);
        }

        public CallServer(int port, string dataFile, TimeSpan ringTimeout, TimeSpan pingInterval)
        {
            var data = JsonConvert.DeserializeObject<ServerData>(File.ReadAllText(dataFile));
            _company = data.Company;
            _groups.AddRange(data.Groups.Select((name, i) => new Group { Id = i + 1, Name = name, Company = _company }));
            foreach (var rec in data.Users)
            {
                var user = new User { Id = _users.Count + 1, Company = _company, Email = rec.Email, DisplayName = rec.DisplayName };
                user.SetPass(rec.Password);
                foreach (var group in _groups.Where(g => rec.Groups.Contains(g.Name)))
                {
                    var membership = new UserGroupMembership { User = user, Group = group };
                    user.GroupMemberships.Add(membership);
                    group.UserMemberships.Add(membership);
                }
                _users.Add(user);
            }
            _ringTimeout = ringTimeout;
            _pingInterval = pingInterval;
            _wss = new WebSocketServer(IPAddress.Loopback, port);
            _wss.AddWebSocketService<Endpoint>("/ws", ep => ep.Server = this);
        }

        public void Start()
        {
            _wss.Start();
            _pingTimer = new Timer(_ => SendPings(), null, _pingInterval, _pingInterval);
        }

        public void Stop()
        {
            _pingTimer?.Dispose();
            _wss.Stop();
        }

        private static Message Request(MessageCommand command, MessageParameters p) =>
            new Message(command) { JsonDataObject = p };

        private static Message Response(MessageCommand command, MessageParameters p) =>
            new Message(command) { Direction = MessageDirection.Response, JsonDataObject = p };

        private static Message Failure(MessageCommand command, ErrorCodes code, MessageParameters p) =>
            new Message(command) { Direction = MessageDirection.Response, Success = false, ErrorCode = code, ErrorMessage = code.ToString(), JsonDataObject = p };

        private static Message Terminated(long callId, CallTerminateReasons reasons) =>
            Request(MessageCommand.CallTerminated, new CallTerminatedParams { CallId = callId, Reasons = reasons });

        private void LogOn(Endpoint ep, NameValueCollection query)
        {
            lock (_lock)
            {
                string kioskKey = query["c"];
                if (kioskKey != null)
                {
                    string kioskName = query["k"];
                    if (kioskKey != _company.KioskAuthKey || string.IsNullOrEmpty(kioskName))
                    {
                        ep.Refuse(TerminateReason.InvalidCredentials);
                        return;
                    }
                    ep.Type = EndpointNameType.Kiosk;
                    ep.Name = ep.DisplayName = kioskName;
                }
                else
                {
                    string name = query["u"], pass = query["p"];
                    if (string.IsNullOrEmpty(name) || pass == null)
                    {
                        ep.Refuse(TerminateReason.NoCredentials);
                        return;
                    }
                    User user = _users.FirstOrDefault(u => string.Equals(u.Email, name, StringComparison.OrdinalIgnoreCase));
                    if (user == null || !user.Auth(pass))
                    {
                        ep.Refuse(TerminateReason.InvalidCredentials);
                        return;
                    }
                    Endpoint old = _endpoints.FirstOrDefault(e => e.User == user);
                    if (old != null)
                    {
                        if (!string.Equals(query["f"], bool.TrueString, StringComparison.OrdinalIgnoreCase))
                        {
                            ep.Refuse(TerminateReason.UserEndpointLimit);
                            return;
                        }
                        old.SendMsg(Request(MessageCommand.KillConnection, new TerminateParams { Reason = TerminateReason.UserForcedLogin }));
                        RemoveEndpoint(old);
                    }
                    ep.Type = EndpointNameType.User;
                    ep.User = user;
                    ep.Name = user.Email;
                    ep.DisplayName = user.DisplayName;
                }
                ep.Id = _nextEndpointId++;
                _endpoints.Add(ep);
                ep.SendMsg(Request(MessageCommand.EndpointRegistered,
                    new EndpointRegisteredParams { Id = ep.Id, APIKey = _company.APIKey, DisplayName = ep.DisplayName }));
            }
        }

        private void Handle(Endpoint ep, Message m)
        {
            lock (_lock)
            {
                if (!_endpoints.Contains(ep))
                    return;
                switch (m.Command)
                {
                    case MessageCommand.SetEndpointVisible:
                        ep.Visible = m.GetJsonDataObject<SetEndpointVisibleParams>()?.Visible ?? false;
                        ep.SendMsg(Response(MessageCommand.SetEndpointVisible, new SetEndpointVisibleResponseParams { Success = true }));
                        SendUserLists();
                        break;
                    case MessageCommand.OutgoingCall:
                        Call(ep, m.GetJsonDataObject<OutgoingCallParams>());
                        break;
                    case MessageCommand.IncomingCall:
                        if (m.Direction == MessageDirection.Response)
                            Answer(ep, m.GetJsonDataObject<IncomingCallResponseParams>());
                        break;
                    case MessageCommand.CallTerminated:
                        var p = m.GetJsonDataObject<CallTerminatedParams>();
                        ep.SendMsg(Terminated(p.CallId, p.Reasons));
                        Leave(ep, p.CallId, p.Reasons);
                        break;
                }
            }
        }

        private void Disconnected(Endpoint ep)
        {
            lock (_lock)
            {
                if (_endpoints.Contains(ep))
                    RemoveEndpoint(ep);
            }
        }

        private void RemoveEndpoint(Endpoint ep)
        {
            _endpoints.Remove(ep);
            foreach (var ch in _channels.Values.Where(c => c.Members.Contains(ep) || c.Offered.Contains(ep)).ToList())
                Leave(ep, ch.Id, CallTerminateReasons.EndpointDisconnect);
            SendUserLists();
        }

        #region Calls

        private IEnumerable<Endpoint> Online(EndpointName target)
        {
            if (target.Type != EndpointNameType.Group)
                return _endpoints.Where(e => e.Type == target.Type && string.Equals(e.Name, target.Name, StringComparison.OrdinalIgnoreCase));
            return _endpoints.Where(e => e.User != null && e.User.GroupMemberships.Any(g => string.Equals(g.Group.Name, target.Name, StringComparison.OrdinalIgnoreCase)));
        }

        private void Call(Endpoint caller, OutgoingCallParams p)
        {
            var targets = (p?.Endpoints ?? new List<EndpointName>()).SelectMany(Online)
                .Where(e => e != caller && e.Visible).Distinct().ToList();
            if (targets.Count == 0)
            {
                caller.SendMsg(Failure(MessageCommand.OutgoingCall, ErrorCodes.NoEndpointsAvailable, null));
                return;
            }
            var ch = new Channel
            {
                Id = ++_nextChannelId,
                Key = Guid.NewGuid().ToString("N"),
                Type = targets.Count == 1 ? IncomingCallType.Normal : p.IsConference ? IncomingCallType.Conference : IncomingCallType.Queue
            };
            _channels.Add(ch.Id, ch);
            ch.Offered.AddRange(targets);
            caller.SendMsg(Response(MessageCommand.OutgoingCall,
                new OutgoingCallResponseParams { CallId = ch.Id, EncryptionKey = ch.Key, EncryptionMode = _company.CallEncryptionMode }));
            Join(caller, ch);
            foreach (var t in targets)
                t.SendMsg(Request(MessageCommand.IncomingCall,
                    new IncomingCallParams { ChannelId = ch.Id, CallType = ch.Type, RemoteDisplayName = caller.DisplayName }));
            ch.RingTimer = new Timer(_ => RingTimeout(ch), null, _ringTimeout, Timeout.InfiniteTimeSpan);
        }

        private void Answer(Endpoint ep, IncomingCallResponseParams p)
        {
            _channels.TryGetValue(p.ChannelId, out Channel ch);
            if (ch == null || !ch.Offered.Remove(ep))
            {
                if (p.Accept)
                    ep.SendMsg(Failure(MessageCommand.IncomingCall, ErrorCodes.CallAnswered, new IncomingCallResponseParams { ChannelId = p.ChannelId }));
                return;
            }
            if (!p.Accept)
            {
                ep.SendMsg(Response(MessageCommand.IncomingCall, new IncomingCallResponseParams { Accept = false, ChannelId = ch.Id }));
                if (!ch.Answered && ch.Offered.Count == 0)
                    End(ch, CallTerminateReasons.Rejected);
                return;
            }
            ch.Answered = true;
            ep.SendMsg(Response(MessageCommand.IncomingCall,
                new IncomingCallResponseParams { Accept = true, ChannelId = ch.Id, EncryptionKey = ch.Key, EncryptionMode = _company.CallEncryptionMode }));
            Join(ep, ch);
            if (ch.Type != IncomingCallType.Conference)
            {
                foreach (var other in ch.Offered)
                    other.SendMsg(Failure(MessageCommand.IncomingCall, ErrorCodes.CallAnswered, new IncomingCallResponseParams { ChannelId = ch.Id }));
                ch.Offered.Clear();
            }
        }

        private void Join(Endpoint ep, Channel ch)
        {
            ch.Members.Add(ep);
            ep.Channel = ch;
            SendEntryUpdate(ep);
        }

        /// <summary>
        /// ep leaves the channel, or its offer; a channel left with one party, or with nobody to
        /// answer, ends.
        /// </summary>
        private void Leave(Endpoint ep, long callId, CallTerminateReasons reasons)
        {
            if (!_channels.TryGetValue(callId, out Channel ch))
                return;
            ch.Offered.Remove(ep);
            if (ch.Members.Remove(ep))
            {
                ep.Channel = null;
                SendEntryUpdate(ep);
            }
            if (ch.Members.Count == 0 || (ch.Answered && ch.Members.Count == 1))
                End(ch, CallTerminateReasons.AllAlone);
            else if (!ch.Answered && ch.Offered.Count == 0)
                End(ch, reasons);
        }

        private void End(Channel ch, CallTerminateReasons reasons)
        {
            ch.RingTimer?.Dispose();
            _channels.Remove(ch.Id);
            foreach (var ep in ch.Members.Concat(ch.Offered).ToList())
            {
                ep.SendMsg(Terminated(ch.Id, reasons));
                if (ep.Channel == ch)
                {
                    ep.Channel = null;
                    SendEntryUpdate(ep);
                }
            }
            ch.Members.Clear();
            ch.Offered.Clear();
        }

        private void RingTimeout(Channel ch)
        {
            lock (_lock)
            {
                if (!_channels.ContainsKey(ch.Id))
                    return;
                if (!ch.Answered)
                {
                    End(ch, CallTerminateReasons.RingTimeout);
                    return;
                }
                foreach (var ep in ch.Offered)
                    ep.SendMsg(Terminated(ch.Id, CallTerminateReasons.RingTimeout));
                ch.Offered.Clear();
            }
        }

        #endregion

        #region User lists and pings

        private static UserListEntry Entry(Endpoint e) => new UserListEntry
        {
            Type = e.Type, Name = e.Name, DisplayName = e.DisplayName, EndpointId = e.Id, IsOnCall = e.Channel != null
        };

        private UserListResponseParams UserList(Endpoint viewer)
        {
            var list = new UserListResponseParams();
            foreach (var e in _endpoints.Where(x => x != viewer && x.Visible))
                (e.Type == EndpointNameType.Kiosk ? list.Kiosks : list.Users).Add(Entry(e));
            foreach (var g in _groups)
                list.Groups.Add(new UserListEntry
                {
                    Type = EndpointNameType.Group, Name = g.Name, DisplayName = g.Name,
                    GroupMembers = Online(new EndpointName { Type = EndpointNameType.Group, Name = g.Name })
                        .Where(x => x != viewer && x.Visible).Select(Entry).ToList()
                });
            return list;
        }

        private void SendUserLists()
        {
            foreach (var ep in _endpoints.Where(e => e.Visible))
                ep.SendMsg(Request(MessageCommand.GetUserList, UserList(ep)));
        }

        private void SendEntryUpdate(Endpoint changed)
        {
            foreach (var ep in _endpoints.Where(e => e.Visible && e != changed))
                ep.SendMsg(Request(MessageCommand.UpdateUserListEntry, Entry(changed)));
        }

        private void SendPings()
        {
            lock (_lock)
            {
                foreach (var ep in _endpoints)
                    ep.SendPing();
            }
        }

        #endregion
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 2 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("Usage: CallServer.exe <port> <data.json> [ringTimeoutSeconds=30] [pingSeconds=5]");
                return 2;
            }
            int ring = args.Length > 2 ? int.Parse(args[2]) : 30;
            int ping = args.Length > 3 ? int.Parse(args[3]) : 5;
            var server = new CallServer(port, args[1], TimeSpan.FromSeconds(ring), TimeSpan.FromSeconds(ping));
            server.Start();
            Console.WriteLine("Call server stand-in on ws://127.0.0.1:" + port + "/ws");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
