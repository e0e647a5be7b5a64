namespace Microsoft.Consulting.Phone.LastFm.Common.Commands
{
    using System;
    using Microsoft.Consulting.Phone.LastFm.Model;
    using Microsoft.Consulting.Phone.LastFm.Services;
    using Microsoft.Consulting.Phone.LastFm.Services.Model;

    /// <summary>
    /// Sends one scrobble and raises CommandCompleted when the service accepts it, CommandFailed
    /// otherwise.
    /// </summary>
    public class SendScrobbleCommand : IDisposable
    {
        private readonly LastFmService service = new LastFmService();

        public event EventHandler CommandCompleted;

        public event EventHandler CommandFailed;

        /// <summary>
        /// The timestamp sent is when the track started: now less its duration.
        /// </summary>
        public void Scrobble(Track track, double durationInSeconds, string sessionKey)
        {
            this.service.TrackScrobbleResponseReceived += (s, e) =>
                {
                    EventHandler handler = e.Response.IsStatusOK ? this.CommandCompleted : this.CommandFailed;
                    if (handler != null)
                    {
                        handler(this, EventArgs.Empty);
                    }
                };
            this.service.TrackScrobble(new TrackScrobbleRequest(sessionKey, track, durationInSeconds, DateTimeOffset.UtcNow.AddSeconds(-durationInSeconds)));
        }

        /// <summary>
        /// No event is raised after this.
        /// </summary>
        public void Dispose()
        {
            this.CommandCompleted = null;
            this.CommandFailed = null;
        }
    }
}
