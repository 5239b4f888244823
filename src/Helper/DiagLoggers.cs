using System.Text.Json;
using BrameNex.Helper.Others;

namespace BrameNex.Helper
{
    /// <summary>
    /// Call-offer diagnostics the page sends (offerLog). Path: %AppData%\GarriToApp\offer-diag.log,
    /// beside media-diag.log. Written only while debug logging is on (AppDebugLogger.IsEnabled).
    /// </summary>
    internal static class OfferDiagLogger
    {
        internal static void LogFromBridge(string source, JsonElement root)
        {
            if (!AppDebugLogger.IsEnabled) return;
            var data = root.TryGetProperty("data", out var d) ? d.GetRawText() : "{}";
            DiagFile.Append("offer-diag.log", $"[{source}] {data}");
        }
    }

    /// <summary>
    /// The page's socket events (socketLog). Path: %AppData%\GarriToApp\socket-diag.log. Written
    /// only while debug logging is on (AppDebugLogger.IsEnabled).
    /// </summary>
    internal static class SocketDiagLogger
    {
        internal static void Log(string json)
        {
            if (!AppDebugLogger.IsEnabled) return;
            DiagFile.Append("socket-diag.log", json);
        }
    }

    /// <summary>Appends one redacted, time-stamped line to a diagnostic log in the data folder.</summary>
    internal static class DiagFile
    {
        private static readonly object _gate = new();

        internal static void Append(string fileName, string line)
        {
            lock (_gate)
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GarriToApp");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, fileName),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {AppDebugLogger.Redact(line).Replace('\n', ' ')}{Environment.NewLine}");
            }
        }
    }

    /// <summary>
    /// The server's permission for debug logging (setDebugLogAllowed), which AppDebugLogger's on/off
    /// rule reads. Kept in SecureTokenStore, so a sign-out (which clears that store) withdraws it.
    /// </summary>
    internal sealed class SingleRingKeeper
    {
        private const string StoreName = "serverDebugAllowed";

        internal static SingleRingKeeper Instance { get; } = new();

        /// <summary>The xID the page sent with the last setDebugLogAllowed.</summary>
        internal static string? ServerXIdFromData { get; set; }

        internal bool ServerDebugAllowed => SecureTokenStore.Get(StoreName) == "true";

        /// <summary>Stores the permission before returning, so it is in force for the next message.</summary>
        internal Task ApplyServerDebugAsync(bool allowed)
        {
            SecureTokenStore.Set(StoreName, allowed ? "true" : null);
            return Task.CompletedTask;
        }
    }
}
