using System.Net;
using Google.GData.Client;
using Google.GData.Extensions;
using Google.GData.Extensions.MediaRss;
using Google.GData.YouTube;
using Google.YouTube;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.Serialization;
using System.Threading;
using System.Xml;

namespace YouTubeLibrary
{
    /// <summary>
    /// AtomBase Collection implementation for storing YouTubeCategory objects.
    /// </summary>
    public class YouTubeCategoryCollection : AtomBase
    {
        public YouTubeCategoryCollection()
        {
            // Protocol version 2 so the parser reads the category document with version 2 rules.
            ProtocolMajor = 2;
        }

        /// <summary>
        /// Builds a YouTubeCategory for each category element; any other element is delegated to a
        /// fresh YouTubeCategory so its parsing rules apply.
        /// </summary>
        public override AtomBase CreateAtomSubElement(XmlReader reader, AtomFeedParser parser)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }
            if (parser == null)
            {
                throw new ArgumentNullException("parser");
            }
            if (reader.LocalName.Equals(parser.Nametable.Category))
            {
                return new YouTubeCategory();
            }
            return new YouTubeCategory().CreateAtomSubElement(reader, parser);
        }

        public override string XmlName
        {
            // Returns null so the collection itself is not matched to any element name.
            get { return null; }
        }
    }

    /// <summary>
    /// "AuthenticationFailedException" exception.
    /// </summary>
    public class AuthenticationFailedException : Exception
    {
        public AuthenticationFailedException() : base()
        {
        }

        public AuthenticationFailedException(string message)
            : base(message)
        {
        }

        public AuthenticationFailedException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected AuthenticationFailedException(SerializationInfo info, StreamingContext context)
        {
        }
    }

    /// <summary>
    /// "UploadFailedException" exception.
    /// </summary>
    public class UploadFailedException : Exception
    {
        public UploadFailedException() : base()
        {
        }

        public UploadFailedException(string message)
            : base(message)
        {
        }

        public UploadFailedException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected UploadFailedException(SerializationInfo info, StreamingContext context)
        {
        }
    }

    /// <summary>
    /// "GetCategoriesFailedException" exception.
    /// </summary>
    public class GetCategoriesFailedException : Exception
    {
        public GetCategoriesFailedException() : base()
        {
        }

        public GetCategoriesFailedException(string message)
            : base(message)
        {
        }

        public GetCategoriesFailedException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected GetCategoriesFailedException(SerializationInfo info, StreamingContext context)
        {
        }
    }

    /// <summary>
    /// "GetUrlFailedException" exception.
    /// </summary>
    public class GetUrlFailedException : Exception
    {
        public GetUrlFailedException() : base()
        {
        }

        public GetUrlFailedException(string message)
            : base(message)
        {
        }

        public GetUrlFailedException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected GetUrlFailedException(SerializationInfo info, StreamingContext context)
        {
        }
    }

    /// <summary>
    /// "GetEmbedCodeFailedException" exception.
    /// </summary>
    public class GetEmbedCodeFailedException : Exception
    {
        public GetEmbedCodeFailedException() : base()
        {
        }

        public GetEmbedCodeFailedException(string message)
            : base(message)
        {
        }

        public GetEmbedCodeFailedException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected GetEmbedCodeFailedException(SerializationInfo info, StreamingContext context)
        {
        }
    }

    /// <summary>
    /// "GetVideoIdFailedException" exception.
    /// </summary>
    public class GetVideoIdFailedException : Exception
    {
        public GetVideoIdFailedException() : base()
        {
        }

        public GetVideoIdFailedException(string message)
            : base(message)
        {
        }

        public GetVideoIdFailedException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected GetVideoIdFailedException(SerializationInfo info, StreamingContext context)
        {
        }
    }

    /// <summary>Video privacy setting.</summary>
    public enum Privacy
    {
        Public = 0,
        Private = 1,
        Unlisted = 2
    }

    /// <summary>
    /// "YouTubeLibrary" support library.
    /// </summary>
    public class YouTubeLib
    {
        /// <summary>
        /// Languages for which localized category labels are requested; matched exactly against the
        /// specific UI culture name.
        /// </summary>
        private readonly string[] _allowedLangCodes = new string[]
            {
                "zh-TW", "cs-CZ", "nl-NL", "en-GB", "en-US", "fr-FR", "de-DE", "it-IT",
                "ja-JP", "ko-KR", "pl-PL", "pt-BR", "ru-RU", "es-ES", "es-MX", "sv-SE"
            };
        private const string _viewUrl = "http://www.youtube.com/watch?v=";
        private const string _uploadUrl = "http://uploads.gdata.youtube.com/feeds/api/users/default/uploads";
        private const string _videoIdStart = "video:";
        private const string _embedVideoId = "{ID}";
        /// <summary>
        /// {ID} is replaced with the video ID by GetEmbedCode; the token must stay in sync with
        /// _embedVideoId.
        /// </summary>
        private const string _embedCode = "<iframe title=\"YouTube video player\" class=\"youtube-player\" type=\"text/html\" width=\"640\" height=\"385\" src=\"http://www.youtube.com/embed/{ID}\" frameborder=\"0\" allowFullScreen></iframe>";
        /// <summary>
        /// Also used as the category scheme on uploads, so the category term must come from this
        /// document.
        /// </summary>
        private const string _categoryFile = "http://gdata.youtube.com/schemas/2007/categories.cat";
        /// <summary>
        /// One day in milliseconds (1000 * 60 * 60 * 24 = 86,400,000), so long uploads are not cut
        /// off by the default request timeout; still fits in an int.
        /// </summary>
        private const int _timeoutInMilliseconds = 1000 * 60 * 60 * 24;
        /// <summary>
        /// Shared token for InsertAsync and CancelAsync; both must use the same value for cancel to
        /// reach the running upload.
        /// </summary>
        private const int _uploadID = 0;
        private YouTubeRequest _request = null;
        private YouTubeEntry _uploadResult = null;

        /// <summary>Whether authentication has been done.</summary>
        public bool IsAuthenticated { get; private set; }
        /// <summary>Callback with upload progress.</summary>
        public UploadProgressEvent UploadProgressHandler { get; set; }
        /// <summary>Callback for when upload is completed.</summary>
        public UploadCompleteEvent UploadCompletedHandler { get; set; }

        public delegate void UploadProgressEvent(double progressFraction);
        public delegate void UploadCompleteEvent(YouTubeLib lib, Exception error, bool wasCancelled);

        /// <summary>
        /// Constructor.
        /// </summary>
        public YouTubeLib()
        {
        }

        /// <summary>
        /// Authenticates the user for YouTube access.
        /// </summary>
        /// <param name="applicationName">Application name to send with the request.</param>
        /// <param name="devKey">Developer key for app, use YouTube website.</param>
        /// <param name="username">YouTube username.</param>
        /// <param name="password">YouTube password.</param>
        /// <exception cref="AuthenticationFailedException">Thrown when authentication failed.</exception>
        public void AuthenticateUser(string applicationName, string devKey, string username, string password)
        {
            // Reset first so a failed attempt leaves the instance marked unauthenticated even if
            // it was signed in before.
            IsAuthenticated = false;
            try
            {
                // Create YouTube live objects
                YouTubeRequestSettings settings = new YouTubeRequestSettings(applicationName, devKey, username, password);
                // Replaces any earlier request object; handlers added to the old service by
                // UploadVideo are not carried over.
                _request = new YouTubeRequest(settings);

                // Authenticate
                _request.Service.QueryClientLoginToken();

                IsAuthenticated = true;
            }
            catch (WebException ex)
            {
                // A protocol error means the server answered and rejected the login; network-level
                // failures are rethrown unchanged so callers can tell them apart.
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    throw new AuthenticationFailedException();
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Uploads a video.
        /// </summary>
        /// <param name="filePath">Path of video file to upload.</param>
        /// <param name="title">Video title.</param>
        /// <param name="category">Video category.</param>
        /// <param name="privacyLevel">Level of privacy.</param>
        /// <param name="contentType">MIME Content Type of the file.</param>
        /// <exception cref="AuthenticationFailedException">Thrown when authentication has not been done.</exception>
        /// <exception cref="UploadFailedException">Thrown when there is a problem uploading the video.</exception>
        public void UploadVideo(string filePath, string title, string category, Privacy privacyLevel, string contentType)
        {
            // Both checks are needed: IsAuthenticated is reset to false at the start of
            // AuthenticateUser while _request may still hold an earlier object.
            if (!IsAuthenticated || _request == null)
            {
                throw new AuthenticationFailedException();
            }

            // Handle upload events; removed first so a later upload on the same service calls each
            // handler once
            _request.Service.AsyncOperationProgress -= UploadProgress;
            _request.Service.AsyncOperationCompleted -= UploadCompleted;
            _request.Service.AsyncOperationProgress += UploadProgress;
            _request.Service.AsyncOperationCompleted += UploadCompleted;

            // Set timeout
            GDataRequestFactory requestFactory = _request.Service.RequestFactory as GDataRequestFactory;
            if (requestFactory != null)
            {
                // Only applied when the factory is a GDataRequestFactory; other factories keep
                // their own timeout.
                requestFactory.Timeout = _timeoutInMilliseconds;
            }

            try
            {
                // Create video upload object
                Google.YouTube.Video video = new Google.YouTube.Video();
                video.Title = title;
                video.Tags.Add(new MediaCategory(category, _categoryFile));
                // Developer tag attached to every upload, using the developer tags scheme rather
                // than the category scheme.
                video.Tags.Add(new MediaCategory("SnagitWindows", "http://gdata.youtube.com/schemas/2007/developertags.cat"));

                // Set privacy level
                switch (privacyLevel)
                {
                    case Privacy.Private:
                        video.YouTubeEntry.Private = true;
                        break;
                    case Privacy.Public:
                        video.YouTubeEntry.Private = false;
                        break;
                    // Unlisted is sent as a public entry plus a yt:accessControl element that
                    // denies listing; without the extension the video would be fully public.
                    case Privacy.Unlisted:
                        video.YouTubeEntry.Private = false;
                        XmlDocument doc = new XmlDocument();
                        XmlDocumentFragment fragment = doc.CreateDocumentFragment();
                        fragment.InnerXml = "<yt:accessControl xmlns:yt='http://gdata.youtube.com/schemas/2007' action='list' permission='denied'/>";
                        video.YouTubeEntry.ExtensionElements.Add(new XmlExtension(fragment));

                        break;
                }

                // Add file
                video.YouTubeEntry.MediaSource = new MediaFileSource(filePath, contentType);

                // Upload it!
                _request.Service.InsertAsync(new Uri(_uploadUrl), video.AtomEntry, _uploadID);
            }
            catch (Exception)
            {
                // Only failures while building or starting the request land here; the inner
                // exception is not kept.
                throw new UploadFailedException();
            }
        }

        /// <summary>
        /// Cancels upload.
        /// </summary>
        public void CancelUpload()
        {
            if (!IsAuthenticated || _request == null)
            {
                return;
            }

            // Cancels by the fixed user token _uploadID, which is also the token passed to
            // InsertAsync; only one upload per instance can be told apart.
            _request.Service.CancelAsync(_uploadID);
        }

        /// <summary>
        /// Gets the URL to view the uploaded video.
        /// </summary>
        /// <returns>Valid URL of uploaded video.</returns>
        /// <exception cref="GetUrlFailedException">Thrown when there is a problem accessing the URL.</exception>
        public string GetUploadUrl()
        {
            string url = string.Empty;
            try
            {
                // Rethrown as GetUrlFailedException; other exception types pass through unchanged.
                string videoId = GetVideoId();
                url = _viewUrl + videoId;
            }
            catch (GetVideoIdFailedException)
            {
                throw new GetUrlFailedException();
            }
            return url;
        }

        /// <summary>
        /// Gets the embed code for the uploaded video.
        /// </summary>
        /// <returns>Valid embed code for uploaded video.</returns>
        /// <exception cref="GetEmbedCodeFailedException">Thrown when there is a problem accessing the embed code.</exception>
        public string GetEmbedCode()
        {
            string embed = string.Empty;
            try
            {
                string videoId = GetVideoId();
                embed = _embedCode.Replace(_embedVideoId, videoId);
            }
            catch (GetVideoIdFailedException)
            {
                throw new GetEmbedCodeFailedException();
            }
            return embed;
        }

        /// <summary>
        /// Gets the video ID of the uploaded file.
        /// </summary>
        /// <returns>Video ID.</returns>
        /// <exception cref="GetVideoIdFailedException">Thrown when there is a problem accessing the ID.</exception>
        public string GetVideoId()
        {
            string videoId = string.Empty;
            if (_uploadResult != null)
            {
                string url = _uploadResult.Id.Uri.Content;
                // The entry ID URI carries the video ID after the "video:" marker; everything
                // after it is taken, e.g. "...:video:abc123" gives "abc123".
                int idStart = url.IndexOf(_videoIdStart);
                if (idStart > -1)
                {
                    videoId = url.Substring(idStart + _videoIdStart.Length);
                }
                else
                {
                    // Thrown when the ID has no "video:" marker; callers map this to their own
                    // failure exception.
                    throw new GetVideoIdFailedException();
                }
            }
            else
            {
                // No upload has completed yet, or the completed event carried no entry.
                throw new GetVideoIdFailedException();
            }
            return videoId;
        }

        /// <summary>
        /// Gets all video categories allowed for upload.
        /// </summary>
        /// <returns>List of Key-Value pairs of category names and category terms.</returns>
        /// <exception cref="GetCategoriesFailedException">Thrown when there is a problem accessing the categories.</exception>
        public List<KeyValuePair<string, string>> GetCategories()
        {
            List<KeyValuePair<string, string>> categories = new List<KeyValuePair<string, string>>();
            try
            {
                // Use user's language to localize categories (only if available)
                CultureInfo ci = Thread.CurrentThread.CurrentUICulture;
                // CreateSpecificCulture turns a neutral culture into a specific one, e.g. "fr" to
                // "fr-FR", so it can match the list. The invariant culture yields an empty name
                // and no match.
                string langCode = CultureInfo.CreateSpecificCulture(ci.Name).Name;
                bool isValid = false;
                // The loop keeps running after a match; the result is only whether any code is
                // equal, compared case-sensitively.
                foreach (string code in _allowedLangCodes)
                {
                    if (code == langCode)
                    {
                        isValid = true;
                    }
                }
                string location = _categoryFile;
                // Unlisted languages get no hl parameter, so the server returns its default
                // labels.
                if (isValid) // Only use if allowed, otherwise defaults to English
                {
                    location += "?hl=" + langCode;
                }

                // Get categories
                AtomCategoryCollection cats = YouTubeQuery.GetCategories(new Uri(location), new YouTubeCategoryCollection());
                // Only display assignable categories
                foreach (AtomCategory category in cats)
                {
                    // The cast holds because YouTubeCategoryCollection creates YouTubeCategory
                    // objects for category elements.
                    YouTubeCategory ytCategory = (YouTubeCategory)category;
                    if (ytCategory.Assignable)
                    {
                        // Key is the display label, value is the term passed as category to
                        // UploadVideo.
                        categories.Add(new KeyValuePair<string, string>(category.Label, category.Term));
                    }
                }
            }
            catch (Exception)
            {
                // Any failure, including network errors and a bad cast, becomes this exception
                // with no inner exception; partial results are discarded.
                throw new GetCategoriesFailedException();
            }
            return categories;
        }

        /// <summary>
        /// Handles completion of the asynchronous upload.
        /// </summary>
        private void UploadCompleted(object sender, AsyncOperationCompletedEventArgs e)
        {
            // The result is stored before the callback runs so GetVideoId, GetUploadUrl and
            // GetEmbedCode work from inside the completed handler. The cast assumes the entry is a
            // YouTubeEntry; on error or cancel it may hold no usable entry.
            _uploadResult = (YouTubeEntry)e.Entry;

            // It is not our responsibility if this event has not been subscribed to.
            if (UploadCompletedHandler != null)
            {
                // Invoke completed callback
                UploadCompletedHandler.Invoke(this, e.Error, e.Cancelled);
            }
        }

        /// <summary>
        /// Handles progress of the asynchronous upload.
        /// </summary>
        private void UploadProgress(object sender, AsyncOperationProgressEventArgs e)
        {
            // It is not our responsibility if this event has not been subscribed to.
            if (UploadProgressHandler != null)
            {
                UploadProgressHandler.Invoke(e.ProgressPercentage / 100.0);
            }
        }
    }
}
