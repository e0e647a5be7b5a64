// The start: does the phone's part for both agents. In the foreground app's place it caches the
// session, the station and blank placeholder images, and pins tiles; then it delivers each command
// to a fresh agent, as the phone does, and shows what the phone would show.
namespace Example
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.IO.IsolatedStorage;
    using System.Linq;
    using System.Xml.Linq;
    using LastFm.TileImageUpdateAgent;
    using LastFmApi;
    using Microsoft.Consulting.Phone.LastFm.Common;
    using Microsoft.Consulting.Phone.LastFm.PlaybackAgent;
    using Microsoft.Consulting.Phone.LastFm.Services;
    using Microsoft.Consulting.Phone.LastFm.Services.Model;
    using Microsoft.Devices;
    using Microsoft.Phone;
    using Microsoft.Phone.BackgroundAudio;
    using Microsoft.Phone.Scheduler;
    using Microsoft.Phone.Shell;

    public static class Phone
    {
        private static readonly IsolatedStorageSettings Settings = IsolatedStorageSettings.ApplicationSettings;

        private static XElement data;

        /// <summary>
        /// Starts the stand-in server on the data file and does the foreground app's part.
        /// </summary>
        public static LastFmApiServer Start(string dataFile, string username, string sessionKey, string station, IEnumerable<string> tiles)
        {
            var server = new LastFmApiServer(dataFile, "example-secret");
            LastFmService.Root = new Uri(server.BaseUri + "2.0/");
            LastFmService.ApiKey = "example-api-key";
            LastFmService.SharedSecret = "example-secret";
            data = XElement.Load(dataFile);
            Settings["Session"] = new UserSession { Session = new Session { Username = username, Key = sessionKey }, IsScrobblingOn = true };
            SelectStation(station);
            using (IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication())
            {
                foreach (string name in new[] { "NowPlayingTile.jpg", "TagNowPlayingTile.jpg", "RecentTile.jpg" }.Where(n => !isoStore.FileExists(n)))
                {
                    using (Stream file = isoStore.CreateFile(name))
                    {
                        file.Write(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "blank.jpg")));
                    }
                }
            }

            foreach (string tile in tiles)
            {
                ShellTile.Create(new Uri(tile, UriKind.Relative), new StandardTileData());
            }

            return server;
        }

        /// <summary>
        /// Delivers one command and returns what the phone shows after it.
        /// </summary>
        public static string Execute(string command)
        {
            string[] words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            BackgroundAudioPlayer player = BackgroundAudioPlayer.Instance;
            string shown = string.Empty;
            switch (words.FirstOrDefault())
            {
                case "play":
                case "skip":
                case "stop":
                    shown = Deliver(a => a.DeliverUserAction(words[0] == "play" ? UserAction.Play : words[0] == "skip" ? UserAction.SkipNext : UserAction.Stop));
                    break;
                case "end":
                case "shutdown":
                    shown = Deliver(a => a.DeliverPlayState(words[0] == "end" ? PlayState.TrackEnded : PlayState.Shutdown));
                    break;
                case "seek":
                    player.Position = TimeSpan.FromSeconds(double.Parse(words[1], CultureInfo.InvariantCulture));
                    player.Track.Duration = words.Length > 2 ? TimeSpan.FromSeconds(double.Parse(words[2], CultureInfo.InvariantCulture)) : player.Track.Duration;
                    break;
                case "scrobbling":
                    ((UserSession)Settings["Session"]).IsScrobblingOn = words[1] == "on";
                    break;
                case "station":
                    SelectStation(command.Substring(command.IndexOf(' ') + 1));
                    break;
                case "tiles":
                    var agent = new ScheduledAgent();
                    agent.Invoke(new ScheduledTask { LastScheduledTime = DateTime.Now.AddDays(-int.Parse(words.ElementAtOrDefault(1) ?? "1")) });
                    shown = Waited(agent);
                    break;
                default:
                    return "commands: play, skip, stop, end, shutdown, seek SECONDS [LENGTH], scrobbling on|off, station URI, tiles [DAYS SINCE LAST RUN]\n";
            }

            AudioTrack track = player.Track;
            shown += "player: " + player.PlayerState + " at volume " + player.Volume + (track == null ? ", no track" : string.Format(
                ", \"{0}\" by {1} on {2}, {3:0} of {4:0} s, tag {5}", track.Title, track.Artist, track.Album, player.Position.TotalSeconds, track.Duration.TotalSeconds, track.Tag)) + "\n";
            foreach (MediaHistoryItem item in MediaHistory.Instance.RecentPlays.Prepend(MediaHistory.Instance.NowPlaying).Where(i => i != null))
            {
                shown += (item == MediaHistory.Instance.NowPlaying ? "now playing: " : "recent play: ") + item.Title + " " + string.Join(", ", item.PlayerContext) + "\n";
            }

            foreach (ShellTile tile in ShellTile.ActiveTiles)
            {
                var tileData = (StandardTileData)tile.Data;
                shown += string.Format("tile {0}: image {1}, back \"{2}\" / \"{3}\"\n", tile.NavigationUri, tileData.BackgroundImage, tileData.BackTitle, tileData.BackContent);
            }

            return shown + (Settings.Contains("EndOfStationReached") ? "EndOfStationReached\n" : string.Empty);
        }

        /// <summary>
        /// Saves the station under "RadioTitle" and caches its "&lt;title&gt;_uri", as the app does.
        /// </summary>
        private static void SelectStation(string uri)
        {
            string title = (string)data.Elements("station").First(s => (string)s.Attribute("uri") == uri).Attribute("title");
            Settings["RadioTitle"] = uri;
            Settings[title.ToLower(CultureInfo.CurrentUICulture) + "_uri"] = uri;
        }

        /// <summary>
        /// Delivers a call to a fresh agent; when that loads a new track, the player reports
        /// TrackReady and then Playing, each to a fresh agent too.
        /// </summary>
        private static string Deliver(Action<AudioPlayer> call)
        {
            AudioTrack loaded = BackgroundAudioPlayer.Instance.Track;
            var agent = new AudioPlayer();
            call(agent);
            string shown = Waited(agent);
            if (BackgroundAudioPlayer.Instance.Track != null && BackgroundAudioPlayer.Instance.Track != loaded)
            {
                shown += Deliver(a => a.DeliverPlayState(PlayState.TrackReady)) + Deliver(a => a.DeliverPlayState(PlayState.Playing));
            }

            return shown;
        }

        /// <summary>
        /// Waits for NotifyComplete, with a time limit: some paths complete twice or never.
        /// </summary>
        private static string Waited(BackgroundAgent agent) => agent.WaitForCompletion(TimeSpan.FromSeconds(5)) ? string.Empty : "no NotifyComplete within 5 s\n";
    }
}
