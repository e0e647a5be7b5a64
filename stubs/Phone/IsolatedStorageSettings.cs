// Stand-in for the phone's application settings, kept in memory for the one process that runs
// the app's part and its agents.
namespace System.IO.IsolatedStorage
{
    using System.Collections.Generic;

    public class IsolatedStorageSettings
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public static IsolatedStorageSettings ApplicationSettings { get; } = new IsolatedStorageSettings();

        public object this[string key]
        {
            get { return this.values[key]; }
            set { this.values[key] = value; }
        }

        public bool Contains(string key)
        {
            return this.values.ContainsKey(key);
        }

        /// <summary>
        /// Throws ArgumentException when the key is already there.
        /// </summary>
        public void Add(string key, object value)
        {
            this.values.Add(key, value);
        }
    }
}
