/*
 * Loads the user's top artists of the last seven days. LoadTopWeeklyArtists sends the request, and
 * the handler attached in the constructor turns a successful answer into a new collection of
 * name-and-image links. That handler runs on the thread that raises the service's event, and a
 * failed answer leaves the previous list in place.
 */
namespace Microsoft.Consulting.Phone.LastFm.Client.ViewModel
{
    using System.Collections.ObjectModel;
    using System.Linq;
    using Microsoft.Consulting.Phone.LastFm.Services;
    using Microsoft.Consulting.Phone.LastFm.Services.Model;

    /// <summary>
    /// The user's page. TopWeeklyArtists stays null until a successful answer sets it.
    /// </summary>
    public class UserInfoPageViewModel
    {
        private readonly LastFmService service = new LastFmService();

        public UserInfoPageViewModel()
        {
            this.service.UserGetTopArtistsResponseReceived += (s, e) =>
                {
                    if (e.Response.IsStatusOK)
                    {
                        this.TopWeeklyArtists = new ObservableCollection<ArtistLinkViewModel>(
                            e.Response.Artists.Select(a => new ArtistLinkViewModel { ArtistName = a.Name, ImageUrl = a.ImageUrl }));
                    }
                };
        }

        public ObservableCollection<ArtistLinkViewModel> TopWeeklyArtists { get; private set; }

        public void LoadTopWeeklyArtists(string username)
        {
            this.service.UserGetTopArtists(new UserGetTopArtistsRequest(username, "7day"));
        }
    }
}
