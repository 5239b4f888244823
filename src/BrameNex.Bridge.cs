using System.Text.Json;
using BrameNex.Helper;

namespace BrameNex
{
    public partial class BrameNex
    {
        /// <summary>A table save held while signed out; Data is a clone, its document is gone by then.</summary>
        private sealed record HeldTableSave(string Table, JsonElement Data, string? Owner, bool Scanned);

        private bool _isSignedOut;
        private DateTime _signedOutAtUtc;
        private Task? _signedOutStateResolved;
        private readonly List<HeldTableSave> _heldSignedOutSaves = new();

        /// <summary>
        /// Reads the stored state once: signed out while no user row with an auth token exists.
        /// Later calls return the finished task.
        /// </summary>
        private Task EnsureSignedOutStateResolvedAsync() => _signedOutStateResolved ??= ResolveSignedOutStateAsync();

        private async Task ResolveSignedOutStateAsync()
        {
            try { _isSignedOut = string.IsNullOrEmpty((await _userRepository.GetUserAsync())?.authToken); }
            catch (Exception ex) { LogError("SignedOutState", ex); }
        }

        private void LogError(string where, Exception ex) =>
            AppDebugLogger.Write("ERROR", where, $"{ex.GetType().Name}: {ex.Message}");

        private Task ProcessActionAsync(string action, JsonElement data) => _scan.HandleActionAsync(action, data);

        /// <summary>The userNumber of a user row: the object itself, or the first row of an array.</summary>
        private static string? ExtractUserNumber(JsonElement data)
        {
            var row = data.ValueKind == JsonValueKind.Array && data.GetArrayLength() > 0 ? data[0] : data;
            return row.ValueKind == JsonValueKind.Object && row.TryGetProperty("userNumber", out var n) && n.ValueKind == JsonValueKind.String
                ? n.GetString()
                : null;
        }

        private void HoldSignedOutTableSave(string table, JsonElement data, string? owner, bool scan)
        {
            _heldSignedOutSaves.Add(new HeldTableSave(table, data.Clone(), owner, scan));
            AppDebugLogger.Write("INFO", "MsgSave", $"HOLD (sign-out) → table='{table}' owner='{owner ?? "?"}' scan={scan} held={_heldSignedOutSaves.Count}");
        }

        private void DiscardPendingSignedOutSaves(string reason)
        {
            AppDebugLogger.Write("INFO", "MsgSave", $"DISCARD {_heldSignedOutSaves.Count} held save(s) ({reason})");
            _heldSignedOutSaves.Clear();
        }

        /// <summary>
        /// Saves the held saves of the new login (owner equal to it, or none and scanned) and drops
        /// the rest, with a log line each.
        /// </summary>
        private async Task FlushPendingSignedOutSavesAsync(string? ownerUid)
        {
            var held = _heldSignedOutSaves.ToList();
            _heldSignedOutSaves.Clear();
            foreach (var save in held)
            {
                bool ours = save.Owner == null ? save.Scanned : ownerUid != null && save.Owner == ownerUid;
                if (!ours)
                {
                    AppDebugLogger.Write("WARN", "MsgSave", $"FLUSH drop → table='{save.Table}' owner='{save.Owner ?? "?"}' (naye login ka nahi)");
                    continue;
                }
                await _scan.HandleTableSaveAsync(save.Table, save.Data);
                AppDebugLogger.Write("INFO", "MsgSave", $"FLUSH saved → table='{save.Table}' owner='{save.Owner ?? "?"}'");
            }
        }
    }
}
