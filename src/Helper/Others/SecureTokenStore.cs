using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BrameNex.Helper.Others
{
    /// <summary>
    /// Secure token storage using Windows DPAPI (CurrentUser) to avoid plain-text disk persistence.
    ///
    /// Tokens are stored as JSON in a single byte[] blob protected with DPAPI using CurrentUser scope.
    /// </summary>
    public static class SecureTokenStore
    {
        // Persisted single blob containing { tokenName: value } as JSON.
        // DPAPI-encrypted with CurrentUser scope.
        private static readonly string StorePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "GarriToApp", "tokens.dat");

        // Entropy used for current blobs. Legacy blobs were protected without entropy,
        // so decryption falls back to no entropy when this one fails.
        private static readonly byte[] StoreEntropy = Encoding.UTF8.GetBytes(
            "brameNex/tokens.dat/entropy/v1");

        // Cross-process lock name used to serialize tokens.dat access
        // so that concurrent Set calls don't read-modify-write race.
        private const string MutexName = "Local\\GarriToApp.SecureTokenStore.v1";

        /// <summary>
        /// Guards _cache and the read-modify-write of tokens.dat within this process; the named
        /// mutex covers other processes.
        /// </summary>
        private static readonly object _sync = new object();
        private static Dictionary<string, string>? _cache;

        // Tracks whether the current cache was loaded from a legacy blob protected without entropy.
        // When true, the blob is re-encrypted with the current entropy.
        private static bool _loadedWithLegacyEntropy;

        /// <summary>
        /// Returns null for a null or empty name, a missing key, or when the blob could not be read
        /// after all retries.
        /// </summary>
        public static string? Get(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (_sync)
            {
                EnsureLoaded();
                return _cache!.TryGetValue(name, out var v) ? v : null;
            }
        }

        /// <summary>
        /// A null value removes the entry, so Set(name, null) acts like Delete but still rewrites
        /// the file even if nothing changed.
        /// </summary>
        public static void Set(string name, string? value)
        {
            // Null or empty names are ignored silently rather than stored under an empty key.
            if (string.IsNullOrEmpty(name)) return;
            lock (_sync)
            {
                EnsureLoaded();
                if (value == null)
                    _cache!.Remove(name);
                else
                    _cache![name] = value;

                // Persist writes the whole dictionary, so the file always mirrors the in-memory
                // cache after a successful Set.
                Persist();
            }
        }

        public static void Delete(string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            lock (_sync)
            {
                EnsureLoaded();
                // Only rewrites the file when a key was actually removed, so deleting a missing
                // name costs no disk write.
                if (_cache!.Remove(name))
                    Persist();
            }
        }

        /// <summary>
        /// Resets the cache to empty instead of null, so EnsureLoaded will not reload the old file
        /// if deletion failed.
        /// </summary>
        public static void Clear()
        {
            lock (_sync)
            {
                _cache = new Dictionary<string, string>(StringComparer.Ordinal);
                try { if (File.Exists(StorePath)) File.Delete(StorePath); } catch { /* best-effort */ }
            }
        }

        /// <summary>
        /// Callers must hold _sync; the cache is loaded once per process and later file changes by
        /// other processes are not picked up.
        /// </summary>
        private static void EnsureLoaded()
        {
            if (_cache != null) return;

            _cache = new Dictionary<string, string>(StringComparer.Ordinal);
            if (!File.Exists(StorePath))
                return;

            // Up to three attempts with 250 ms then 500 ms waits, so a locked or half-written file
            // gets about 0.75 s to settle.
            for (var attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    byte[] blob;
                    // Only the read is under the mutex; decryption and parsing happen after
                    // releasing it.
                    using (new CrossProcessGuard(MutexName))
                    {
                        blob = File.ReadAllBytes(StorePath);
                    }

                    byte[] plain;
                    try
                    {
                        // Preferred: CurrentUser scope with the current entropy.
                        plain = ProtectedData.Unprotect(blob, StoreEntropy, DataProtectionScope.CurrentUser);
                        // Cleared on each attempt so a previous attempt's legacy result cannot
                        // trigger a needless re-encrypt.
                        _loadedWithLegacyEntropy = false;
                    }
                    catch (CryptographicException)
                    {
                        // Backcompat for tokens.dat written without entropy.
                        // Re-encrypted with the current entropy below.
                        plain = ProtectedData.Unprotect(blob, optionalEntropy: null,
                            scope: DataProtectionScope.CurrentUser);
                        _loadedWithLegacyEntropy = true;
                    }

                    var json = Encoding.UTF8.GetString(plain);
                    var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                    // A JSON "null" keeps the empty cache instead of leaving _cache null.
                    if (dict != null) _cache = dict;

                    // Eagerly re-encrypt legacy blobs with the current entropy.
                    if (_loadedWithLegacyEntropy)
                    {
                        try
                        {
                            // Persist rewrites the file with StoreEntropy; if it fails the flag
                            // stays set and the legacy blob remains readable next time.
                            Persist();
                            _loadedWithLegacyEntropy = false;
                        }
                        catch (Exception ex)
                        {
                            Debug.WriteLine($"SecureTokenStore: migration re-encrypt failed: {ex.Message}");
                        }
                    }
                }
                catch (Exception)
                {
                    // Any failure here, including both decryptions failing or bad JSON, counts as
                    // an attempt; no sleep after the last one.
                    if (attempt < 3) System.Threading.Thread.Sleep(250 * attempt);
                    continue;
                }
                return;
            }

            // Corrupted blob — delete so we don't keep retrying on every launch.
            DeleteFileWithRetry(StorePath);
            // After deletion the store starts empty, so all tokens from the unreadable blob are
            // lost.
            _cache = new Dictionary<string, string>(StringComparer.Ordinal);
        }

        private static void Persist()
        {
            var dir = Path.GetDirectoryName(StorePath)!;
            Directory.CreateDirectory(dir);

            // Serialized and encrypted outside the mutex to keep the cross-process lock short.
            var json = JsonSerializer.Serialize(_cache);
            // CurrentUser scope with the current entropy.
            var plain = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), StoreEntropy, DataProtectionScope.CurrentUser);

            using (new CrossProcessGuard(MutexName))
            {
                // Write to a temp file then atomically move over to avoid torn reads.
                var tmp = StorePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.WriteAllBytes(tmp, plain);
                    // File.Replace needs an existing destination, so the first write falls back to
                    // File.Move.
                    if (File.Exists(StorePath))
                        File.Replace(tmp, StorePath, null);
                    else
                        File.Move(tmp, StorePath);
                }
                finally
                {
                    // After a successful Replace or Move the temp file is gone; this only removes
                    // it when the write failed midway.
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { /* best-effort cleanup */ }
                }
            }
        }

        /// <summary>
        /// Only IOException and UnauthorizedAccessException are retried; any other exception
        /// propagates to the caller.
        /// </summary>
        private static void DeleteFileWithRetry(string path, int maxAttempts = 3)
        {
            for (var attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    if (File.Exists(path)) File.Delete(path);
                    return;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    if (attempt < maxAttempts) System.Threading.Thread.Sleep(250 * attempt);
                }
            }
        }
    }
}
