/*
 * Stores and reads a local list of friends, and the latest message of a conversation, through
 * Entity Framework Core. Every public method asks the factory for its own context, runs one query
 * or one save, and disposes the context when it returns, so no context or tracked entity is shared
 * between calls. Reads use no-tracking queries and map rows to DTOs. Writes load a tracked row,
 * change it and save it. The bulk saves upsert by trimmed UserNumber inside a transaction, using
 * one of two merge helpers that treat empty strings differently. The JSON update goes through
 * UpdateFriendFromJson with its ToBool and ToInt converters.
 */
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using BrameNex.Helper;
using BrameNex.Helper.DTO;
using BrameNex.IRepository;
using BrameNex.Data;
using BrameNex.Model;

namespace BrameNex.Repository
{
    /// <summary>
    /// Each method's failure contract differs: some swallow errors and return an empty list, null,
    /// false or 0, and others rethrow, so callers must check which one they are using.
    /// </summary>
    public class FriendRepository : IFriendRepository
    {
        /// <summary>
        /// Only the factory is kept, never a context, so calls made at the same time each work on a
        /// separate context and no state leaks between them.
        /// </summary>
        private readonly AppDbContextFactory _factory;
        public FriendRepository(AppDbContextFactory factory)
        {
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        // =========================================================================
        // 🟢 GET METHODS
        // =========================================================================

        public async Task<IEnumerable<FriendDto>> GetFriends()
        {
            // The context is disposed when the method exits, so returned DTOs and entities are
            // detached from it.
            using var _context = await _factory.CreateContextAsync();
            // Any failure, including a failure to reach the database, becomes an empty list, so
            // callers cannot tell "no friends" from "query failed".
            try
            {
                var lstFriends = await _context.Friends
                    .AsNoTracking() // Performance boost for read-only
                    .OrderBy(f => f.UserName)
                    .ToListAsync();

                // MapToDto copies neither ThumbBase64, FriendOf, Curve, IsConnected nor
                // IsReversePinEnabled, so those values never reach DTO callers.
                return lstFriends.Select(MapToDto).ToList();
            }
            catch (Exception)
            {
                return new List<FriendDto>();
            }
        }

        /// <summary>
        /// The match on UserNumber is exact: the argument is not trimmed, unlike the keys the bulk
        /// saves build.
        /// </summary>
        public async Task<FriendDto?> GetFriendsByUserNumber(string userNumber)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var friend = await _context.Friends
                      .AsNoTracking()
                    .FirstOrDefaultAsync(f => f.UserNumber == userNumber);

                return friend != null ? MapToDto(friend) : null;
            }
            catch (Exception)
            {
                // Unlike GetFriends, errors here reach the caller, so null always means no
                // matching row.
                throw;
            }
        }

        /// <summary>
        /// Returns the full entity, including the columns MapToDto leaves out. Because the query
        /// does not track, the caller must attach the entity again before changes to it can be
        /// saved.
        /// </summary>
        public async Task<Friend?> GetFriendEntityByUserNumber(string userNumber)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                return await _context.Friends
                      .AsNoTracking()
                    .FirstOrDefaultAsync(f => f.UserNumber == userNumber);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Every friend row except the one whose UserNumber equals currentUser, sorted by UserName.
        /// A null or unmatched currentUser excludes nothing.
        /// </summary>
        public async Task<IEnumerable<FriendDto>> GetContactsAsync(string currentUser)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var lstContacts = await _context.Friends
                    .AsNoTracking()
                    .Where(f => f.UserNumber != currentUser)
                    .OrderBy(f => f.UserName)
                    .ToListAsync();

                return lstContacts.Select(MapToDto).ToList();
            }
            catch (Exception)
            {
                return new List<FriendDto>();
            }
        }

        /// <summary>
        /// Null covers both "no messages in this conversation" and "query failed", since the catch
        /// also returns null.
        /// </summary>
        public async Task<MessageDto?> GetLastMessageByConversationIdAsync(string chatId)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                // Newest first by Created, so FirstOrDefaultAsync picks the latest message, for
                // example 10:05 over 10:01.
                var lastMsg = await _context.Messages
                    .AsNoTracking()
                    .Where(m => m.ConversationId == chatId)
                    .OrderByDescending(m => m.Created)
                    .FirstOrDefaultAsync();

                return lastMsg != null ? MapMessageToDto(lastMsg) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // =========================================================================
        // 🟡 BULK OPERATIONS & UPDATES
        // =========================================================================
        public async Task SaveFriendsToSQLiteAsync(List<Friend> friends)
        {
            // Clearing the tracker on a fresh context has nothing to detach, and it runs before
            // the empty check. Empty or null input returns without opening a transaction.
            using var _context = await _factory.CreateContextAsync();
            _context.ChangeTracker.Clear();
            if (friends == null || !friends.Any()) return;

            // The transaction spans the lookup and the save, so a failure leaves no partial upsert
            // behind.
            using var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                // An entry with a null UserNumber throws here. The catch then rolls back and
                // rethrows it.
                var userNumbers = friends.Select(f => f.UserNumber.Trim()).ToList();

                // 1. Fetch existing friends in ONE query
                var existingFriends = await _context.Friends
                    .Where(f => userNumbers.Contains(f.UserNumber))
                    .ToDictionaryAsync(f => f.UserNumber.Trim());

                foreach (var friend in friends)
                {
                    // 2. Update existing or add new
                    if (existingFriends.TryGetValue(friend.UserNumber.Trim(), out var existingFriend))
                    {
                        // Uses the null-coalescing merge, so an empty string from the input
                        // overwrites a stored value, while null keeps it.
                        UpdateFriendProperties(existingFriend, friend);
                        // The row is already tracked from the lookup. Update marks every column as
                        // modified, so the whole row is written even where values did not change.
                        _context.Friends.Update(existingFriend);
                    }
                    else
                    {
                        // Inputs with no matching row are inserted as given, with their own
                        // FriendId.
                        await _context.Friends.AddAsync(friend);
                    }
                }

                // 3. Save ALL changes at once
                await _context.SaveChangesAsync();
                await transaction.CommitAsync();
            }
            catch (Exception)
            {
                // Rolls back and rethrows, so the caller sees the original exception.
                // SaveFriendsToDB reports failure as false instead.
                await transaction.RollbackAsync();
                throw;
            }
        }
        /// <summary>
        /// Same upsert as SaveFriendsToSQLiteAsync, but null entries are skipped, empty strings
        /// never overwrite, and the result is true or false instead of an exception.
        /// </summary>
        public async Task<bool> SaveFriendsToDB(List<Friend> friends)
        {
            using var _context = await _factory.CreateContextAsync();
            _context.ChangeTracker.Clear();

            // Empty or null input yields false, the same result as a failed save.
            if (friends == null || !friends.Any()) return false;

            using var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                int savedCount = 0;
                // Null entries are filtered before Trim. An entry whose UserNumber is null still
                // throws, which ends in rollback and false.
                var userNums = friends.Where(f => f != null)
                                      .Select(f => f.UserNumber.Trim())
                                      .ToList();

                var existingFriends = await _context.Friends
                    .Where(f => userNums.Contains(f.UserNumber))
                    .ToDictionaryAsync(f => f.UserNumber.Trim());

                foreach (var friend in friends)
                {
                    if (friend == null) continue;

                    // This runs on every non-null input. For matched entries the input object is
                    // only read from, so the reset matters only for entries added below.
                    friend.FriendId = 0; // Ensure we don't try to force a DB index

                    if (existingFriends.TryGetValue(friend.UserNumber.Trim(), out var existing))
                    {
                        // No Update call is needed, because existing came from a tracking query.
                        // Change detection writes only the properties the partial merge actually
                        // changed.
                        UpdateFriendPropertiesPartial(existing, friend);
                        // savedCount counts both updated and added entries, but the method returns
                        // only true or false.
                        savedCount++;
                    }
                    else
                    {
                        await _context.Friends.AddAsync(friend);
                        savedCount++;
                    }
                }

                await _context.SaveChangesAsync();
                await transaction.CommitAsync();
                return true;
            }
            catch (Exception)
            {
                // Any exception, including one from Trim or ToDictionaryAsync, is rolled back and
                // reported as false. The exception itself is not kept.
                await transaction.RollbackAsync();
                return false;
            }
        }

        /// <summary>
        /// False means no row matched, nothing was written, or an exception was swallowed by the
        /// bare catch.
        /// </summary>
        public async Task<bool> UpdateFriendInDbAsync(string userNumber, string newUserName)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var friend = await _context.Friends.FirstOrDefaultAsync(f => f.UserNumber == userNumber);
                if (friend == null) return false;

                friend.UserName = newUserName;
                // Update marks every column as modified on the tracked row, so SaveChangesAsync
                // reports one entry even when the name is unchanged.
                _context.Friends.Update(friend);
                return await _context.SaveChangesAsync() > 0;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Sets only IsBlockedByMe. IsBlockedByFriend, which is fed from the other side, is left
        /// alone.
        /// </summary>
        public async Task<bool> UpdateFriendStatusToBlockAsync(string userNumber)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var friend = await _context.Friends.FirstOrDefaultAsync(f => f.UserNumber == userNumber);
                if (friend == null) return false;

                friend.IsBlockedByMe = true;
                _context.Friends.Update(friend);
                return await _context.SaveChangesAsync() > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The mirror of the block method: it sets IsBlockedByMe to false and returns false when no
        /// row matches or the save throws.
        /// </summary>
        public async Task<bool> UpdateFriendStatusToUnblockAsync(string userNumber)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var friend = await _context.Friends.FirstOrDefaultAsync(f => f.UserNumber == userNumber);
                if (friend == null) return false;

                friend.IsBlockedByMe = false;
                _context.Friends.Update(friend);
                return await _context.SaveChangesAsync() > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the count of saved entries, normally 1. It returns 0 when no row matches, when
        /// details is not a JSON object, or when any value has the wrong kind, because the bare
        /// catch hides the exception.
        /// </summary>
        public async Task<int> UpdateFriendByUserNumberAsync(string userNumber, JsonElement details)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var friend = await _context.Friends.FirstOrDefaultAsync(f => f.UserNumber == userNumber);
                if (friend == null) return 0;

                // Changes are applied in memory first. If one property throws halfway, nothing is
                // saved, since SaveChangesAsync is never reached.
                UpdateFriendFromJson(friend, details);
                _context.Friends.Update(friend);

                return await _context.SaveChangesAsync();
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Removes the first row with an exact UserNumber match. A missing row or a failed save
        /// both give false.
        /// </summary>
        public async Task<bool> DeleteFriendByUserNumberAsync(string userNumber)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var friend = await _context.Friends.FirstOrDefaultAsync(f => f.UserNumber == userNumber);
                if (friend == null) return false;

                _context.Friends.Remove(friend);
                return await _context.SaveChangesAsync() > 0;
            }
            catch
            {
                return false;
            }
        }

        // =========================================================================
        // 🔴 MAPPING & HELPERS
        // =========================================================================

        private static FriendDto? MapToDto(Friend f)
        {
            // Rows coming from ToListAsync are never null, so inside the Select calls this always
            // returns a DTO.
            if (f == null) return null;
            return new FriendDto
            {
                allowCalls = f.AllowCalls,
                allowMessages = f.AllowMessages,
                allowVideoCalls = f.AllowVideoCalls,
                allowVoiceNotes = f.AllowVoiceNotes,
                allowGroupsInvitation = f.AllowGroupsInvitation,
                deviceToken = f.DeviceToken,
                imHisFriend = f.ImHisFriend,
                imageUrl = f.ImageUrl,
                isBlockedByFriend = f.IsBlockedByFriend,
                isBlockedByMe = f.IsBlockedByMe,
                publicKey = f.PublicKey,
                userAlias = f.UserAlias,
                userName = f.UserName,
                userNumber = f.UserNumber,
                whatsMyName = f.WhatsMyName,
                secretKey = f.SecretKey,
                dateModified = f.DateModified,
                isInMyContacts = f.IsInMyContacts,
                isSubscribed = f.IsSubscribed,
                expiryDate = f.ExpiryDate,
                color = f.Color,
                appVersion = f.AppVersion,
                hideDS = f.HideDS,
                hideX = f.HideX,
                callingMedium = f.CallingMedium,
                hideSubsStatus = f.HideSubsStatus,
                hideLastSeen = f.HideLastSeen,
                blockUponSsEnabled = f.BlockUponSsEnabled,
                ssBlockEnabled = f.SsBlockEnabled,
                isFavorite = f.IsFavorite
            };
        }

        /// <summary>
        /// Only Id, ConversationId, Content and Created are copied.
        /// </summary>
        private static MessageDto? MapMessageToDto(Message m)
        {
            if (m == null) return null;
            return new MessageDto
            {
                id = m.Id,
                conversationId = m.ConversationId,
                content = m.Content,
                created = m.Created
            };
        }

        /// <summary>
        /// Full merge used by SaveFriendsToSQLiteAsync. A null incoming value keeps the stored one,
        /// and any non-null value, including an empty string, replaces it. For example, UserAlias
        /// "" wipes a stored "Sam", but null keeps it.
        /// </summary>
        private static void UpdateFriendProperties(Friend existing, Friend updated)
        {
            existing.AllowCalls = updated.AllowCalls ?? existing.AllowCalls;
            existing.AllowMessages = updated.AllowMessages ?? existing.AllowMessages;
            existing.AllowVideoCalls = updated.AllowVideoCalls ?? existing.AllowVideoCalls;

            existing.DeviceToken = updated.DeviceToken ?? existing.DeviceToken;
            existing.ImageUrl = updated.ImageUrl ?? existing.ImageUrl;
            existing.PublicKey = updated.PublicKey ?? existing.PublicKey;
            existing.ThumbBase64 = updated.ThumbBase64 ?? existing.ThumbBase64;
            existing.UserAlias = updated.UserAlias ?? existing.UserAlias;
            existing.UserName = updated.UserName ?? existing.UserName;
            existing.WhatsMyName = updated.WhatsMyName ?? existing.WhatsMyName;
            existing.FriendOf = updated.FriendOf ?? existing.FriendOf;
            existing.SecretKey = updated.SecretKey ?? existing.SecretKey;
            existing.DateModified = updated.DateModified ?? existing.DateModified;
            existing.ExpiryDate = updated.ExpiryDate ?? existing.ExpiryDate;
            existing.Color = updated.Color ?? existing.Color;
            existing.AppVersion = updated.AppVersion ?? existing.AppVersion;
            existing.Curve = updated.Curve ?? existing.Curve;
            existing.CallingMedium = updated.CallingMedium ?? existing.CallingMedium;
            existing.AllowGroupsInvitation = updated.AllowGroupsInvitation ?? existing.AllowGroupsInvitation;
            existing.AllowVoiceNotes = updated.AllowVoiceNotes ?? existing.AllowVoiceNotes;

            existing.ImHisFriend = updated.ImHisFriend ?? existing.ImHisFriend;
            existing.IsBlockedByFriend = updated.IsBlockedByFriend ?? existing.IsBlockedByFriend;
            existing.IsBlockedByMe = updated.IsBlockedByMe ?? existing.IsBlockedByMe;
            existing.IsConnected = updated.IsConnected ?? existing.IsConnected;
            existing.IsReversePinEnabled = updated.IsReversePinEnabled ?? existing.IsReversePinEnabled;
            existing.IsInMyContacts = updated.IsInMyContacts ?? existing.IsInMyContacts;
            // These five are copied with no fallback, so the incoming value always wins, even when
            // it is just the default of an unset object.
            existing.IsSubscribed = updated.IsSubscribed;
            existing.HideDS = updated.HideDS;
            existing.HideX = updated.HideX;
            existing.HideSubsStatus = updated.HideSubsStatus;
            existing.HideLastSeen = updated.HideLastSeen;
            existing.BlockUponSsEnabled = updated.BlockUponSsEnabled ?? existing.BlockUponSsEnabled;
            existing.SsBlockEnabled = updated.SsBlockEnabled ?? existing.SsBlockEnabled;
            existing.IsFavorite = updated.IsFavorite ?? existing.IsFavorite;
        }

        /// <summary>
        /// Partial merge used by SaveFriendsToDB. Strings overwrite only when they are non-empty,
        /// so "" keeps a stored "Sam", and nullable flags overwrite only when they have a value.
        /// </summary>
        private static void UpdateFriendPropertiesPartial(Friend existing, Friend updated)
        {
            if (!string.IsNullOrEmpty(updated.AllowCalls)) existing.AllowCalls = updated.AllowCalls;
            if (!string.IsNullOrEmpty(updated.AllowMessages)) existing.AllowMessages = updated.AllowMessages;
            if (!string.IsNullOrEmpty(updated.AllowVideoCalls)) existing.AllowVideoCalls = updated.AllowVideoCalls;
            if (!string.IsNullOrEmpty(updated.DeviceToken)) existing.DeviceToken = updated.DeviceToken;
            if (!string.IsNullOrEmpty(updated.ImageUrl)) existing.ImageUrl = updated.ImageUrl;
            if (!string.IsNullOrEmpty(updated.PublicKey)) existing.PublicKey = updated.PublicKey;
            if (!string.IsNullOrEmpty(updated.ThumbBase64)) existing.ThumbBase64 = updated.ThumbBase64;
            if (!string.IsNullOrEmpty(updated.UserAlias)) existing.UserAlias = updated.UserAlias;
            if (!string.IsNullOrEmpty(updated.UserName)) existing.UserName = updated.UserName;
            if (!string.IsNullOrEmpty(updated.WhatsMyName)) existing.WhatsMyName = updated.WhatsMyName;
            if (!string.IsNullOrEmpty(updated.FriendOf)) existing.FriendOf = updated.FriendOf;
            if (!string.IsNullOrEmpty(updated.SecretKey)) existing.SecretKey = updated.SecretKey;
            if (!string.IsNullOrEmpty(updated.DateModified)) existing.DateModified = updated.DateModified;
            if (!string.IsNullOrEmpty(updated.ExpiryDate)) existing.ExpiryDate = updated.ExpiryDate;
            if (!string.IsNullOrEmpty(updated.Color)) existing.Color = updated.Color;
            if (!string.IsNullOrEmpty(updated.AppVersion)) existing.AppVersion = updated.AppVersion;
            if (!string.IsNullOrEmpty(updated.Curve)) existing.Curve = updated.Curve;
            if (!string.IsNullOrEmpty(updated.CallingMedium)) existing.CallingMedium = updated.CallingMedium;
            if (!string.IsNullOrEmpty(updated.AllowGroupsInvitation)) existing.AllowGroupsInvitation = updated.AllowGroupsInvitation;
            if (!string.IsNullOrEmpty(updated.AllowVoiceNotes)) existing.AllowVoiceNotes = updated.AllowVoiceNotes;

            // A value that is present overwrites even when it is false. Only a missing value keeps
            // what is stored.
            if (updated.ImHisFriend.HasValue) existing.ImHisFriend = updated.ImHisFriend;
            if (updated.IsBlockedByFriend.HasValue) existing.IsBlockedByFriend = updated.IsBlockedByFriend;
            if (updated.IsBlockedByMe.HasValue) existing.IsBlockedByMe = updated.IsBlockedByMe;
            if (updated.IsConnected.HasValue) existing.IsConnected = updated.IsConnected;
            if (updated.IsReversePinEnabled.HasValue) existing.IsReversePinEnabled = updated.IsReversePinEnabled;
            if (updated.IsInMyContacts.HasValue) existing.IsInMyContacts = updated.IsInMyContacts;

            // As in the full merge, these five non-nullable flags are always overwritten by the
            // incoming object.
            existing.IsSubscribed = updated.IsSubscribed;
            existing.HideDS = updated.HideDS;
            existing.HideX = updated.HideX;
            existing.HideSubsStatus = updated.HideSubsStatus;
            existing.HideLastSeen = updated.HideLastSeen;

            if (updated.BlockUponSsEnabled.HasValue) existing.BlockUponSsEnabled = updated.BlockUponSsEnabled;
            if (updated.SsBlockEnabled.HasValue) existing.SsBlockEnabled = updated.SsBlockEnabled;
            if (updated.IsFavorite.HasValue) existing.IsFavorite = updated.IsFavorite;
        }
        /// <summary>
        /// Applies a JSON object as a patch. Names match without regard to case after ToLower, so
        /// "userName" and "USERNAME" both set UserName. Unknown names are ignored, and JSON null is
        /// skipped, so a patch cannot clear a field to null this way.
        /// </summary>
        private static void UpdateFriendFromJson(Friend friend, JsonElement details)
        {
            // EnumerateObject throws when details is not an object, for example an array. The
            // caller turns that into a return of 0.
            foreach (var prop in details.EnumerateObject())
            {
                if (prop.Value.ValueKind == JsonValueKind.Null) continue;
                // If a property appears twice, the later one wins, because assignments run in
                // document order.
                switch (prop.Name.ToLower())
                {
                    // GetString throws for non-string kinds, such as a number in "allowCalls", and
                    // that aborts the whole update.
                    case "allowcalls": friend.AllowCalls = prop.Value.GetString(); break;
                    case "allowmessages": friend.AllowMessages = prop.Value.GetString(); break;
                    case "allowvideocalls": friend.AllowVideoCalls = prop.Value.GetString(); break;
                    case "devicetoken": friend.DeviceToken = prop.Value.GetString(); break;
                    case "imageurl": friend.ImageUrl = prop.Value.GetString(); break;
                    case "publickey": friend.PublicKey = prop.Value.GetString(); break;
                    case "thumbbase64": friend.ThumbBase64 = prop.Value.GetString(); break;
                    case "useralias": friend.UserAlias = prop.Value.GetString(); break;
                    case "username": friend.UserName = prop.Value.GetString(); break;
                    // This can change the key used to find the row. Later lookups must then use
                    // the new number.
                    case "usernumber": friend.UserNumber = prop.Value.GetString(); break;
                    case "whatsmyname": friend.WhatsMyName = prop.Value.GetString(); break;
                    case "friendof": friend.FriendOf = prop.Value.GetString(); break;
                    case "secretkey": friend.SecretKey = prop.Value.GetString(); break;
                    case "datemodified": friend.DateModified = prop.Value.GetString(); break;
                    case "expirydate": friend.ExpiryDate = prop.Value.GetString(); break;
                    case "color": friend.Color = prop.Value.GetString(); break;
                    case "appversion": friend.AppVersion = prop.Value.GetString(); break;
                    case "curve": friend.Curve = prop.Value.GetString(); break;
                    case "callingmedium": friend.CallingMedium = prop.Value.GetString(); break;
                    case "allowgroupsinvitation": friend.AllowGroupsInvitation = prop.Value.GetString(); break;
                    case "allowvoicenotes": friend.AllowVoiceNotes = prop.Value.GetString(); break;

                    // A value that ToBool cannot read, such as the string "yes", sets the field to
                    // null. That differs from JSON null, which leaves the field as it was.
                    case "imhisfriend": friend.ImHisFriend = ToBool(prop.Value); break;
                    case "isblockedbyfriend": friend.IsBlockedByFriend = ToBool(prop.Value); break;
                    case "isblockedbyme": friend.IsBlockedByMe = ToBool(prop.Value); break;
                    case "isconnected": friend.IsConnected = ToBool(prop.Value); break;
                    case "isreversepinenabled": friend.IsReversePinEnabled = ToBool(prop.Value); break;
                    case "isinmycontacts": friend.IsInMyContacts = ToBool(prop.Value); break;

                    // ToInt accepts numbers, numeric strings and booleans. For example, "1"
                    // becomes 1, true becomes 1, and "abc" clears the field to null.
                    case "blockuponssenabled": friend.BlockUponSsEnabled = ToInt(prop.Value); break;
                    case "ssblockenabled": friend.SsBlockEnabled = ToInt(prop.Value); break;
                    case "isfavorite": friend.IsFavorite = ToInt(prop.Value); break;

                    // Non-nullable fields fall back to a fixed default when ToBool gives null:
                    // false for IsSubscribed, HideSubsStatus and HideLastSeen, and true for HideDS
                    // and HideX. For example, "hideDS":"yes" ends up true.
                    case "issubscribed": friend.IsSubscribed = ToBool(prop.Value) ?? false; break;
                    case "hideds": friend.HideDS = ToBool(prop.Value) ?? true; break;
                    case "hidex": friend.HideX = ToBool(prop.Value) ?? true; break;
                    case "hidesubsstatus": friend.HideSubsStatus = ToBool(prop.Value) ?? false; break;
                    case "hidelastseen": friend.HideLastSeen = ToBool(prop.Value) ?? false; break;
                }
            }
        }

        /// <summary>
        /// Only JSON true or false, or an integer that fits Int32, gives a value. An integer counts
        /// as true only when it equals 1, so 2 and 0 are both false, and 1.5 or a string gives
        /// null.
        /// </summary>
        private static bool? ToBool(JsonElement el) => el.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => el.TryGetInt32(out int i) ? i == 1 : null,
            _ => null
        };

        /// <summary>
        /// A number that does not fit Int32, such as 1.5 or 3000000000, gives null, as do strings
        /// that int.TryParse rejects. JSON booleans map to 1 and 0.
        /// </summary>
        private static int? ToInt(JsonElement el) => el.ValueKind switch
        {
            JsonValueKind.Number => el.TryGetInt32(out int i) ? i : (int?)null,
            JsonValueKind.String => int.TryParse(el.GetString(), out int i) ? i : (int?)null,
            JsonValueKind.True => 1,
            JsonValueKind.False => 0,
            _ => null
        };
    }
}
