/*
 * An event shown on the events page, holding only its image.
 */
namespace Microsoft.Consulting.Phone.LastFm.Client.ViewModel
{
    public class EventViewModel
    {
        public string ImageUrl { get; set; }
    }
}
