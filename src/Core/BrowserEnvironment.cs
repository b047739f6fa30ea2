using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using SwyftBrowser.Storage;

namespace SwyftBrowser.Core
{
    // The one WebView2 environment every tab shares; its profile (cookies, cache) lives in the app's data folder.
    public static class BrowserEnvironment
    {
        private static Task<CoreWebView2Environment>? _env;

        // Created on the first call; throws when the WebView2 runtime is missing.
        public static Task<CoreWebView2Environment> GetAsync() =>
            _env ??= CoreWebView2Environment.CreateAsync(null, Path.Combine(JsonStore.DataFolder, "WebView2"));
    }
}
