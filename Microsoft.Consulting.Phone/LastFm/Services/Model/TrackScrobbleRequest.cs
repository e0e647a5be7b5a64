/*
 * Builds the signed track.scrobble call from a track, its length and its start time.
 */
namespace Microsoft.Consulting.Phone.LastFm.Services.Model
{
    using System;
    using System.Globalization;
    using Microsoft.Consulting.Phone.LastFm.Model;

    public class TrackScrobbleRequest : LastFmRequest
    {
        /// <param name="started">When the track started playing.</param>
        public TrackScrobbleRequest(string sessionKey, Track track, double durationInSeconds, DateTimeOffset started)
            : base("track.scrobble", sessionKey)
        {
            this.Parameters["artist"] = track.Artist.Name;
            this.Parameters["track"] = track.Title;
            this.Parameters["album"] = track.Album.Name;
            // The cast drops the fraction: 245.9 s is sent as 245.
            this.Parameters["duration"] = ((int)durationInSeconds).ToString(CultureInfo.InvariantCulture);
            // Seconds since 1970 in UTC, whatever the offset of started.
            this.Parameters["timestamp"] = started.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        }
    }
}
