using System;

namespace SwyftBrowser.Vault
{
    // One saved login. Autofill matches a page on Url.
    public sealed class VaultEntry
    {
        public string Site { get; set; } = "";
        public string Url { get; set; } = "";
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
        public DateTime Modified { get; set; } = DateTime.UtcNow;
    }
}
