/*
 * An artist by name, with the image URL that top-artists answers give.
 */
namespace Microsoft.Consulting.Phone.LastFm.Model
{
    public class Artist
    {
        public string Name { get; set; }

        public string ImageUrl { get; set; }
    }
}
