namespace Tests
{
    using System;
    using System.IO.IsolatedStorage;
    using System.Threading;
    using Example;
    using Microsoft.Consulting.Phone.Common.Services;
    using Microsoft.Consulting.Phone.LastFm.Common;
    using Microsoft.Consulting.Phone.LastFm.Model;
    using Microsoft.Consulting.Phone.LastFm.PlaybackAgent;
    using Microsoft.Consulting.Phone.LastFm.Services;
    using Microsoft.Consulting.Phone.LastFm.Services.Model;
    using Microsoft.Devices;
    using Microsoft.Phone.BackgroundAudio;
    using Xunit;

    public class AudioPlayerTests : PhoneTests
    {
        /// <summary>
        /// The single static instance, so the agent and the assertions read and write the same
        /// player.
        /// </summary>
        private static BackgroundAudioPlayer Player => BackgroundAudioPlayer.Instance;

        [Fact]
        public void PlayLoadsTheStationsFirstTrackAndSetsNowPlaying()
        {
            this.Start("alice", Lanterns);
            Execute("play");

            Assert.Equal("Paper Boats", Player.Track.Title);
            // The tag packs the track's extra data with "|": the loved flag, the station title,
            // the track's page link and the similar artists joined by "^".
            Assert.Equal("True|the lanterns similar artists|" + this.Server.BaseUri + "music/The%20Lanterns/_/Paper%20Boats|Harbour Lights^Quiet Engines", Player.Track.Tag);
            Assert.Equal(EnabledPlayerControls.SkipNext, Player.Track.PlayerControls);
            Assert.Equal((PlayState.Playing, 1.0), (Player.PlayerState, Player.Volume));
            Assert.Equal("the lanterns similar artists", MediaHistory.Instance.NowPlaying.Title);
            Assert.Equal(Lanterns, MediaHistory.Instance.NowPlaying.PlayerContext["radioUrl"]);
        }

        [Fact]
        public void PlayingMakesThePlayersTrackTheOneScrobbled()
        {
            this.Start("alice", Lanterns);
            Execute("play");
            // Swapping the player's track and delivering Playing must make the agent take this
            // track as current, so the skip below scrobbles "Other" at its 200 s length, not Paper
            // Boats.
            Player.Track = new AudioTrack(new Uri("http://127.0.0.1/a.mp3"), "Other", "Someone", "Elsewhere", null, "False|x|http://127.0.0.1/page|", EnabledPlayerControls.SkipNext);
            new AudioPlayer().DeliverPlayState(PlayState.Playing);
            Execute("seek 100 200", "skip");

            Assert.Contains("Someone - Other [Elsewhere], 200 s", Assert.Single(this.Server.Scrobbles));
        }

        /// <summary>
        /// The rows follow the Last.fm rule that a track over 30 s counts once half of it or 240 s
        /// has played: 120 of 200 and 240 of 600 scrobble, 99 of 200 is one second short of half, a
        /// 25 s track is too short, and "scrobbling off" sends nothing.
        /// </summary>
        [Theory]
        [InlineData(120, 200, "on", true)]
        [InlineData(240, 600, "on", true)]
        [InlineData(99, 200, "on", false)]
        [InlineData(20, 25, "on", false)]
        [InlineData(120, 200, "off", false)]
        public void SkipScrobblesByTheRuleAndPlaysTheNextTrack(int seconds, int length, string scrobbling, bool scrobbled)
        {
            this.Start("alice", Lanterns);
            // "seek" takes the position and then the track length in seconds.
            Execute("play", "scrobbling " + scrobbling, "seek " + seconds + " " + length, "skip");

            Assert.Equal(scrobbled ? 1 : 0, this.Server.Scrobbles.Count);
            Assert.Equal("Salt Roads", Player.Track.Title);
        }

        [Fact]
        public void SkippingRefillsTheQueueOnceFewerThanThreeRemain()
        {
            this.Start("alice", Lanterns);
            Execute("play", "skip", "skip", "skip", "skip", "skip");

            Assert.Equal("Last Ferry", Player.Track.Title);
        }

        [Fact]
        public void TrackEndedScrobblesAndPlaysTheNextTrack()
        {
            this.Start("alice", Lanterns);
            Execute("play", "seek 200", "end");

            Assert.Contains("Paper Boats", Assert.Single(this.Server.Scrobbles));
            Assert.Equal("Salt Roads", Player.Track.Title);
        }

        [Fact]
        public void StopScrobblesAndStopsWithNoNextTrack()
        {
            this.Start("alice", Lanterns);
            Execute("play", "seek 120 200", "stop");

            // The scrobble may reach the server after Execute returns, so this polls for up to 5 s
            // instead of asserting at once.
            Assert.True(SpinWait.SpinUntil(() => this.Server.Scrobbles.Count == 1, 5000));
            Assert.Equal(("Paper Boats", PlayState.Stopped), (Player.Track.Title, Player.PlayerState));
        }

        [Fact]
        public void AnotherStationsPlaylistClearsTheQueue()
        {
            this.Start("alice", Lanterns);
            // The new station's playlist must replace the queued Lanterns tracks, so three skips
            // land on a Folk track.
            Execute("play", "station " + Folk, "skip", "skip", "skip");

            Assert.Equal("Hollow Hill", Player.Track.Title);
        }

        [Fact]
        public void EndOfStationStopsAndClearsThePlayer()
        {
            this.Start("alice", Folk);
            Execute("play", "skip");

            // Only the key's presence is checked, not its value.
            Assert.True(IsolatedStorageSettings.ApplicationSettings.Contains("EndOfStationReached"));
            Assert.Equal((null, PlayState.Stopped), (Player.Track, Player.PlayerState));
        }

        [Fact]
        public void ShutdownWritesTheStationToTheRecentPlays()
        {
            this.Start("alice", Lanterns);
            Execute("play", "shutdown");

            // WriteRecentPlay inserts at the front, so index 0 is the newest entry.
            MediaHistoryItem recent = MediaHistory.Instance.RecentPlays[0];
            Assert.Equal("the lanterns similar artists", recent.Title);
            Assert.Equal((Lanterns, "deepLink"), (recent.PlayerContext["radioUrl"], recent.PlayerContext["launchfrom"]));
        }

        [Fact]
        public void PlayCompletesWhenTheFirstFetchIsRefused()
        {
            // The sample data refuses carol's first playlist fetch, so the agent must still
            // complete with nothing to play.
            this.Start("carol", Lanterns);

            Assert.DoesNotContain("no NotifyComplete", Phone.Execute("play"));
        }

        [Fact]
        public void PlayCompletesWithNoCachedSession()
        {
            this.Start("alice", Lanterns);
            IsolatedStorageSettings.ApplicationSettings["Session"] = null;

            Assert.DoesNotContain("no NotifyComplete", Phone.Execute("play"));
        }

        [Fact]
        public void SkipCompletesAndPlaysTheNextTrackWhenTheScrobbleThrows()
        {
            this.Start("alice", Lanterns);
            Execute("play", "seek 120 200");
            // With no session the skip's scrobble throws, yet the skip must still complete and
            // advance.
            LastFmApplication.UserSession.Session = null;

            Assert.DoesNotContain("no NotifyComplete", Phone.Execute("skip"));
            Assert.Equal("Salt Roads", Player.Track.Title);
        }

        [Fact]
        public void SynchronizerRaisesItsEventOnceAfterTheLastPendingCall()
        {
            var synchronizer = new AsyncCallSynchronizer();
            int raised = 0;
            synchronizer.AllCallsCompleted += (s, e) => raised++;
            // "a" is added twice and removed once, and "b" is removed twice: the event must not
            // fire after the first removal and must fire exactly once across both removals of "b".
            synchronizer.AddCall("a");
            synchronizer.AddCall("b");
            synchronizer.AddCall("a");
            synchronizer.RemoveCall("a");
            Assert.Equal(0, raised);
            synchronizer.RemoveCall("b");
            synchronizer.RemoveCall("b");
            Assert.Equal(1, raised);
        }

        [Fact]
        public void ToLastFmTrackReadsBackWhatThePlayerWasGiven()
        {
            this.Start("alice", Lanterns);
            Execute("play");
            Track track = Player.Track.ToLastFmTrack();

            Assert.Equal((true, "Harbour Lights^Quiet Engines"), (track.IsLoved, string.Join("^", track.SimilarArtists)));
            Assert.Equal(Player.Track.Tag, "True|the lanterns similar artists|" + track.LinkUri + "|Harbour Lights^Quiet Engines");
            // A tag without the "|" fields gives null rather than a half-filled track.
            Assert.Null(new AudioTrack(null, "T", "A", "B", null, "no tag", EnabledPlayerControls.None).ToLastFmTrack());
        }

        [Fact]
        public void WrongSignatureIsNotStatusOK()
        {
            this.Start("alice", Lanterns);
            LastFmService.SharedSecret = "wrong-secret";
            var service = new LastFmService();
            RadioGetPlaylistResponse response = null;
            service.RadioGetPlaylistResponseReceived += (s, e) => response = e.Response;
            service.RadioGetPlaylist(new RadioGetPlaylistRequest("alice-session-key", Lanterns));

            // The response comes back through the event, on another thread.
            Assert.True(SpinWait.SpinUntil(() => response != null, 5000));
            Assert.False(response.IsStatusOK);
        }
    }
}
