using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace SwyftBrowser.Core
{
    // Keeps the ad/tracker list fresh: downloads a public hosts-format list at most once a week.
    public static class BlocklistUpdater
    {
        // Peter Lowe's ad and tracking server list, in hosts format.
        public static string ListUrl { get; set; } =
            "https://pgl.yoyo.org/adservers/serverlist.php?hostformat=hosts&showintro=0&mimetype=plaintext";

        private static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);

        // Nobody awaits this: a failed download leaves the current list in force and throws nothing.
        public static async Task MaybeUpdateAsync()
        {
            try
            {
                var path = AdBlocker.SavedListPath;
                // The file's write time marks the last accepted download. A failed or rejected
                // download leaves the file untouched, so the next call tries again.
                if (File.Exists(path) && DateTime.UtcNow - File.GetLastWriteTimeUtc(path) < MaxAge) return;

                // A stalled download times out after 30 seconds and lands in the catch like any
                // other failure.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                var text = await http.GetStringAsync(ListUrl);
                // Not a list (no hosts, or a web page such as a sign-in portal's): keep the old one.
                var hosts = AdBlocker.Parse(text.Split('\n'));
                // A single entry that is not a valid host name rejects the whole download.
                if (hosts.Count == 0 || hosts.Any(h => Uri.CheckHostName(h) == UriHostNameType.Unknown)) return;

                await File.WriteAllTextAsync(path, text);
                AdBlocker.Load();
            }
            catch { /* offline or HTTP error */ }
        }
    }
}
