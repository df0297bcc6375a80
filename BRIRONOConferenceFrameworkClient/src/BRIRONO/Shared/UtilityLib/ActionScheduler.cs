using System;
using System.Threading;

namespace BRIRONO.Shared.UtilityLib
{
    /// <summary>
    /// Runs actions later on a thread-pool thread.
    /// </summary>
    public static class ActionScheduler
    {
        public static ScheduledAction DoOnce(Action action, TimeSpan delay)
        {
            return new ScheduledAction(action, delay);
        }

        /// <summary>
        /// An action waiting to run; EndJob stops it from running if it has not started yet.
        /// </summary>
        public sealed class ScheduledAction : IDisposable
        {
            private readonly Timer _timer;

            internal ScheduledAction(Action action, TimeSpan delay)
            {
                _timer = new Timer(_ => action(), null, delay, Timeout.InfiniteTimeSpan);
            }

            public void EndJob()
            {
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
            }

            public void Dispose()
            {
                _timer.Dispose();
            }
        }
    }
}
