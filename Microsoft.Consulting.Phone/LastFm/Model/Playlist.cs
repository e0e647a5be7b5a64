/*
 * A station's playlist: its title and its tracks in the order the answer lists them.
 */
namespace Microsoft.Consulting.Phone.LastFm.Model
{
    using System.Collections.Generic;

    public class Playlist
    {
        public string Title { get; set; }

        public List<Track> Tracks { get; set; } = new List<Track>();
    }
}
