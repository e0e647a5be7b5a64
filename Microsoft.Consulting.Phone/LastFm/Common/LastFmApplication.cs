namespace Microsoft.Consulting.Phone.LastFm.Common
{
    /// <summary>
    /// State that the app and its agents share in one process.
    /// </summary>
    public static class LastFmApplication
    {
        public static UserSession UserSession { get; set; } = new UserSession();
    }
}
