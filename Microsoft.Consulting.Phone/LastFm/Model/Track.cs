namespace Microsoft.Consulting.Phone.LastFm.Model
{
    using System.Collections.Generic;

    /// <summary>
    /// A track of a station's playlist.
    /// </summary>
    public class Track
    {
        public string Title { get; set; }

        public Artist Artist { get; set; }

        public Album Album { get; set; }

        /// <summary>
        /// Where the audio streams from.
        /// </summary>
        public string Url { get; set; }

        public string ImageUrl { get; set; }

        public bool IsLoved { get; set; }

        /// <summary>
        /// The track's page on the web.
        /// </summary>
        public string LinkUri { get; set; }

        public List<string> SimilarArtists { get; set; } = new List<string>();
    }
}
