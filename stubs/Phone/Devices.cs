// Stand-in for the phone's Microsoft.Devices media history: Now Playing and the recent plays.
namespace Microsoft.Devices
{
    using System.Collections.Generic;
    using System.IO;

    public class MediaHistory
    {
        public static MediaHistory Instance { get; } = new MediaHistory();

        public MediaHistoryItem NowPlaying { get; set; }

        public List<MediaHistoryItem> RecentPlays { get; } = new List<MediaHistoryItem>();

        public void WriteRecentPlay(MediaHistoryItem item)
        {
            this.RecentPlays.Insert(0, item);
        }
    }

    public class MediaHistoryItem
    {
        public string Title { get; set; }

        public Stream ImageStream { get; set; }

        public IDictionary<string, string> PlayerContext { get; } = new Dictionary<string, string>();
    }
}
