using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SwyftBrowser.Storage;

namespace SwyftBrowser.Vault
{
    // The vault's files in the app's data folder:
    //  vault.dat   - salt | nonce | tag | the entries as JSON, AES-GCM encrypted under a key
    //                derived from the master password (which itself is stored nowhere)
    //  vault.index - one-way hashes of the hosts that have a saved login, readable without unlocking
    public static class VaultService
    {
        /// <summary>
        /// Layout of vault.dat: salt at bytes 0-15, nonce at 16-27, tag at 28-43, ciphertext from
        /// 44 to the end.
        /// </summary>
        private const int SaltSize = 16, NonceSize = 12, TagSize = 16, KeySize = 32;
        /// <summary>
        /// The iteration count is not stored in the file. Changing it makes every existing vault
        /// unreadable.
        /// </summary>
        private const int Iterations = 600_000;

        private static string VaultPath => Path.Combine(JsonStore.DataFolder, "vault.dat");
        private static string IndexPath => Path.Combine(JsonStore.DataFolder, "vault.index");

        public static bool Exists => File.Exists(VaultPath);

        /// <summary>
        /// The host is lowercased before hashing, so Bank.test and bank.test give the same index
        /// line.
        /// </summary>
        public static string HashHost(string host) =>
            Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(host.ToLowerInvariant())));

        public static HashSet<string> ReadHostIndex() =>
            File.Exists(IndexPath) ? File.ReadAllLines(IndexPath).Where(l => l.Length > 0).ToHashSet() : new HashSet<string>();

        internal static byte[] NewSalt() => RandomNumberGenerator.GetBytes(SaltSize);

        internal static byte[] DeriveKey(string masterPassword, byte[] salt) =>
            Rfc2898DeriveBytes.Pbkdf2(masterPassword, salt, Iterations, HashAlgorithmName.SHA256, KeySize);

        // Decrypts the vault; a wrong master password throws CryptographicException.
        internal static List<VaultEntry> Read(string masterPassword, out byte[] key, out byte[] salt)
        {
            var data = File.ReadAllBytes(VaultPath);
            // The salt is kept on every rewrite, so the key derived at unlock stays valid for
            // later writes.
            salt = data[..SaltSize];
            key = DeriveKey(masterPassword, salt);
            // The ciphertext is as long as the JSON, because GCM adds no padding.
            var cipher = data.AsSpan(SaltSize + NonceSize + TagSize);
            var plain = new byte[cipher.Length];
            using (var aes = new AesGcm(key, TagSize))
                aes.Decrypt(data.AsSpan(SaltSize, NonceSize), cipher, data.AsSpan(SaltSize + NonceSize, TagSize), plain);
            return JsonSerializer.Deserialize<List<VaultEntry>>(plain) ?? new List<VaultEntry>();
        }

        // Encrypts the entries with a fresh nonce, and rewrites the host index from their Urls.
        internal static void Write(byte[] key, byte[] salt, List<VaultEntry> entries)
        {
            var plain = JsonSerializer.SerializeToUtf8Bytes(entries);
            // The same key encrypts every write of a session, so each write needs a nonce never
            // used before under that key.
            var nonce = RandomNumberGenerator.GetBytes(NonceSize);
            var tag = new byte[TagSize];
            var cipher = new byte[plain.Length];
            using (var aes = new AesGcm(key, TagSize))
                aes.Encrypt(nonce, plain, cipher, tag);
            File.WriteAllBytes(VaultPath, [.. salt, .. nonce, .. tag, .. cipher]);
            // Urls that do not parse give null and are skipped. Two entries for one host give one
            // line.
            File.WriteAllLines(IndexPath, entries.Select(en => HostOf(en.Url)).OfType<string>().Select(HashHost).Distinct());
        }

        // The host of an entry's Url (no scheme means https, a leading www. dropped): what the index hashes
        // and what autofill compares with a page's host. Null when it is not a URL.
        public static string? HostOf(string url)
        {
            try { return WithoutWww(new Uri(url.StartsWith("http") ? url : "https://" + url).Host); }
            catch { return null; }
        }

        // Only a leading "www." goes: one inside a name is part of it (bawww.nk.com is not bank.com).
        public static string WithoutWww(string host) => host.StartsWith("www.") ? host[4..] : host;
    }
}
