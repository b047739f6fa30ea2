using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

// The app's classes keep static state (the blocklist, the vault session), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SwyftBrowser.Tests
{
    // Points the app's data folder at a fresh temporary folder (LocalApplicationData follows XDG_DATA_HOME here).
    public abstract class DataFolderTest : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so Temp exists when the variable is
        /// set.
        /// </summary>
        protected readonly string Temp = Directory.CreateTempSubdirectory("swyft-test").FullName;

        /// <summary>
        /// The variable is set in the constructor, before each test method runs.
        /// </summary>
        protected DataFolderTest() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Temp);

        public void Dispose() => Directory.Delete(Temp, recursive: true);
    }

    // Serves fixed bodies by path on 127.0.0.1, also named localhost to stand for a second host
    // (404 for the rest), and keeps each request's headers.
    public sealed class LocalServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly Dictionary<string, byte[]> _files = new();

        public string Root { get; }
        public ConcurrentQueue<NameValueCollection> Requests { get; } = new();

        public LocalServer()
        {
            // Port 0 picks a free port. The probe is stopped so HttpListener can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Root = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(Root);
            // Same port under localhost: a second host name served by the same listener.
            _listener.Prefixes.Add(Root.Replace("127.0.0.1", "localhost"));
            _listener.Start();
            _ = ServeAsync();
        }

        public void Add(string path, string body) => Add(path, Encoding.UTF8.GetBytes(body));

        public void Add(string path, byte[] body) => _files["/" + path] = body;

        private async Task ServeAsync()
        {
            while (true)
            {
                HttpListenerContext ctx;
                // GetContextAsync throws once Dispose closes the listener, which ends the loop.
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                // Headers are recorded before the lookup, so 404 requests count in Requests too.
                Requests.Enqueue(ctx.Request.Headers);
                if (_files.TryGetValue(ctx.Request.Url!.AbsolutePath, out var body))
                {
                    ctx.Response.ContentType = ctx.Request.Url.AbsolutePath.EndsWith(".mp4") ? "video/mp4" : "text/plain";
                    ctx.Response.ContentLength64 = body.Length;
                    // HEAD gets the length and type without a body.
                    if (ctx.Request.HttpMethod != "HEAD") await ctx.Response.OutputStream.WriteAsync(body);
                }
                else ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
