/*
 * Protects a user's PIN settings while the user row is overwritten: Take copies the fields before
 * the overwrite, and Restore, called after it, puts them back. The Don't-ask-PIN fields are reset
 * to their snapshot values in both directions. The three PIN flags are one-way, so a flag that was
 * ON stays ON, while OFF may still become ON. Blocked changes are logged, and each log call
 * swallows its own exceptions so logging cannot stop the restore. ClearLocalOnly is for new rows
 * and resets only the Don't-ask-PIN fields.
 */
using BrameNex.Helper.Others;
using BrameNex.Model;

namespace BrameNex.Helper.Security
{
    /// <summary>
    /// Keeps a user's PIN-related security flags from being changed by login
    /// or sync paths. A snapshot is taken before the row is overwritten and
    /// restored afterwards; flags that were ON stay ON.
    /// </summary>
    public static class UserSecurityFlagGuard
    {
        /// <summary>
        /// Holds copies of the guarded fields; because the fields are internal, only this assembly
        /// can read or set them.
        /// </summary>
        public sealed class Snapshot
        {
            internal bool WebPinDisabled;
            internal long? WebPinDisabledTime;
            internal string WebPinTime;
            internal bool? StealthWipeout, IsReversePinEnabled, IsDecoyPinEnabled;
        }

        public static Snapshot Take(User existing)
        {
            // A null user yields a null snapshot, which Restore then treats as nothing to do.
            if (existing == null) return null;
            return new Snapshot
            {
                WebPinDisabled = existing.WebPinDisabled,
                WebPinDisabledTime = existing.WebPinDisabledTime,
                WebPinTime = existing.WebPinTime,
                StealthWipeout = existing.StealthWipeout,
                IsReversePinEnabled = existing.IsReversePinEnabled,
                IsDecoyPinEnabled = existing.IsDecoyPinEnabled,
            };
        }

        public static void Restore(User existing, Snapshot before, string source)
        {
            if (existing == null || before == null) return;

            // Null and empty WebPinTime count as equal only for this logging check; the
            // assignments that follow still restore the exact snapshot value.
            if (existing.WebPinDisabled != before.WebPinDisabled
                || existing.WebPinDisabledTime != before.WebPinDisabledTime
                || (existing.WebPinTime ?? "") != (before.WebPinTime ?? ""))
            {
                try
                {
                    AppDebugLogger.Write("WARN", "SecurityFlags",
                        $"BLOCKED Don't-ask-PIN change | via={source} | xID={existing.UserNumber} | " +
                        $"got disabled={existing.WebPinDisabled} until={existing.WebPinDisabledTime?.ToString() ?? "-"} time='{existing.WebPinTime}' | " +
                        $"kept disabled={before.WebPinDisabled} until={before.WebPinDisabledTime?.ToString() ?? "-"} time='{before.WebPinTime}'");
                }
                catch { }
            }

            // These assignments run whether or not a difference was logged.
            existing.WebPinDisabled = before.WebPinDisabled;
            existing.WebPinDisabledTime = before.WebPinDisabledTime;
            existing.WebPinTime = before.WebPinTime;

            existing.StealthWipeout = KeepArmed(before.StealthWipeout, existing.StealthWipeout,
                "stealthWipeout", source, existing.UserNumber);
            existing.IsReversePinEnabled = KeepArmed(before.IsReversePinEnabled, existing.IsReversePinEnabled,
                "isReversePinEnabled", source, existing.UserNumber);
            existing.IsDecoyPinEnabled = KeepArmed(before.IsDecoyPinEnabled, existing.IsDecoyPinEnabled,
                "isDecoyPinEnabled", source, existing.UserNumber);
        }

        /// <summary>A flag that was ON stays ON; any change to OFF is blocked and logged.</summary>
        internal static bool? KeepArmed(bool? before, bool? after, string name, string source, string xid)
        {
            // Example: before ON and after OFF or null gives ON and a log entry; before OFF and
            // after ON gives ON; before null and after null gives null.
            if (before == true && after != true)
            {
                try
                {
                    AppDebugLogger.Write("WARN", "SecurityFlags",
                        $"BLOCKED ON->OFF | flag={name} | via={source} | xID={xid} | kept ON (OFF is written only by setSecurityFlags)");
                }
                catch { }
                return true; // guard till ON — OFF here is only from PIN setting
            }
            return after;
        }

        /// <summary>Resets the Don't-ask-PIN state on a new user row.</summary>
        public static void ClearLocalOnly(User user)
        {
            if (user == null) return;
            // Logs only when the disabled flag or its time was set; the reset runs either way and
            // also empties WebPinTime.
            if (user.WebPinDisabled || user.WebPinDisabledTime != null)
            {
                try
                {
                    AppDebugLogger.Write("WARN", "SecurityFlags",
                        $"CLEARED Don't-ask-PIN on new user row | xID={user.UserNumber} | " +
                        $"got disabled={user.WebPinDisabled} until={user.WebPinDisabledTime?.ToString() ?? "-"}");
                }
                catch { }
            }
            user.WebPinDisabled = false;
            user.WebPinDisabledTime = null;
            user.WebPinTime = "";
        }
    }
}
