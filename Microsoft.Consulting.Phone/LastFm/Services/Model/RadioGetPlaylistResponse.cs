namespace Microsoft.Consulting.Phone.LastFm.Services.Model
{
    using System.Linq;
    using System.Xml.Linq;
    using Microsoft.Consulting.Phone.LastFm.Model;

    public class RadioGetPlaylistResponse : LastFmResponse
    {
        private static readonly XNamespace Xspf = "http://xspf.org/ns/0/";

        public Playlist Playlist { get; private set; }

        protected override void Read(XElement lfm)
        {
            XElement playlist = lfm.Element(Xspf + "playlist");
            this.Playlist = new Playlist
                                {
                                    Title = (string)playlist.Element(Xspf + "title"),
                                    Tracks = playlist.Descendants(Xspf + "track").Select(
                                        t => new Track
                                                 {
                                                     Url = (string)t.Element(Xspf + "location"),
                                                     Title = (string)t.Element(Xspf + "title"),
                                                     Artist = new Artist { Name = (string)t.Element(Xspf + "creator") },
                                                     Album = new Album { Name = (string)t.Element(Xspf + "album") },
                                                     ImageUrl = (string)t.Element(Xspf + "image"),
                                                     LinkUri = (string)t.Descendants(Xspf + "trackpage").FirstOrDefault(),
                                                     IsLoved = (string)t.Descendants(Xspf + "loved").FirstOrDefault() == "1",
                                                     SimilarArtists = t.Descendants(Xspf + "similar").Select(s => s.Value).ToList()
                                                 }).ToList()
                                };
        }
    }
}
