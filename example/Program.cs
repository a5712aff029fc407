// Example program, the library's start. Usage: example USER PASSWORD FILE TITLE CATEGORY PRIVACY CONTENT-TYPE [cancel]
using System;
using System.Collections.Generic;
using System.Threading;

namespace YouTubeLibrary.Example
{
    /// <summary>
    /// Runs the library's jobs the way a program calls them.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Drives one YouTubeLib through sign-in, category listing and an upload from the command
        /// line, returning 0 on success and 1 when sign-in throws or the upload ends with an error
        /// or a cancel. AuthenticateUser gets args[0] and args[1]; UploadVideo gets the file,
        /// title, category, a privacy parsed by Enum.Parse as a Privacy member name, and the
        /// content type. Both handlers are set before UploadVideo is called. Progress is printed
        /// times 100, so 0.25 shows as 25%, and with cancel as the eighth argument every report
        /// calls CancelUpload. Main blocks on the event until the completion handler sets it, then
        /// prints the video ID and links.
        /// </summary>
        public static int Main(string[] args)
        {
            YouTubeLib lib = new YouTubeLib();
            try
            {
                lib.AuthenticateUser("YouTubeLibraryExample", "example-developer-key", args[0], args[1]);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Sign-in failed: " + ex.GetType().Name + ": " + ex.Message);
                return 1;
            }

            foreach (KeyValuePair<string, string> category in lib.GetCategories())
            {
                Console.WriteLine(category.Key + " = " + category.Value);
            }

            bool cancel = args.Length > 7 && args[7] == "cancel";
            Exception error = null;
            bool cancelled = false;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                lib.UploadProgressHandler = progress =>
                {
                    Console.WriteLine("Uploaded " + (progress * 100).ToString("0") + "%");
                    if (cancel)
                    {
                        lib.CancelUpload();
                    }
                };
                lib.UploadCompletedHandler = (sender, uploadError, wasCancelled) =>
                {
                    error = uploadError;
                    cancelled = wasCancelled;
                    done.Set();
                };
                lib.UploadVideo(args[2], args[3], args[4], Enum.Parse<Privacy>(args[5]), args[6]);
                done.Wait();
            }
            if (error != null)
            {
                Console.Error.WriteLine("Upload failed: " + error.Message);
                return 1;
            }
            if (cancelled)
            {
                Console.Error.WriteLine("Upload cancelled.");
                return 1;
            }
            Console.WriteLine("Video ID: " + lib.GetVideoId());
            Console.WriteLine("Watch URL: " + lib.GetUploadUrl());
            Console.WriteLine("Embed code: " + lib.GetEmbedCode());
            return 0;
        }
    }
}
