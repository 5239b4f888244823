using System;
using BrameNex.Helper.Others;

namespace BrameNex.Helper.Security
{
    /// <summary>
    /// Per-install secret key for the web app's local storage encryption.
    /// Generated once per machine and stored via SecureTokenStore.
    /// </summary>
    public static class WebStorageKey
    {
        private static readonly object _lock = new();
        private const string StoreName = "webStorageKey";

        public static string GetOrCreate()
        {
            // The lock stops two threads from each generating and storing a different key on first
            // use, which would leave data encrypted under a key that was then replaced.
            lock (_lock)
            {
                var existing = SecureTokenStore.Get(StoreName);
                // A stored value that is blank, not Base64, or not exactly 32 bytes is replaced
                // with a new key rather than used.
                if (IsValid(existing)) return existing!;

                // 32 random bytes encode to a 44-character Base64 string, ending in one '=' pad.
                var bytes = new byte[32];
                using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(bytes);
                var fresh = Convert.ToBase64String(bytes);
                SecureTokenStore.Set(StoreName, fresh);
                return fresh;
            }
        }

        private static bool IsValid(string? k) =>
            !string.IsNullOrWhiteSpace(k) &&
            TryDecodeLength(k!) == 32;

        private static int TryDecodeLength(string k)
        {
            // Malformed Base64 gives length 0, so IsValid fails and a new key is made.
            try { return Convert.FromBase64String(k).Length; }
            catch { return 0; }
        }

        /// <summary>
        /// Only defined on the web app's origin. The values are set with
        /// defineProperty, so they are read-only and non-enumerable, and the
        /// script does nothing if the key was already defined.
        /// </summary>
        public static string InjectScript()
        {
            try
            {
                var webOrigin = new Uri("https://web.portal.example/").GetLeftPart(UriPartial.Authority);
                var key = GetOrCreate();
                var ver = typeof(WebStorageKey).Assembly.GetName().Version?.ToString() ?? "";
                // defineProperty (not plain assignment) so the key is an own,
                // non-enumerable, non-configurable, read-only global.
                return "(function(){try{if(location.origin===" +
                    System.Text.Json.JsonSerializer.Serialize(webOrigin) +
                    "&&!Object.prototype.hasOwnProperty.call(window,'__garritoWsk')){" +
                    "Object.defineProperty(window,'__garritoWsk'," +
                    "{value:" + System.Text.Json.JsonSerializer.Serialize(key) +
                    ",enumerable:false,configurable:false,writable:false});" +
                    "Object.defineProperty(window,'__garritoWskVer'," +
                    "{value:" + System.Text.Json.JsonSerializer.Serialize(ver) +
                    ",enumerable:false,configurable:false,writable:false});" +
                    "}}catch(e){}})();";
            }
            catch (Exception ex)
            {
                try { AppDebugLogger.Write("WARN", "WebStorageKey", "key script nahi bana — plaintext fallback: " + ex.Message); }
                catch { }
                // An empty script defines no key, so the page runs without the key.
                return "";
            }
        }
    }
}
