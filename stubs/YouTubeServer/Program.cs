// Stand-in for the YouTube service (ClientLogin sign-in, the upload category document and uploads), not
// Google's: used as the HTTP proxy, so the library's own addresses reach it. It keeps what it is sent in
// memory. Start: dotnet run --project stubs/YouTubeServer -- PORT USER PASSWORD
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mime;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml.Linq;

namespace YouTubeServer
{
    /// <summary>
    /// A video that the stand-in keeps.
    /// </summary>
    public class StoredVideo
    {
        /// <summary>
        /// Imitates the YouTube service over HTTP: an HttpListener reached as the proxy routes
        /// ClientLogin sign-in, the category document and uploads, and keeps issued tokens and
        /// stored videos in memory. An upload needs a token from an earlier sign-in in its
        /// Authorization header. Its multipart body is split on the boundary, the first part is
        /// read as the Atom entry and the second is counted as the media. A category that is not an
        /// assignable term gets a 400 reply.
        /// </summary>
        public string Id { get; set; }
        public string Title { get; set; }
        public string Category { get; set; }
        public bool Private { get; set; }
        public bool ListDenied { get; set; }
        public List<string> DeveloperTags { get; set; }
        public long ByteCount { get; set; }
    }

    /// <summary>
    /// Stand-in for the YouTube service on an HttpListener, reached as the HTTP proxy: one account signs
    /// in, and its uploads are kept by ID.
    /// </summary>
    public class StandInServer
    {
        private const string _categoryScheme = "http://gdata.youtube.com/schemas/2007/categories.cat";
        private const string _developerTagScheme = "http://gdata.youtube.com/schemas/2007/developertags.cat";
        private static readonly XNamespace _atom = "http://www.w3.org/2005/Atom";
        private static readonly XNamespace _app = "http://www.w3.org/2007/app";
        private static readonly XNamespace _media = "http://search.yahoo.com/mrss/";
        private static readonly XNamespace _yt = "http://gdata.youtube.com/schemas/2007";
        /// <summary>The categories: term, English label, French label, and whether uploads may use it.</summary>
        private static readonly (string Term, string English, string French, bool Assignable)[] _categories =
            {
                ("Film", "Film & Animation", "Films et animations", true),
                ("Music", "Music", "Musique", true),
                ("Sports", "Sports", "Sport", true),
                ("Movies", "Movies", "Longs métrages", false)
            };
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _user;
        private readonly string _password;
        private readonly ConcurrentDictionary<string, bool> _tokens = new ConcurrentDictionary<string, bool>();

        public StandInServer(int port, string user, string password)
        {
            _listener.Prefixes.Add("http://+:" + port + "/");
            _user = user;
            _password = password;
        }

        /// <summary>The uploaded videos by ID.</summary>
        public ConcurrentDictionary<string, StoredVideo> Videos { get; } = new ConcurrentDictionary<string, StoredVideo>();

        public static void Main(string[] args)
        {
            new StandInServer(int.Parse(args[0]), args[1], args[2]).Start();
            Console.WriteLine("YouTube stand-in on port " + args[0] + "; use it as the HTTP proxy");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Starts listening; each request is answered on a thread of the pool.</summary>
        public void Start()
        {
            _listener.Start();
            Thread thread = new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = _listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string route = request.HttpMethod + " " + request.Url.AbsolutePath;
            try
            {
                if (route == "POST /accounts/ClientLogin")
                {
                    SignIn(request, context.Response);
                }
                else if (route == "GET /schemas/2007/categories.cat")
                {
                    bool french = request.QueryString["hl"] == "fr-FR";
                    XElement document = new XElement(_app + "categories", _categories.Select(c => new XElement(_atom + "category", new XAttribute("term", c.Term),
                            new XAttribute("label", french ? c.French : c.English), c.Assignable ? new XElement(_yt + "assignable") : null)));
                    Reply(context.Response, 200, "application/atomcat+xml", document.ToString());
                }
                else if (route == "POST /feeds/api/users/default/uploads")
                {
                    Upload(request, context.Response);
                }
                else
                {
                    Reply(context.Response, 404, "text/plain", "Not found");
                }
            }
            catch (Exception ex)
            {
                // A body that is cut short or can't be read.
                Reply(context.Response, 400, "text/plain", ex.Message);
            }
        }

        private void SignIn(HttpListenerRequest request, HttpListenerResponse response)
        {
            var fields = HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd());
            if (fields["Email"] != _user || fields["Passwd"] != _password)
            {
                Reply(response, 403, "text/plain", "Error=BadAuthentication\n");
                return;
            }
            string token = Guid.NewGuid().ToString("N");
            _tokens[token] = true;
            // Only an Auth line is sent, whereas the ClientLogin service also answers with SID and
            // LSID lines; QueryClientLoginToken reads only the Auth line either way.
            Reply(response, 200, "text/plain", "Auth=" + token + "\n");
        }

        private void Upload(HttpListenerRequest request, HttpListenerResponse response)
        {
            string authorization = request.Headers["Authorization"] ?? string.Empty;
            const string prefix = "GoogleLogin auth=";
            if (!authorization.StartsWith(prefix) || !_tokens.ContainsKey(authorization.Substring(prefix.Length)))
            {
                Reply(response, 401, "text/plain", "Token invalid");
                return;
            }
            List<byte[]> parts = ReadParts(request);
            XElement entry = XElement.Parse(Encoding.UTF8.GetString(parts[0]));
            List<XElement> tags = entry.Descendants(_media + "category").ToList();
            string category = tags.Where(t => (string)t.Attribute("scheme") == _categoryScheme).Select(t => t.Value).FirstOrDefault();
            if (!_categories.Any(c => c.Assignable && c.Term == category))
            {
                Reply(response, 400, "text/plain", "Invalid category: " + category);
                return;
            }
            StoredVideo video = new StoredVideo
            {
                Id = Guid.NewGuid().ToString("N").Substring(0, 11),
                Title = (string)entry.Element(_atom + "title"),
                Category = category,
                Private = entry.Descendants(_yt + "private").Any(),
                ListDenied = entry.Descendants(_yt + "accessControl")
                    .Any(a => (string)a.Attribute("action") == "list" && (string)a.Attribute("permission") == "denied"),
                DeveloperTags = tags.Where(t => (string)t.Attribute("scheme") == _developerTagScheme).Select(t => t.Value).ToList(),
                ByteCount = parts[1].Length
            };
            Videos[video.Id] = video;
            Console.WriteLine("Video " + video.Id + ": " + video.Title + ", " + video.Category + ", private " + video.Private
                + ", list denied " + video.ListDenied + ", " + video.ByteCount + " bytes");
            XElement reply = new XElement(_atom + "entry", new XElement(_atom + "id", "tag:youtube.com,2008:video:" + video.Id),
                new XElement(_atom + "title", video.Title));
            Reply(response, 201, "application/atom+xml", reply.ToString());
        }

        /// <summary>
        /// The contents of the parts of a multipart/related body; fails unless the closing delimiter ends it.
        /// </summary>
        private static List<byte[]> ReadParts(HttpListenerRequest request)
        {
            MemoryStream body = new MemoryStream();
            // The leading line break gives the first delimiter the form of the others.
            body.Write(Encoding.ASCII.GetBytes("\r\n"));
            request.InputStream.CopyTo(body);
            byte[] data = body.ToArray();
            byte[] delimiter = Encoding.ASCII.GetBytes("\r\n--" + new ContentType(request.ContentType).Boundary);
            List<int> marks = new List<int>();
            for (int at = Find(data, delimiter, 0); at >= 0; at = Find(data, delimiter, at + delimiter.Length))
            {
                marks.Add(at);
            }
            int end = marks.Count == 0 ? data.Length : marks[marks.Count - 1] + delimiter.Length;
            if (marks.Count < 3 || end + 2 > data.Length || data[end] != '-' || data[end + 1] != '-')
            {
                throw new InvalidDataException("The multipart body is cut short.");
            }
            List<byte[]> parts = new List<byte[]>();
            for (int i = 0; i + 1 < marks.Count; i++)
            {
                int content = Find(data, Encoding.ASCII.GetBytes("\r\n\r\n"), marks[i] + delimiter.Length) + 4;
                parts.Add(data[content..marks[i + 1]]);
            }
            return parts;
        }

        private static int Find(byte[] data, byte[] value, int from)
        {
            int at = data.AsSpan(from).IndexOf(value);
            return at < 0 ? -1 : from + at;
        }

        private static void Reply(HttpListenerResponse response, int status, string contentType, string text)
        {
            try
            {
                byte[] body = Encoding.UTF8.GetBytes(text);
                response.StatusCode = status;
                response.ContentType = contentType + "; charset=utf-8";
                response.OutputStream.Write(body, 0, body.Length);
                response.Close();
            }
            catch (Exception)
            {
                // The client has gone, as after a cancelled upload.
            }
        }
    }
}
