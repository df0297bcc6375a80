namespace BRIRONO.Conference.Framework.ClientCommLib
{
    using System;
    using System.Threading;

    /// <summary>
    /// Runs actions on the synchronization context that was current when the helper was created
    /// </summary>
    public class SynchronizationHelper
    {
        /// <summary>
        /// Captured in the constructor; on a thread with no synchronization context, the default
        /// one (Send runs the action at once, Post on the thread pool).
        /// </summary>
        private SynchronizationContext SynchronizationContext { get; }

        public SynchronizationHelper()
        {
            SynchronizationContext = SynchronizationContext.Current ?? new SynchronizationContext();
        }

        public void Invoke( Action action )
        {
            // Send blocks the caller until the action has run on the captured context.
            SynchronizationContext.Send( (_) => action.Invoke(), null );
        }

        public void InvokeAsync( Action action )
        {
            // Post queues the action and returns without waiting.
            SynchronizationContext.Post( (_) => action.Invoke(), null );
        }
    }
}
