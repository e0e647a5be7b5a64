namespace Microsoft.Consulting.Phone.Common.Services
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Keeps the names of the pending asynchronous calls and raises AllCallsCompleted when the last
    /// of them is removed. A name added twice is pending once.
    /// </summary>
    public class AsyncCallSynchronizer
    {
        private readonly HashSet<string> pendingCalls = new HashSet<string>();

        public event EventHandler AllCallsCompleted;

        public void AddCall(string name)
        {
            lock (this.pendingCalls)
            {
                this.pendingCalls.Add(name);
            }
        }

        public void RemoveCall(string name)
        {
            bool allCompleted;
            lock (this.pendingCalls)
            {
                allCompleted = this.pendingCalls.Remove(name) && this.pendingCalls.Count == 0;
            }

            if (allCompleted && this.AllCallsCompleted != null)
            {
                this.AllCallsCompleted(this, EventArgs.Empty);
            }
        }
    }
}
