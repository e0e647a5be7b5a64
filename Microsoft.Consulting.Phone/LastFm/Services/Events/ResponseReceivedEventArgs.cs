/*
 * Carries the parsed answer to the handlers of each LastFmService ResponseReceived event.
 */
namespace Microsoft.Consulting.Phone.LastFm.Services.Events
{
    using System;

    public class ResponseReceivedEventArgs<TResponse> : EventArgs
    {
        public ResponseReceivedEventArgs(TResponse response)
        {
            this.Response = response;
        }

        public TResponse Response { get; private set; }
    }
}
