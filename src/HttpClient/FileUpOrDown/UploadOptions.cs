/*
 * Holds the settings for an upload, along with a default handler that turns a response stream into
 * a string. That handler returns JSON bodies as UTF-8 text. Any other body is saved to a uniquely
 * named file under a per-day download folder, and the handler returns that file's path.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using BaseLib;

namespace HttpClient.FileUpOrDown
{
    public class UploadOptions
    {
        public string url { set; get; }
        public Dictionary<string, string> fileAbsPaths = new Dictionary<string, string>();
        public Dictionary<string, string> paras = new Dictionary<string, string>();
        public int millisecondsTimeout = 300000;
        public Dictionary<string, string> headers = new Dictionary<string, string>();
        /// <summary>
        /// Handlers are looked up by name, and the only preset entry is "default".
        /// </summary>
        public Dictionary<string, Func<string, Stream, string>> responseHandlers = new Dictionary<string, Func<string, Stream, string>>()
        {
            {"default",UploadOptionsDefault.DefaultResponseHandlers }
        };

        public string filePath = "";
        public string tcpLocalEndPoint = "";
    }

    public static class UploadOptionsDefault
    {
        /// <summary>
        /// Used only to serialise creation of the per-day folder.
        /// </summary>
        private static readonly object lockHelper = typeof(FileUp);
        public static Func<string, Stream, string> DefaultResponseHandlers = (contenttype, responseStream) =>
        {
            // Contains means a content type such as "application/json; charset=utf-8" also takes
            // the JSON branch.
            if (contenttype.Contains("application/json"))
            {
                var ms = new MemoryStream();
                responseStream.CopyTo(ms);
                return Encoding.UTF8.GetString(ms.ToArray());
            }

            var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "download", DateTime.Now.ToString("yyyyMMdd"));
            // Check, lock, then check again, so threads racing on a new day's folder create it
            // only once.
            if (!Directory.Exists(dir))
                lock (lockHelper)
                {
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                }
            // A GUID with its dashes removed and upper-cased gives a 32-character name, so
            // concurrent saves do not collide.
            var randomfile = Path.Combine(dir, Guid.NewGuid().ToString().Replace("-", "").ToUpper());

            using (FileStream fs = new FileStream(randomfile, FileMode.Create))
            {
                responseStream.CopyTo(fs);
            }
            return randomfile;
        };
    }
}
