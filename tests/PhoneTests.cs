/*
 * Gives every agent test the same start: it clears the agent's private static queue, current track
 * and station title, replaces the user session, empties the player and the pinned tiles, then
 * starts the example phone on sample.xml. Parallel runs are turned off for the assembly because
 * all of this is static state that two tests at once would overwrite.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using Example;
    using LastFmApi;
    using Microsoft.Consulting.Phone.LastFm.Common;
    using Microsoft.Consulting.Phone.LastFm.Model;
    using Microsoft.Consulting.Phone.LastFm.PlaybackAgent;
    using Microsoft.Phone.BackgroundAudio;
    using Microsoft.Phone.Shell;

    /// <summary>
    /// Starts the example's phone against the stand-in server on the sample data, as a new agent
    /// process would find it.
    /// </summary>
    public abstract class PhoneTests : IDisposable
    {
        protected const string Lanterns = "lastfm://artist/The Lanterns/similarartists";

        protected const string Folk = "lastfm://globaltags/folk";

        protected LastFmApiServer Server { get; private set; }

        public void Dispose() => this.Server?.Dispose();

        protected void Start(string user, string station, params string[] tiles)
        {
            // The fields are reached by reflection, so renaming them in AudioPlayer makes GetField
            // return null and every test fail here.
            FieldInfo Field(string name) => typeof(AudioPlayer).GetField(name, BindingFlags.NonPublic | BindingFlags.Static);
            ((Queue<Track>)Field("Playlist").GetValue(null)).Clear();
            Field("currentTrack").SetValue(null, null);
            Field("radioTitle").SetValue(null, string.Empty);
            LastFmApplication.UserSession = new UserSession();
            BackgroundAudioPlayer.Instance.Track = null;
            // ToList copies the tiles first, because Delete removes from the list that ActiveTiles
            // enumerates.
            ShellTile.ActiveTiles.ToList().ForEach(t => t.Delete());
            // The session key is the user name plus "-session-key", for example
            // "alice-session-key".
            this.Server = Phone.Start(Path.Combine(AppContext.BaseDirectory, "sample.xml"), user, user + "-session-key", station, tiles);
        }

        /// <summary>
        /// Runs the commands in order and discards what each returns.
        /// </summary>
        protected static void Execute(params string[] commands) => Array.ForEach(commands, c => Phone.Execute(c));
    }
}
