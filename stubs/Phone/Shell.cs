// Stand-in for the phone's Microsoft.Phone.Shell API: pinned tiles that keep the data they show.
namespace Microsoft.Phone.Shell
{
    using System;
    using System.Collections.Generic;

    public class ShellTile
    {
        /// <summary>
        /// The list starts empty in this stub, unlike the phone, whose ActiveTiles always holds the
        /// application tile first.
        /// </summary>
        private static readonly List<ShellTile> Tiles = new List<ShellTile>();

        private ShellTile(Uri navigationUri, ShellTileData data)
        {
            this.NavigationUri = navigationUri;
            this.Data = data;
        }

        public static IEnumerable<ShellTile> ActiveTiles
        {
            get { return Tiles; }
        }

        public Uri NavigationUri { get; private set; }

        /// <summary>
        /// What the tile shows now.
        /// </summary>
        public ShellTileData Data { get; private set; }

        public static void Create(Uri navigationUri, ShellTileData initialData)
        {
            Tiles.Add(new ShellTile(navigationUri, initialData));
        }

        public void Update(ShellTileData data)
        {
            this.Data = data;
        }

        /// <summary>
        /// Unpins the tile.
        /// </summary>
        public void Delete()
        {
            Tiles.Remove(this);
        }
    }

    public abstract class ShellTileData
    {
        public string Title { get; set; }
    }

    public class StandardTileData : ShellTileData
    {
        public Uri BackgroundImage { get; set; }

        public string BackContent { get; set; }

        public string BackTitle { get; set; }

        public Uri BackBackgroundImage { get; set; }
    }
}
