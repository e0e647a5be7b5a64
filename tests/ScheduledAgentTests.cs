/*
 * Runs the scheduled agent through the phone's "tiles" command with one tile pinned and checks
 * what it writes to that tile. Alice's rows expect the first item's image, saved under
 * Shared/ShellContent and linked by an isostore URI. Bob's rows expect the default background. The
 * second theory expects no update on a run the same day or for a tile whose link has no username.
 */
namespace Tests
{
    using System.IO.IsolatedStorage;
    using System.Linq;
    using Microsoft.Phone.Shell;
    using Xunit;

    public class ScheduledAgentTests : PhoneTests
    {
        [Theory]
        [InlineData("alice", "/MainPage.xaml?events=my", "lanterns-live.png", "Last.fm", "my events")]
        [InlineData("alice", "/MainPage.xaml?events=local", "quiet-engines-live.png", "Last.fm", "events near me")]
        [InlineData("alice", "/UserInfo.xaml?username=alice&top=weeklyartists", "lanterns.png", "top weekly artist", "the lanterns")]
        [InlineData("bob", "/MainPage.xaml?events=my", null, "Last.fm", "my events")]
        [InlineData("bob", "/UserInfo.xaml?username=bob&top=weeklyartists", null, "Last.fm", "top weekly artist")]
        public void TilesGetTheFirstItemsImageOrTheDefault(string user, string tile, string image, string backTitle, string backContent)
        {
            this.Start(user, Lanterns, tile);
            Execute("tiles");

            var data = (StandardTileData)ShellTile.ActiveTiles.Single().Data;
            // With no image the tile falls back to the app's own background; otherwise the file
            // name is joined to the shared tile folder.
            string expected = image == null ? "/images/SecondaryTileBackground.png" : "isostore:/Shared/ShellContent/" + image;
            Assert.Equal((expected, backTitle, backContent), (data.BackgroundImage.ToString(), data.BackTitle, data.BackContent));
            // The image must also exist in isolated storage, not only be named on the tile.
            Assert.True(image == null || IsolatedStorageFile.GetUserStoreForApplication().FileExists("Shared/ShellContent/" + image));
        }

        [Theory]
        [InlineData("/MainPage.xaml?events=my", "0")]
        [InlineData("/UserInfo.xaml?top=weeklyartists", "1")]
        public void TileIsLeftAloneOnASecondRunTheSameDayOrWithNoUsername(string tile, string daysSinceLastRun)
        {
            this.Start("alice", Lanterns, tile);
            // The number after "tiles" is the days since the last run, so 0 means the same day.
            Execute("tiles " + daysSinceLastRun);

            // A run that updates the tile sets BackContent, as the first theory shows, so null
            // means the tile was left as pinned.
            Assert.Null(((StandardTileData)ShellTile.ActiveTiles.Single().Data).BackContent);
        }
    }
}
