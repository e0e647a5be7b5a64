/*
 * Fetches two event lists for the events page through one LastFmService. LoadUserEvents and
 * LoadEventsNearMe each send a request. The handlers attached in the constructor turn each
 * successful answer into a new collection of image-only view models. They run on the thread that
 * raises the service's event, not the caller's. A failed answer leaves the previous list, or null,
 * in place.
 */
namespace Microsoft.Consulting.Phone.LastFm.Client.ViewModel
{
    using System.Collections.ObjectModel;
    using System.Linq;
    using Microsoft.Consulting.Phone.LastFm.Services;
    using Microsoft.Consulting.Phone.LastFm.Services.Model;

    /// <summary>
    /// The events page. Each list stays null until a successful answer sets it.
    /// </summary>
    public class EventsPageViewModel
    {
        private readonly LastFmService service = new LastFmService();

        public EventsPageViewModel()
        {
            this.service.UserGetEventsResponseReceived += (s, e) =>
                {
                    if (e.Response.IsStatusOK)
                    {
                        // The collection is replaced as a whole rather than changed, so a later
                        // answer discards the earlier list.
                        this.UserEvents = ToViewModels(e.Response);
                    }
                };
            this.service.GeoGetEventsResponseReceived += (s, e) =>
                {
                    if (e.Response.IsStatusOK)
                    {
                        this.EventsNearMe = ToViewModels(e.Response);
                    }
                };
        }

        public ObservableCollection<EventViewModel> UserEvents { get; private set; }

        public ObservableCollection<EventViewModel> EventsNearMe { get; private set; }

        public void LoadUserEvents(string username)
        {
            this.service.UserGetEvents(new UserGetEventsRequest(username));
        }

        public void LoadEventsNearMe()
        {
            this.service.GeoGetEvents(new GeoGetEventsRequest());
        }

        private static ObservableCollection<EventViewModel> ToViewModels(EventsResponse response)
        {
            return new ObservableCollection<EventViewModel>(response.Events.Select(e => new EventViewModel { ImageUrl = e.ImageUrl }));
        }
    }
}
