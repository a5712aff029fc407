// Replacement of Google's GData .NET client library, which NuGet does not serve: Google.YouTube.
using System.Collections.Generic;
using Google.GData.Client;
using Google.GData.Extensions.MediaRss;
using Google.GData.YouTube;

namespace Google.YouTube
{
    /// <summary>
    /// The application and account that a YouTubeRequest works for.
    /// </summary>
    public class YouTubeRequestSettings
    {
        public YouTubeRequestSettings(string applicationName, string developerKey, string username, string password)
        {
            ApplicationName = applicationName;
            DeveloperKey = developerKey;
            Username = username;
            Password = password;
        }

        internal string ApplicationName { get; }
        internal string DeveloperKey { get; }
        internal string Username { get; }
        internal string Password { get; }
    }

    /// <summary>
    /// Holds the YouTube service made from the settings.
    /// </summary>
    public class YouTubeRequest
    {
        public YouTubeRequest(YouTubeRequestSettings settings)
        {
            Service = new YouTubeService(settings);
        }

        public YouTubeService Service { get; }
    }

    /// <summary>
    /// A video to upload: a view of its YouTubeEntry.
    /// </summary>
    public class Video
    {
        public string Title
        {
            get { return YouTubeEntry.Title; }
            set { YouTubeEntry.Title = value; }
        }

        /// <summary>The media categories of the entry.</summary>
        public List<MediaCategory> Tags
        {
            get { return YouTubeEntry.Categories; }
        }

        public YouTubeEntry YouTubeEntry { get; } = new YouTubeEntry();

        /// <summary>The same entry as YouTubeEntry.</summary>
        public AtomEntry AtomEntry
        {
            get { return YouTubeEntry; }
        }
    }
}
