// Stand-in for the web API server (version 2.0 of its REST API) that the agents call. It listens on
// 127.0.0.1 and computes each answer from the request and an XML data file: users with their session
// keys, events and top artists of the week; stations and their tracks; events near the phone. The
// images its answers name point at itself and are served as blank placeholders.
namespace LastFmApi
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using System.Web;
    using System.Xml.Linq;

    public class LastFmApiServer : IDisposable
    {
        private static readonly XNamespace Xspf = "http://xspf.org/ns/0/";

        private readonly XElement data;

        private readonly string sharedSecret;

        private readonly HttpListener listener = new HttpListener();

        private readonly Dictionary<string, int> tracksHandedOut = new Dictionary<string, int>();

        /// <param name="port">0 for any free port.</param>
        public LastFmApiServer(string dataFile, string sharedSecret, int port = 0)
        {
            this.data = XElement.Load(dataFile);
            this.sharedSecret = sharedSecret;
            var probe = new TcpListener(IPAddress.Loopback, port);
            probe.Start();
            this.BaseUri = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            this.listener.Prefixes.Add(this.BaseUri);
            this.listener.Start();
            new Thread(this.Serve) { IsBackground = true }.Start();
        }

        public string BaseUri { get; }

        /// <summary>
        /// Every scrobble received, as printed.
        /// </summary>
        public List<string> Scrobbles { get; } = new List<string>();

        public void Dispose() => this.listener.Close();

        private static XElement Answer(object content, int errorCode = 0) => errorCode == 0
            ? new XElement("lfm", new XAttribute("status", "ok"), content)
            : new XElement("lfm", new XAttribute("status", "failed"), new XElement("error", new XAttribute("code", errorCode), content));

        private void Serve()
        {
            byte[] blankImage = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "blank.png"));
            while (this.listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = this.listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                byte[] body = blankImage;
                if (!context.Request.Url.AbsolutePath.StartsWith("/images/"))
                {
                    // Query and body parameters are merged and the HTTP method is not checked,
                    // whereas the real service requires POST for calls that change data, such as
                    // track.scrobble.
                    NameValueCollection parameters = HttpUtility.ParseQueryString(context.Request.Url.Query);
                    parameters.Add(HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd()));
                    body = Encoding.UTF8.GetBytes(this.Answer(parameters).ToString());
                }

                context.Response.OutputStream.Write(body);
                context.Response.Close();
            }
        }

        private XElement Answer(NameValueCollection parameters)
        {
            string method = parameters["method"];
            IEnumerable<XElement> users = this.data.Elements("user");
            XElement user = users.FirstOrDefault(u => (string)u.Attribute("name") == parameters["user"]);
            // The api_key is never checked here, unlike the real service, which rejects an unknown
            // key with error 10.
            if (parameters["sk"] != null || method == "radio.getPlaylist" || method == "track.scrobble")
            {
                user = users.FirstOrDefault(u => (string)u.Attribute("key") == parameters["sk"]);
                string signed = string.Concat(parameters.AllKeys.Where(k => k != "api_sig").Order(StringComparer.Ordinal).Select(k => k + parameters[k]));
                if (user == null)
                {
                    return Answer("Invalid session key", 9);
                }

                if (!Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(signed + this.sharedSecret))).Equals(parameters["api_sig"], StringComparison.OrdinalIgnoreCase))
                {
                    return Answer("Invalid method signature", 13);
                }
            }
            else if (user == null && parameters["user"] != null)
            {
                return Answer("User not found", 6);
            }

            switch (method)
            {
                case "radio.getPlaylist":
                    return this.Playlist(parameters["station"]);
                case "track.scrobble":
                    string scrobble = string.Format(
                        "scrobble for {0}: {1} - {2} [{3}], {4} s, started {5:u}", (string)user.Attribute("name"), parameters["artist"], parameters["track"], parameters["album"], parameters["duration"], DateTimeOffset.FromUnixTimeSeconds(long.Parse(parameters["timestamp"])));
                    Console.WriteLine(scrobble);
                    lock (this.Scrobbles)
                    {
                        this.Scrobbles.Add(scrobble);
                    }

                    return Answer(new XElement("scrobbles", new XAttribute("accepted", 1)));
                case "user.getEvents":
                case "geo.getEvents":
                    return Answer(new XElement("events", (user ?? this.data.Element("near")).Elements("event").Select(e => new XElement("event", this.Image(e)))));
                case "user.getTopArtists":
                    // The period parameter is ignored and all of the user's artists in the data
                    // come back, whereas the real service picks the artists by the period asked
                    // for.
                    return Answer(new XElement("topartists", user.Elements("artist").Select(a => new XElement("artist", new XElement("name", (string)a.Attribute("name")), this.Image(a)))));
                default:
                    return Answer("Invalid method", 3);
            }
        }

        /// <summary>
        /// The station's next five tracks in the data's order; none once all are handed out.
        /// </summary>
        private XElement Playlist(string uri)
        {
            XElement station = this.data.Elements("station").FirstOrDefault(s => (string)s.Attribute("uri") == uri);
            if (station == null)
            {
                return Answer("Station not found", 6);
            }

            int handedOut = this.tracksHandedOut.GetValueOrDefault(uri);
            List<XElement> tracks = station.Elements("track").Skip(handedOut).Take(5).ToList();
            this.tracksHandedOut[uri] = handedOut + tracks.Count;
            return Answer(new XElement(
                Xspf + "playlist",
                new XElement(Xspf + "title", (string)station.Attribute("title")),
                new XElement(Xspf + "trackList", tracks.Select(this.XspfTrack))));
        }

        private XElement XspfTrack(XElement track)
        {
            string page = this.BaseUri + "music/" + Uri.EscapeDataString((string)track.Attribute("artist")) + "/_/" + Uri.EscapeDataString((string)track.Attribute("title"));
            return new XElement(
                Xspf + "track",
                new XElement(Xspf + "location", page + ".mp3"),
                new XElement(Xspf + "title", (string)track.Attribute("title")),
                new XElement(Xspf + "creator", (string)track.Attribute("artist")),
                new XElement(Xspf + "album", (string)track.Attribute("album")),
                new XElement(Xspf + "image", this.Image(track).Value),
                new XElement(
                    Xspf + "extension",
                    new XElement(Xspf + "trackpage", page),
                    new XElement(Xspf + "loved", (string)track.Attribute("loved") ?? "0"),
                    ((string)track.Attribute("similar") ?? string.Empty).Split('^', StringSplitOptions.RemoveEmptyEntries).Select(s => new XElement(Xspf + "similar", s))));
        }

        private XElement Image(XElement item) => new XElement("image", this.BaseUri + "images/" + (string)item.Attribute("image") + ".png");
    }
}
