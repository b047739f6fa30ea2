/*
 * Saves a page's video by running yt-dlp as a child process with both output streams redirected.
 * The argument list is built from the page URL, the target folder and an optional cookie header.
 * yt-dlp's output lines arrive on background callbacks that turn download percentages into
 * progress reports, keep the printed final file path and keep any ERROR line from standard error.
 * Once the process exits, a nonzero exit code or a path that isn't on disk becomes an
 * InvalidOperationException; otherwise the path is returned.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SwyftBrowser.Core
{
    // Runs the yt-dlp program (on PATH) to save a page's video, for pages that give no stream URL.
    public static class YtDlp
    {
        /// <summary>
        /// Anchored at the line start, so "[download]  42.0%" captures 42.0; whole numbers such as
        /// 100% match too.
        /// </summary>
        private static readonly Regex Percent = new(@"^\[download\]\s+(\d+(?:\.\d+)?)%");

        // Reports (pct, rawLine): yt-dlp's "[download]  42.0%" lines as their percentage, any other
        // line with pct -1. Returns the full path of the saved file; throws with yt-dlp's ERROR line.
        public static async Task<string> DownloadAsync(string pageUrl, string folder, string cookieHeader,
            IProgress<(double pct, string rawLine)>? progress)
        {
            Directory.CreateDirectory(folder);
            var psi = new ProcessStartInfo(OperatingSystem.IsWindows() ? "yt-dlp.exe" : "yt-dlp")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            // Progress one line at a time, and the final path (after any merge) printed last.
            foreach (var arg in new[] { "--newline", "--progress", "--no-playlist", "--encoding", "utf-8",
                         "-P", folder, "-o", "%(title).80s [%(id)s].%(ext)s", "--print", "after_move:filepath" })
                psi.ArgumentList.Add(arg);
            // An empty cookie header adds no header argument.
            if (cookieHeader.Length > 0)
            {
                psi.ArgumentList.Add("--add-header");
                psi.ArgumentList.Add("Cookie:" + cookieHeader);
            }
            // Ends option parsing, so a URL starting with '-' is still taken as the URL.
            psi.ArgumentList.Add("--");
            psi.ArgumentList.Add(pageUrl);

            string? saved = null, error = null;
            using var proc = new Process { StartInfo = psi };
            proc.OutputDataReceived += (_, e) =>
            {
                if (string.IsNullOrEmpty(e.Data)) return;
                var m = Percent.Match(e.Data);
                // Invariant culture reads "42.0" as 42 even in locales with a decimal comma.
                // Unbracketed stdout lines are the printed path, and the last one is kept.
                if (m.Success) progress?.Report((double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), e.Data));
                else if (!e.Data.StartsWith('[')) saved = e.Data.Trim();
                else progress?.Report((-1, e.Data));
            };
            proc.ErrorDataReceived += (_, e) =>
            {
                if (string.IsNullOrEmpty(e.Data)) return;
                // A later ERROR line replaces an earlier one.
                if (e.Data.StartsWith("ERROR")) error = e.Data;
                progress?.Report((-1, e.Data));
            };

            progress?.Report((-1, "Setting up video download…"));
            // Start throws Win32Exception when the executable can't be found on PATH.
            try { proc.Start(); }
            catch (Win32Exception)
            {
                throw new InvalidOperationException("yt-dlp is not installed. Install yt-dlp and make sure it is on your PATH.");
            }
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();
            await proc.WaitForExitAsync();

            if (proc.ExitCode != 0) throw new InvalidOperationException(error ?? $"yt-dlp failed (exit code {proc.ExitCode})");
            if (saved == null || !File.Exists(saved)) throw new InvalidOperationException("yt-dlp saved no file");
            return saved;
        }
    }
}
