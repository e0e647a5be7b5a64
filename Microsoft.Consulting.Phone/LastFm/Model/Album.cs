/*
 * An album, known only by the name a track carries.
 */
namespace Microsoft.Consulting.Phone.LastFm.Model
{
    public class Album
    {
        public string Name { get; set; }
    }
}
