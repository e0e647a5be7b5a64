// Stand-in for the phone's Microsoft.Phone.BackgroundAudio API: a player that only keeps its
// track, position, volume and state; it plays no sound.
namespace Microsoft.Phone.BackgroundAudio
{
    using System;

    public enum PlayState
    {
        Unknown,
        Stopped,
        Playing,
        BufferingStarted,
        BufferingStopped,
        TrackReady,
        TrackEnded,
        Shutdown
    }

    public enum UserAction
    {
        Play,
        Stop,
        SkipNext
    }

    [Flags]
    public enum EnabledPlayerControls
    {
        None = 0,
        SkipNext = 1
    }

    public abstract class AudioPlayerAgent : BackgroundAgent
    {
        /// <summary>
        /// The phone's calls: a user's action on the player, a change of the player's state.
        /// </summary>
        public void DeliverUserAction(UserAction action) => this.OnUserAction(BackgroundAudioPlayer.Instance, BackgroundAudioPlayer.Instance.Track, action, null);

        public void DeliverPlayState(PlayState state) => this.OnPlayStateChanged(BackgroundAudioPlayer.Instance, BackgroundAudioPlayer.Instance.Track, state);

        protected virtual void OnPlayStateChanged(BackgroundAudioPlayer player, AudioTrack track, PlayState playState)
        {
        }

        protected virtual void OnUserAction(BackgroundAudioPlayer player, AudioTrack track, UserAction action, object param)
        {
        }

        protected virtual void OnError(BackgroundAudioPlayer player, AudioTrack track, Exception error, bool isFatal)
        {
        }
    }

    public class BackgroundAudioPlayer
    {
        private AudioTrack track;

        public static BackgroundAudioPlayer Instance { get; } = new BackgroundAudioPlayer();

        /// <summary>
        /// Setting a track loads it from its start.
        /// </summary>
        public AudioTrack Track
        {
            get => this.track;
            set => (this.track, this.Position) = (value, TimeSpan.Zero);
        }

        public TimeSpan Position { get; set; }

        public double Volume { get; set; }

        public PlayState PlayerState { get; private set; }

        public void Play() => this.PlayerState = PlayState.Playing;

        public void Stop() => this.PlayerState = PlayState.Stopped;
    }

    public class AudioTrack
    {
        public AudioTrack(Uri source, string title, string artist, string album, Uri albumArt, string tag, EnabledPlayerControls enabledControls)
        {
            this.Source = source;
            this.Title = title;
            this.Artist = artist;
            this.Album = album;
            this.AlbumArt = albumArt;
            this.Tag = tag;
            this.PlayerControls = enabledControls;
        }

        public Uri Source { get; }

        public string Title { get; }

        public string Artist { get; }

        public string Album { get; }

        public Uri AlbumArt { get; }

        public string Tag { get; }

        public EnabledPlayerControls PlayerControls { get; }

        /// <summary>
        /// The length, as the playing media sets it.
        /// </summary>
        public TimeSpan Duration { get; set; }
    }
}
