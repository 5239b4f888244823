/*
 * Reads and writes the local user table through Entity Framework Core. Some methods treat the row
 * with the highest UserId as the current user, and others look a row up by UserNumber. Each public
 * method that reaches the database opens its own context from the injected factory and disposes it
 * on return, so no tracked entities or transactions are shared between calls. Incoming user data
 * is merged field by field into the stored row, with UserSecurityFlagGuard snapshots taken before
 * each merge and restored after it. Token refresh dates and PIN-disable deadlines are held as
 * Unix-millisecond values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows.Forms;
using BrameNex.Data;
using BrameNex.Helper;
using BrameNex.Helper.DTO;
using BrameNex.Helper.Helper_Methods.User_Methods;
using BrameNex.Helper.Security;
using BrameNex.IRepository;
using BrameNex.Model;
using Microsoft.EntityFrameworkCore;

namespace BrameNex.Repository
{
    /// <summary>
    /// The factory is the only field, so every call starts from a fresh context and sees the
    /// database as it is at that moment rather than any earlier in-memory state.
    /// </summary>
    public class UserRepository : IUserRepository
    {
        /// <summary>
        /// Never null after construction, because the constructor throws ArgumentNullException
        /// instead of storing null.
        /// </summary>
        private readonly AppDbContextFactory _factory;
        public UserRepository(AppDbContextFactory factory)
        {
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        /// <summary>
        /// Returns the newest row (highest UserId) mapped to a DTO, or null when the table is
        /// empty. AsNoTracking is used because the context is disposed on return, so tracking the
        /// entity would have no use.
        /// </summary>
        public async Task<UserDto> GetUserAsync()
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var user = await _context.Users
                    .AsNoTracking()
                    .OrderByDescending(u => u.UserId)
                    .FirstOrDefaultAsync();

                return user == null ? null : User_Methods.MapToDto(user);
            }
            catch (Exception)
            {
                // Rethrowing with a bare throw keeps the original stack trace, so read failures
                // reach the caller, unlike the bool-returning methods below, which swallow errors.
                throw;
            }
        }


        /// <summary>
        /// Runs the same query as GetUserAsync but returns the raw entity. It is untracked and its
        /// context is gone, so edits made to it are not persisted unless it is passed to a method
        /// that copies or attaches it.
        /// </summary>
        public async Task<User?> GetUserEntityAsync()
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                return await _context.Users
                    .AsNoTracking()
                    .OrderByDescending(u => u.UserId)
                    .FirstOrDefaultAsync();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Latest user row ka authTokenRefreshDate 24 ghante peeche (backdate) kar deta hai
        /// aur user cache invalidate karta hai.
        /// </summary>
        public async Task<bool> InvalidateAuthTokenFreshnessAsync()
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                // Loaded with tracking, unlike the read methods, so the assignment below is saved
                // through this same context.
                var user = await _context.Users
                    .OrderByDescending(u => u.UserId)
                    .FirstOrDefaultAsync();
                if (user == null) return false;
                // Exactly 24 hours (86,400,000 ms) before the current UTC time, written as a
                // decimal string because the column is a string. This is outside the near-now
                // window in ApplyAllUserProperties, so a merge carrying such a value would also be
                // applied.
                var backdated = DateTimeOffset.UtcNow.AddHours(-24).ToUnixTimeMilliseconds().ToString();
                // The stored value is compared with a millisecond-precise string. It matches only
                // when both are identical to the millisecond, and in that case nothing is written
                // and true is returned.
                if (string.Equals(user.AuthTokenRefreshDate, backdated, StringComparison.Ordinal)) return true; // already backdated
                user.AuthTokenRefreshDate = backdated;
                _context.Users.Update(user);
                int count = await _context.SaveChangesAsync();
                // The cache is invalidated only after SaveChangesAsync returns. If the save
                // throws, the catch returns false and the cache is left untouched.
                global::BrameNex.Helper.Others.UserCache.Invalidate();
                return count > 0;
            }
            catch
            {
                // Failures inside the try are reported as false rather than thrown. Context
                // creation happens before the try, so an error there still propagates.
                return false;
            }
        }


        /// <summary>
        /// Matches UserNumber exactly and returns an untracked entity. With no ordering, which row
        /// comes back when several share the same number is left to the database.
        /// </summary>
        public async Task<User?> GetByUserNumberAsync(string userNumber)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                return await _context.Users
                           .AsNoTracking()
                           .FirstOrDefaultAsync(u => u.UserNumber == userNumber);
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// Upserts a batch inside one transaction. Rows whose UserNumber already exists are merged
        /// in place, and the rest are inserted. Either everything commits, or the transaction is
        /// rolled back and false is returned.
        /// </summary>
        public async Task<bool> SaveUsersAsync(List<User> users)
        {
            using var _context = await _factory.CreateContextAsync();
            _context.ChangeTracker.Clear();

            // Null or empty input returns false before any transaction is opened.
            if (users == null || !users.Any())
                return false;

            await using var transaction = await _context.Database.BeginTransactionAsync();

            try
            {
                // With the numbers collected into a list, EF Core can translate Contains into a
                // single IN query instead of one lookup per user.
                var userNumbers = users.Select(u => u.UserNumber).ToList();

                // ToDictionaryAsync throws on duplicate keys, so two stored rows sharing a
                // UserNumber send the whole batch to the rollback path. If the input list repeats
                // an existing number, each entry is merged into the same tracked row in order, and
                // the last one wins.
                var existingMap = await _context.Users
                    .Where(u => userNumbers.Contains(u.UserNumber))
                    .ToDictionaryAsync(u => u.UserNumber);

                foreach (var user in users)
                {
                    if (existingMap.TryGetValue(user.UserNumber, out var existing))
                    {
                        // The snapshot is taken before the merge and restored after it, with
                        // "saveUserTo" as the label. UpdateUserProperties must stay between the
                        // two calls so the snapshot holds the stored values from before the merge.
                        var snap = UserSecurityFlagGuard.Take(existing);
                        User_Methods.UpdateUserProperties(existing, user);
                        UserSecurityFlagGuard.Restore(existing, snap, "saveUserTo");
                        // existing was loaded with tracking, so Update here only marks every
                        // property as modified. The change would be detected even without this
                        // call.
                        _context.Users.Update(existing);
                    }
                    else
                    {
                        UserSecurityFlagGuard.ClearLocalOnly(user); // no prior row to inherit from on fresh insert
                        await _context.Users.AddAsync(user);
                    }
                }

                // Commit happens only after SaveChangesAsync succeeds, so an error in either step
                // lands in the catch and rolls back.
                await _context.SaveChangesAsync();
                await transaction.CommitAsync();

                return true;
            }
            catch (Exception)
            {
                // After rollback, the await using disposes the transaction, and the context is
                // disposed when the method returns.
                await transaction.RollbackAsync();
                return false;
            }
        }


        /// <summary>
        /// Inserts a single user after passing it through ClearLocalOnly, in the same way as the
        /// insert branch of SaveUsersAsync. Returns true when at least one row was written and
        /// false when the user is null or the save throws.
        /// </summary>
        public async Task<bool> AddAsync(User user)
        {
            UserSecurityFlagGuard.ClearLocalOnly(user);

            using var _context = await _factory.CreateContextAsync();
            _context.ChangeTracker.Clear();
            if (user == null)
                return false;

            try
            {
                await _context.Users.AddAsync(user);
                return await _context.SaveChangesAsync() > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Stores a new auth token for one user and reports the outcome as an anonymous object
        /// instead of throwing. The shape differs per outcome (Error, InvalidToken, NewToken and
        /// RefreshDate appear only in some), so consumers must tolerate missing properties.
        /// </summary>
        public async Task<object> UpdateAuthTokenAsync(string userNumber, string createdToken)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                // An empty UserNumber is rejected before any query runs. Status is always
                // "updateAuthToken", so the shapes can be told apart by Updated and Error.
                if (string.IsNullOrEmpty(userNumber))
                    return new { Status = "updateAuthToken", UserNumber = userNumber, Updated = false, Error = "Empty userNumber" };

                // A null/empty/whitespace token must never overwrite the stored authToken.
                if (string.IsNullOrWhiteSpace(createdToken))
                    return new { Status = "updateAuthToken", UserNumber = userNumber, Updated = false, InvalidToken = true, Error = "Empty/null token rejected — DB unchanged" };

                // Loaded with tracking so the token, refresh date and IsWebToken assignments below
                // are saved.
                var user = await _context.Users.FirstOrDefaultAsync(u => u.UserNumber == userNumber);

                if (user == null)
                    return new { Status = "updateAuthToken", UserNumber = userNumber, Updated = false, Error = "User not found" };

                // Set 35 hours (126,000,000 ms) ahead of now in Unix ms. A later merge carrying
                // this value applies it in ApplyAllUserProperties for as long as it stays more
                // than 30 minutes in the future.
                long refreshDate = DateTimeOffset.UtcNow.AddHours(35).ToUnixTimeMilliseconds();

                user.AuthToken = createdToken;
                user.AuthTokenRefreshDate = refreshDate.ToString();
                // IsWebToken is set true here. The merge in ApplyAllUserProperties only ORs it, so
                // a server payload with false does not reset it.
                user.IsWebToken = true;

                _context.Users.Update(user);
                var result = await _context.SaveChangesAsync();

                // Updated is true whenever the row was found and the save did not throw. Success
                // separately reports whether SaveChanges counted any written rows.
                return new
                {
                    Status = "updateAuthToken",
                    UserNumber = userNumber,
                    NewToken = createdToken,
                    RefreshDate = refreshDate,
                    Updated = true,
                    Success = result > 0
                };
            }
            catch (Exception ex)
            {
                // Exceptions become a failure object carrying only the message. The exception type
                // and stack are not returned.
                return new { Status = "updateAuthToken", UserNumber = userNumber, Updated = false, Error = ex.Message };
            }
        }

        /// <summary>
        /// Sets or clears the "don't ask PIN" state for one user. Disabling stores a
        /// Unix-millisecond deadline and a duration label, and enabling clears both. Returns false
        /// for an unknown user, for zero rows written, or on any exception.
        /// </summary>
        public async Task<bool> UpdatePinDisabledAsync(string userNumber, bool isDisabled, string pinTimeDuration)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var user = await _context.Users
                    .FirstOrDefaultAsync(u => u.UserNumber == userNumber);

                if (user == null)
                    return false;

                if (isDisabled == true)
                {
                    user.WebPinDisabled = true;
                    // Null, empty or whitespace input becomes "12 Hours" before the switch, so it
                    // both selects 12 hours and is the label stored below.
                    var duration = string.IsNullOrWhiteSpace(pinTimeDuration) ? "12 Hours" : pinTimeDuration;
                    // Supported durations: "12 Hours" | "24 Hours" | "7 Days"; anything else falls back to 12h.
                    int hours = duration switch
                    {
                        "24 Hours" => 24,
                        "7 Days" => 24 * 7,
                        _ => 12,
                    };

                    // Subtracting DateTimeOffset values compares UTC instants, so local Now minus
                    // the UTC epoch still gives true Unix milliseconds. For example, "7 Days" adds
                    // 168 hours (604,800,000 ms) to now.
                    DateTimeOffset now = DateTimeOffset.Now;
                    DateTimeOffset futureTime = now.AddHours(hours);
                    DateTimeOffset epoch = new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero);

                    user.WebPinDisabledTime = (long)(futureTime - epoch).TotalMilliseconds;
                    // The label is stored as chosen. A blank input is saved as "12 Hours", while
                    // an unrecognized label such as "3 Days" is saved unchanged even though its
                    // deadline was computed with 12 hours.
                    user.WebPinTime = duration;
                }
                else
                {
                    user.WebPinDisabled = false;
                    user.WebPinDisabledTime = null;
                    // Clearing uses an empty string rather than null. ApplyAllUserProperties
                    // ignores empty strings, so a later merge cannot restore the label unless the
                    // server sends a non-empty one.
                    user.WebPinTime = "";
                }

                // The log line is written before the save, so it appears even when
                // SaveChangesAsync then fails or writes nothing.
                AppDebugLogger.Write("INFO", "SecurityFlags",
                    $"Don't-ask-PIN SET by this PC's toggle | xID={userNumber} | disabled={isDisabled} | " +
                    $"duration='{user.WebPinTime}' | until={user.WebPinDisabledTime?.ToString() ?? "-"}");

                _context.Users.Update(user);
                return await _context.SaveChangesAsync() > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Updates WrongCountTime and returns an UpdateResult. Unlike most methods here, it throws
        /// on failure, and the catch wraps every message, so an unknown user surfaces as "Error
        /// updating user: XID not match".
        /// </summary>
        public async Task<UpdateResult> UpdateWrongPinTimeAsync(string userNumber, string time)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var currentUser = await _context.Users
                                            .FirstOrDefaultAsync(u => u.UserNumber == userNumber);

                if (currentUser == null)
                    throw new Exception("XID not match");

                var oldValue = currentUser.WrongCountTime;
                currentUser.WrongCountTime = time;

                // Compared after assignment against the previous value with string equality. An
                // identical value returns Status "false" with "No data Changed" and skips the
                // save.
                if (currentUser.WrongCountTime == oldValue)
                    return new UpdateResult { Status = "false", Data = "No data Changed" };

                _context.Users.Update(currentUser);
                var result = await _context.SaveChangesAsync();

                if (result > 0)
                    return new UpdateResult { Status = "true", MergedUser = currentUser };

                // A save that reports zero rows is thrown here and caught below. The final message
                // then reads "Error updating user: Error updating user".
                throw new Exception("Error updating user");
            }
            catch (Exception ex)
            {
                // A new Exception replaces the original, so callers see the combined message but
                // lose the original exception type.
                throw new Exception("Error updating user: " + ex.Message);
            }
        }

        /// <summary>
        /// Same contract as UpdateWrongPinTimeAsync, but for the integer WrongCount. An unchanged
        /// count returns Status "false" without saving, and every failure is rethrown with the
        /// "Error updating wrong pin count: " prefix.
        /// </summary>
        public async Task<UpdateResult> UpdateWrongPinCountAsync(string userNumber, int wrongCount)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var currentUser = await _context.Users
                                            .FirstOrDefaultAsync(u => u.UserNumber == userNumber);

                if (currentUser == null)
                    throw new Exception("XID not match");

                if (currentUser.WrongCount == wrongCount)
                    return new UpdateResult { Status = "false", Data = "No data Changed" };

                // No Update call follows because the entity was loaded with tracking, and
                // SaveChangesAsync detects the changed property on its own.
                currentUser.WrongCount = wrongCount;

                var result = await _context.SaveChangesAsync();

                if (result > 0)
                    return new UpdateResult { Status = "true", MergedUser = currentUser };

                throw new Exception("Error updating wrong pin count");
            }
            catch (Exception ex)
            {
                throw new Exception("Error updating wrong pin count: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes the new Udid to the newest row, whatever its UserNumber. Returns false when the
        /// table is empty, when nothing was written, or on any exception.
        /// </summary>
        public async Task<bool> UpdateUdidAsync(string newUdid)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var user = await _context.Users
                    .OrderByDescending(u => u.UserId)
                    .FirstOrDefaultAsync();

                if (user == null)
                    return false;

                user.Udid = newUdid;
                _context.Users.Update(user);
                return await _context.SaveChangesAsync() > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Persists this PC's own choice of stealthWipeout / isReversePinEnabled /
        /// isDecoyPinEnabled for the given xID. A null flag means "no data from this caller"
        /// and leaves the stored value unchanged.
        /// </summary>
        public async Task<bool> SetSecurityFlagsAsync(string userNumber, bool? stealthWipeout, bool? isReversePinEnabled, bool? isDecoyPinEnabled)
        {
            // A blank UserNumber returns false before a context is created, and nothing is logged
            // for this case.
            if (string.IsNullOrWhiteSpace(userNumber))
            {
                return false;
            }

            using var _context = await _factory.CreateContextAsync();
            try
            {
                // Among rows sharing the UserNumber, the highest UserId is picked, which matches
                // the newest-row rule used elsewhere in this class.
                var user = await _context.Users
                    .Where(u => u.UserNumber == userNumber)
                    .OrderByDescending(u => u.UserId)
                    .FirstOrDefaultAsync();
                if (user == null)
                {
                    AppDebugLogger.Write("WARN", "SecurityFlags",
                        $"setSecurityFlags FAILED | xID={userNumber} | no user row — nothing written");
                    return false;
                }

                // Each flag is applied independently. For example, (true, null, false) sets
                // StealthWipeout to true, leaves IsReversePinEnabled as stored, and sets
                // IsDecoyPinEnabled to false.
                if (stealthWipeout.HasValue)
                    user.StealthWipeout = stealthWipeout.Value;
                if (isReversePinEnabled.HasValue)
                    user.IsReversePinEnabled = isReversePinEnabled.Value;
                if (isDecoyPinEnabled.HasValue)
                    user.IsDecoyPinEnabled = isDecoyPinEnabled.Value;

                _context.Users.Update(user);
                // The saved-row count is not checked, so true is returned even when all three
                // flags were null and nothing changed.
                await _context.SaveChangesAsync();

                AppDebugLogger.Write("INFO", "SecurityFlags",
                    $"setSecurityFlags SAVED (this PC's decision) | xID={userNumber}" +
                    $" | stealthWipeout={stealthWipeout?.ToString() ?? "-"}" +
                    $" | isReversePinEnabled={isReversePinEnabled?.ToString() ?? "-"}" +
                    $" | isDecoyPinEnabled={isDecoyPinEnabled?.ToString() ?? "-"}");
                return true;
            }
            catch (Exception ex)
            {
                // Failures are logged with the exception type name and message, and then reported
                // as false.
                AppDebugLogger.Write("ERROR", "SecurityFlags",
                    $"setSecurityFlags FAILED | xID={userNumber} | {ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Merges updatedUser into the stored row and returns the resulting DTO, or null when no
        /// row qualifies. When sourceJson is given, the presence-guarded fields are limited to keys
        /// found in the raw payload. Exceptions propagate to the caller.
        /// </summary>
        public async Task<UserDto> UpdateUserAsync(User updatedUser, JsonElement? sourceJson = null)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                // Prefer an exact xID match; fall back to the latest row only when the caller
                // had no xID to pass.
                User? user;
                if (!string.IsNullOrWhiteSpace(updatedUser.UserNumber))
                {
                    user = await _context.Users.FirstOrDefaultAsync(u => u.UserNumber == updatedUser.UserNumber);
                    // xID known but no matching row: skip the write instead of touching another account's row.
                    if (user == null)
                    {
                        AppDebugLogger.Write("WARN", "UpdateUser",
                            $"xID={updatedUser.UserNumber} ki row nahi mili — write SKIP (cross-account guard)");
                        return null;
                    }
                }
                else
                {
                    // With no UserNumber supplied, the newest row is used. This is the only path
                    // that can update a row without an exact number match.
                    user = await _context.Users
                        .OrderByDescending(u => u.UserId)
                        .FirstOrDefaultAsync();
                }

                if (user == null)
                    return null;

                // The merge can write StealthWipeout, IsReversePinEnabled and IsDecoyPinEnabled,
                // so it must stay between Take and Restore. That way the guard works from the
                // values as they were before the merge, labelled "UpdateMyUser".
                var flagSnapshot = UserSecurityFlagGuard.Take(user);
                ApplyAllUserProperties(user, updatedUser, sourceJson);
                UserSecurityFlagGuard.Restore(user, flagSnapshot, "UpdateMyUser");

                _context.Users.Update(user);
                await _context.SaveChangesAsync();

                // The DTO is mapped from the tracked entity after saving, so it reflects the
                // merged and restored values.
                return User_Methods.MapToDto(user);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns true when the raw server JSON carried any of the supplied field names.
        /// When sourceJson is null, returns true so callers keep the unconditional-overwrite behavior.
        /// </summary>
        private static bool JsonHasField(JsonElement? json, params string[] names)
        {
            if (json == null) return true; // no raw payload → preserve legacy always-overwrite behavior
            foreach (var name in names)
            {
                // TryGetProperty is case-sensitive, which is why every caller passes both the
                // camelCase and PascalCase spellings. It also requires the payload to be a JSON
                // object.
                if (json.Value.TryGetProperty(name, out _))
                    return true;
            }
            return false;
        }


        /// <summary>
        /// Copies updated onto existing with a rule per kind of field. Strings are copied only when
        /// non-empty, nullable values only when non-null, and certain non-nullable fields only when
        /// JsonHasField reports their key. An empty string can therefore never clear a stored
        /// string through this method.
        /// </summary>
        private static void ApplyAllUserProperties(User existing, User updated, JsonElement? sourceJson = null)
        {
            // ── Guards ──
            if (!string.IsNullOrEmpty(updated.UserNumber)) existing.UserNumber = updated.UserNumber;
            if (!string.IsNullOrEmpty(updated.Udid)) existing.Udid = updated.Udid;
            if (!string.IsNullOrEmpty(updated.UserName)) existing.UserName = updated.UserName;
            if (!string.IsNullOrEmpty(updated.AppVersion)) existing.AppVersion = updated.AppVersion;

            // ── Nullable strings — apply if non-null ──
            if (!string.IsNullOrEmpty(updated.RecoveryEmail)) existing.RecoveryEmail = updated.RecoveryEmail;
            if (!string.IsNullOrEmpty(updated.Pin)) existing.Pin = updated.Pin;
            if (!string.IsNullOrEmpty(updated.PhoneNumber)) existing.PhoneNumber = updated.PhoneNumber;
            if (!string.IsNullOrEmpty(updated.Password)) existing.Password = updated.Password;

            // ── Device info ──
            if (!string.IsNullOrEmpty(updated.PublicKey)) existing.PublicKey = updated.PublicKey;
            if (!string.IsNullOrEmpty(updated.PrivateKey)) existing.PrivateKey = updated.PrivateKey;
            if (!string.IsNullOrEmpty(updated.OsVersion)) existing.OsVersion = updated.OsVersion;
            if (!string.IsNullOrEmpty(updated.DeviceToken)) existing.DeviceToken = updated.DeviceToken;
            if (!string.IsNullOrEmpty(updated.DeviceChannel)) existing.DeviceChannel = updated.DeviceChannel;
            if (!string.IsNullOrEmpty(updated.DeviceModel)) existing.DeviceModel = updated.DeviceModel;
            if (!string.IsNullOrEmpty(updated.BuildVersion)) existing.BuildVersion = updated.BuildVersion;

            // ── Media ──
            if (!string.IsNullOrEmpty(updated.ImageUrl)) existing.ImageUrl = updated.ImageUrl;
            if (!string.IsNullOrEmpty(updated.ImageData)) existing.ImageData = updated.ImageData;
            if (!string.IsNullOrEmpty(updated.ThumbLocalUrl)) existing.ThumbLocalUrl = updated.ThumbLocalUrl;
            if (!string.IsNullOrEmpty(updated.DigitPin)) existing.DigitPin = updated.DigitPin;

            // ── Timestamps ──
            if (!string.IsNullOrEmpty(updated.RegistrationDate)) existing.RegistrationDate = updated.RegistrationDate;
            if (!string.IsNullOrEmpty(updated.LastUpdate)) existing.LastUpdate = updated.LastUpdate;

            // ── Auth tokens ──
            if (!string.IsNullOrEmpty(updated.AuthToken)) existing.AuthToken = updated.AuthToken;

            // Server refresh date is applied only when it lies outside the near-now window
            // (+30min / -1h); otherwise the existing DB value is kept.
            if (!string.IsNullOrEmpty(updated.AuthTokenRefreshDate) && long.TryParse(updated.AuthTokenRefreshDate, out var serverRefreshDateMs))
            {
                var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                var deltaMs = serverRefreshDateMs - nowMs;
                // Worked cases: a server value 10 minutes ahead (delta 600,000) keeps the stored
                // date, one 35 hours ahead is applied, and one 24 hours back (delta −86,400,000)
                // is applied. A non-numeric string fails TryParse and is ignored.
                if (deltaMs is > 30 * 60 * 1000 or < -60 * 60 * 1000) // outside +30min/-1h
                    existing.AuthTokenRefreshDate = updated.AuthTokenRefreshDate;
            }
            if (!string.IsNullOrEmpty(updated.XAccessToken)) existing.XAccessToken = updated.XAccessToken;
            if (!string.IsNullOrEmpty(updated.XAccessTokenRefreshDate)) existing.XAccessTokenRefreshDate = updated.XAccessTokenRefreshDate;
            if (!string.IsNullOrEmpty(updated.UnAuthToken)) existing.UnAuthToken = updated.UnAuthToken;
            if (!string.IsNullOrEmpty(updated.UnAuthTokenRefreshDate)) existing.UnAuthTokenRefreshDate = updated.UnAuthTokenRefreshDate;

            // ── Location / status ──
            if (!string.IsNullOrEmpty(updated.LastIPAdress)) existing.LastIPAdress = updated.LastIPAdress;
            if (!string.IsNullOrEmpty(updated.CountryCode)) existing.CountryCode = updated.CountryCode;
            if (!string.IsNullOrEmpty(updated.Country)) existing.Country = updated.Country;
            if (!string.IsNullOrEmpty(updated.CurrentStatus)) existing.CurrentStatus = updated.CurrentStatus;
            if (!string.IsNullOrEmpty(updated.DeviceOS)) existing.DeviceOS = updated.DeviceOS;
            if (!string.IsNullOrEmpty(updated.Email)) existing.Email = updated.Email;
            if (!string.IsNullOrEmpty(updated.IsTwoFactorSource)) existing.IsTwoFactorSource = updated.IsTwoFactorSource;

            // ── Privacy/boolean string flags ──
            if (!string.IsNullOrEmpty(updated.AllowCalls)) existing.AllowCalls = updated.AllowCalls;
            if (!string.IsNullOrEmpty(updated.AllowVideoCalls)) existing.AllowVideoCalls = updated.AllowVideoCalls;
            if (!string.IsNullOrEmpty(updated.AllowMessages)) existing.AllowMessages = updated.AllowMessages;
            if (!string.IsNullOrEmpty(updated.AllowGroupsInvitation)) existing.AllowGroupsInvitation = updated.AllowGroupsInvitation;
            if (!string.IsNullOrEmpty(updated.AllowVoiceNotes)) existing.AllowVoiceNotes = updated.AllowVoiceNotes;
            if (!string.IsNullOrEmpty(updated.MessageNotificationSound)) existing.MessageNotificationSound = updated.MessageNotificationSound;
            if (!string.IsNullOrEmpty(updated.CallNotificationSound)) existing.CallNotificationSound = updated.CallNotificationSound;
            if (!string.IsNullOrEmpty(updated.MessageNotificationAlertType)) existing.MessageNotificationAlertType = updated.MessageNotificationAlertType;

            // ── QR / config ──
            if (!string.IsNullOrEmpty(updated.QrLink)) existing.QrLink = updated.QrLink;
            if (!string.IsNullOrEmpty(updated.QrLinkCreationTime)) existing.QrLinkCreationTime = updated.QrLinkCreationTime;
            if (!string.IsNullOrEmpty(updated.DecoyPin)) existing.DecoyPin = updated.DecoyPin;
            if (!string.IsNullOrEmpty(updated.NDeliveryType)) existing.NDeliveryType = updated.NDeliveryType;
            if (!string.IsNullOrEmpty(updated.ChangedPinBy)) existing.ChangedPinBy = updated.ChangedPinBy;
            if (!string.IsNullOrEmpty(updated.ChangedPinDT)) existing.ChangedPinDT = updated.ChangedPinDT;
            if (!string.IsNullOrEmpty(updated.CallingMedium)) existing.CallingMedium = updated.CallingMedium;
            if (!string.IsNullOrEmpty(updated.PurgeMessage)) existing.PurgeMessage = updated.PurgeMessage;
            if (!string.IsNullOrEmpty(updated.UserLoginID)) existing.UserLoginID = updated.UserLoginID;
            if (!string.IsNullOrEmpty(updated.ThemeMode)) existing.ThemeMode = updated.ThemeMode;
            if (!string.IsNullOrEmpty(updated.AdminXid)) existing.AdminXid = updated.AdminXid;
            if (!string.IsNullOrEmpty(updated.WrongCountTime)) existing.WrongCountTime = updated.WrongCountTime;

            if (!string.IsNullOrEmpty(updated.ThemeKey)) existing.ThemeKey = updated.ThemeKey;
            // ChatBg is checked only for null, so an empty value still overwrites the stored one.
            if (updated.ChatBg != null) existing.ChatBg = updated.ChatBg;
            if (!string.IsNullOrEmpty(updated.WallpapersUpdatedDate)) existing.WallpapersUpdatedDate = updated.WallpapersUpdatedDate;
            if (!string.IsNullOrEmpty(updated.WebPinTime)) existing.WebPinTime = updated.WebPinTime;
            if (!string.IsNullOrEmpty(updated.PinDisabledTime)) existing.PinDisabledTime = updated.PinDisabledTime;
            if (!string.IsNullOrEmpty(updated.SubscriptionData)) existing.SubscriptionData = updated.SubscriptionData;

            // ── Numeric/int ──
            existing.Badge = updated.Badge ?? existing.Badge;

            // ── Booleans ──
            existing.IsLoggedIn = updated.IsLoggedIn ?? existing.IsLoggedIn;
            // With ??, a null from the server keeps the stored value, while an explicit false does
            // overwrite a stored true.
            existing.IsReadReceiptOn = updated.IsReadReceiptOn ?? existing.IsReadReceiptOn;
            existing.IsBlocked = updated.IsBlocked ?? existing.IsBlocked;
            existing.IsBiometricEnabled = updated.IsBiometricEnabled ?? existing.IsBiometricEnabled;
            existing.IsConnected = updated.IsConnected ?? existing.IsConnected;
            existing.IsScreenSecurityEnabled = updated.IsScreenSecurityEnabled ?? existing.IsScreenSecurityEnabled;
            existing.IsEnabledTwoFactor = updated.IsEnabledTwoFactor ?? existing.IsEnabledTwoFactor;
            existing.IsPhoneVerified = updated.IsPhoneVerified ?? existing.IsPhoneVerified;
            existing.IsReversePinEnabled = updated.IsReversePinEnabled ?? existing.IsReversePinEnabled;
            existing.IsRecoveryEmailAdded = updated.IsRecoveryEmailAdded ?? existing.IsRecoveryEmailAdded;
            existing.IsRecoverySQAdded = updated.IsRecoverySQAdded ?? existing.IsRecoverySQAdded;
            existing.IsRecoveryPPAdded = updated.IsRecoveryPPAdded ?? existing.IsRecoveryPPAdded;
            existing.Is2FAVerified = updated.Is2FAVerified ?? existing.Is2FAVerified;
            existing.IsPsdChange = updated.IsPsdChange ?? existing.IsPsdChange;
            existing.StealthWipeout = updated.StealthWipeout ?? existing.StealthWipeout;
            existing.IsSubscribed = updated.IsSubscribed ?? existing.IsSubscribed;
            // A non-null server deadline replaces the one written by UpdatePinDisabledAsync, and a
            // null leaves it alone.
            existing.WebPinDisabledTime = updated.WebPinDisabledTime ?? existing.WebPinDisabledTime;

            // ── Presence-guarded fields: applied only when the server JSON carried them ──
            if (JsonHasField(sourceJson, "wrongCount", "WrongCount"))
                existing.WrongCount = updated.WrongCount;
            // When sourceJson is null, JsonHasField returns true, so every guarded field below is
            // assigned. A caller passing no payload therefore overwrites the stored values with
            // whatever defaults updated holds.
            if (JsonHasField(sourceJson, "onScreenCount", "OnScreenCount"))
                existing.OnScreenCount = updated.OnScreenCount;
            if (JsonHasField(sourceJson, "pinDisabled", "PinDisabled"))
                existing.PinDisabled = updated.PinDisabled;
            if (JsonHasField(sourceJson, "isFaceIDEnabled", "IsFaceIDEnabled"))
                existing.IsFaceIDEnabled = updated.IsFaceIDEnabled;
            if (JsonHasField(sourceJson, "enableMessageNotification", "EnableMessageNotification"))
                existing.EnableMessageNotification = updated.EnableMessageNotification;
            if (JsonHasField(sourceJson, "enableCallNotifications", "EnableCallNotifications"))
                existing.EnableCallNotifications = updated.EnableCallNotifications;
            if (JsonHasField(sourceJson, "enableMkt", "EnableMkt"))
                existing.EnableMkt = updated.EnableMkt;
            // This needs both conditions: the key present in the payload and a non-null value. A
            // key with a null value keeps the stored flag.
            if (JsonHasField(sourceJson, "isDecoyPinEnabled", "IsDecoyPinEnabled"))
                existing.IsDecoyPinEnabled = updated.IsDecoyPinEnabled ?? existing.IsDecoyPinEnabled;
            if (JsonHasField(sourceJson, "hideDS", "HideDS"))
                existing.HideDS = updated.HideDS;
            if (JsonHasField(sourceJson, "hideX", "HideX"))
                existing.HideX = updated.HideX;
            if (JsonHasField(sourceJson, "isPassCodeEnabled", "IsPassCodeEnabled"))
                existing.IsPassCodeEnabled = updated.IsPassCodeEnabled;
            if (JsonHasField(sourceJson, "hideSubsStatus", "HideSubsStatus"))
                existing.HideSubsStatus = updated.HideSubsStatus;
            if (JsonHasField(sourceJson, "pinLength", "PinLength"))
                existing.PinLength = updated.PinLength;
            if (JsonHasField(sourceJson, "isPinChanged", "IsPinChanged"))
            {
                if (existing.IsPinChanged != updated.IsPinChanged)
                    AppDebugLogger.Write("INFO", "PinChanged", $"isPinChanged {existing.IsPinChanged} -> {updated.IsPinChanged} — DB me save ho raha hai.");
                existing.IsPinChanged = updated.IsPinChanged;
            }
            if (JsonHasField(sourceJson, "hideLastSeen", "HideLastSeen"))
                existing.HideLastSeen = updated.HideLastSeen;
            if (JsonHasField(sourceJson, "hideNameInPush", "HideNameInPush"))
                existing.HideNameInPush = updated.HideNameInPush;
            // OR-merge: the flag can be turned on here but never off. A stored true with a server
            // false stays true. Clearing it goes through UpdatePinDisabledAsync.
            if (JsonHasField(sourceJson, "webPinDisabled", "WebPinDisabled"))
                existing.WebPinDisabled = updated.WebPinDisabled || existing.WebPinDisabled;
            if (JsonHasField(sourceJson, "isWebToken", "IsWebToken"))
                existing.IsWebToken = updated.IsWebToken || existing.IsWebToken;
            if (JsonHasField(sourceJson, "maskData", "MaskData"))
                existing.MaskData = updated.MaskData;
            if (JsonHasField(sourceJson, "askPassKey", "AskPassKey"))
                existing.AskPassKey = updated.AskPassKey ?? existing.AskPassKey;
            if (JsonHasField(sourceJson, "fontSize", "FontSize"))
                existing.FontSize = updated.FontSize ?? existing.FontSize;
            // Like WebPinDisabled and IsWebToken, this is OR-merged, so once true it stays true
            // through this method whatever the payload says.
            if (JsonHasField(sourceJson, "isReversePinTriggered", "IsReversePinTriggered"))
                existing.IsReversePinTriggered = updated.IsReversePinTriggered || existing.IsReversePinTriggered;

            // Accept both "blurredAt" and "logoutTime" key shapes when a raw payload is present.
            if (sourceJson is { } && JsonHasField(sourceJson, "blurredAt", "BlurredAt", "logoutTime", "LogoutTime"))
            {
                // With either key present, LogoutTime is copied even when it is null or empty,
                // which clears the stored value. The return only skips the fallback check below.
                existing.LogoutTime = updated.LogoutTime;
                return;
            }

            // Do NOT overwrite existing LogoutTime with null when the API response doesn't
            // carry it, unless the caller explicitly passed the field.
            if (!string.IsNullOrEmpty(updated.LogoutTime))
                existing.LogoutTime = updated.LogoutTime;
        }
        /// <summary>
        /// NEW LOGIN RESET — sirf latest user row rakhi jaati hai (baaki purani rows DELETE),
        /// aur logoutTime reset hota hai.
        /// </summary>
        public async Task<bool> ResetDeviceLocalStateOnNewLoginAsync()
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                // Loads every row, newest first, with tracking, so both the removals and the
                // LogoutTime reset are saved through this context.
                var rows = await _context.Users.OrderByDescending(u => u.UserId).ToListAsync();
                bool changed = false;
                if (rows.Count > 1)
                {
                    // Keeps rows[0], the highest UserId. For example, rows with ids 7, 5 and 3
                    // keep 7 and delete 5 and 3.
                    var extra = rows.Skip(1).ToList();
                    _context.Users.RemoveRange(extra);
                    changed = true;
                    AppDebugLogger.Write("WARN", "NewLogin", $"{extra.Count} purani user row(s) mili — hata di. Rakhi: xID={rows[0].UserNumber} " +
                        $"| hataye: {string.Join(", ", extra.Select(s => s.UserNumber))}");
                    rows = rows.Take(1).ToList();
                }

                foreach (var user in rows)
                {
                    if (user.LogoutTime != null) { user.LogoutTime = null; changed = true; }
                    // changed may already be true because of the deletions, so the kept row is
                    // marked for update even when its LogoutTime was already null.
                    if (changed) _context.Users.Update(user);
                }
                // A single row with a null LogoutTime means nothing to do, and true is returned
                // without saving.
                if (!changed) return true;

                // The deletions and the LogoutTime reset are saved together in one
                // SaveChangesAsync call.
                await _context.SaveChangesAsync();
                AppDebugLogger.Write("INFO", "NewLogin", "logoutTime reset (fresh 72h window)");
                return true;
            }
            catch (Exception ex)
            {
                // Failures are logged and reported as false. The method does not throw.
                AppDebugLogger.Write("WARN", "NewLogin", "reset fail: " + ex.Message);
                return false;
            }
        }

       
        /// <summary>
        /// Sets IsScreenLocked for one user by UserNumber. Returns false when no row matches, when
        /// nothing was written, or on any exception.
        /// </summary>
        public async Task<bool> UpdateScreenLockStatusAsync(string userNumber, bool isScreenLocked)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var user = await _context.Users.FirstOrDefaultAsync(u => u.UserNumber == userNumber);
                if (user == null)
                    return false;

                user.IsScreenLocked = isScreenLocked;
                _context.Users.Update(user);
                return await _context.SaveChangesAsync() > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes by primary key. FindAsync checks tracked entities first, but the context is new,
        /// so it always queries. Returns false when no row has that id.
        /// </summary>
        public async Task<bool> DeleteAsync(int userId)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var user = await _context.Users.FindAsync(userId);
                if (user == null)
                    return false;

                _context.Users.Remove(user);
                return await _context.SaveChangesAsync() > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Result of the two wrong-PIN update methods. Status is the string "true" or "false", Data
        /// carries the no-change message, and MergedUser is the saved entity, which is detached
        /// once that method's context is disposed.
        /// </summary>
        public class UpdateResult
        {
            public string Status { get; set; }
            public string Data { get; set; }
            public User MergedUser { get; set; }
        }
    }
}
