using System;
using System.IO;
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
                if (File.Exists(path) && DateTime.UtcNow - File.GetLastWriteTimeUtc(path) < MaxAge) return;

                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                var text = await http.GetStringAsync(ListUrl);
                if (AdBlocker.Parse(text.Split('\n')).Count == 0) return;   // not a list: keep the old one

                await File.WriteAllTextAsync(path, text);
                AdBlocker.Load();
            }
            catch { /* offline or HTTP error */ }
        }
    }
}
