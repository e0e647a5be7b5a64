/*
 * Reads a user.getTopArtists answer into artists, each with its name and the last image listed for
 * it.
 */
namespace Microsoft.Consulting.Phone.LastFm.Services.Model
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;
    using Microsoft.Consulting.Phone.LastFm.Model;

    public class UserGetTopArtistsResponse : LastFmResponse
    {
        public List<Artist> Artists { get; private set; }

        protected override void Read(XElement lfm)
        {
            // Artist elements are taken at any depth. A missing name or image gives null.
            this.Artists = lfm.Descendants("artist").Select(
                a => new Artist { Name = (string)a.Element("name"), ImageUrl = (string)a.Elements("image").LastOrDefault() }).ToList();
        }
    }
}
