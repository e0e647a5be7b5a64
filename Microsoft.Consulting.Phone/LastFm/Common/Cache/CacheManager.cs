namespace Microsoft.Consulting.Phone.LastFm.Common.Cache
{
    using System;
    using System.IO;
    using System.IO.IsolatedStorage;
    using System.Net.Http;

    /// <summary>
    /// Values the app stores in the application settings, and tile images kept in isolated storage
    /// under Shared/ShellContent, where the phone reads tile images from.
    /// </summary>
    public static class CacheManager
    {
        private const string TileImageFolder = "Shared/ShellContent";

        private static readonly HttpClient Client = new HttpClient();

        /// <summary>
        /// The value stored under the key, or default(T) when there is none.
        /// </summary>
        public static T GetValue<T>(string key)
        {
            IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
            return settings.Contains(key) ? (T)settings[key] : default(T);
        }

        /// <summary>
        /// Downloads an absolute image into isolated storage and returns once it is there. A
        /// relative Uri is one of the app's own images, with nothing to download.
        /// </summary>
        public static void AddTileImage(Uri image)
        {
            if (!image.IsAbsoluteUri)
            {
                return;
            }

            byte[] data = Client.GetByteArrayAsync(image).Result;
            using (IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication())
            {
                isoStore.CreateDirectory(TileImageFolder);
                using (IsolatedStorageFileStream file = isoStore.CreateFile(TileImageFolder + "/" + TileImageName(image)))
                {
                    file.Write(data, 0, data.Length);
                }
            }
        }

        /// <summary>
        /// The "isostore:" Uri of the copy that AddTileImage made, or a relative Uri as it is.
        /// </summary>
        public static Uri CachedVersionOfTileImage(Uri image)
        {
            return image.IsAbsoluteUri ? new Uri("isostore:/" + TileImageFolder + "/" + TileImageName(image)) : image;
        }

        private static string TileImageName(Uri image)
        {
            return Path.GetFileName(image.AbsolutePath);
        }
    }
}
