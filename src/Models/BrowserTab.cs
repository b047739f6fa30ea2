using System;
using Microsoft.Web.WebView2.Wpf;

namespace SwyftBrowser.Models
{
    // One tab: its page, and its web view while it's awake (null while it sleeps).
    public sealed class BrowserTab : ObservableModel
    {
        private string _url = "";
        private string _title = "";
        private bool _isSleeping;

        public string Url { get => _url; set => Set(ref _url, value); }
        public string Title { get => _title; set => Set(ref _title, value); }
        public bool IsSleeping { get => _isSleeping; set => Set(ref _isSleeping, value); }

        public WebView2? View { get; set; }
        public DateTime LastActive { get; set; }
    }
}
