namespace Microsoft.Consulting.Phone.LastFm.Services.Model
{
    /// <summary>
    /// Events near the phone: with no location given, the service picks it.
    /// </summary>
    public class GeoGetEventsRequest : LastFmRequest
    {
        public GeoGetEventsRequest()
            : base("geo.getEvents", null)
        {
        }
    }
}
