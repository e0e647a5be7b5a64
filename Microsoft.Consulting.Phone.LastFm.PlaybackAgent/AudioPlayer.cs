/*
 * Runs as the phone's background audio agent for a Last.fm-style radio station. It keeps a static
 * queue of station tracks, plays them one at a time on BackgroundAudioPlayer, and refills the
 * queue from the web service when it runs low. Finished or skipped tracks may be scrobbled
 * according to play-time rules. Tile images and player context are written to the hub's
 * now-playing and history lists. Play, SkipNext and TrackEnded register named pending calls with
 * an AsyncCallSynchronizer and leave NotifyComplete to that synchroniser's AllCallsCompleted event
 * or to GetNextTrack; every other event notifies completion at once.
 */
namespace Microsoft.Consulting.Phone.LastFm.PlaybackAgent
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.IO.IsolatedStorage;
    using System.Text;
    using Microsoft.Consulting.Phone.Common.Services;
    using Microsoft.Consulting.Phone.LastFm.Model;
    using Microsoft.Consulting.Phone.LastFm.Services;
    using Microsoft.Consulting.Phone.LastFm.Services.Events;
    using Microsoft.Consulting.Phone.LastFm.Services.Model;
    using Microsoft.Devices;
    using Microsoft.Phone.BackgroundAudio;
    using LastFmApp = Common.LastFmApplication;

    public class AudioPlayer : AudioPlayerAgent
    {
        #region Fields

        /// <summary>
        /// Static, so it is shared by every AudioPlayer instance in the process. GetNextTrack
        /// dequeues from it, and UpdatePlaylist's response handler appends to it, or clears it when
        /// the station title changes.
        /// </summary>
        private static readonly Queue<Track> Playlist = new Queue<Track>();

        /// <summary>
        /// Set when GetNextTrack dequeues a track and when a Playing event arrives for a track that
        /// converts to a different one. Scrobbling uses it. UpdatePlaylist treats null as "nothing
        /// started yet" and starts playback as soon as tracks arrive.
        /// </summary>
        private static Track currentTrack;

        /// <summary>
        /// Lower-cased title of the station whose tracks are queued, or empty before the first
        /// successful fetch. It goes into each AudioTrack tag as the second '|' field. It is also
        /// the prefix of the "_image" and "_uri" cache keys.
        /// </summary>
        private static string radioTitle = string.Empty;

        /// <summary>
        /// Holds the named calls ("GetNextTrack", "RecordLastPlayedTrackDetails") that an event
        /// handler has started but not finished.
        /// </summary>
        private readonly AsyncCallSynchronizer callSynchroniser = new AsyncCallSynchronizer();

        /// <summary>
        /// Guards the read-then-start sequence on currentTrack in OnPlayStateChanged and in the
        /// playlist response handler.
        /// </summary>
        private volatile object currentTrackLock = new object();

        #endregion

        #region Constructors and Destructors

        public AudioPlayer()
        {
            // Once the synchroniser reports that every registered call has finished, the agent
            // tells the system it is done with the current event.
            this.callSynchroniser.AllCallsCompleted +=
                (s, e) => { this.WrappedNotifyComplete(); };
        }

        #endregion

        #region Public Methods

        protected override void OnPlayStateChanged(BackgroundAudioPlayer player, AudioTrack track, PlayState playState)
        {
            switch (playState)
            {
                case PlayState.Playing:
                    // Only tracks with an artist are converted, so currentTrack always refers to
                    // the real track that started playing.
                    lock (this.currentTrackLock)
                    {
                        if (track.Artist != null)
                        {
                            Track nextTrack = track.ToLastFmTrack();
                            if (nextTrack != null && currentTrack != nextTrack)
                            {
                                currentTrack = nextTrack;
                            }
                        }
                    }

                    break;

                // Both calls are registered before recording starts, so the synchroniser cannot
                // report completion between the scrobble finishing and the next-track fetch
                // starting. Recording with getNextTrack true then goes on to GetNextTrack.
                case PlayState.TrackEnded:
                    this.callSynchroniser.AddCall("RecordLastPlayedTrackDetails");
                    this.callSynchroniser.AddCall("GetNextTrack");
                    // Position is passed as both duration and time played, so an ended track
                    // counts as played in full. For example, position 200 gives 200 of 200
                    // seconds, which meets the half-duration rule once the 30-second minimum is
                    // passed.
                    this.RecordLastPlayedTrackDetails(currentTrack, player.Position.TotalSeconds, player.Position.TotalSeconds, true);

                    break;
                // Plays at full volume as soon as a track set by SetPlayerTrack is ready.
                case PlayState.TrackReady:
                    {
                        player.Volume = 1;
                        player.Play();
                        break;
                    }
                // Prefers the in-memory station title. If it is empty, which can happen after the
                // static fields start fresh, the title is taken from the tag of a track that has
                // controls enabled.
                case PlayState.Shutdown:
                    {
                        string title = radioTitle;
                        if (String.IsNullOrWhiteSpace(title) && track != null && track.PlayerControls != EnabledPlayerControls.None)
                        {
                            // SetPlayerTrack builds tags as "loved|station|link|similar", so
                            // element 1 is the station. For example, "True|rock tag radio|u|A^B"
                            // yields "rock tag radio".
                            title = track.Tag.Split('|')[1];
                        }

                        this.SetMediaHistory(title);
                    }

                    break;
                case PlayState.BufferingStarted:
                case PlayState.BufferingStopped:
                    break;
            }

            // TrackEnded is left out because its completion comes from the pending calls
            // registered above.
            if (playState != PlayState.TrackEnded)
            {
                this.WrappedNotifyComplete();
            }
        }

        /// <summary>
        /// Play and SkipNext start asynchronous work and complete later through the synchroniser or
        /// GetNextTrack. Stop, and any action not handled here, complete before this method
        /// returns.
        /// </summary>
        protected override void OnUserAction(BackgroundAudioPlayer player, AudioTrack track, UserAction action, object param)
        {
            try
            {
                switch (action)
                {
                    // A single pending call is registered. GetNextTrack either starts a queued
                    // track and notifies directly, or starts a fetch whose handler closes the
                    // call.
                    case UserAction.Play:
                        this.callSynchroniser.AddCall("GetNextTrack");
                        this.GetNextTrack();
                        break;

                    case UserAction.SkipNext:
                        // Records the skipped track using its real duration and the current
                        // position. Recording ends by calling GetNextTrack, which loads and plays
                        // the next queued track.
                        this.callSynchroniser.AddCall("RecordLastPlayedTrackDetails");
                        this.callSynchroniser.AddCall("GetNextTrack");
                        try
                        {
                            this.RecordLastPlayedTrackDetails(currentTrack, track.Duration.TotalSeconds, player.Position.TotalSeconds, true);
                        }
                        catch (UnauthorizedAccessException)
                        {
                            // If recording throws, its handlers never run, so its pending call is
                            // closed here.
                            this.callSynchroniser.RemoveCall("RecordLastPlayedTrackDetails");
                        }

                        try
                        {
                            // Failures while stopping are ignored, because the next track is
                            // loaded by the pending call regardless.
                            player.Stop();
                        }
                        catch (UnauthorizedAccessException)
                        {
                        }
                        catch (InvalidOperationException)
                        {
                        }

                        break;

                    case UserAction.Stop:
                        try
                        {
                            this.callSynchroniser.AddCall("RecordLastPlayedTrackDetails");
                            // Records with getNextTrack false, so stopping never queues another
                            // track.
                            this.RecordLastPlayedTrackDetails(currentTrack, track.Duration.TotalSeconds, player.Position.TotalSeconds, false);
                            player.Stop();
                        }
                        catch (UnauthorizedAccessException)
                        {
                        }
                        catch (InvalidOperationException)
                        {
                        }

                        break;
                }
            }
            catch (Exception)
            {
                // The pending calls of Play and SkipNext will not finish after an error, so the
                // agent completes here.
                if (action == UserAction.SkipNext || action == UserAction.Play)
                {
                    this.WrappedNotifyComplete();
                }
            }

            // Inform the system that the requested action is complete(except for Play and SkipNext, which complete once the pending calls are done)
            if (action != UserAction.SkipNext && action != UserAction.Play)
            {
                this.WrappedNotifyComplete();
            }
        }

        /// <summary>
        /// Completes for both fatal and non-fatal errors without any recovery.
        /// </summary>
        protected override void OnError(BackgroundAudioPlayer player, AudioTrack track, Exception error, bool isFatal)
        {
            // Inform the system that the requested action is complete
            this.WrappedNotifyComplete();
        }

        /// <summary>
        /// Does nothing; pending web calls are left to finish or be dropped on their own.
        /// </summary>
        protected override void OnCancel()
        {
        }

        #endregion

        #region Methods

        /// <summary>
        /// Fetches more tracks for the saved station. The request is sent only after the response
        /// handler is attached, so the reply cannot be missed. Each call uses a fresh service
        /// object, so only one handler is attached to it.
        /// </summary>
        private void UpdatePlaylist()
        {
            LastFmService lfWebService = new LastFmService();

            // The agent can run without the foreground app, so a missing session is restored from
            // the cache before its key is used.
            if (LastFmApp.UserSession.Session == null)
            {
                LastFmApp.UserSession = Common.Cache.CacheManager.GetValue<Common.UserSession>("Session");
            }

            string radioUri = string.Empty;
            if (IsolatedStorageSettings.ApplicationSettings.Contains("RadioTitle"))
            {
                // The value stored under "RadioTitle" is sent to the request as the station to
                // fetch.
                radioUri = IsolatedStorageSettings.ApplicationSettings["RadioTitle"].ToString();
            }

            var request = new RadioGetPlaylistRequest(LastFmApp.UserSession.Session.Key, radioUri);
            lfWebService.RadioGetPlaylistResponseReceived += (sender, e) =>
                                                                 {
                                                                     if (e.Response.IsStatusOK)
                                                                     {
                                                                         // A different title means the station changed, so
                                                                         // leftover tracks from the old station are dropped
                                                                         // before the new ones are appended.
                                                                         if (String.Compare(radioTitle, e.Response.Playlist.Title, StringComparison.OrdinalIgnoreCase) != 0)
                                                                         {
                                                                             radioTitle =
                                                                                 e.Response.Playlist.Title
                                                                                  .ToLower(CultureInfo.CurrentUICulture);
                                                                             Playlist.Clear();
                                                                         }

                                                                         if (e.Response.Playlist.Tracks.Count > 0)
                                                                         {
                                                                             foreach (var track in e.Response.Playlist.Tracks)
                                                                             {
                                                                                 Playlist.Enqueue(track);
                                                                             }
                                                                         }
                                                                         else if (Playlist.Count == 0)
                                                                         {
                                                                             IsolatedStorageSettings.ApplicationSettings.Add("EndOfStationReached", true);
                                                                             try
                                                                             {
                                                                                 BackgroundAudioPlayer.Instance.Stop();
                                                                                 BackgroundAudioPlayer.Instance.Track = null;
                                                                             }
                                                                             catch (InvalidOperationException)
                                                                             {
                                                                             }

                                                                             this.callSynchroniser.RemoveCall("GetNextTrack");
                                                                         }
                                                                     }

                                                                     lock (this.currentTrackLock)
                                                                     {
                                                                         // When nothing has started playing yet, the new
                                                                         // entries are used immediately. Otherwise this fetch
                                                                         // only refilled the queue, or failed, and the pending
                                                                         // call is closed.
                                                                         if (currentTrack == null && Playlist.Count > 0)
                                                                         {
                                                                             // Traced example: on the first Play the queue is
                                                                             // empty, so GetNextTrack dequeues nothing and
                                                                             // fetches. Five tracks arrive, currentTrack is null,
                                                                             // so GetNextTrack now plays one. Four remain, which
                                                                             // is at least three, so it notifies directly. Had
                                                                             // only two arrived, one would remain and another
                                                                             // fetch would follow. That fetch's handler would
                                                                             // find currentTrack set and close the call instead.
                                                                             this.GetNextTrack();
                                                                         }
                                                                         else
                                                                         {
                                                                             this.callSynchroniser.RemoveCall("GetNextTrack");
                                                                         }
                                                                     }
                                                                 };

            lfWebService.RadioGetPlaylist(request);
        }

        /// <summary>
        /// Starts the next queued track if there is one. It then decides how the event ends: with
        /// fewer than three tracks left it fetches ahead, so the next skip does not wait on the
        /// network. Otherwise it notifies completion itself.
        /// </summary>
        private void GetNextTrack()
        {
            if (Playlist.Count > 0)
            {
                currentTrack = Playlist.Dequeue();
                this.SetPlayerTrack(currentTrack);
            }

            if (Playlist.Count < 3)
            {
                this.UpdatePlaylist();
            }
            else
            {
                this.WrappedNotifyComplete();
            }
        }

        /// <summary>
        /// Replaces whatever the player holds with the given track and starts it. The track's Url,
        /// Title, Artist and Album must be set; ImageUrl may be blank.
        /// </summary>
        private void SetPlayerTrack(Track track)
        {
            try
            {
                // Any failure while stopping is ignored, so a player that is not playing does not
                // block loading the new track.
                BackgroundAudioPlayer.Instance.Stop();
            }
            catch
            {
            }

            BackgroundAudioPlayer.Instance.Track = null;

            var sb = new StringBuilder();
            // Similar artists are joined with '^'. The trailing separator is trimmed below, so
            // ["A", "B"] becomes "A^B", and an empty list becomes an empty field.
            foreach (string sim in track.SimilarArtists)
            {
                sb.Append(sim);
                sb.Append("^");
            }

            // Only SkipNext is enabled on the system controls. The tag packs the loved flag,
            // station title, link and similar artists, separated by '|', for readers of the track.
            BackgroundAudioPlayer.Instance.Track = new AudioTrack(
                                                       new Uri(track.Url),
                                                       track.Title,
                                                       track.Artist.Name,
                                                       track.Album.Name,
                                                       String.IsNullOrWhiteSpace(track.ImageUrl)
                                                           ? null
                                                           : new Uri(track.ImageUrl),
                                                       track.IsLoved.ToString(CultureInfo.InvariantCulture) + "|" + radioTitle + "|" +
                                                       track.LinkUri + "|" + sb.ToString().TrimEnd('^'),
                                                       EnabledPlayerControls.SkipNext);
            try
            {
                BackgroundAudioPlayer.Instance.Play();
            }
            catch (UnauthorizedAccessException)
            {
            }

            // Updates the hub's now-playing entry even when Play was refused.
            this.SetNowPlaying(track);
        }

        /// <summary>
        /// Publishes the station as the hub's now-playing item, with an image chosen by station
        /// type and cache contents.
        /// </summary>
        private void SetNowPlaying(Track track)
        {
            var nowPlaying = new MediaHistoryItem { Title = radioTitle };

            // The image streams are opened inside the using block for the store. MediaHistory reads
            // them when the item is set, and they are closed after that.
            using (IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // Tag stations share one fixed tile. Other stations use a cached local image path
                // if one is stored under "<title>_image", and fall back to the default tile
                // otherwise.
                if (radioTitle.EndsWith("tag radio", StringComparison.CurrentCultureIgnoreCase))
                {
                    nowPlaying.ImageStream = isoStore.OpenFile("TagNowPlayingTile.jpg", FileMode.Open, FileAccess.Read);
                }
                else
                {
                    string local = Common.Cache.CacheManager.GetValue<string>(radioTitle + "_image");
                    if (!string.IsNullOrWhiteSpace(local))
                    {
                        nowPlaying.ImageStream = isoStore.OpenFile(local, FileMode.Open, FileAccess.Read);
                    }
                    else
                    {
                        nowPlaying.ImageStream = isoStore.OpenFile("NowPlayingTile.jpg", FileMode.Open, FileAccess.Read);
                    }
                }
            }

            string url = Common.Cache.CacheManager.GetValue<string>(radioTitle + "_uri");
            // The cached URL may be null when nothing is stored under "<title>_uri"; it is added
            // regardless.
            nowPlaying.PlayerContext.Add("NowPlaying", radioTitle);
            nowPlaying.PlayerContext.Add("radioUrl", url);
            try
            {
                MediaHistory.Instance.NowPlaying = nowPlaying;
            }
            catch (Exception)
            {
            }

            // Every branch above opened a stream, so one is always present to close after the item
            // is set.
            nowPlaying.ImageStream.Dispose();
        }

        /// <summary>
        /// Adds the station to the hub's history list when it closes. Blank titles are skipped, and
        /// the entry is written only when a station URL is cached. That URL, with the "deepLink"
        /// launch marker, lets the entry reopen the station.
        /// </summary>
        private void SetMediaHistory(string title)
        {
            if (string.IsNullOrWhiteSpace(title))
            {
                return;
            }

            var recentPlay = new MediaHistoryItem { Title = title };

            using (IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication())
            {
                string local = Common.Cache.CacheManager.GetValue<string>(title + "_image");
                if (!string.IsNullOrWhiteSpace(local))
                {
                    recentPlay.ImageStream = isoStore.OpenFile(local, FileMode.Open, FileAccess.Read);
                }
                else
                {
                    // Without a cached image the generic history tile is used. Either way the
                    // opened stream is closed below, whether or not an entry was written.
                    recentPlay.ImageStream = isoStore.OpenFile("RecentTile.jpg", FileMode.Open, FileAccess.Read);
                }
            }

            string url = Common.Cache.CacheManager.GetValue<string>(title + "_uri");

            if (!string.IsNullOrWhiteSpace(url))
            {
                recentPlay.PlayerContext.Add("NowPlaying", title);
                recentPlay.PlayerContext.Add("name", title);
                recentPlay.PlayerContext.Add("radioUrl", url);
                recentPlay.PlayerContext.Add("launchfrom", "deepLink");
                try
                {
                    MediaHistory.Instance.WriteRecentPlay(recentPlay);
                }
                catch (Exception)
                {
                }
            }

            recentPlay.ImageStream.Dispose();
        }

        /// <summary>
        /// Decides whether a played track is scrobbled and closes the
        /// "RecordLastPlayedTrackDetails" pending call exactly once on every path. On the scrobble
        /// path the command's handlers close it asynchronously; on every other path it is closed
        /// before returning.
        /// </summary>
        private void RecordLastPlayedTrackDetails(Track track, double durationInSeconds, double secondsPlayed, bool getNextTrack)
        {
            // No track, or zero seconds played, skips straight to closing the call at the bottom.
            if (track != null && secondsPlayed > 0)
            {
                string trackDetails = string.Format("Title - {0}, Artist - {1}, Album - {2}, Duration - {3}, Duration Played - {4}", track.Title, track.Artist.Name, track.Album.Name, durationInSeconds, secondsPlayed);
                if (LastFmApp.UserSession.IsScrobblingOn)
                {
                    if (durationInSeconds >= 30)
                    {
                        // A track must last at least 30 seconds and have played for four minutes
                        // or half its length. For example, 600 s with 250 played passes on the
                        // four-minute rule. A 180 s track with 80 played fails, because 80 is
                        // below 90 and below 240.
                        if (secondsPlayed >= 4 * 60 || secondsPlayed >= durationInSeconds / 2)
                        {
                            try
                            {
                                // Each command is disposed in whichever handler fires, so it lives
                                // only until the result arrives.
                                var command = new Common.Commands.SendScrobbleCommand();
                                command.CommandCompleted += (s, e) =>
                                                                {
                                                                    command.Dispose();
                                                                    this.RemoveRecordLastPlayedTrackDetailsCalls("Scrobbling sucessful: " + trackDetails, getNextTrack);
                                                                };
                                command.CommandFailed += (s, e) =>
                                                            {
                                                                command.Dispose();
                                                                this.RemoveRecordLastPlayedTrackDetailsCalls("Scrobbling failed: " + trackDetails, getNextTrack);
                                                            };

                                // Returning here leaves the pending call open until
                                // CommandCompleted or CommandFailed fires. If Scrobble throws,
                                // neither handler runs, so the call is removed below.
                                command.Scrobble(track, durationInSeconds, LastFmApp.UserSession.Session.Key);
                            }
                            catch (Exception)
                            {
                                this.RemoveRecordLastPlayedTrackDetailsCalls("Scrobbling failed: " + trackDetails, getNextTrack);
                            }

                            // Returns without closing the call here; closing it is left to the
                            // command's handlers, or to the catch above if Scrobble throws.
                            return;
                        }
                    }
                }
                else
                {
                    this.RemoveRecordLastPlayedTrackDetailsCalls("**** SCROBBLING TURNED OFF!", getNextTrack);
                    return;
                }

                // Reached when scrobbling is on but the length or play-time rules fail.
                this.RemoveRecordLastPlayedTrackDetailsCalls("Track not scrobbled: " + trackDetails, getNextTrack);
                return;
            }

            this.RemoveRecordLastPlayedTrackDetailsCalls(
                string.Format("**** Invalid track details - Istrack null  - {0}, Seconds played - {1}", track == null, secondsPlayed), getNextTrack);
        }

        /// <summary>
        /// Closes the recording call before the next-track step runs. The GetNextTrack call
        /// registered alongside it stays open until the fetch handler closes it or GetNextTrack
        /// notifies completion itself.
        /// </summary>
        private void RemoveRecordLastPlayedTrackDetailsCalls(string logMessage, bool getNextTrack)
        {
            this.callSynchroniser.RemoveCall("RecordLastPlayedTrackDetails");
            if (getNextTrack)
            {
                this.GetNextTrack();
            }
        }

        /// <summary>
        /// The single point through which every path reports completion to the system.
        /// </summary>
        private void WrappedNotifyComplete()
        {
            this.NotifyComplete();
        }
        #endregion
    }
}
