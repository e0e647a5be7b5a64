/*
 * An artist shown in the user page's list of weekly top artists.
 */
namespace Microsoft.Consulting.Phone.LastFm.Client.ViewModel
{
    public class ArtistLinkViewModel
    {
        public string ArtistName { get; set; }

        public string ImageUrl { get; set; }
    }
}
