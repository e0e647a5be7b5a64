// Stand-in for the phone's Microsoft.Phone.Scheduler API.
namespace Microsoft.Phone.Scheduler
{
    using System;

    public abstract class ScheduledTaskAgent : BackgroundAgent
    {
        /// <summary>
        /// The phone's call when the scheduled task is due.
        /// </summary>
        public void Invoke(ScheduledTask task)
        {
            this.OnInvoke(task);
        }

        protected abstract void OnInvoke(ScheduledTask task);
    }

    public class ScheduledTask
    {
        public DateTime LastScheduledTime { get; set; }
    }
}
