/*
 * Sends each API call on a worker thread and hands the parsed answer to the event that matches the
 * call. Each public method passes Send its request and a getter for one event. Send sorts the
 * parameters, signs the calls that carry a session key and sends those by POST and the rest by
 * GET, then fills a fresh response of the event's type. The event is read only when the answer
 * arrives, so a handler attached after the call still receives it. Root, ApiKey and SharedSecret
 * are shared by every instance and read on each call.
 */
namespace Microsoft.Consulting.Phone.LastFm.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading.Tasks;
    using System.Xml.Linq;
    using Microsoft.Consulting.Phone.LastFm.Services.Events;
    using Microsoft.Consulting.Phone.LastFm.Services.Model;

    /// <summary>
    /// Client of the web API, version 2.0. Every call is asynchronous and raises its
    /// "…ResponseReceived" event on another thread.
    /// </summary>
    public class LastFmService
    {
        /// <summary>
        /// One client serves every instance and thread.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();

        public static Uri Root { get; set; } = new Uri("http://ws.audioscrobbler.com/2.0/");

        public static string ApiKey { get; set; }

        public static string SharedSecret { get; set; }

        public event EventHandler<ResponseReceivedEventArgs<RadioGetPlaylistResponse>> RadioGetPlaylistResponseReceived;

        public event EventHandler<ResponseReceivedEventArgs<LastFmResponse>> TrackScrobbleResponseReceived;

        public event EventHandler<ResponseReceivedEventArgs<EventsResponse>> UserGetEventsResponseReceived;

        public event EventHandler<ResponseReceivedEventArgs<EventsResponse>> GeoGetEventsResponseReceived;

        public event EventHandler<ResponseReceivedEventArgs<UserGetTopArtistsResponse>> UserGetTopArtistsResponseReceived;

        public void RadioGetPlaylist(RadioGetPlaylistRequest request)
        {
            this.Send(request, () => this.RadioGetPlaylistResponseReceived);
        }

        public void TrackScrobble(TrackScrobbleRequest request)
        {
            this.Send(request, () => this.TrackScrobbleResponseReceived);
        }

        public void UserGetEvents(UserGetEventsRequest request)
        {
            this.Send(request, () => this.UserGetEventsResponseReceived);
        }

        public void GeoGetEvents(GeoGetEventsRequest request)
        {
            this.Send(request, () => this.GeoGetEventsResponseReceived);
        }

        public void UserGetTopArtists(UserGetTopArtistsRequest request)
        {
            this.Send(request, () => this.UserGetTopArtistsResponseReceived);
        }

        private void Send<TResponse>(LastFmRequest request, Func<EventHandler<ResponseReceivedEventArgs<TResponse>>> responseReceived)
            where TResponse : LastFmResponse, new()
        {
            // Ordinal sorting puts the names in code-unit order for the signature. method and
            // api_key overwrite any request parameters of the same names.
            var parameters = new SortedDictionary<string, string>(request.Parameters, StringComparer.Ordinal) { ["method"] = request.Method, ["api_key"] = ApiKey };
            if (request.SessionKey != null)
            {
                // api_sig: the MD5 of the name and value pairs sorted by name, followed by the secret.
                parameters["sk"] = request.SessionKey;
                // Example: {api_key=k, method=m, sk=s} gives "api_keykmethodmsks" followed by the
                // secret. api_sig is added after hashing, so it is not part of what is signed.
                string signed = string.Concat(parameters.Select(p => p.Key + p.Value)) + SharedSecret;
                parameters["api_sig"] = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(signed))).ToLowerInvariant();
            }

            Task.Run(async () =>
            {
                // Created before the request so that a failure still delivers an instance, with
                // IsStatusOK false.
                var response = new TResponse();
                try
                {
                    var content = new FormUrlEncodedContent(parameters);
                    // Unsigned calls carry the parameters in the query string, encoded the same
                    // way as the POST body.
                    HttpResponseMessage message = request.SessionKey == null
                        ? await Client.GetAsync(new Uri(Root, "?" + await content.ReadAsStringAsync()))
                        : await Client.PostAsync(Root, content);
                    response.Load(XElement.Parse(await message.Content.ReadAsStringAsync()));
                }
                catch (Exception)
                {
                    // A failed request leaves IsStatusOK false.
                }

                // Raised on the worker thread. With no handler attached, the answer is dropped.
                responseReceived()?.Invoke(this, new ResponseReceivedEventArgs<TResponse>(response));
            });
        }
    }
}
