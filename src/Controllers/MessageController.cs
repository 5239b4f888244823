/*
 * Fronts the message repository and adds a short-lived, process-wide deduplication cache for three
 * read calls: identical requests made within one second share a single repository task instead of
 * each hitting storage. Saving messages clears the cache entries for full message lists and unread
 * DTOs, so the next read goes back to the repository. Most other methods await or return the
 * repository call unchanged and add no checks, so nulls and exceptions pass through.
 */
using System.Collections.Concurrent;
using BrameNex.Helper.DTO;
using BrameNex.IRepository;
using BrameNex.Model;

namespace BrameNex.Controllers
{
    public class MessageController
    {
        /// <summary>
        /// Only SaveMessagesToSQLiteAsync clears entries early. After any other write, a cached
        /// result can still be served until this one-second window ends.
        /// </summary>
        private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Static, so all MessageController instances share it. Each value pairs an expiry time
        /// with the running or finished task, stored as the non-generic Task so that results of
        /// different types fit in one dictionary.
        /// </summary>
        private static readonly ConcurrentDictionary<string, (DateTime Expires, Task Task)> _cache = new();

        /// <summary>
        /// Returns the cached task's result when an entry for the key exists, is unexpired and
        /// holds a Task&lt;T&gt;; otherwise it starts factory, stores it with a fresh expiry and
        /// awaits it. Example: a call at 12.0 s stores an entry expiring at 13.0 s, so a second
        /// call at 12.4 s awaits the same task, while one at 13.2 s starts a new query.
        /// </summary>
        private static async Task<T> Dedupe<T>(string key, Func<Task<T>> factory)
        {
            var now = DateTime.UtcNow;
            // The type check covers a key reused with a different result type; on a mismatch, a
            // new task replaces the entry.
            if (_cache.TryGetValue(key, out var entry) && entry.Expires > now && entry.Task is Task<T> t) return await t;
            var task = factory();
            // The entry is written before awaiting, so callers arriving while the query runs find
            // and join the running task.
            _cache[key] = (now.Add(CacheTtl), task);
            // A failed task is removed so the next call retries instead of getting the cached
            // failure for the rest of the window. Successful entries stay in the dictionary until
            // they are overwritten or invalidated.
            try { return await task; } catch { _cache.TryRemove(key, out _); throw; }
        }

        /// <summary>
        /// Removes entries whose keys begin with "msg:" or "unread:". Keys built by GetUnreadCounts
        /// begin with "unreadN:", match neither prefix, and are left to expire after one second.
        /// Enumerating Keys works on a snapshot, so removing during the loop is allowed.
        /// </summary>
        public static void InvalidateMessageCache()
        {
            foreach (var key in _cache.Keys)
                if (key.StartsWith("msg:") || key.StartsWith("unread:"))
                    _cache.TryRemove(key, out _);
        }
        private IMessageRepository messagesRepo;

        public MessageController(IMessageRepository messagesRepo)
        {
            this.messagesRepo = messagesRepo;
        }

        public async Task SaveMessagesToSQLiteAsync(List<Message> messages)
        {
            await messagesRepo.SaveMessagesToSQLiteAsync(messages);
            // Invalidation runs only after the save completes; if the save throws, the cache is
            // left as it was.
            InvalidateMessageCache();
        }

        /// <summary>
        /// All callers share the single key "msg:all", so within one second every request gets the
        /// same list instance, and a caller that modifies it changes what the others see.
        /// </summary>
        public Task<List<MessageDto>> GetMessages()
            => Dedupe("msg:all", () => messagesRepo.GetMessages());

        /// <summary>
        /// The key combines chatId and currentUser, so counts are coalesced per chat and per user;
        /// for chat "c1" and user "u1" the key is "unread:c1:u1".
        /// </summary>
        public Task<UnreadMessagesDto> GetUnreadCount(string chatId, string currentUser)
            => Dedupe($"unread:{chatId}:{currentUser}", () => messagesRepo.GetUnreadCount(chatId, currentUser));

        /// <summary>
        /// Uses the "unreadN:" prefix so its int results never collide with the DTO results cached
        /// under "unread:" for the same chat and user.
        /// </summary>
        public Task<int> GetUnreadCounts(string chatId, string currentUser)
            => Dedupe($"unreadN:{chatId}:{currentUser}", () => messagesRepo.GetUnreadCounts(chatId, currentUser));

        /// <summary>
        /// Not deduplicated; every call reaches the repository.
        /// </summary>
        public async Task<Dictionary<string, int>> GetAllUnreadCountsAsync(string currentUser)
        {
            return await messagesRepo.GetAllUnreadCountsAsync(currentUser);
        }

        public async Task<int> GetMessageCount(string chatId)
        {
            return await messagesRepo.GetMessageCount(chatId);
        }

        /// <summary>
        /// Marking messages as read does not touch the cache, so GetUnreadCount may return a
        /// pre-mark result for up to one second.
        /// </summary>
        public async Task<int> MarkMessagesAsReadAsync(string chatId , string currentUser)
        {
           return await messagesRepo.MarkMessagesAsReadAsync(chatId , currentUser);
        }

        public async Task<object> HandleSeenFromAppAsync(string conversationId, string created)
        {
            return await messagesRepo.HandleSeenFromAppAsync(conversationId, created);
        }

        public async Task<IEnumerable<MessageDto>> GetMessagesByConversationIdAsync(string conversationId)
        {
            return await messagesRepo.GetMessagesByConversationIdAsync(conversationId);
        }

        /// <summary>
        /// Page size is fixed at 20 here, and the caller's offset is forwarded unchanged to the
        /// three-argument repository overload.
        /// </summary>
        public async Task<IEnumerable<MessageDto>> getMessagesByConversationIdPaginated(string conversationId, int offset)
        {
            const int limit = 20;
            return await messagesRepo.GetMessagesByConversationIdAsync(conversationId, limit, offset);
        }

        public async Task<MessageDto> GetLastMessageByConversationIdAsync(string chatId)
        {
            return await messagesRepo.GetLastMessageByConversationIdAsync(chatId);
        }

        public async Task DeleteParticipantMessagesFromGroupAsync(string user, string chatId)
        {
            await messagesRepo.DeleteParticipantMessagesFromGroupAsync(user, chatId);
        }

        public async Task UpdateMessagesByConversationIdAsync(string conversationId, Message newMessage)
        {
            await messagesRepo.UpdateMessagesByConversationIdAsync(conversationId, newMessage);
        }

        public async Task<Message> UpdateMessageReactionsByIdAsync(string createdId, string type, string messageReactions)
        {
            return await messagesRepo.UpdateMessageReactionsByIdAsync(createdId, type, messageReactions);
        }

        public async Task<MessageDto> UpdateExistingMessageByIdAsync(string createdId, MessageUpdateModel newMsg, string conversationId)
        {
            return await messagesRepo.UpdateExistingMessageByIdAsync(createdId, newMsg, conversationId);
        }

        public async Task DeleteMessagesByConversationIdsAsync(string conversationId)
        {
            await messagesRepo.DeleteMessagesByConversationIdsAsync(conversationId);
        }

        public async Task<IEnumerable<MessageDto>> UpdateDeliveredMessageStatusAndReturnAsync(string chatId, long created)
        {
            return await messagesRepo.UpdateDeliveredMessageStatusAndReturnAsync(chatId, created);
        }

        public async Task<int> UpdateMessageByIdAsync(Message msg)
        {
            return await messagesRepo.UpdateMessageByIdAsync(msg);
        }

        public async Task<MessageDto> UpdateMessageDeliveryTimeByIdAsync(string id, string deliveryTime, string conversationId)
        {
            return await messagesRepo.UpdateMessageDeliveryTimeByIdAsync(id, deliveryTime, conversationId);
        }

        public async Task HandleBubbleMessageExpireAsync(string id, string convoId)
        {
            await messagesRepo.HandleBubbleMessageExpireAsync(id, convoId);
        }

        public async Task<List<BubbleSweepItemDto>> GetBubbleMessagesForSweepAsync()
        {
            return await messagesRepo.GetBubbleMessagesForSweepAsync();
        }

        /// <summary>
        /// deletedBy defaults to null and is passed through as given.
        /// </summary>
        public async Task<bool> DeleteMessageByIdAsync(string id, string deletedBy = null)
            => await messagesRepo.DeleteMessageByIdAsync(id, deletedBy);

        /// <summary>
        /// Unlike most methods here, this returns the repository's task directly instead of
        /// awaiting it.
        /// </summary>
        public Task<int> DeleteMessagesByTypesAsync(string conversationId, IReadOnlyCollection<string> types)
            => messagesRepo.DeleteMessagesByTypesAsync(conversationId, types);

        public async Task<int> UpdateFullMessageAsync(Message message)
        {
            return await messagesRepo.UpdateFullMessageAsync(message);
        }

        public async Task<int> UpdateSentMessageStatusAsync(string id)
        {
            return await messagesRepo.UpdateSentMessageStatusAsync(id);
        }

        public async Task<int> HideCallLogsInMessagesAsync(string conversationId, string type)
        {
            return await messagesRepo.HideCallLogsInMessagesAsync(conversationId, type);
        }

        public async Task<object> HideCallBannerSingleMessageAsync(string created)
        {
            return await messagesRepo.HideCallBannerSingleMessageAsync(created);
        }

        public async Task<MessageDto> RemoveMessageByIdAsync(string id)
        {
            return await messagesRepo.RemoveMessageByIdAsync(id);
        }

        public async Task<MessageDto> MarkMessageAsErasedAsync(string id)
        {
            return await messagesRepo.MarkMessageAsErasedAsync(id);
        }

        public async Task<int> RemoveGroupMessageFromHereByIdAsync(string id)
        {
            return await messagesRepo.RemoveGroupMessageFromHereByIdAsync(id);
        }

        /// <summary>
        /// This overload takes an id and new content and forwards to UpdateMessageByIdsAsync. The
        /// Message overload above forwards to UpdateMessageByIdAsync instead.
        /// </summary>
        public async Task<int> UpdateMessageByIdAsync(string id, string content)
        {
            return await messagesRepo.UpdateMessageByIdsAsync(id , content);
        }

        public async Task<MessageDto> GetMessageByIdAsync(string id)
        {
            return await messagesRepo.GetMessageByIdAsync(id);
        }

        /// <summary>
        /// The progress callback, cancellation token and target folder are optional and forwarded
        /// untouched, including a null onProgress and a default ct.
        /// </summary>
        public Task<string> SaveMediaToDownloadsAsync(long messageId, string created, string type, string fileName, Action<int, string, long, long>? onProgress = null, CancellationToken ct = default, string? targetFolder = null)
            => messagesRepo.SaveMediaToDownloadsAsync(messageId, created, type, fileName, onProgress, ct, targetFolder);

        public Task<bool> SaveDownloadedVideoAsync(string msgCreated, byte[] video, string mime, string remoteUrl)
            => messagesRepo.SaveDownloadedVideoAsync(msgCreated, video, mime, remoteUrl);

        public async Task<string> GetBlobFromMessageStoreAsync(long messageId)
        {
            return await messagesRepo.GetBlobFromMessageStoreAsync(messageId);
        }

        public async Task<string> FetchBlobInternal(long messageId)
        {
            return await messagesRepo.FetchBlobInternal(messageId);
        }

        public async Task<bool> StartBubbleMessageTimerAsync(string id, string convoId, string created)
        {
            return await messagesRepo.StartBubbleMessageTimerAsync(id, convoId, created);
        }

        public async Task DeleteMessagesByConversationAndUserAsync(string conversationId, string userId)
        {
            await messagesRepo.DeleteMessagesByConversationAndUserAsync(conversationId, userId);
        }

        public async Task<int> GetMessageCountAsync(string conversationId, string otherUserId)
        {
            return await messagesRepo.GetMessageCountAsync(conversationId, otherUserId);

        }

        public async Task<int> GetMessageCountsAsync(string conversationId, string currentUser)
        {
            return await messagesRepo.GetMessageCountsAsync(conversationId,currentUser);
        }

        public async Task SaveVideosAsync(IEnumerable<Video> videos)
        {
            await messagesRepo.SaveVideosAsync(videos);
        }

        /// <summary>
        /// Forwards to the repository's SaveFileToFolderAsync with the arguments in the same order;
        /// the returned string comes from the repository as is.
        /// </summary>
        public async Task<string> SaveImageToFolderAsync(string base64Image, string fileName, string type)
        {
            return await messagesRepo.SaveFileToFolderAsync(base64Image, fileName, type);
        }

        public async Task<VideoDto?> GetVideoByMsgCreatedAsync(string msgCreated)
        {
            return await messagesRepo.GetVideoByMsgCreatedAsync(msgCreated);
        }

        public async Task<string?> GetImageRenderBlobAsync(string messageId)
        {
            return await messagesRepo.GetImageRenderBlobAsync(messageId);
        }

        public Task<(bool ok, string? playbackPath)> ConvertVideoForPlaybackAsync(string msgCreated)
            => messagesRepo.ConvertVideoForPlaybackAsync(msgCreated);

        public Task<(bool ok, string? thumbPath, string? previewPath)> RegenerateVideoThumbnailAsync(string msgCreated)
            => messagesRepo.RegenerateVideoThumbnailAsync(msgCreated);

        public async Task<bool> UpdateVideoAsync(string msgCreated, Video updatedData)
        {            
            return await messagesRepo.UpdateVideoAsync(msgCreated, updatedData);
        }

        public Task<int> ResetMessageForResendAsync(string chatId, string created)
            => messagesRepo.ResetMessageForResendAsync(chatId, created);

        public Task<string> UpdateGroupMessageDeliveryReportAsync(string created, string report)
            => messagesRepo.UpdateGroupMessageDeliveryReportAsync(created, report);

        public Task<bool> MarkViewOnceOpenedAsync(string created, bool byFriend, string[] deletePaths)
            => messagesRepo.MarkViewOnceOpenedAsync(created, byFriend, deletePaths);

        public async Task<string> UpdateMessageNotDeliveredStatus(string chatId, string created)
        {
            return await messagesRepo.UpdateMessageNotDeliveredStatus(chatId, created);
        }
    }
}
