/*
 * An unsigned call for the events of the named user, sent by GET.
 */
namespace Microsoft.Consulting.Phone.LastFm.Services.Model
{
    public class UserGetEventsRequest : LastFmRequest
    {
        public UserGetEventsRequest(string username)
            : base("user.getEvents", null)
        {
            this.Parameters["user"] = username;
        }
    }
}
