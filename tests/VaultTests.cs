/*
 * Exercises the password vault end to end, with every test starting from an empty data folder
 * supplied by DataFolderTest. Entries persisted under a master password come back only with that
 * password. Once the session has sat idle too long it refuses to write. Persisting also records
 * hashed host names for autofill and leaves usernames, passwords and host names out of both files
 * on disk. Static VaultSession state carries over between calls within a test, so the order of
 * Create, Persist, Lock and Unlock matters.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using SwyftBrowser.Vault;
using Xunit;

namespace SwyftBrowser.Tests
{
    public class VaultTests : DataFolderTest
    {
        [Fact]
        public void Only_the_master_password_unlocks_what_was_persisted()
        {
            VaultSession.Create("correct horse");
            VaultSession.Entries.Add(new VaultEntry { Site = "mail.test", Url = "https://mail.test/", Username = "ann", Password = "pw-one" });
            VaultSession.Entries.Add(new VaultEntry { Site = "shop.test", Url = "https://shop.test/", Username = "bob", Password = "pw-two" });
            VaultSession.Persist();
            VaultSession.Lock();
            Assert.False(VaultSession.IsUnlocked);
            // Lock both marks the session locked and empties the in-memory list, so the entries
            // can only come back from the file Persist wrote.
            Assert.Empty(VaultSession.Entries);

            Assert.False(VaultSession.Unlock("wrong horse"));
            Assert.False(VaultSession.IsUnlocked);

            Assert.True(VaultSession.Unlock("correct horse"));
            Assert.True(VaultSession.IsUnlocked);
            // The comparison is by sequence, so entries must return in the order they were added.
            Assert.Equal(new[] { "ann:pw-one", "bob:pw-two" }, VaultSession.Entries.Select(en => en.Username + ":" + en.Password));

            // Fifteen minutes without use end the session: a change made in it is not written.
            typeof(VaultSession).GetField("_lastTouch", BindingFlags.NonPublic | BindingFlags.Static)!
                .SetValue(null, DateTime.UtcNow.AddMinutes(-16));
            // This entry exists only in memory; once Persist throws, unlocking again reloads just
            // the two saved entries, which shows the file was left untouched.
            VaultSession.Entries.Add(new VaultEntry { Site = "late.test", Url = "https://late.test/", Username = "eve", Password = "pw-three" });
            Assert.Throws<InvalidOperationException>(VaultSession.Persist);
            Assert.True(VaultSession.Unlock("correct horse"));
            Assert.Equal(2, VaultSession.Entries.Count);
        }

        [Fact]
        public void Persist_indexes_hosts_for_autofill_and_writes_nothing_in_plain_text()
        {
            // The fresh folder has no index yet, and reading it yields an empty set rather than
            // failing.
            Assert.Empty(VaultService.ReadHostIndex());
            VaultSession.Create("correct horse");
            VaultSession.Entries.Add(new VaultEntry { Site = "example.com", Url = "https://www.example.com/login", Username = "alice@mail.test", Password = "hunter2-secret" });
            VaultSession.Entries.Add(new VaultEntry { Site = "shop", Url = "www.shop.test", Username = "bob", Password = "pw" });
            VaultSession.Entries.Add(new VaultEntry { Site = "nk", Url = "https://bawww.nk.test/", Username = "cy", Password = "pw" });
            VaultSession.Persist();

            var index = VaultService.ReadHostIndex();
            Assert.Contains(VaultService.HashHost("example.com"), index);
            Assert.Contains(VaultService.HashHost("shop.test"), index);
            Assert.Contains(VaultService.HashHost("bawww.nk.test"), index);   // only a leading www. is dropped
            Assert.DoesNotContain(VaultService.HashHost("bank.test"), index);

            foreach (var file in new[] { "vault.dat", "vault.index" })
            {
                // Each file is read back as UTF-8 text from the Swyft folder under the temporary
                // data root, where any plain copy of the password, username or host would show up
                // as a substring.
                var text = Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(Temp, "Swyft", file)));
                Assert.DoesNotContain("hunter2-secret", text);
                Assert.DoesNotContain("alice@mail.test", text);
                Assert.DoesNotContain("example.com", text);
            }
        }
    }
}
