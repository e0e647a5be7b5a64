/*
 * A signed call for a station's playlist, the station given by its URI.
 */
namespace Microsoft.Consulting.Phone.LastFm.Services.Model
{
    public class RadioGetPlaylistRequest : LastFmRequest
    {
        public RadioGetPlaylistRequest(string sessionKey, string station)
            : base("radio.getPlaylist", sessionKey)
        {
            this.Parameters["station"] = station;
        }
    }
}
