using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using Microsoft.Consulting.Phone.LastFm.Client.ViewModel;
using Microsoft.Consulting.Phone.LastFm.Common;
using Microsoft.Consulting.Phone.LastFm.Common.Cache;
using Microsoft.Phone.Scheduler;
using Microsoft.Phone.Shell;

namespace LastFm.TileImageUpdateAgent
{
    /// <summary>
    /// Refreshes the images on pinned secondary tiles for my events, events near me and top weekly
    /// artists, each from the first item of freshly loaded data.
    /// </summary>
    public class ScheduledAgent : ScheduledTaskAgent
    {
        /// <summary>
        /// Any exception from one update skips the updates after it, because all three share one
        /// try block, and the catch discards it.
        /// </summary>
        protected override void OnInvoke(ScheduledTask task)
        {
            try
            {
                // Updates run only when the last scheduled time fell on a different calendar date
                // than now, so a second run on the same day does nothing.
                if (task.LastScheduledTime.Date != DateTime.Now.Date)
                {
                    UpdateMyEventsImageIfPinned();
                    UpdateLocalEventsImageIfPinned();
                    UpdateTopWeeklyArtistsImageIfPinned();
                }
            }
            catch (Exception)
            {
            }

            // NotifyComplete is reached whether the updates succeeded or threw, so the scheduler
            // is always told the agent has finished.
            NotifyComplete();
        }

        private void UpdateMyEventsImageIfPinned()
        {
            // Only the first active tile whose navigation URI contains "events=my" is updated;
            // without such a tile nothing is loaded.
            var tile = ShellTile.ActiveTiles.FirstOrDefault(t => t.NavigationUri.ToString().Contains("events=my"));
            if (tile != null)
            {
                var vm = new EventsPageViewModel();
                
                // Without a cached "Session" value, user events are not requested and the tile
                // keeps its current content.
                var session = CacheManager.GetValue<UserSession>("Session");
                if (session != null)
                {
                    // The cached session is copied into the shared LastFmApplication.UserSession,
                    // and the username for the request is read back from there.
                    LastFmApplication.UserSession = session;
                    vm.LoadUserEvents(LastFmApplication.UserSession.Session.Username);

                    // The load completes elsewhere, so this polls UserEvents: at most 60 sleeps of
                    // 50 ms, about 3 seconds, before giving up and leaving the tile unchanged.
                    int spin = 0;
                    while ((vm.UserEvents == null) && (spin++ < 60))
                    {
                        Thread.Sleep(50);
                    }
                    if (vm.UserEvents != null)
                    {
                        // The packaged background is the default when the list is empty; it is
                        // replaced by the first event's image URL otherwise.
                        Uri newImage = new Uri("/images/SecondaryTileBackground.png", UriKind.Relative);

                        EventViewModel firstEvent = vm.UserEvents.FirstOrDefault();
                        if (firstEvent != null)
                        {
                            newImage = new Uri(firstEvent.ImageUrl);
                        }

                        // The image is handed to the cache first, and the front background then
                        // uses the URI that CachedVersionOfTileImage returns for it.
                        CacheManager.AddTileImage(newImage);

                        StandardTileData tileData = new StandardTileData
                        {
                            Title = "Last.fm",
                            BackgroundImage = CacheManager.CachedVersionOfTileImage(newImage),
                            BackContent = "my events",
                            BackTitle = "Last.fm",
                            BackBackgroundImage = new Uri("/images/SecondaryTileBackground.png", UriKind.Relative)
                        };

                        tile.Update(tileData);
                    }
                }
            }
        }

        private void UpdateLocalEventsImageIfPinned()
        {
            var tile = ShellTile.ActiveTiles.FirstOrDefault(t => t.NavigationUri.ToString().Contains("events=local"));
            if (tile != null)
            {
                var vm = new EventsPageViewModel();
                
                // No session is needed here; like the other updates, this one waits up to about 3
                // seconds for EventsNearMe to become non-null.
                vm.LoadEventsNearMe();

                int spin = 0;
                while ((vm.EventsNearMe == null) && (spin++ < 60))
                {
                    Thread.Sleep(50);
                }
                if (vm.EventsNearMe != null)
                {
                    Uri newImage = new Uri("/images/SecondaryTileBackground.png", UriKind.Relative);

                    EventViewModel firstEvent = vm.EventsNearMe.FirstOrDefault();
                    if (firstEvent != null)
                    {
                        newImage = new Uri(firstEvent.ImageUrl);
                    }

                    CacheManager.AddTileImage(newImage);

                    StandardTileData tileData = new StandardTileData
                    {
                        Title = "Last.fm",
                        BackgroundImage = CacheManager.CachedVersionOfTileImage(newImage),
                        BackContent = "events near me",
                        BackTitle = "Last.fm",
                        BackBackgroundImage = new Uri("/images/SecondaryTileBackground.png", UriKind.Relative)
                    };

                    tile.Update(tileData);
                }
            }

        }

        private void UpdateTopWeeklyArtistsImageIfPinned()
        {
            var tile = ShellTile.ActiveTiles.FirstOrDefault(t => t.NavigationUri.ToString().Contains("top=weeklyartists"));
            if (tile != null)
            {
                string query;
                // A relative URI has no Query property available, so the query is cut from its
                // string form starting at the '?'.
                if (tile.NavigationUri.IsAbsoluteUri)
                {
                    query = tile.NavigationUri.Query;
                }
                else
                {
                    query = tile.NavigationUri.ToString().Substring(tile.NavigationUri.ToString().IndexOf('?'));
                }
                // For "?username=someuser&top=weeklyartists" the split yields "username=someuser"
                // and "top=weeklyartists".
                string[] parameters = query.TrimStart('?').Split('&');
                // The first parameter starting with "username" in any case supplies the name;
                // Substring(9) drops the nine characters of "username=", giving "someuser". First
                // throws when no such parameter exists, which ends the run in OnInvoke's catch.
                string username = parameters.First(s => s.StartsWith("username", StringComparison.OrdinalIgnoreCase)).Substring(9);

                var vm = new UserInfoPageViewModel();

                vm.LoadTopWeeklyArtists(username);

                int spin = 0;
                while ((vm.TopWeeklyArtists == null) && (spin++ < 60))
                {
                    Thread.Sleep(50);
                }
                if (vm.TopWeeklyArtists != null)
                {
                    Uri newImage = new Uri("/images/SecondaryTileBackground.png", UriKind.Relative);
                    // These defaults remain when the artist list is empty: back title "Last.fm"
                    // and back content "top weekly artist".
                    string backContent = "top weekly artist";
                    string backTitle = "Last.fm";

                    ArtistLinkViewModel artist = vm.TopWeeklyArtists.FirstOrDefault();
                    if (artist != null)
                    {
                        // With an artist, "top weekly artist" moves to the back title and the
                        // lower-cased artist name becomes the back content, so "Some Band" shows
                        // as "some band".
                        backTitle = backContent;
                        newImage = new Uri(artist.ImageUrl);
                        backContent = artist.ArtistName.ToLower(CultureInfo.CurrentUICulture);
                    }

                    CacheManager.AddTileImage(newImage);

                    StandardTileData tileData = new StandardTileData
                    {
                        Title = "Last.fm",
                        BackgroundImage = CacheManager.CachedVersionOfTileImage(newImage),
                        BackContent = backContent,
                        BackTitle = backTitle,
                        BackBackgroundImage = new Uri("/images/SecondaryTileBackground.png", UriKind.Relative)
                    };

                    tile.Update(tileData);
                }
            }
        }

    }
}
