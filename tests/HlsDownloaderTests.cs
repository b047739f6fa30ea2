/*
 * Runs HlsDownloader.DownloadAsync against a local server. It checks which variant is chosen, the
 * order of segments, which requests carry the cookie, and that a failure leaves no file behind.
 * Each test instance gets its own temporary download folder, removed in Dispose.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using SwyftBrowser.Core;
using Xunit;

namespace SwyftBrowser.Tests
{
    public class HlsDownloaderTests : IDisposable
    {
        private readonly LocalServer _server = new();
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "swyft-hls-" + Guid.NewGuid().ToString("N"));

        private Task<string> Download(string path) =>
            HlsDownloader.DownloadAsync(_server.Root + path, "sid=42", "SwyftTest/1.0", "https://page.test/watch", _folder, null);

        [Fact]
        public async Task Saves_the_best_variant_as_one_file_with_the_page_headers()
        {
            // The top variant is the middle one, so the pick must be the highest rather than the
            // first or last. The low variant's AVERAGE-BANDWIDTH is not read as BANDWIDTH, because
            // the attribute pattern needs a colon or comma just before the name.
            _server.Add("v/master.m3u8",
                "#EXTM3U\n#EXT-X-STREAM-INF:BANDWIDTH=200000,AVERAGE-BANDWIDTH=900000\nlow/index.m3u8\n"
                + "#EXT-X-STREAM-INF:BANDWIDTH=800000,RESOLUTION=1280x720\nhi/index.m3u8\n"
                + "#EXT-X-STREAM-INF:BANDWIDTH=400000\nmid/index.m3u8\n");
            // seg1 is an absolute address on localhost: the same server, under a host name that
            // differs from the playlist's 127.0.0.1.
            _server.Add("v/hi/index.m3u8",
                "#EXTM3U\n#EXT-X-MAP:URI=\"init.mp4\"\n#EXTINF:4,\nseg0.m4s\n#EXTINF:4,\n"
                + _server.Root.Replace("127.0.0.1", "localhost") + "cdn/seg1.m4s\n#EXT-X-ENDLIST\n");
            _server.Add("v/hi/init.mp4", "INIT|");
            _server.Add("v/hi/seg0.m4s", "SEG0|");
            _server.Add("cdn/seg1.m4s", "SEG1");

            var path = await Download("v/master.m3u8");

            Assert.Equal(_folder, Path.GetDirectoryName(path));
            Assert.Equal(".mp4", Path.GetExtension(path));
            Assert.Equal("INIT|SEG0|SEG1", File.ReadAllText(path));
            // The five requests are the master, the chosen variant, the init segment and two media
            // segments; the other two variants are never fetched.
            Assert.Equal(5, _server.Requests.Count);
            Assert.All(_server.Requests, h =>
            {
                // The cookies are the playlist host's: the segment on another host gets none.
                Assert.Equal(h["Host"]!.StartsWith("localhost") ? null : "sid=42", h["Cookie"]);
                Assert.Equal("https://page.test/watch", h["Referer"]);
                Assert.Equal("SwyftTest/1.0", h["User-Agent"]);
            });

            // A second save of the same stream never overwrites the first.
            Assert.NotEqual(path, await Download("v/master.m3u8"));
        }

        [Fact]
        public async Task Fails_on_a_missing_segment_an_encrypted_stream_or_no_segments()
        {
            // gone.ts is never added, so the download fails after here.ts has already been
            // written.
            _server.Add("gap.m3u8", "#EXTM3U\n#EXTINF:4,\nhere.ts\n#EXTINF:4,\ngone.ts\n");
            _server.Add("here.ts", "ok");
            _server.Add("locked.m3u8", "#EXTM3U\n#EXT-X-KEY:METHOD=AES-128,URI=\"key\"\n#EXTINF:4,\nhere.ts\n");
            _server.Add("empty.m3u8", "#EXTM3U\n#EXT-X-ENDLIST\n");

            await Assert.ThrowsAsync<HttpRequestException>(() => Download("gap.m3u8"));
            await Assert.ThrowsAsync<NotSupportedException>(() => Download("locked.m3u8"));
            await Assert.ThrowsAsync<InvalidDataException>(() => Download("empty.m3u8"));
            // The gap case created the folder before failing; the other two cases throw before any
            // file is opened.
            Assert.Empty(Directory.GetFiles(_folder));   // the half-saved stream is gone
        }

        [Fact]
        public void LooksLikeHls_goes_by_the_path_whatever_the_query()
        {
            Assert.True(HlsDownloader.LooksLikeHls("https://cdn.test/live/master.m3u8?token=abc"));
            // The .m3u8 sits only in the query, and only the path counts.
            Assert.False(HlsDownloader.LooksLikeHls("https://cdn.test/clip.mp4?alt=index.m3u8"));
        }

        public void Dispose()
        {
            _server.Dispose();
            // The folder exists only if some download got far enough to create it.
            if (Directory.Exists(_folder)) Directory.Delete(_folder, recursive: true);
        }
    }
}
