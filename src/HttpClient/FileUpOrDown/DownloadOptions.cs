/*
 * Carries the settings for one download: the server URL, the extra request headers, and the remote
 * and local file paths.
 */
using System.Collections.Generic;
using System.Security.Cryptography;

namespace HttpClient.FileUpOrDown
{
    public class DownloadOptions
    {
        public string url { set; get; }
        public Dictionary<string, string> headers = new Dictionary<string, string>();
        public string downFilePath = "";
        public string localFilePath = "";
    }
}
