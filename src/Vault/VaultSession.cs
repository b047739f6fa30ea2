using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace SwyftBrowser.Vault
{
    // The unlocked vault: its key and decrypted entries, kept only while unlocked.
    // It locks itself after 15 minutes without Touch.
    public static class VaultSession
    {
        private static readonly TimeSpan LockAfter = TimeSpan.FromMinutes(15);

        private static byte[]? _key;
        private static byte[]? _salt;
        private static DateTime _lastTouch;

        public static List<VaultEntry> Entries { get; private set; } = new();

        public static bool IsUnlocked
        {
            get
            {
                // Locking happens only when IsUnlocked is read; no timer runs. The key stays in
                // memory until something asks.
                if (_key != null && DateTime.UtcNow - _lastTouch > LockAfter) Lock();
                return _key != null;
            }
        }

        public static void Touch() => _lastTouch = DateTime.UtcNow;

        // First use: a new, empty vault under this master password.
        public static void Create(string masterPassword)
        {
            _salt = VaultService.NewSalt();
            _key = VaultService.DeriveKey(masterPassword, _salt);
            Entries = new List<VaultEntry>();
            // Touch must come before Persist. Otherwise the default _lastTouch counts as long idle
            // and Persist's check would lock the new vault at once.
            Touch();
            Persist();
        }

        // False when the master password is wrong.
        public static bool Unlock(string masterPassword)
        {
            try
            {
                // Fields are set only after Read succeeds, so a wrong password leaves the current
                // session as it was.
                var entries = VaultService.Read(masterPassword, out var key, out var salt);
                (_key, _salt, Entries) = (key, salt, entries);
            }
            catch (CryptographicException) { return false; }
            Touch();
            return true;
        }

        // Forgets the key and the entries.
        public static void Lock()
        {
            _key = null;
            _salt = null;
            // A new list rather than Clear: lists handed out earlier keep their items.
            Entries = new List<VaultEntry>();
        }

        public static void Persist()
        {
            // Reading IsUnlocked can lock first, so a session idle for more than 15 minutes
            // refuses to write.
            if (!IsUnlocked || _key == null || _salt == null) throw new InvalidOperationException("The vault is locked.");
            VaultService.Write(_key, _salt, Entries);
        }
    }
}
