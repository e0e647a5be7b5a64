/*
 * Reads a radio.getPlaylist answer, an XSPF playlist inside <lfm>, into a Playlist of Tracks.
 */
namespace Microsoft.Consulting.Phone.LastFm.Services.Model
{
    using System.Linq;
    using System.Xml.Linq;
    using Microsoft.Consulting.Phone.LastFm.Model;

    public class RadioGetPlaylistResponse : LastFmResponse
    {
        /// <summary>
        /// Every playlist element is in this namespace, so names without it would match nothing.
        /// </summary>
        private static readonly XNamespace Xspf = "http://xspf.org/ns/0/";

        public Playlist Playlist { get; private set; }

        protected override void Read(XElement lfm)
        {
            XElement playlist = lfm.Element(Xspf + "playlist");
            this.Playlist = new Playlist { Title = (string)playlist.Element(Xspf + "title") };
            // Descendants finds tracks at any depth, such as inside trackList.
            foreach (XElement track in playlist.Descendants(Xspf + "track"))
            {
                // Missing elements give null strings. loved is true only for "1", and trackpage,
                // loved and similar are searched at any depth inside the track.
                this.Playlist.Tracks.Add(new Track
                    {
                        Url = (string)track.Element(Xspf + "location"),
                        Title = (string)track.Element(Xspf + "title"),
                        Artist = new Artist { Name = (string)track.Element(Xspf + "creator") },
                        Album = new Album { Name = (string)track.Element(Xspf + "album") },
                        ImageUrl = (string)track.Element(Xspf + "image"),
                        LinkUri = (string)track.Descendants(Xspf + "trackpage").FirstOrDefault(),
                        IsLoved = (string)track.Descendants(Xspf + "loved").FirstOrDefault() == "1",
                        SimilarArtists = track.Descendants(Xspf + "similar").Select(s => s.Value).ToList()
                    });
            }
        }
    }
}
