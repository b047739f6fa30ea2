using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SwyftBrowser.Core
{
    // Saves an HLS stream (.m3u8) as one file: picks the best variant, then joins its segments in order.
    public static class HlsDownloader
    {
        // An HLS playlist address: its path ends in .m3u8, whatever the query.
        public static bool LooksLikeHls(string url) =>
            Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && uri.AbsolutePath.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase);

        // Returns the saved file's full path. Throws with a short message on an HTTP error,
        // a playlist with no segments, or an encrypted stream (not supported).
        public static async Task<string> DownloadAsync(string url, string cookieHeader, string userAgent, string referer,
            string folder, IProgress<(long received, long total, string status)>? progress)
        {
            // With UseCookies off the handler keeps no cookie jar. The only Cookie header is the
            // one GetAsync adds, and cookies a server sets are not sent on later requests.
            using var http = new HttpClient(new HttpClientHandler { UseCookies = false });
            var playlistUri = new Uri(url);
            var cookieHost = playlistUri.Host;   // the cookies were read for the playlist's own address
            if (userAgent.Length > 0) http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", userAgent);
            if (Uri.TryCreate(referer, UriKind.Absolute, out var page)) http.DefaultRequestHeaders.Referrer = page;

            progress?.Report((0, 0, "Reading stream…"));
            var lines = await ReadPlaylistAsync(http, playlistUri, cookieHeader, cookieHost);

            // Master playlist: follow the variant with the highest BANDWIDTH.
            string? best = null;
            long bestBandwidth = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                if (!lines[i].StartsWith("#EXT-X-STREAM-INF")) continue;
                // A missing or unparsable BANDWIDTH leaves 0, so a lone variant without it is
                // still chosen. Only a strictly higher value replaces the current best, so on a
                // tie the first variant stays.
                long.TryParse(Attribute(lines[i], "BANDWIDTH"), out var bandwidth);
                // The variant's address is the next line that is neither blank nor a tag.
                var variant = lines.Skip(i + 1).FirstOrDefault(IsUri);
                if (variant != null && bandwidth > bestBandwidth) (best, bestBandwidth) = (variant, bandwidth);
            }
            if (best != null)
            {
                // The variant resolves against the master: .../v/master.m3u8 with hi/index.m3u8
                // gives .../v/hi/index.m3u8. Only one level of variants is followed.
                playlistUri = new Uri(playlistUri, best);
                lines = await ReadPlaylistAsync(http, playlistUri, cookieHeader, cookieHost);
            }

            // This check runs after the variant is chosen, because keys are read from the media
            // playlist.
            if (lines.Any(l => l.StartsWith("#EXT-X-KEY") && Attribute(l, "METHOD") != "NONE"))
                throw new NotSupportedException("encrypted streams are not supported");

            // Absolute segment addresses stay as they are, even on another host. Relative ones
            // resolve against the playlist they came from.
            var parts = lines.Where(IsUri).Select(l => new Uri(playlistUri, l)).ToList();
            if (parts.Count == 0) throw new InvalidDataException("the playlist has no segments");

            // fMP4 streams name their init segment in EXT-X-MAP; it goes first.
            var map = lines.FirstOrDefault(l => l.StartsWith("#EXT-X-MAP"));
            // The init segment is inserted after the empty check, so a playlist naming only a map
            // still fails.
            if (map != null) parts.Insert(0, new Uri(playlistUri, Attribute(map, "URI")));

            Directory.CreateDirectory(folder);
            var ext = map != null ? ".mp4" : ".ts";
            var stem = Path.Combine(folder, $"swyft_stream_{DateTime.Now:yyyyMMdd_HHmmss}");
            var path = stem + ext;
            // Saves made in the same second get " (1)", " (2)", and so on instead of replacing the
            // first file.
            for (int n = 1; File.Exists(path); n++) path = $"{stem} ({n}){ext}";

            // CreateNew throws if the name was taken after the check, rather than overwriting that
            // file.
            var file = new FileStream(path, FileMode.CreateNew);
            try
            {
                // The stream is closed before the catch runs, so the delete is not blocked by an
                // open handle.
                await using (file)
                {
                    for (int i = 0; i < parts.Count; i++)
                    {
                        using var resp = await GetAsync(http, parts[i], cookieHeader, cookieHost);
                        await resp.Content.CopyToAsync(file);
                        // Progress counts segments, not bytes.
                        progress?.Report((i + 1, parts.Count, $"Downloading stream… {i + 1}/{parts.Count}"));
                    }
                }
            }
            catch
            {
                File.Delete(path);   // no half-saved video left behind
                throw;
            }
            return path;
        }

        private static bool IsUri(string line) => line.Length > 0 && !line.StartsWith('#');

        // An attribute of a tag line: BANDWIDTH=1280000 or URI="init.mp4".
        private static string Attribute(string tag, string name)
        {
            // The [:,] before the name anchors it to the start of an attribute, so BANDWIDTH does
            // not match inside AVERAGE-BANDWIDTH=900000. A quoted value may hold commas.
            var m = Regex.Match(tag, "[:,]" + name + "=(\"[^\"]*\"|[^,]*)");
            return m.Success ? m.Groups[1].Value.Trim('"') : "";
        }

        private static async Task<List<string>> ReadPlaylistAsync(HttpClient http, Uri uri, string cookieHeader, string cookieHost)
        {
            using var resp = await GetAsync(http, uri, cookieHeader, cookieHost);
            var text = await resp.Content.ReadAsStringAsync();
            // Trim drops the \r that CRLF playlists leave on each line.
            return text.Split('\n').Select(l => l.Trim()).ToList();
        }

        // The page's cookies go only to the host they were read for, not to the other hosts a playlist names.
        private static async Task<HttpResponseMessage> GetAsync(HttpClient http, Uri uri, string cookieHeader, string cookieHost)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            if (cookieHeader.Length > 0 && uri.Host == cookieHost) request.Headers.Add("Cookie", cookieHeader);
            // The body is not buffered here, so each segment streams straight into the file.
            var resp = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            if (resp.IsSuccessStatusCode) return resp;
            resp.Dispose();
            // Only the file name goes in the message, never the query.
            throw new HttpRequestException($"HTTP {(int)resp.StatusCode} for {Path.GetFileName(uri.AbsolutePath)}");
        }
    }
}
