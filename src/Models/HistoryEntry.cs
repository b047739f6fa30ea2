using System;

namespace SwyftBrowser.Models
{
    public sealed class HistoryEntry
    {
        public string Title { get; set; } = "";
        public string Url { get; set; } = "";
        // When the page was visited (local time, shown on the history page).
        public DateTime Visited { get; set; } = DateTime.Now;
    }
}
