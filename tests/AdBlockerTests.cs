/*
 * Exercises AdBlocker's domain matching and block counter. It also runs BlocklistUpdater's weekly
 * download against a local server, including the cases where a bad download must leave the saved
 * list in force.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using SwyftBrowser.Core;
using Xunit;

namespace SwyftBrowser.Tests
{
    public class AdBlockerTests : DataFolderTest
    {
        [Fact]
        public void Blocks_a_listed_host_and_its_subdomains_only_while_enabled()
        {
            AdBlocker.Enabled = true;
            // The assertions below depend on doubleclick.net being in the bundled list.
            AdBlocker.Load();   // no downloaded list yet: the bundled one

            Assert.True(AdBlocker.ShouldBlock("doubleclick.net"));
            Assert.True(AdBlocker.ShouldBlock("a.b.DoubleClick.net"));
            Assert.False(AdBlocker.ShouldBlock("example.com"));
            // Matching strips whole labels at dots, so a name that merely ends in a listed host is
            // not caught.
            Assert.False(AdBlocker.ShouldBlock("notdoubleclick.net"));

            AdBlocker.Enabled = false;
            Assert.False(AdBlocker.ShouldBlock("doubleclick.net"));
            // Enabled is static and shared by every test, so it is switched back on here.
            AdBlocker.Enabled = true;
        }

        [Fact]
        public void CountBlock_raises_the_new_count()
        {
            int seen = -1;
            Action<int> handler = n => seen = n;
            AdBlocker.BlockedCountChanged += handler;
            // The count is static and never reset, so the test checks for growth by one rather
            // than a fixed value.
            var before = AdBlocker.BlockedCount;
            AdBlocker.CountBlock();
            AdBlocker.BlockedCountChanged -= handler;

            Assert.Equal(before + 1, seen);
            Assert.Equal(before + 1, AdBlocker.BlockedCount);
        }

        [Fact]
        public async Task Update_loads_a_served_list_and_keeps_it_when_the_next_download_fails()
        {
            using var server = new LocalServer();
            server.Add("hosts.txt", "# served list\n0.0.0.0 only-served.test\r\n");
            server.Add("empty.txt", "# nothing here\n");
            server.Add("portal.html", "<html>\n<body>\n<p>Sign in to use this network</p>\n</body>\n</html>\n");
            AdBlocker.Enabled = true;
            AdBlocker.Load();
            Assert.False(AdBlocker.ShouldBlock("only-served.test"));

            BlocklistUpdater.ListUrl = server.Root + "hosts.txt";
            await BlocklistUpdater.MaybeUpdateAsync();
            Assert.True(AdBlocker.ShouldBlock("cdn.only-served.test"));

            // Less than a week old: nothing is downloaded.
            await BlocklistUpdater.MaybeUpdateAsync();
            Assert.Single(server.Requests);

            // A week later: a 404, a list with no hosts, then a web page, leave the served list in force.
            foreach (var next in new[] { "missing.txt", "empty.txt", "portal.html" })
            {
                // Back-dating the saved file by eight days makes it older than the seven-day
                // limit, so each call downloads.
                File.SetLastWriteTimeUtc(AdBlocker.SavedListPath, DateTime.UtcNow.AddDays(-8));
                BlocklistUpdater.ListUrl = server.Root + next;
                await BlocklistUpdater.MaybeUpdateAsync();
                AdBlocker.Load();
                Assert.True(AdBlocker.ShouldBlock("only-served.test"));
            }
            // One request comes from the first update and three from the rejected ones; the call
            // made within the week sent none.
            Assert.Equal(4, server.Requests.Count);
        }
    }
}
