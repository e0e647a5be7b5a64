/*
 * Turns a background-audio track back into the app's Track, with the fields the player lacks
 * carried in the track's Tag.
 */
namespace Microsoft.Consulting.Phone.LastFm.Model
{
    using System;
    using System.Linq;
    using Microsoft.Phone.BackgroundAudio;

    public static class AudioTrackExtensions
    {
        /// <summary>
        /// Reads back the track that AudioPlayer.SetPlayerTrack loaded into the player, its Tag
        /// being "loved|radioTitle|link|similar^similar"; null when the Tag is not in that form.
        /// </summary>
        public static Track ToLastFmTrack(this AudioTrack track)
        {
            // A null Tag becomes one empty field, which then fails the count check.
            string[] fields = (track.Tag ?? string.Empty).Split('|');
            bool isLoved;
            // Exactly four fields are needed, so a '|' inside the radio title or link gives five
            // fields and returns null.
            if (fields.Length != 4 || !bool.TryParse(fields[0], out isLoved))
            {
                return null;
            }

            // The radio title in fields[1] is not read back. Similar artists split on '^' with
            // empty entries dropped, so "A^^B" gives two and an empty field gives none.
            return new Track
                       {
                           Title = track.Title,
                           Artist = new Artist { Name = track.Artist },
                           Album = new Album { Name = track.Album },
                           Url = track.Source == null ? null : track.Source.OriginalString,
                           ImageUrl = track.AlbumArt == null ? null : track.AlbumArt.OriginalString,
                           IsLoved = isLoved,
                           LinkUri = fields[2],
                           SimilarArtists = fields[3].Split(new[] { '^' }, StringSplitOptions.RemoveEmptyEntries).ToList()
                       };
        }
    }
}
