// Replacement of Google's GData .NET client library, which NuGet does not serve: Google.GData.YouTube.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using Google.GData.Client;
using Google.GData.Extensions.MediaRss;
using Google.YouTube;

namespace Google.GData.YouTube
{
    /// <summary>
    /// The YouTube service: ClientLogin sign-in and uploads of an entry with its media file.
    /// </summary>
    public class YouTubeService
    {
        private const string _clientLoginUrl = "http://www.google.com/accounts/ClientLogin";
        private const int _chunkSize = 64 * 1024;
        private readonly YouTubeRequestSettings _settings;
        /// <summary>Running uploads by user token; the value turns true when the upload is cancelled.</summary>
        private readonly ConcurrentDictionary<object, bool> _uploads = new ConcurrentDictionary<object, bool>();
        private string _authToken = null;

        public YouTubeService(YouTubeRequestSettings settings)
        {
            _settings = settings;
        }

        /// <summary>Settings of the requests that the service makes.</summary>
        public GDataRequestFactory RequestFactory { get; } = new GDataRequestFactory();

        /// <summary>Raised on the upload's thread as the media's bytes are sent.</summary>
        public event EventHandler<AsyncOperationProgressEventArgs> AsyncOperationProgress;
        /// <summary>Raised on the upload's thread when the upload ends.</summary>
        public event EventHandler<AsyncOperationCompletedEventArgs> AsyncOperationCompleted;

        /// <summary>
        /// Signs in with ClientLogin and keeps the token for the later requests.
        /// </summary>
        /// <exception cref="WebException">Status ProtocolError when the server rejects the sign-in.</exception>
        public string QueryClientLoginToken()
        {
            HttpWebRequest request = CreateRequest(new Uri(_clientLoginUrl));
            request.ContentType = "application/x-www-form-urlencoded";
            byte[] form = Encoding.UTF8.GetBytes("Email=" + Uri.EscapeDataString(_settings.Username)
                + "&Passwd=" + Uri.EscapeDataString(_settings.Password)
                + "&service=youtube&source=" + Uri.EscapeDataString(_settings.ApplicationName));
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(form, 0, form.Length);
            }
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.StartsWith("Auth="))
                    {
                        _authToken = line.Substring("Auth=".Length);
                    }
                }
            }
            return _authToken;
        }

        /// <summary>
        /// Starts posting the entry with its media file as multipart/related on a background thread.
        /// </summary>
        public void InsertAsync(Uri uri, AtomEntry entry, object userToken)
        {
            _uploads[userToken] = false;
            Thread thread = new Thread(() => Upload(uri, entry, userToken));
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Stops the running upload that has the token; it then completes as cancelled.
        /// </summary>
        public void CancelAsync(object userToken)
        {
            _uploads.TryUpdate(userToken, true, false);
        }

        private void Upload(Uri uri, AtomEntry entry, object userToken)
        {
            YouTubeEntry result = null;
            Exception error = null;
            bool cancelled = false;
            Stream media = entry.MediaSource.Data;
            try
            {
                string boundary = "END_OF_PART_" + Guid.NewGuid().ToString("N");
                StringBuilder xml = new StringBuilder();
                using (XmlWriter writer = XmlWriter.Create(xml, new XmlWriterSettings { OmitXmlDeclaration = true }))
                {
                    entry.SaveToXml(writer);
                }
                byte[] head = Encoding.UTF8.GetBytes("--" + boundary + "\r\nContent-Type: application/atom+xml; charset=UTF-8\r\n\r\n"
                    + xml + "\r\n--" + boundary + "\r\nContent-Type: " + entry.MediaSource.ContentType
                    + "\r\nContent-Transfer-Encoding: binary\r\n\r\n");
                byte[] tail = Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");

                HttpWebRequest request = CreateRequest(uri);
                request.ContentType = "multipart/related; boundary=\"" + boundary + "\"";
                request.ContentLength = head.Length + media.Length + tail.Length;
                request.AllowWriteStreamBuffering = false;
                Stream stream = request.GetRequestStream();
                stream.Write(head, 0, head.Length);
                byte[] buffer = new byte[_chunkSize];
                long sent = 0;
                int count;
                while (!cancelled && (count = media.Read(buffer, 0, buffer.Length)) > 0)
                {
                    stream.Write(buffer, 0, count);
                    sent += count;
                    AsyncOperationProgress?.Invoke(this, new AsyncOperationProgressEventArgs((int)(sent * 100 / media.Length), userToken));
                    _uploads.TryGetValue(userToken, out cancelled);
                }
                if (cancelled)
                {
                    request.Abort();
                }
                else
                {
                    stream.Write(tail, 0, tail.Length);
                    stream.Close();
                    using (WebResponse response = request.GetResponse())
                    {
                        XmlDocument reply = new XmlDocument();
                        reply.Load(response.GetResponseStream());
                        result = new YouTubeEntry();
                        XmlElement id = reply.DocumentElement["id", AtomEntry.AtomNamespace];
                        result.Id = new AtomId { Uri = new AtomUri { Content = id?.InnerText } };
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }
            finally
            {
                media.Dispose();
                _uploads.TryRemove(userToken, out _);
            }
            AsyncOperationCompleted?.Invoke(this, new AsyncOperationCompletedEventArgs(result, error, cancelled, userToken));
        }

        /// <summary>A POST with the service's timeout, developer key and sign-in token.</summary>
        private HttpWebRequest CreateRequest(Uri uri)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "POST";
            request.Timeout = RequestFactory.Timeout;
            request.Headers["X-GData-Key"] = "key=" + _settings.DeveloperKey;
            if (_authToken != null)
            {
                request.Headers["Authorization"] = "GoogleLogin auth=" + _authToken;
            }
            return request;
        }
    }

    /// <summary>
    /// A YouTube video entry: the Atom entry with its media categories and privacy.
    /// </summary>
    public class YouTubeEntry : AtomEntry
    {
        internal const string YouTubeNamespace = "http://gdata.youtube.com/schemas/2007";

        public bool Private { get; set; }
        internal List<MediaCategory> Categories { get; } = new List<MediaCategory>();

        /// <summary>Writes media:group with the categories and, when private, yt:private.</summary>
        protected override void SaveInnerXml(XmlWriter writer)
        {
            writer.WriteStartElement("media", "group", MediaCategory.MediaNamespace);
            foreach (MediaCategory category in Categories)
            {
                category.Save(writer);
            }
            if (Private)
            {
                writer.WriteElementString("yt", "private", YouTubeNamespace, string.Empty);
            }
            writer.WriteEndElement();
        }
    }

    /// <summary>
    /// A category of the YouTube category document; Assignable when uploads may use it.
    /// </summary>
    public class YouTubeCategory : AtomCategory
    {
        public bool Assignable { get; set; }

        internal override void ReadElement(XmlElement element)
        {
            base.ReadElement(element);
            Assignable = element["assignable", YouTubeEntry.YouTubeNamespace] != null;
        }
    }

    /// <summary>
    /// Reads YouTube documents.
    /// </summary>
    public static class YouTubeQuery
    {
        /// <summary>
        /// Gets the app:categories document and returns, in document order, the categories that the
        /// given object makes for its child elements.
        /// </summary>
        public static AtomCategoryCollection GetCategories(Uri uri, AtomBase parent)
        {
            XmlDocument document = new XmlDocument();
            using (WebResponse response = WebRequest.Create(uri).GetResponse())
            {
                document.Load(response.GetResponseStream());
            }
            AtomFeedParser parser = new AtomFeedParser();
            AtomCategoryCollection categories = new AtomCategoryCollection();
            foreach (XmlNode node in document.DocumentElement.ChildNodes)
            {
                XmlElement element = node as XmlElement;
                if (element == null)
                {
                    continue;
                }
                XmlReader reader = new XmlNodeReader(element);
                reader.MoveToContent();
                AtomCategory category = parent.CreateAtomSubElement(reader, parser) as AtomCategory;
                if (category != null)
                {
                    category.ReadElement(element);
                    categories.Add(category);
                }
            }
            return categories;
        }
    }
}
