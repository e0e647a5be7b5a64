namespace Microsoft.Consulting.Phone.LastFm.Services.Model
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;
    using Microsoft.Consulting.Phone.LastFm.Model;

    /// <summary>
    /// The answer of user.getEvents and geo.getEvents.
    /// </summary>
    public class EventsResponse : LastFmResponse
    {
        public List<Event> Events { get; private set; }

        protected override void Read(XElement lfm)
        {
            // Images are listed from the smallest to the largest.
            this.Events = lfm.Descendants("event").Select(e => new Event { ImageUrl = (string)e.Elements("image").LastOrDefault() }).ToList();
        }
    }
}
