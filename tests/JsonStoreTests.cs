/*
 * Checks that JsonStore gives back a saved list intact and hands back the caller's own fallback
 * for a corrupt or absent file.
 */
using System.Collections.Generic;
using System.IO;
using SwyftBrowser.Storage;
using Xunit;

namespace SwyftBrowser.Tests
{
    public class JsonStoreTests : DataFolderTest
    {
        [Fact]
        public void Gives_back_what_it_saved_and_the_fallback_for_a_corrupt_file()
        {
            JsonStore.Save("bookmarks.json", new List<string> { "https://a.test/", "https://b.test/" });
            Assert.Equal(new[] { "https://a.test/", "https://b.test/" }, JsonStore.Load("bookmarks.json", new List<string>()));

            File.WriteAllText(Path.Combine(Temp, "Swyft", "settings.json"), "{ not json");
            var fallback = new List<string> { "fallback" };
            // Assert.Same requires the very fallback instance, not an equal copy.
            Assert.Same(fallback, JsonStore.Load("settings.json", fallback));
            Assert.Same(fallback, JsonStore.Load("missing.json", fallback));
        }
    }
}
