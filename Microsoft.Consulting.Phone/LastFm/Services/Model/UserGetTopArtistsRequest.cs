/*
 * An unsigned call for a user's top artists over a period, sent by GET.
 */
namespace Microsoft.Consulting.Phone.LastFm.Services.Model
{
    public class UserGetTopArtistsRequest : LastFmRequest
    {
        /// <param name="period">"7day" for the last seven days.</param>
        public UserGetTopArtistsRequest(string username, string period)
            : base("user.getTopArtists", null)
        {
            this.Parameters["user"] = username;
            this.Parameters["period"] = period;
        }
    }
}
