namespace Microsoft.Consulting.Phone.LastFm.Services.Model
{
    public class Session
    {
        public string Username { get; set; }

        /// <summary>
        /// The session key that signed requests send as sk.
        /// </summary>
        public string Key { get; set; }
    }
}
