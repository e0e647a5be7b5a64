namespace Microsoft.Consulting.Phone.LastFm.Services.Model
{
    using System.Collections.Generic;

    /// <summary>
    /// A call of the web API: its method and parameters. A call with a session key is signed and
    /// sent by POST.
    /// </summary>
    public abstract class LastFmRequest
    {
        protected LastFmRequest(string method, string sessionKey)
        {
            this.Method = method;
            this.SessionKey = sessionKey;
        }

        public string Method { get; private set; }

        public string SessionKey { get; private set; }

        public IDictionary<string, string> Parameters { get; } = new Dictionary<string, string>();
    }
}
