/*
 * An event, reduced to the URL of its last listed image.
 */
namespace Microsoft.Consulting.Phone.LastFm.Model
{
    public class Event
    {
        public string ImageUrl { get; set; }
    }
}
