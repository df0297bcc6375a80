/*
 * Test doubles for the GUI side. PumpContext plays the UI thread: one background thread drains a
 * queue of actions, in order, with itself set as the current SynchronizationContext. RecordingGui
 * implements IBrironoCFGui by storing what the setters receive and appending an event string for
 * each callback. Callbacks can arrive from any thread, so the event list is locked and pulsed,
 * which lets WaitFor block until an expected event shows up.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BRIRONO.Conference.Framework.ClientCommLib;

namespace BRIRONO.Tests
{
    /// <summary>
    /// A single UI-like thread: posted actions run on it in order; Send from another thread waits.
    /// </summary>
    internal sealed class PumpContext : SynchronizationContext
    {
        /// <summary>
        /// The queue is first in, first out. GetConsumingEnumerable blocks while it is empty and
        /// never ends, because CompleteAdding is never called. IsBackground lets the process exit
        /// anyway.
        /// </summary>
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private readonly Thread _thread;

        public PumpContext()
        {
            _thread = new Thread(() =>
            {
                // Code on this thread that captures SynchronizationContext.Current, such as a
                // helper made through NewHelper, then posts back into this queue.
                SetSynchronizationContext(this);
                foreach (var a in _queue.GetConsumingEnumerable())
                {
                    try { a(); }
                    catch (Exception) { }   // A failing handler must not stop the pump: the test times out instead
                }
            }) { IsBackground = true };
            _thread.Start();
        }

        /// <summary>
        /// Post returns at once. The queue keeps posted actions in the order they were added.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state) => _queue.Add(() => d(state));

        public override void Send(SendOrPostCallback d, object state)
        {
            // On the pump thread, queueing and then waiting would deadlock, because that same
            // thread would have to run the action, so the action runs inline instead.
            if (Thread.CurrentThread == _thread)
            {
                d(state);
                return;
            }
            Exception err = null;
            using (var done = new ManualResetEventSlim())
            {
                // The exception is caught inside the queued action, so the pump's own catch never
                // sees it, and it is rethrown to the caller. The finally block sets done even when
                // the action fails, so the caller cannot hang.
                _queue.Add(() => { try { d(state); } catch (Exception e) { err = e; } finally { done.Set(); } });
                done.Wait();
            }
            if (err != null)
                throw err;
        }

        public T Run<T>(Func<T> f)
        {
            T r = default(T);
            // Send blocks until f has run on the pump thread, so r is already assigned when it is
            // returned.
            Send(_ => r = f(), null);
            return r;
        }

        public void Run(Action a) => Send(_ => a(), null);

        /// <summary>
        /// A SynchronizationHelper made on this context's thread, as the program makes it on the UI thread.
        /// </summary>
        public SynchronizationHelper NewHelper() => Run(() => new SynchronizationHelper());
    }

    /// <summary>
    /// Stands in for the WPF view model: records what BrironoCFApi tells the GUI.
    /// </summary>
    internal sealed class RecordingGui : IBrironoCFGui
    {
        private readonly List<string> _events = new List<string>();

        /// <summary>
        /// Nullable, so a test can tell a value that was never set from false or 0.
        /// </summary>
        public bool? PreviewState, MicMuted;
        public int? SpeakerPercent;
        public EndpointInfo Ready;
        public UserListResponseParams UserList;
        public Message IncomingCall;

        /// <summary>
        /// The lock serializes callers on different threads. PulseAll wakes every WaitFor blocked
        /// on the same monitor so it rescans the list.
        /// </summary>
        public void Record(string e)
        {
            lock (_events)
            {
                _events.Add(e);
                Monitor.PulseAll(_events);
            }
        }

        /// <summary>
        /// Returns a copy, so callers can enumerate it without holding the lock.
        /// </summary>
        public string[] Events { get { lock (_events) return _events.ToArray(); } }

        /// <summary>
        /// Waits until count events starting with prefix are recorded and returns the last of them;
        /// fails the test after the timeout.
        /// </summary>
        public string WaitFor(string prefix, int count = 1, int timeoutMs = 10000)
        {
            // A fixed deadline means repeated wake-ups never extend the total wait beyond
            // timeoutMs.
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (_events)
            {
                while (true)
                {
                    // Rescans the whole list on every wake. With count 2, the second matching
                    // event, hits[1], is returned.
                    var hits = _events.Where(e => e.StartsWith(prefix)).ToList();
                    if (hits.Count >= count)
                        return hits[count - 1];
                    var left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        throw new TimeoutException("No '" + prefix + "' x" + count + " in: " + string.Join(" | ", _events));
                    // Monitor.Wait releases the lock, which lets Record add events. It returns on
                    // a pulse or when the time left runs out, and the loop then checks again.
                    Monitor.Wait(_events, left);
                }
            }
        }

        public IntPtr RenderSurfaceHandle => IntPtr.Zero;
        /// <summary>
        /// A fixed 120 by 100 limit, given in pixels by the two flags below.
        /// </summary>
        public double PreviewMaxWidth => 120;
        public double PreviewMaxHeight => 100;
        public bool PreviewMaxWidthIsPx => true;
        public bool PreviewMaxHeightIsPx => true;
        public bool PreviewGuiState { set { PreviewState = value; } }
        /// <summary>
        /// The screen-share state is discarded, so tests read it back through the api instead.
        /// </summary>
        public bool ScreenShareGuiState { set { } }
        public int SpeakerGuiPercent { set { SpeakerPercent = value; } }
        public bool MicMuteGuiState { set { MicMuted = value; } }
        public string NoVidSvgPath => null;
        public AgoraAPI.VideoProfileType AgoraVideoProfile => AgoraAPI.VideoProfileType.VIDEO_PROFILE_360P;
        public bool SwapVideoProfileWH => false;
        /// <summary>
        /// Revision comes from SVNINFO.RevisionNumber.
        /// </summary>
        public ClientInfo ClientInfo { get; } = new ClientInfo { Revision = SVNINFO.RevisionNumber, Type = ClientType.AppWindows };

        public void OnCallStarted() => Record("OnCallStarted");
        public void OnCallEnded(CallTerminateReasons reasons) => Record("OnCallEnded:" + reasons);
        /// <summary>
        /// Only the user count is recorded. The other figures are dropped.
        /// </summary>
        public void OnCallStats(int users, int callSec, int rxBytes, int txBytes) => Record("OnCallStats:" + users);
        public void OnUserJoined(int uid) => Record("OnUserJoined:" + uid);
        public void OnUpdateGui() => Record("OnUpdateGui");
        public void LogInfo(string m) => Record("LogInfo:" + m);
        public void LogWarn(string m) => Record("LogWarn:" + m);
        public void LogErr(string m) => Record("LogErr:" + m);
        public void NotifyMsg(string m) => Record("NotifyMsg:" + m);
        public void OnWebSocketOpen() => Record("OnWebSocketOpen");
        public void OnReady(EndpointInfo ei) { Ready = ei; Record("OnReady"); }
        public void OnWebSocketClose(int closeStatusCode) => Record("OnWebSocketClose:" + closeStatusCode);
        public void OnWebSocketError(string msg, Message origMsg, int? closeStatusCode) => Record("OnWebSocketError:" + msg);
        /// <summary>
        /// The message's JSON data is read as IncomingCallParams, and the remote display name
        /// becomes part of the event.
        /// </summary>
        public void OnIncomingCall(Message m) { IncomingCall = m; Record("OnIncomingCall:" + m.GetJsonDataObject<IncomingCallParams>().RemoteDisplayName); }
        public void OnIncomingCallStatus(bool connected) => Record("OnIncomingCallStatus:" + connected);
        public void UpdateUserList(UserListResponseParams ulp) { UserList = ulp; Record("UpdateUserList"); }
        /// <summary>
        /// The event shows the entry's name and whether it is on a call, separated by colons.
        /// </summary>
        public void UpdateUserListEntry(UserListEntry ule) { Record("UpdateUserListEntry:" + ule.Name + ":" + ule.IsOnCall); }
    }
}
