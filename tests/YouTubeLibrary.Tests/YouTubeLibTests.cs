/*
 * Tests YouTubeLib end to end against a single StandInServer, which the static constructor starts
 * on a free loopback port and installs as WebRequest.DefaultWebProxy, so the library's requests to
 * its own addresses reach it. Each test makes its own YouTubeLib. Run writes a zero-filled temp
 * file, sets the progress and completion handlers, uploads the file and blocks until completion.
 * Stored then finds the server's record by the upload's random title. WithoutServer points the
 * proxy at a port with no listener to cause connection failures, and restores the previous proxy
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using YouTubeServer;

namespace YouTubeLibrary.Tests
{
    /// <summary>
    /// The library's jobs, each through the stand-in YouTube server that all tests share as the HTTP proxy.
    /// </summary>
    public class YouTubeLibTests
    {
        private const string _user = "user";
        private const string _password = "secret";
        private static readonly StandInServer _server;

        /// <summary>
        /// Runs once, so every test shares the same server and its Videos, whose count grows across
        /// tests; this is why the cancel test compares counts before and after instead of expecting
        /// zero.
        /// </summary>
        static YouTubeLibTests()
        {
            int port = FreePort();
            _server = new StandInServer(port, _user, _password);
            _server.Start();
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
        }

        [Fact]
        public void UploadAndLinksBeforeTheirTurnFail()
        {
            YouTubeLib lib = new YouTubeLib();
            // No sign-in has happened yet, so the upload is refused with
            // AuthenticationFailedException, and each link getter throws its own exception because
            // no upload has completed.
            Assert.Throws<AuthenticationFailedException>(() => lib.UploadVideo("video.mp4", "Title", "Music", Privacy.Public, "video/mp4"));
            Assert.Throws<GetVideoIdFailedException>(() => lib.GetVideoId());
            Assert.Throws<GetUrlFailedException>(() => lib.GetUploadUrl());
            Assert.Throws<GetEmbedCodeFailedException>(() => lib.GetEmbedCode());
        }

        [Fact]
        public void SignIn()
        {
            YouTubeLib lib = SignedIn();
            Assert.True(lib.IsAuthenticated);

            // The server answers a wrong password with 403; the failed attempt also leaves the
            // instance not authenticated, even though it had signed in before.
            Assert.Throws<AuthenticationFailedException>(() => lib.AuthenticateUser("Tests", "key", _user, "wrong"));
            Assert.False(lib.IsAuthenticated);

            // With nothing listening, the failure is a connection error rather than ProtocolError,
            // and it surfaces as a WebException, not AuthenticationFailedException, so a rejected
            // sign-in can be told apart from an unreachable server.
            WebException error = WithoutServer(() => Assert.Throws<WebException>(() => lib.AuthenticateUser("Tests", "key", _user, _password)));
            Assert.NotEqual(WebExceptionStatus.ProtocolError, error.Status);
        }

        [Fact]
        public void CategoriesAreAssignableOnesInTheUserLanguage()
        {
            CultureInfo culture = CultureInfo.CurrentUICulture;
            YouTubeLib lib = new YouTubeLib();
            try
            {
                // The server gives French labels only for hl=fr-FR; the expected pairs map each
                // label to its term and leave out the non-assignable Movies.
                CultureInfo.CurrentUICulture = new CultureInfo("en-US");
                List<KeyValuePair<string, string>> english = lib.GetCategories();
                Assert.Equal(new[] { "Film & Animation=Film", "Music=Music", "Sports=Sports" }, english.Select(c => c.Key + "=" + c.Value));

                CultureInfo.CurrentUICulture = new CultureInfo("fr-FR");
                Assert.Equal(new[] { "Films et animations", "Musique", "Sport" }, lib.GetCategories().Select(c => c.Key));

                // fr-CA must give exactly the English list, so only fr-FR switches the language.
                CultureInfo.CurrentUICulture = new CultureInfo("fr-CA");
                Assert.Equal(english, lib.GetCategories());

                // Unlike sign-in, an unreachable server here is reported as
                // GetCategoriesFailedException.
                WithoutServer(() => Assert.Throws<GetCategoriesFailedException>(() => lib.GetCategories()));
            }
            finally
            {
                // CurrentUICulture is set on the test thread, so it is put back for whatever runs
                // on that thread next.
                CultureInfo.CurrentUICulture = culture;
            }
        }

        [Fact]
        public void UploadKeepsTitleCategoryTagAndPrivacy()
        {
            YouTubeLib lib = SignedIn();
            // Unlisted must reach the server as not private but with listing denied, and with
            // exactly one non-empty developer tag.
            Upload unlisted = Run(lib, "Music", Privacy.Unlisted, 1000);
            Assert.Null(unlisted.Error);
            Assert.False(unlisted.Cancelled);
            // 1000 bytes fit in one 64 KiB chunk of the stub service, so the only progress report,
            // and hence the last one, is 1.0.
            Assert.Equal(1.0, unlisted.Progress.Last());
            StoredVideo video = Stored(unlisted.Title);
            Assert.Equal(("Music", false, true, 1000L), (video.Category, video.Private, video.ListDenied, video.ByteCount));
            Assert.NotEmpty(Assert.Single(video.DeveloperTags));

            // A second upload on the same instance calls the handlers once each.
            Upload secret = Run(lib, "Film", Privacy.Private, 1000);
            Assert.Single(secret.Progress);
            Assert.True(Stored(secret.Title).Private);

            // The server rejects an unassignable category with 400, and this arrives through the
            // completion handler as a WebException instead of being thrown by UploadVideo.
            Assert.IsType<WebException>(Run(lib, "NotACategory", Privacy.Public, 1000).Error);
            // A missing file, by contrast, fails inside UploadVideo itself, with
            // UploadFailedException.
            Assert.Throws<UploadFailedException>(() => lib.UploadVideo("missing.mp4", "Title", "Music", Privacy.Public, "video/mp4"));
        }

        [Fact]
        public void CancelFromProgressEndsTheUploadAndKeepsNothing()
        {
            int before = _server.Videos.Count;
            // 1 MiB is sixteen 64 KiB chunks, and the handler cancels on the first report, so
            // exactly one report arrives, the upload completes as cancelled with no error, and the
            // server, left with a cut-short body, stores nothing.
            Upload cancelled = Run(SignedIn(), "Music", Privacy.Public, 1 << 20, cancel: true);
            Assert.True(cancelled.Cancelled);
            Assert.Null(cancelled.Error);
            Assert.Single(cancelled.Progress);
            Assert.Equal(before, _server.Videos.Count);
        }

        [Fact]
        public void LinksNameTheUploadedVideo()
        {
            YouTubeLib lib = SignedIn();
            // The server's record is found by the upload's title; its ID must match what the
            // getters return.
            string id = Stored(Run(lib, "Sports", Privacy.Public, 1000).Title).Id;
            Assert.Equal(id, lib.GetVideoId());
            Assert.Equal("http://www.youtube.com/watch?v=" + id, lib.GetUploadUrl());
            Assert.Contains("src=\"http://www.youtube.com/embed/" + id + "\"", lib.GetEmbedCode());
        }

        private class Upload
        {
            /// <summary>
            /// A random title identifies this upload among all the videos on the shared server.
            /// </summary>
            public string Title = Guid.NewGuid().ToString("N");
            public List<double> Progress = new List<double>();
            public Exception Error;
            public bool Cancelled;
        }

        private static YouTubeLib SignedIn()
        {
            YouTubeLib lib = new YouTubeLib();
            lib.AuthenticateUser("Tests", "key", _user, _password);
            return lib;
        }

        /// <summary>Uploads a file of the given size and waits for the completion callback.</summary>
        private static Upload Run(YouTubeLib lib, string category, Privacy privacy, int size, bool cancel = false)
        {
            Upload upload = new Upload();
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, new byte[size]);
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                lib.UploadProgressHandler = progress =>
                {
                    upload.Progress.Add(progress);
                    if (cancel)
                    {
                        lib.CancelUpload();
                    }
                };
                lib.UploadCompletedHandler = (sender, error, cancelled) =>
                {
                    upload.Error = error;
                    upload.Cancelled = cancelled;
                    done.Set();
                };
                lib.UploadVideo(path, upload.Title, category, privacy, "video/mp4");
                // The 30-second limit turns a completion callback that never comes into a failed
                // assertion instead of a hung test.
                Assert.True(done.Wait(30000));
            }
            File.Delete(path);
            return upload;
        }

        private static StoredVideo Stored(string title)
        {
            // Single throws if no stored video or more than one has this title.
            return _server.Videos.Values.Single(v => v.Title == title);
        }

        /// <summary>Runs the action with the proxy pointed at a port where nothing listens.</summary>
        private static T WithoutServer<T>(Func<T> action)
        {
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + FreePort());
            try
            {
                return action();
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
            }
        }

        /// <summary>
        /// Binding to port 0 lets the system pick a free port; the listener is stopped at once, so
        /// the port is left free for the server or left empty for WithoutServer.
        /// </summary>
        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
