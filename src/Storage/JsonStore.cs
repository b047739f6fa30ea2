using System;
using System.IO;
using System.Text.Json;

namespace SwyftBrowser.Storage
{
    // Small JSON files (settings, session, bookmarks, history) in the app's data folder.
    public static class JsonStore
    {
        private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

        // %LocalAppData%\Swyft, created when missing. The blocklist, the vault and the
        // WebView2 profile live here too.
        public static string DataFolder
        {
            get
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Swyft");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        // A missing or unreadable file gives the fallback.
        public static T Load<T>(string fileName, T fallback)
        {
            try
            {
                var path = Path.Combine(DataFolder, fileName);
                if (!File.Exists(path)) return fallback;
                return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options) ?? fallback;
            }
            catch { return fallback; }
        }

        public static void Save<T>(string fileName, T value)
        {
            File.WriteAllText(Path.Combine(DataFolder, fileName), JsonSerializer.Serialize(value, Options));
        }
    }
}
