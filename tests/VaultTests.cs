using System.IO;
using System.Linq;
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
            Assert.Empty(VaultSession.Entries);

            Assert.False(VaultSession.Unlock("wrong horse"));
            Assert.False(VaultSession.IsUnlocked);

            Assert.True(VaultSession.Unlock("correct horse"));
            Assert.True(VaultSession.IsUnlocked);
            Assert.Equal(new[] { "ann:pw-one", "bob:pw-two" }, VaultSession.Entries.Select(en => en.Username + ":" + en.Password));
        }

        [Fact]
        public void Persist_indexes_hosts_for_autofill_and_writes_nothing_in_plain_text()
        {
            Assert.Empty(VaultService.ReadHostIndex());
            VaultSession.Create("correct horse");
            VaultSession.Entries.Add(new VaultEntry { Site = "example.com", Url = "https://www.example.com/login", Username = "alice@mail.test", Password = "hunter2-secret" });
            VaultSession.Entries.Add(new VaultEntry { Site = "shop", Url = "www.shop.test", Username = "bob", Password = "pw" });
            VaultSession.Persist();

            var index = VaultService.ReadHostIndex();
            Assert.Contains(VaultService.HashHost("example.com"), index);
            Assert.Contains(VaultService.HashHost("shop.test"), index);

            foreach (var file in new[] { "vault.dat", "vault.index" })
            {
                var text = Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(Temp, "Swyft", file)));
                Assert.DoesNotContain("hunter2-secret", text);
                Assert.DoesNotContain("alice@mail.test", text);
                Assert.DoesNotContain("example.com", text);
            }
        }
    }
}
