using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using SwyftBrowser.Storage;

namespace SwyftBrowser.Core
{
    // Host-based ad and tracker blocking, fed by the list BlocklistUpdater downloads
    // or, until there is one, by the list bundled in Assets.
    public static class AdBlocker
    {
        // Swapped whole by Load, so requests checked on the UI thread never see a half-built set.
        private static volatile HashSet<string> _hosts = new(StringComparer.OrdinalIgnoreCase);
        private static int _blocked;

        public static bool Enabled { get; set; } = true;

        public static int BlockedCount => _blocked;

        // Raised with the new count each time a request is blocked.
        public static event Action<int>? BlockedCountChanged;

        // The downloaded list, in the app's data folder.
        internal static string SavedListPath => Path.Combine(JsonStore.DataFolder, "blocklist.txt");

        private static string BundledListPath => Path.Combine(AppContext.BaseDirectory, "Assets", "blocklist.txt");

        public static void Load()
        {
            var path = File.Exists(SavedListPath) ? SavedListPath : BundledListPath;
            try { _hosts = Parse(File.ReadAllLines(path)); }
            catch { /* unreadable list: keep the one in force */ }
        }

        // Hosts-file lines ("0.0.0.0 ads.example.com") or bare host names; # comments and blank lines skipped.
        internal static HashSet<string> Parse(IEnumerable<string> lines)
        {
            var hosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in lines)
            {
                var words = line.Split('#')[0].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                for (int i = words.Length > 1 ? 1 : 0; i < words.Length; i++)
                    hosts.Add(words[i]);
            }
            return hosts;
        }

        // True when the host or any parent domain of it (a.b.tracker.com, b.tracker.com, tracker.com) is listed.
        public static bool ShouldBlock(string host)
        {
            if (!Enabled) return false;
            var hosts = _hosts;
            while (true)
            {
                if (hosts.Contains(host)) return true;
                var dot = host.IndexOf('.');
                if (dot < 0) return false;
                host = host[(dot + 1)..];
            }
        }

        public static void CountBlock()
        {
            var count = Interlocked.Increment(ref _blocked);
            BlockedCountChanged?.Invoke(count);
        }
    }
}
