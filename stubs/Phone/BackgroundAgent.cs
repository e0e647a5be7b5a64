// Stand-in for the phone's API: the base of both agents. The phone, here the example, delivers a
// call to a fresh agent and waits for its NotifyComplete, which may come from another thread.
namespace Microsoft.Phone
{
    using System;
    using System.Threading;

    public abstract class BackgroundAgent
    {
        private readonly ManualResetEventSlim completed = new ManualResetEventSlim();

        /// <summary>
        /// Waits until the agent calls NotifyComplete; false when it has not within the timeout.
        /// </summary>
        public bool WaitForCompletion(TimeSpan timeout)
        {
            return this.completed.Wait(timeout);
        }

        protected virtual void OnCancel()
        {
        }

        protected void NotifyComplete()
        {
            this.completed.Set();
        }
    }
}
