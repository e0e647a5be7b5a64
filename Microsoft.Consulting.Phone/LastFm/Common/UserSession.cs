namespace Microsoft.Consulting.Phone.LastFm.Common
{
    using Microsoft.Consulting.Phone.LastFm.Services.Model;

    /// <summary>
    /// The signed-in user's session and preferences, cached under "Session".
    /// </summary>
    public class UserSession
    {
        public Session Session { get; set; }

        public bool IsScrobblingOn { get; set; }
    }
}
