/*
 * A saved page: its title and URL, both empty by default.
 */
namespace SwyftBrowser.Models
{
    public sealed class Bookmark
    {
        public string Title { get; set; } = "";
        public string Url { get; set; } = "";
    }
}
