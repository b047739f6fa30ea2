/*
 * Drives the downloader against a local HTTP server. It checks that a video is saved into the
 * given folder with its exact bytes, that progress reaches 100, and that the cookie string reaches
 * the server. It also checks that failures surface as InvalidOperationException carrying either
 * the tool's error or an install hint.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using SwyftBrowser.Core;
using Xunit;

namespace SwyftBrowser.Tests
{
    // Runs the real yt-dlp against files served on 127.0.0.1.
    public class YtDlpTests : IDisposable
    {
        private readonly LocalServer _server = new();
        private readonly string _folder = Directory.CreateTempSubdirectory("swyft-ytdlp").FullName;

        /// <summary>
        /// Holds every progress report in a concurrent queue so reports can be read safely after
        /// the download finishes.
        /// </summary>
        private sealed class Collect : IProgress<(double pct, string rawLine)>
        {
            public readonly ConcurrentQueue<(double pct, string rawLine)> Seen = new();
            public void Report((double pct, string rawLine) value) => Seen.Enqueue(value);
        }

        [Fact]
        public async Task Saves_the_page_video_and_returns_its_path()
        {
            var video = new byte[48_000];
            // Seed 7 gives the same 48,000 bytes each run, and they are later compared byte for
            // byte with the saved file.
            new Random(7).NextBytes(video);
            _server.Add("clip.mp4", video);
            var progress = new Collect();

            var path = await YtDlp.DownloadAsync(_server.Root + "clip.mp4", _folder, "sid=42", progress);

            Assert.Equal(_folder, Path.GetDirectoryName(path));
            Assert.Equal(video, File.ReadAllBytes(path));
            Assert.Contains(progress.Seen, p => p.pct == 100);
            // The server queued each request's headers, which confirms the cookie argument was
            // sent as a Cookie header.
            Assert.Contains(_server.Requests, h => h["Cookie"] == "sid=42");
        }

        [Fact]
        public async Task Fails_with_the_ytdlp_error_or_a_hint_to_install_it()
        {
            var missing = await Assert.ThrowsAsync<InvalidOperationException>(
                () => YtDlp.DownloadAsync(_server.Root + "gone.mp4", _folder, "", null));
            // gone.mp4 was never added, so the server answers 404 and the message carries the
            // tool's own error line.
            Assert.StartsWith("ERROR:", missing.Message);
            Assert.Contains("404", missing.Message);

            var path = Environment.GetEnvironmentVariable("PATH");
            // With PATH set to the empty download folder the executable cannot be found; the
            // finally block restores PATH for later tests.
            Environment.SetEnvironmentVariable("PATH", _folder);
            try
            {
                var notInstalled = await Assert.ThrowsAsync<InvalidOperationException>(
                    () => YtDlp.DownloadAsync(_server.Root + "clip.mp4", _folder, "", null));
                Assert.Contains("install", notInstalled.Message);
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }

        public void Dispose()
        {
            _server.Dispose();
            Directory.Delete(_folder, recursive: true);
        }
    }
}
