/*
 * Reads, writes and deletes chat conversation rows through Entity Framework Core, and turns them
 * into ConversationDto objects for callers. Every public method opens its own short-lived context
 * from the injected factory and disposes it before returning, so no tracked state carries over
 * between calls and entities returned from writes are no longer attached. Reads use no-tracking
 * queries and either map loaded rows with MapToDto or push the _projectConversationLite expression
 * into the SQL query. Batch writes run inside an explicit transaction and merge incoming values
 * into stored rows through one of two merge helpers, which differ in how they treat null, empty
 * and default values. Failure handling varies by method: some rethrow, while others return null,
 * an empty list, 0, -1 or false.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BrameNex.Data;
using BrameNex.Helper;
using BrameNex.Helper.DTO;
using BrameNex.IRepository;
using BrameNex.Model;

namespace BrameNex.Repository
{
    public class ConversationRepository : IConversationRepository
    {
        /// <summary>
        /// The only state the repository holds; each call asks it for a new context and never
        /// shares one across calls.
        /// </summary>
        private readonly AppDbContextFactory _factory;

        public ConversationRepository(AppDbContextFactory factory)
        {
            // A null factory is rejected at construction, so the failure shows up here rather than
            // at the first database call.
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        /// <summary>
        /// Returns null for an empty id or no match. Otherwise it maps the first row whose ChatId
        /// matches, whichever IsChatFor it belongs to. Database errors are rethrown.
        /// </summary>
        public async Task<ConversationDto> GetConversationByIdAsync(string chatId)
        {
            if (string.IsNullOrEmpty(chatId))
                return null;

            // The using declaration disposes the context when the method exits, including when the
            // catch below rethrows.
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var conversation = await _context.Conversations
                    .AsNoTracking()
                    .FirstOrDefaultAsync(c => c.ChatId == chatId);

                // MapToDto runs in memory on the loaded entity, unlike the list methods, which
                // project inside the query.
                return conversation != null ? MapToDto(conversation) : null;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns the conversations that the given user holds an offline lock on. An empty user
        /// name returns an empty list without querying.
        /// </summary>
        public async Task<List<ConversationDto>> GetLockedConversationsAsync(string currentUser)
        {
            if (string.IsNullOrEmpty(currentUser))
                return new List<ConversationDto>();

            using var _context = await _factory.CreateContextAsync();
            try
            {
                // OfflineLocked is nullable, so the == true test leaves out rows where it is null
                // as well as rows where it is false.
                var lockedConversations = await _context.Conversations
                    .AsNoTracking()
                    .Where(c => c.OfflineLocked == true && c.OfflineLockedBy == currentUser)
                    .ToListAsync() ?? new List<Conversation>();

                return lockedConversations
                    .Where(c => c != null)
                    .Select(MapToDto)
                    .Where(dto => dto != null)
                    .ToList();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Same lookup as GetConversationByIdAsync, but returns the entity itself. Because of
        /// AsNoTracking it is detached, and changes made to it are not saved unless it is attached
        /// to a context later.
        /// </summary>
        public async Task<Conversation> GetConversationEntityByIdAsync(string chatId)
        {
            if (string.IsNullOrEmpty(chatId))
                return null;

            using var _context = await _factory.CreateContextAsync();
            try
            {
                return await _context.Conversations
                    .AsNoTracking()
                    .FirstOrDefaultAsync(c => c.ChatId == chatId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Narrows the lookup to one user's copy of a chat: both ChatId and IsChatFor must match.
        /// An empty value for either returns null without a query.
        /// </summary>
        public async Task<Conversation> GetByChatIdAndUserAsync(string chatId, string isChatFor)
        {
            if (string.IsNullOrEmpty(chatId) || string.IsNullOrEmpty(isChatFor))
                return null;

            using var _context = await _factory.CreateContextAsync();
            try
            {
                return await _context.Conversations
                    .AsNoTracking()
                    .FirstOrDefaultAsync(c => c.ChatId == chatId && c.IsChatFor == isChatFor);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns every conversation with columns projected in SQL. Any exception yields an empty
        /// list, so callers cannot tell a failure from an empty table.
        /// </summary>
        public async Task<List<ConversationDto>> GetConversations()
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                // Updated is a string, so the database orders these rows by comparing the stored
                // text.
                var conversations = await _context.Conversations
                    .AsNoTracking()
                    .OrderByDescending(c => c.Updated)
                    .Select(_projectConversationLite)
                    .ToListAsync();

                return conversations ?? new List<ConversationDto>();
            }
            catch (Exception)
            {
                return new List<ConversationDto>();
            }
        }
        /// <summary>
        /// This is an expression tree rather than a delegate so that EF Core can translate it into
        /// the SELECT list and load only the mapped columns. It sets the same DTO fields as
        /// MapToDto, and OfflineLocked ?? false becomes a coalesce in SQL, so the DTO always gets a
        /// definite bool. A field added to one mapping has to be added to the other, or list
        /// results and single-row results will differ.
        /// </summary>
        private static readonly System.Linq.Expressions.Expression<Func<Conversation, ConversationDto>> _projectConversationLite =
            c => new ConversationDto
            {
                chatContainIDs = c.ChatContainIDs,
                chatId = c.ChatId,
                creator = c.Creator,
                isDeleted = c.IsDeleted,
                isFriends = c.IsFriends,
                isGroup = c.IsGroup,
                isSpam = c.IsSpam,
                users = c.Users,
                created = c.Created,
                updated = c.Updated,
                updatedCount = c.UpdatedCount,
                isChatFor = c.IsChatFor,
                isInFriendsSpam = c.IsInFriendsSpam,
                groupName = c.GroupName,
                groupDescription = c.GroupDescription,
                publicKey = c.PublicKey,
                privateKey = c.PrivateKey,
                imageUrl = c.ImageUrl,
                groupImage = c.GroupImage,
                sKeyGroupImage = c.SKeyGroupImage,
                sharedKey = c.SharedKey,
                groupId = c.GroupId,
                messageId = c.MessageId,
                rejectedUsers = c.RejectedUsers,
                admin = c.Admin,
                admins = c.Admins,
                leftUsers = c.LeftUsers,
                bubbleMessageTimer = c.BubbleMessageTimer,
                mutedAt = c.MutedAt,
                mutedDuration = c.MutedDuration,
                isMuted = c.IsMuted,
                isPinned = c.IsPinned,
                pushId = c.PushId,
                offlineLocked = c.OfflineLocked ?? false,
                offlineLockedBy = c.OfflineLockedBy,
                inviteLink = c.InviteLink,
                pendingRequests = c.PendingRequests,
                rejectedRequests = c.RejectedRequests,
                whoCanPost = c.WhoCanPost,
                invitedAdmins = c.InvitedAdmins,
                removedRequests = c.RemovedRequests,
                groupParticipants = c.GroupParticipants,
                groupThemeKey = c.GroupThemeKey,
                backgroundWeb = c.BackgroundWeb,
                isPublicGroup = c.IsPublicGroup,
                isFavorite = c.IsFavorite,
                chatLockedFor = c.ChatLockedFor,
                enableChatLock = c.EnableChatLock,

                blockUponSsFor = c.BlockUponSsFor,
                ssUnblockRequestFor = c.SsUnblockRequestFor,
                messageCount = c.MessageCount
            };
        /// <summary>
        /// Returns one page of conversations in the same order as GetConversations. Out-of-range
        /// arguments are corrected rather than rejected, and errors yield an empty list.
        /// </summary>
        public async Task<List<ConversationDto>> GetConversationsPaginatedAsync(int offset, int limit)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                // guard inputs
                if (offset < 0) offset = 0;
                // Example: offset -10 with limit 0 becomes offset 0 with limit 50; limit 500 is
                // kept, and limit 501 becomes 50.
                if (limit <= 0 || limit > 500) limit = 50; // cap to avoid pathological page sizes

                // Use SQLite-level pagination so we don't materialize all rows in memory.
                var projected = await _context.Conversations
                    .AsNoTracking()
                    .OrderByDescending(c => c.Updated)
                    .Skip(offset)
                    .Take(limit)
                    .Select(_projectConversationLite)   
                    .ToListAsync();

                // Ordering happens before Skip and Take, so page boundaries follow Updated. Rows
                // with equal Updated values have no fixed order between them.
                return projected ?? new List<ConversationDto>();
            }
            catch (Exception)
            {
                return new List<ConversationDto>();
            }
        }

        /// <summary>
        /// Lists conversations whose nullable IsGroup is true, newest first; rows where it is null
        /// or false are left out. Errors yield an empty list.
        /// </summary>
        public async Task<List<ConversationDto>> GetGroupConversationsAsync()
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var conversations = await _context.Conversations
                    .AsNoTracking()
                    .Where(c => c.IsGroup == true)
                    .OrderByDescending(c => c.Updated)
                    .Select(_projectConversationLite)
                    .ToListAsync();

                return conversations ?? new List<ConversationDto>();
            }
            catch (Exception)
            {
                return new List<ConversationDto>();
            }
        }

        /// <summary>
        /// Lists one user's conversations by IsChatFor, newest first. An empty user returns an
        /// empty list without a query, and errors also return an empty list.
        /// </summary>
        public async Task<List<ConversationDto>> GetConversationsByUserAsync(string isChatFor)
        {
            if (string.IsNullOrEmpty(isChatFor))
                return new List<ConversationDto>();

            using var _context = await _factory.CreateContextAsync();
            try
            {
                var conversations = await _context.Conversations
                    .AsNoTracking()
                    .Where(c => c.IsChatFor == isChatFor)
                    .OrderByDescending(c => c.Updated)
                    .Select(_projectConversationLite)
                    .ToListAsync();

                return conversations ?? new List<ConversationDto>();
            }
            catch (Exception)
            {
                return new List<ConversationDto>();
            }
        }

        /// <summary>
        /// Selects only the PushId column of the first row with that ChatId. Null comes back alike
        /// for an empty id, no row, a null PushId or any error.
        /// </summary>
        public async Task<string> GetConvoPushIdByConvoIdAsync(string conversationId)
        {
            if (string.IsNullOrEmpty(conversationId))
                return null;

            using var _context = await _factory.CreateContextAsync();
            try
            {               
                return await _context.Conversations
                    .AsNoTracking()
                    .Where(c => c.ChatId == conversationId)
                    .Select(c => c.PushId)
                    .FirstOrDefaultAsync();
            }
            catch (Exception)
            {
                return null; // Return null instead of throwing
            }
        }

        /// <summary>
        /// Inserts or merges a batch in one transaction. Stored rows are loaded with tracking and
        /// changed in memory by UpdateConversationProperties, new items are added, and then a
        /// single SaveChanges writes everything. Null items and items without a ChatId are dropped;
        /// if nothing remains, no transaction is opened. Any failure rolls back the whole batch and
        /// rethrows.
        /// </summary>
        public async Task SaveConversationToSQLiteAsync(List<Conversation> conversations)
        {
            using var _context = await _factory.CreateContextAsync();
            _context.ChangeTracker.Clear();

            if (conversations == null || !conversations.Any())
                return;

            var validConversations = conversations.Where(c => c != null && !string.IsNullOrEmpty(c.ChatId)).ToList();
            if (validConversations.Count == 0)
                return;

            // The transaction covers both the prefetch read and the save, so a failing save leaves
            // no part of the batch written.
            using var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                // Prefetch existing conversations in a single query instead of individual lookups
                var chatIds = validConversations.Select(c => c.ChatId).ToList();
                // Rows are keyed by ChatId and IsChatFor, the table's unique pair, so each user's
                // row takes only that user's incoming conversation.
                var existingConversationsDict = (await _context.Conversations
                    .Where(c => chatIds.Contains(c.ChatId))
                    .ToListAsync() ?? new List<Conversation>())
                    .Where(c => c != null && !string.IsNullOrEmpty(c.ChatId))
                    .GroupBy(c => (c.ChatId, c.IsChatFor))
                    .ToDictionary(g => g.Key, g => g.FirstOrDefault());
                // Items with no stored match are collected here for one AddRange call. The
                // prefetch filters only by ChatId, so rows belonging to other users with the same
                // ChatId are loaded too, but each matches only its own pair. If two stored rows
                // share a pair, only the first one returned receives the merge.
                var conversationsToAdd = new List<Conversation>();

                // Process updates in memory, then save once
                foreach (var conversation in validConversations)
                {
                    // A second incoming item for a pair not yet stored merges into the first
                    // one queued for insert.
                    if (existingConversationsDict.TryGetValue((conversation.ChatId, conversation.IsChatFor), out var existingConversation) && existingConversation != null)
                    {
                        // The merge keeps IsChatFor from the stored row. A null string in the
                        // incoming item leaves the stored value alone, but an empty string or a
                        // value field overwrites it.
                        UpdateConversationProperties(existingConversation, conversation);
                        // EF Core will detect changes automatically, no need to call Update() explicitly
                    }
                    else
                    {
                        conversationsToAdd.Add(conversation);
                        // Registering the queued item under its pair is what sends a later
                        // duplicate to the merge branch. Without it, both items would go to
                        // AddRange and two rows would be inserted for one pair.
                        existingConversationsDict[(conversation.ChatId, conversation.IsChatFor)] = conversation;
                    }
                }

                if (conversationsToAdd.Count > 0)
                {
                    // AddRangeAsync tracks the caller's own instances, so those objects become the
                    // entities that the save writes.
                    await _context.Conversations.AddRangeAsync(conversationsToAdd);
                }

                // Single batch save operation
                await _context.SaveChangesAsync();
                // The commit comes after the save, so the inserts and updates become visible
                // together.
                await transaction.CommitAsync();
            }
            catch (Exception)
            {
                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Sets Updated on the first row with that ChatId, whichever user's copy that is, and
        /// returns it. Returns null for an empty id or no row; errors are rethrown.
        /// </summary>
        public async Task<Conversation> UpdateConversationByChatIdAsync(string chatId, string updatedTime)
        {
            if (string.IsNullOrEmpty(chatId))
                return null;

            using var _context = await _factory.CreateContextAsync();
            try
            {
                var conversation = await _context.Conversations.FirstOrDefaultAsync(c => c.ChatId == chatId);
                if (conversation == null)
                    return null;

                conversation.Updated = updatedTime;
                // Update marks every column as modified, so the whole row is rewritten, not just
                // Updated.
                _context.Conversations.Update(conversation);
                await _context.SaveChangesAsync();
                // The returned entity is detached once the context is disposed at method exit.
                return conversation;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns the SaveChanges count. It returns 0 for invalid input or no matching row and -1
        /// for any exception, so callers can tell a failure from a miss. Only the first row with
        /// that ChatId is merged.
        /// </summary>
        public async Task<int> UpdateConversationAsync(string chatId, Conversation conversation)
        {
            if (string.IsNullOrEmpty(chatId) || conversation == null)
                return 0;

            using var _context = await _factory.CreateContextAsync();
            try
            {
                // Load conversation once and track changes
                var existingConversation = await _context.Conversations.FirstOrDefaultAsync(c => c.ChatId == chatId);

                if (existingConversation == null)
                    return 0;

                // Update only non-null fields to avoid overwriting existing data
                UpdateConversationPropertiesPartial(existingConversation, conversation);
                // Because Update marks the row as modified, a matching row reports 1 even when the
                // partial merge changed nothing.
                _context.Conversations.Update(existingConversation);

                return await _context.SaveChangesAsync();
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Applies partial merges to stored rows in one transaction. Items whose ChatId has no
        /// stored row are skipped, never inserted. Lookup is by ChatId alone, so the first stored
        /// row for each ChatId receives the merge whatever its IsChatFor. Duplicate items for one
        /// ChatId are applied in list order onto that same entity. Because the partial merge copies
        /// a non-empty IsChatFor, it can reassign that row to another user.
        /// </summary>
        public async Task UpdateConversationInSQLiteAsync(List<Conversation> conversations)
        {
            using var _context = await _factory.CreateContextAsync();

            if (conversations == null || !conversations.Any())
                return;

            var validConversations = conversations.Where(c => c != null && !string.IsNullOrEmpty(c.ChatId)).ToList();
            if (validConversations.Count == 0)
                return;

            using var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                int updatedCount = 0;

                // Prefetch existing conversations in batch
                var chatIds = validConversations.Select(c => c.ChatId).ToList();
                var existingConversationsDict = (await _context.Conversations
                    .Where(c => chatIds.Contains(c.ChatId))
                    .ToListAsync() ?? new List<Conversation>())
                    .Where(c => c != null && !string.IsNullOrEmpty(c.ChatId))
                    .GroupBy(c => c.ChatId)
                    .ToDictionary(g => g.Key, g => g.FirstOrDefault());

                // Update all conversations in memory first
                foreach (var conversation in validConversations)
                {
                    if (existingConversationsDict.TryGetValue(conversation.ChatId, out var existingConversation) && existingConversation != null)
                    {
                        UpdateConversationPropertiesPartial(existingConversation, conversation);
                        // Marks the entity, and every column, as modified for the single save
                        // below.
                        _context.Conversations.Update(existingConversation);
                        updatedCount++;
                    }
                }

                // Single batch save operation
                await _context.SaveChangesAsync();
                await transaction.CommitAsync();
            }
            catch (Exception)
            {
                // The rollback undoes every merge in the batch before the exception goes back to
                // the caller.
                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// PushId is set even when the new value is null, which clears it. No Update call is made,
        /// so when the value already matches, change detection finds nothing and the count is 0. A
        /// result of 0 also covers an empty id, no row, cancellation and any error.
        /// </summary>
        public async Task<int> UpdateConversationPushIdAsync(string conversationId, string pushId)
        {
            if (string.IsNullOrEmpty(conversationId))
                return 0;

            using var _context = await _factory.CreateContextAsync();

            try
            {
                var conversation = await _context.Conversations
                    .FirstOrDefaultAsync(c => c.ChatId == conversationId);

                if (conversation == null)
                    return 0;

                conversation.PushId = pushId;

                // EF will detect changes automatically — no explicit Update() call required
                return await _context.SaveChangesAsync();
            }
            catch (OperationCanceledException)
            {
                return 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Overwrites the timer on the first row with that ChatId, including with 0. The return
        /// rules match the push id update, so 0 means unchanged, missing or failed.
        /// </summary>
        public async Task<int> UpdateConversationDisappearingTimerByChatIdAsync(string chatId, int timer)
        {
            if (string.IsNullOrEmpty(chatId))
                return 0;

            using var _context = await _factory.CreateContextAsync();
            try
            {
                var convo = await _context.Conversations.FirstOrDefaultAsync(c => c.ChatId == chatId);
                if (convo == null)
                    return 0;

                convo.BubbleMessageTimer = timer;
                return await _context.SaveChangesAsync();
            }
            catch (Exception)
            {
                return 0;
            }
        }


        #region Mute Feature Operations
        /// <summary>
        /// Returns true only if a row was written. Muting an already muted conversation therefore
        /// returns false, as do an empty id, no row and errors. Only IsMuted changes; MutedAt and
        /// MutedDuration are left as they are.
        /// </summary>
        public async Task<bool> MuteConversationByChatIdAsync(string chatId)
        {
            if (string.IsNullOrEmpty(chatId))
                return false;

            using var _context = await _factory.CreateContextAsync();
            try
            {
                var convo = await _context.Conversations.FirstOrDefaultAsync(c => c.ChatId == chatId);
                if (convo == null)
                    return false;

                convo.IsMuted = true;
                return await _context.SaveChangesAsync() > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Clears IsMuted directly without checking MutedAt or MutedDuration. It therefore ends
        /// even a mute with a duration of 0, which both merge helpers keep in force.
        /// </summary>
        public async Task<bool> UnmuteConversationByChatIdAsync(string chatId)
        {
            if (string.IsNullOrEmpty(chatId))
                return false;

            using var _context = await _factory.CreateContextAsync();
            try
            {
                var convo = await _context.Conversations.FirstOrDefaultAsync(c => c.ChatId == chatId);
                if (convo == null)
                    return false;

                convo.IsMuted = false;
                return await _context.SaveChangesAsync() > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion

        #region Change Theme Feature Operations
        /// <summary>
        /// Sets the theme key, null included, on the first matching row. It returns nothing and
        /// swallows failures, so callers get no signal of a miss or an error.
        /// </summary>
        public async Task UpdateGroupThemeKeyByChatId(string chatId, string newGroupThemeKey)
        {
            if (string.IsNullOrEmpty(chatId))
                return;

            using var _context = await _factory.CreateContextAsync();
            try
            {
                var convo = await _context.Conversations.FirstOrDefaultAsync(c => c.ChatId == chatId);
                if (convo == null)
                    return;

                convo.GroupThemeKey = newGroupThemeKey;
                await _context.SaveChangesAsync();
            }
            catch (Exception)
            {
            }
        }
        #endregion

        #region Set Background Feature Operations
        /// <summary>
        /// Sets BackgroundWeb to null. Returns 0 when it was already null, as well as for an empty
        /// id, no row or an error.
        /// </summary>
        public async Task<int> ClearBackgroundWebAsync(string chatId)
        {
            if (string.IsNullOrEmpty(chatId))
                return 0;

            using var _context = await _factory.CreateContextAsync();
            try
            {
                var convo = await _context.Conversations.FirstOrDefaultAsync(c => c.ChatId == chatId);
                if (convo == null)
                    return 0;

                convo.BackgroundWeb = null;
                return await _context.SaveChangesAsync();
            }
            catch (Exception)
            {
                return 0; // Return 0 to indicate failure
            }
        }
        #endregion

        #region Pin/Unpin Conversation Feature Operations
        /// <summary>
        /// Returns the number of rows written, which is 0 when the flag already had that value, as
        /// well as for a miss or an error.
        /// </summary>
        public async Task<int> UpdateIsPinnedAsync(string chatId, bool isPinned)
        {
            if (string.IsNullOrEmpty(chatId))
                return 0;

            using var _context = await _factory.CreateContextAsync();
            try
            {
                var convo = await _context.Conversations.FirstOrDefaultAsync(c => c.ChatId == chatId);
                if (convo == null)
                    return 0;

                convo.IsPinned = isPinned;
                return await _context.SaveChangesAsync();
            }
            catch (Exception)
            {
                return 0; // Return 0 to indicate failure
            }
        }

        #endregion

        /// <summary>
        /// Removes every stored copy of the chat, for all IsChatFor values, together with its
        /// messages. This uses two set-based DELETE statements inside one transaction, so both
        /// commit or neither does. Errors roll back and are rethrown.
        /// </summary>
        public async Task DeleteConversationByChatIdAsync(string chatId)
        {
            if (string.IsNullOrEmpty(chatId))
                return;

            using var _context = await _factory.CreateContextAsync();
            using var transaction = await _context.Database.BeginTransactionAsync();

            try
            {
                // ExecuteDeleteAsync runs straight against the database and bypasses the change
                // tracker, so no entities are loaded or tracked here.
                await _context.Messages.Where(m => m.ConversationId == chatId).ExecuteDeleteAsync();
                // Because this runs in the same transaction, a failure here also brings back the
                // messages deleted just before.
                await _context.Conversations.Where(c => c.ChatId == chatId).ExecuteDeleteAsync();                
                await transaction.CommitAsync();
            }
            catch (Exception)
            {                
                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Removes one row by primary key; an id of 0 or less returns null without a query.
        /// Messages are not touched here, unlike in the ChatId delete. Returns the removed entity,
        /// detached once the context is disposed; errors are rethrown.
        /// </summary>
        public async Task<Conversation> DeleteConversationByIdAsync(int id)
        {
            if (id <= 0)
                return null;

            using var _context = await _factory.CreateContextAsync();
            try
            {
                // FindAsync checks tracked entities before querying, and on this new context none
                // are tracked, so it always reads from the database.
                var conversation = await _context.Conversations.FindAsync(id);
                if (conversation == null)
                    return null;

                _context.Conversations.Remove(conversation);
                await _context.SaveChangesAsync();
                return conversation;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// In-memory counterpart of _projectConversationLite, used on entities that are already
        /// loaded. Returns null for null input and turns a null OfflineLocked into false.
        /// </summary>
        private static ConversationDto MapToDto(Conversation c)
        {
            if (c == null) return null;

            return new ConversationDto
            {
                chatId = c.ChatId,
                chatContainIDs = c.ChatContainIDs,
                isChatFor = c.IsChatFor,
                creator = c.Creator,
                isDeleted = c.IsDeleted,
                isFriends = c.IsFriends,
                isGroup = c.IsGroup,
                isSpam = c.IsSpam,
                users = c.Users,
                created = c.Created,
                updated = c.Updated,
                updatedCount = c.UpdatedCount,
                isInFriendsSpam = c.IsInFriendsSpam,
                groupName = c.GroupName,
                groupDescription = c.GroupDescription,
                publicKey = c.PublicKey,
                privateKey = c.PrivateKey,
                imageUrl = c.ImageUrl,
                groupImage = c.GroupImage,
                sKeyGroupImage = c.SKeyGroupImage,
                sharedKey = c.SharedKey,
                groupId = c.GroupId,
                messageId = c.MessageId,
                rejectedUsers = c.RejectedUsers,
                admin = c.Admin,
                admins = c.Admins,
                leftUsers = c.LeftUsers,
                bubbleMessageTimer = c.BubbleMessageTimer,
                mutedAt = c.MutedAt,
                mutedDuration = c.MutedDuration,
                isMuted = c.IsMuted,
                isPinned = c.IsPinned,
                pushId = c.PushId,
                offlineLocked = c.OfflineLocked ?? false,
                offlineLockedBy = c.OfflineLockedBy,
                inviteLink = c.InviteLink,
                pendingRequests = c.PendingRequests,
                rejectedRequests = c.RejectedRequests,
                whoCanPost = c.WhoCanPost,
                invitedAdmins = c.InvitedAdmins,
                removedRequests = c.RemovedRequests,
                groupParticipants = c.GroupParticipants,
                groupThemeKey = c.GroupThemeKey,
                backgroundWeb = c.BackgroundWeb,
                isPublicGroup = c.IsPublicGroup,
                isFavorite = c.IsFavorite,
                chatLockedFor = c.ChatLockedFor,
                enableChatLock = c.EnableChatLock,

                blockUponSsFor = c.BlockUponSsFor,
                ssUnblockRequestFor = c.SsUnblockRequestFor,
                messageCount = c.MessageCount
            };
        }

        /// <summary>
        /// Full merge used by the batch upsert. Nullable fields take the incoming value unless it
        /// is null, so an empty string does replace a stored value. For example, a stored GroupName
        /// "A" stays "A" for an incoming null but becomes "" for an incoming "". ChatId and
        /// IsChatFor are never changed, so the pair used to find the row stays fixed.
        /// </summary>
        private static void UpdateConversationProperties(Conversation existing, Conversation updated)
        {
            if (existing == null || updated == null)
                return;

            existing.ChatContainIDs = updated.ChatContainIDs ?? existing.ChatContainIDs;
            existing.Creator = updated.Creator ?? existing.Creator;
            existing.IsDeleted = updated.IsDeleted ?? existing.IsDeleted;
            existing.IsFriends = updated.IsFriends ?? existing.IsFriends;
            existing.Users = updated.Users ?? existing.Users;
            existing.Created = updated.Created ?? existing.Created;
            existing.Updated = updated.Updated ?? existing.Updated;
            existing.GroupName = updated.GroupName ?? existing.GroupName;
            existing.GroupDescription = updated.GroupDescription ?? existing.GroupDescription;
            existing.PublicKey = updated.PublicKey ?? existing.PublicKey;
            existing.PrivateKey = updated.PrivateKey ?? existing.PrivateKey;
            existing.ImageUrl = updated.ImageUrl ?? existing.ImageUrl;
            existing.GroupImage = updated.GroupImage ?? existing.GroupImage;
            existing.SKeyGroupImage = updated.SKeyGroupImage ?? existing.SKeyGroupImage;
            existing.SharedKey = updated.SharedKey ?? existing.SharedKey;
            existing.GroupId = updated.GroupId ?? existing.GroupId;
            existing.MessageId = updated.MessageId ?? existing.MessageId;
            existing.RejectedUsers = updated.RejectedUsers ?? existing.RejectedUsers;
            existing.Admin = updated.Admin ?? existing.Admin;
            existing.Admins = updated.Admins ?? existing.Admins;
            existing.LeftUsers = updated.LeftUsers ?? existing.LeftUsers;
            existing.MutedAt = updated.MutedAt ?? existing.MutedAt;
            existing.InviteLink = updated.InviteLink ?? existing.InviteLink;
            existing.PendingRequests = updated.PendingRequests ?? existing.PendingRequests;
            existing.GroupParticipants = updated.GroupParticipants ?? existing.GroupParticipants;
            existing.RejectedRequests = updated.RejectedRequests ?? existing.RejectedRequests;
            existing.PushId = updated.PushId ?? existing.PushId;
            existing.OfflineLockedBy = updated.OfflineLockedBy ?? existing.OfflineLockedBy;
            existing.WhoCanPost = updated.WhoCanPost ?? existing.WhoCanPost;
            existing.InvitedAdmins = updated.InvitedAdmins ?? existing.InvitedAdmins;
            existing.RemovedRequests = updated.RemovedRequests ?? existing.RemovedRequests;
            existing.GroupThemeKey = updated.GroupThemeKey ?? existing.GroupThemeKey;
            existing.BackgroundWeb = updated.BackgroundWeb ?? existing.BackgroundWeb;
            existing.ChatLockedFor = updated.ChatLockedFor ?? existing.ChatLockedFor;
            existing.EnableChatLock = updated.EnableChatLock ?? existing.EnableChatLock;
            existing.BlockUponSsFor = updated.BlockUponSsFor ?? existing.BlockUponSsFor;
            existing.SsUnblockRequestFor = updated.SsUnblockRequestFor ?? existing.SsUnblockRequestFor;
            existing.MessageCount = updated.MessageCount ?? existing.MessageCount;
            // IsSpam is the one string field in this method that an empty incoming value does not
            // overwrite.
            if (!string.IsNullOrEmpty(updated.IsSpam))
            {
                existing.IsSpam = updated.IsSpam;
            }

            existing.IsGroup = updated.IsGroup ?? existing.IsGroup;
            existing.IsInFriendsSpam = updated.IsInFriendsSpam ?? existing.IsInFriendsSpam;
            existing.UpdatedCount = updated.UpdatedCount ?? existing.UpdatedCount;
            // Unlike the string fields above, these value fields are overwritten unconditionally, so an
            // incoming 0 clears an existing timer or duration. The stored duration is kept for the unmute
            // check below.
            int mutedDuration = existing.MutedDuration;
            existing.BubbleMessageTimer = updated.BubbleMessageTimer;
            existing.MutedDuration = updated.MutedDuration;

            // An incoming unmute takes effect only once the stored mute has lapsed. MutedAt has
            // already been replaced above by any non-null incoming value. A MutedAt that does not
            // parse counts as 0, which lets the unmute through.
            if (existing.IsMuted && !updated.IsMuted)
            {
                long.TryParse(existing.MutedAt, out long mutedAtTimestamp);
                long currentTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                // Example: with MutedAt 1000000 and a duration of 60000, at a current time of
                // 1050000 the sum 1060000 is still ahead, so the mute stays and the old duration
                // is put back. At 1070000 the mute has lapsed and IsMuted becomes false. A
                // duration of 0 with a valid MutedAt keeps the mute in force indefinitely.
                if (!(mutedAtTimestamp > 0 && (mutedDuration == 0 || (mutedAtTimestamp + mutedDuration > currentTimestamp))))
                {
                    existing.IsMuted = updated.IsMuted;
                }
                else
                {
                    // Puts back the duration overwritten above, so a mute that stays in force
                    // keeps its original length.
                    existing.MutedDuration = mutedDuration;
                }
            }
            else
            {
                // Every other case, including a new mute and an unmuted row staying unmuted,
                // copies the incoming flag as it is.
                existing.IsMuted = updated.IsMuted;
            }

            // IsPinned, IsPublicGroup and IsFavorite are copied unconditionally, so an incoming
            // false clears them. OfflineLocked changes only when the incoming value is not null.
            existing.IsPinned = updated.IsPinned;
            if (updated.OfflineLocked != null)
            {
                existing.OfflineLocked = updated.OfflineLocked;
            }
            existing.IsPublicGroup = updated.IsPublicGroup;
            existing.IsFavorite = updated.IsFavorite;
        }

        /// <summary>
        /// Partial merge used by the single and batch updates. String fields change only when the
        /// incoming value is non-empty, so both null and "" leave stored data alone. Unlike the
        /// full merge, it also copies a non-empty IsChatFor. Nullable value fields change when
        /// non-null, and the timer and duration change only when non-zero, so 0 cannot clear them
        /// here.
        /// </summary>
        private static void UpdateConversationPropertiesPartial(Conversation existing, Conversation updated)
        {
            if (existing == null || updated == null)
                return;

            // Update only non-null properties from the update model.
            if (!string.IsNullOrEmpty(updated.ChatContainIDs))
                existing.ChatContainIDs = updated.ChatContainIDs;
            if (!string.IsNullOrEmpty(updated.Creator))
                existing.Creator = updated.Creator;
            if (!string.IsNullOrEmpty(updated.IsDeleted))
                existing.IsDeleted = updated.IsDeleted;
            if (!string.IsNullOrEmpty(updated.IsFriends))
                existing.IsFriends = updated.IsFriends;
            if (!string.IsNullOrEmpty(updated.Users))
                existing.Users = updated.Users;
            if (!string.IsNullOrEmpty(updated.Created))
                existing.Created = updated.Created;
            if (!string.IsNullOrEmpty(updated.Updated))
                existing.Updated = updated.Updated;
            if (!string.IsNullOrEmpty(updated.IsChatFor))
                existing.IsChatFor = updated.IsChatFor;
            if (!string.IsNullOrEmpty(updated.GroupName))
                existing.GroupName = updated.GroupName;
            if (!string.IsNullOrEmpty(updated.GroupDescription))
                existing.GroupDescription = updated.GroupDescription;
            if (!string.IsNullOrEmpty(updated.PublicKey))
                existing.PublicKey = updated.PublicKey;
            if (!string.IsNullOrEmpty(updated.PrivateKey))
                existing.PrivateKey = updated.PrivateKey;
            if (!string.IsNullOrEmpty(updated.ImageUrl))
                existing.ImageUrl = updated.ImageUrl;
            if (!string.IsNullOrEmpty(updated.GroupImage))
                existing.GroupImage = updated.GroupImage;
            if (!string.IsNullOrEmpty(updated.SKeyGroupImage))
                existing.SKeyGroupImage = updated.SKeyGroupImage;
            if (!string.IsNullOrEmpty(updated.SharedKey))
                existing.SharedKey = updated.SharedKey;
            if (!string.IsNullOrEmpty(updated.GroupId))
                existing.GroupId = updated.GroupId;
            if (!string.IsNullOrEmpty(updated.MessageId))
                existing.MessageId = updated.MessageId;
            if (!string.IsNullOrEmpty(updated.RejectedUsers))
                existing.RejectedUsers = updated.RejectedUsers;
            if (!string.IsNullOrEmpty(updated.Admin))
                existing.Admin = updated.Admin;
            if (!string.IsNullOrEmpty(updated.Admins))
                existing.Admins = updated.Admins;
            if (!string.IsNullOrEmpty(updated.LeftUsers))
                existing.LeftUsers = updated.LeftUsers;
            if (!string.IsNullOrEmpty(updated.MutedAt))
                existing.MutedAt = updated.MutedAt;
            if (!string.IsNullOrEmpty(updated.InviteLink))
                existing.InviteLink = updated.InviteLink;
            if (!string.IsNullOrEmpty(updated.PendingRequests))
                existing.PendingRequests = updated.PendingRequests;
            if (!string.IsNullOrEmpty(updated.GroupParticipants))
                existing.GroupParticipants = updated.GroupParticipants;
            if (!string.IsNullOrEmpty(updated.RejectedRequests))
                existing.RejectedRequests = updated.RejectedRequests;
            if (!string.IsNullOrEmpty(updated.PushId))
                existing.PushId = updated.PushId;
            if (!string.IsNullOrEmpty(updated.OfflineLockedBy))
                existing.OfflineLockedBy = updated.OfflineLockedBy;
            if (!string.IsNullOrEmpty(updated.WhoCanPost))
                existing.WhoCanPost = updated.WhoCanPost;
            if (!string.IsNullOrEmpty(updated.InvitedAdmins))
                existing.InvitedAdmins = updated.InvitedAdmins;
            if (!string.IsNullOrEmpty(updated.RemovedRequests))
                existing.RemovedRequests = updated.RemovedRequests;
            if (!string.IsNullOrEmpty(updated.GroupThemeKey))
                existing.GroupThemeKey = updated.GroupThemeKey;
            if (!string.IsNullOrEmpty(updated.BackgroundWeb))
                existing.BackgroundWeb = updated.BackgroundWeb;
            if (!string.IsNullOrEmpty(updated.ChatLockedFor))
                existing.ChatLockedFor = updated.ChatLockedFor;
            if (!string.IsNullOrEmpty(updated.EnableChatLock))
                existing.EnableChatLock = updated.EnableChatLock;
            if (!string.IsNullOrEmpty(updated.BlockUponSsFor))
                existing.BlockUponSsFor = updated.BlockUponSsFor;
            if (!string.IsNullOrEmpty(updated.SsUnblockRequestFor))
                existing.SsUnblockRequestFor = updated.SsUnblockRequestFor;
            if (updated.MessageCount != null)
                existing.MessageCount = updated.MessageCount;
            if (!string.IsNullOrEmpty(updated.IsSpam))
                existing.IsSpam = updated.IsSpam;
            if (updated.IsGroup != null)
                existing.IsGroup = updated.IsGroup;
            if (updated.IsInFriendsSpam != null)
                existing.IsInFriendsSpam = updated.IsInFriendsSpam;
            if (updated.UpdatedCount != null)
                existing.UpdatedCount = updated.UpdatedCount;

            // always update timer if non-zero
            if (updated.BubbleMessageTimer != 0)
                existing.BubbleMessageTimer = updated.BubbleMessageTimer;
            if (updated.MutedDuration != 0)
                existing.MutedDuration = updated.MutedDuration;

            // handle mute/unmute rules safely
            if (existing.IsMuted && !updated.IsMuted)
            {
                // By this point MutedDuration may already hold a non-zero incoming duration. The
                // lapse test then uses the new length, and nothing is restored when the mute stays
                // in force.
                long.TryParse(existing.MutedAt, out long mutedAtTimestamp);
                int mutedDuration = existing.MutedDuration;
                long currentTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                // Same test as in the full merge: the unmute goes through when MutedAt is missing,
                // does not parse or is not positive, or when a non-zero duration has run out.
                if (!(mutedAtTimestamp > 0 && (mutedDuration == 0 || (mutedAtTimestamp + mutedDuration > currentTimestamp))))
                {
                    existing.IsMuted = updated.IsMuted;
                }
            }
            else
            {
                existing.IsMuted = updated.IsMuted;
            }

            // As in the full merge, these flags are overwritten unconditionally. An update that
            // carries only a few strings still sets IsPinned, IsPublicGroup and IsFavorite to
            // whatever the incoming object holds.
            existing.IsPinned = updated.IsPinned;
            if (updated.OfflineLocked != null)
            {
                existing.OfflineLocked = updated.OfflineLocked;
            }
            existing.IsPublicGroup = updated.IsPublicGroup;
            existing.IsFavorite = updated.IsFavorite;
        }
    }
}
