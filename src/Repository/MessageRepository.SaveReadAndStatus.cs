using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrameNex.Data;
using BrameNex.Helper;
using BrameNex.Helper.DTO;
using BrameNex.Helper.Others;
using BrameNex.IRepository;
using BrameNex.Model;

namespace BrameNex.Repository
{
    public partial class MessageRepository : IMessageRepository
    {
        /// <summary>
        /// Each member opens and disposes its own context, so nothing stays tracked between calls.
        /// </summary>
        private readonly AppDbContextFactory _factory;

        public MessageRepository(AppDbContextFactory factory)
        {
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        /// <summary>Media audit state for DescribeMediaPath: the full paths the rows still reference.</summary>
        private sealed class MediaAudit
        {
            public readonly HashSet<string> referenced = new(StringComparer.OrdinalIgnoreCase);
        }

        private static void AddIfMediaPath(List<string> paths, string? path)
        {
            if (IsOwnMediaPath(path)) paths.Add(path);
        }

        /// <summary>
        /// The bytes of a stored media value: a "/media/..." path is read and decrypted, a base64
        /// data URL decoded; null for anything else or when it can't be read.
        /// </summary>
        private static byte[]? DecryptMediaToBytes(string? value)
        {
            try { return LocalMediaStore.GetBytesIfExists(value)?.Data ?? VideoDataUrlToBytes((value ?? "").Trim()).Data; }
            catch (Exception ex)
            {
                MediaDiagLogger.Write("READ", $"media decrypt FAIL ❌ {ex.GetType().Name}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Combines two delivery reports (JSON): objects key by key, arrays entry by entry (keyed
        /// by userNumber where entries have one), the incoming value winning. When either side is
        /// empty, or they aren't JSON of the same shape, the non-empty or incoming one is kept.
        /// </summary>
        private static string MergeDeliveryReport(string? existing, string? incoming)
        {
            if (string.IsNullOrWhiteSpace(incoming)) return existing;
            if (string.IsNullOrWhiteSpace(existing)) return incoming;
            try
            {
                var old = JsonNode.Parse(existing);
                var now = JsonNode.Parse(incoming);
                if (old is JsonObject oldObj && now is JsonObject nowObj)
                {
                    foreach (var kv in nowObj) oldObj[kv.Key] = kv.Value?.DeepClone();
                    return oldObj.ToJsonString();
                }
                if (old is JsonArray oldArr && now is JsonArray nowArr)
                {
                    var merged = new Dictionary<string, JsonNode?>();
                    foreach (var n in oldArr.Concat(nowArr))
                        merged[(n as JsonObject)?["userNumber"]?.ToString() ?? n?.ToJsonString() ?? ""] = n?.DeepClone();
                    return new JsonArray(merged.Values.ToArray()).ToJsonString();
                }
            }
            catch (JsonException) { }
            return incoming;
        }

        // ── Save / merge ───────────────────────────────────────────────────

        /// <summary>
        /// Upserts the page's messages by Created: a stored row is merged with
        /// UpdateMessageProperties, a new one is inserted under a database id. Inline base64 media
        /// is moved into files first; files a merge replaced are purged once nothing points to them.
        /// </summary>
        public async Task SaveMessagesToSQLiteAsync(List<Message> messages)
        {
            if (messages == null || messages.Count == 0) return;
            foreach (var m in messages)
            {
                m.ImageBlob = await MediaBlobStore.OffloadIfInlineAsync(m.ImageBlob, "image");
                m.ThumbnailBlob = await MediaBlobStore.OffloadIfInlineAsync(m.ThumbnailBlob, "thumbnail");
                m.AudioBlob = await MediaBlobStore.OffloadIfInlineAsync(m.AudioBlob, "audio");
                m.DocBlob = await MediaBlobStore.OffloadIfInlineAsync(m.DocBlob, "document");
            }

            await using var _context = await _factory.CreateContextAsync();
            var replaced = new List<string>();
            await using (var transaction = await _context.Database.BeginTransactionAsync())
            {
                try
                {
                    var keys = messages.Select(m => m.Created).Where(c => !string.IsNullOrEmpty(c)).Distinct().ToList();
                    var rows = new Dictionary<string, Message>();
                    foreach (var row in await _context.Messages.Where(m => keys.Contains(m.Created)).ToListAsync())
                        rows[row.Created] = row;

                    foreach (var msg in messages)
                    {
                        if (!string.IsNullOrEmpty(msg.Created) && rows.TryGetValue(msg.Created, out var row))
                        {
                            AddIfMediaPath(replaced, row.ImageBlob); AddIfMediaPath(replaced, row.ThumbnailBlob);
                            AddIfMediaPath(replaced, row.AudioBlob); AddIfMediaPath(replaced, row.DocBlob);
                            BlobCache.Invalidate(row);
                            UpdateMessageProperties(row, msg);
                            BlobCache.Invalidate(row);
                        }
                        else
                        {
                            // A later copy of the same message in this batch merges into this one.
                            msg.Id = 0;
                            _context.Messages.Add(msg);
                            if (!string.IsNullOrEmpty(msg.Created)) rows[msg.Created] = msg;
                        }
                    }
                    await _context.SaveChangesAsync();
                    await transaction.CommitAsync();
                }
                catch (Exception ex)
                {
                    AppDebugLogger.Write("ERROR", "MsgSave", $"SaveMessagesToSQLiteAsync NAKAAM → {messages.Count} message(s) {ex.GetType().Name}: {ex.Message}");
                    await transaction.RollbackAsync();
                    throw;
                }
            }
            await PurgeUnreferencedMediaAsync(_context, replaced);
        }

        public Task<int> UpdateMessageByIdAsync(Message msg) => MergeByCreatedAsync(msg, null, UpdateMessagePropertiesPartial);

        public Task<int> UpdateFullMessageAsync(Message message) => MergeByCreatedAsync(message, null, UpdateMessageProperties);

        public Task UpdateMessagesByConversationIdAsync(string conversationId, Message newMessage)
            => MergeByCreatedAsync(newMessage, conversationId, UpdateMessagePropertiesPartial);

        private async Task<int> MergeByCreatedAsync(Message msg, string? conversationId, Action<Message, Message> merge)
            => msg != null && await UpdateByCreatedAsync(msg.Created, row => merge(row, msg), conversationId) != null ? 1 : 0;

        /// <summary>
        /// Loads the message by Created (within the chat when one is given), applies the change
        /// and saves it; null when no row matches.
        /// </summary>
        private async Task<Message?> UpdateByCreatedAsync(string created, Action<Message> change, string? conversationId = null)
        {
            bool anyChat = string.IsNullOrEmpty(conversationId);
            await using var _context = await _factory.CreateContextAsync();
            var row = await _context.Messages.FirstOrDefaultAsync(m => m.Created == created && (anyChat || m.ConversationId == conversationId));
            if (row == null) return null;
            BlobCache.Invalidate(row);
            change(row);
            await _context.SaveChangesAsync();
            BlobCache.Invalidate(row);
            return row;
        }

        // ── Reads ──────────────────────────────────────────────────────────

        public async Task<List<MessageDto>> GetMessages()
        {
            await using var _context = await _factory.CreateContextAsync();
            var rows = await _context.Messages.AsNoTracking().OrderBy(m => m.Id).ToListAsync();
            return rows.Select(MapToDto).ToList();
        }

        public async Task<MessageDto> GetMessageByIdAsync(string id)
        {
            await using var _context = await _factory.CreateContextAsync();
            return MapToDto(await _context.Messages.AsNoTracking().FirstOrDefaultAsync(m => m.Created == id));
        }

        public async Task<IEnumerable<MessageDto>> GetMessagesByConversationIdAsync(string conversationId)
        {
            await using var _context = await _factory.CreateContextAsync();
            var rows = await _context.Messages.AsNoTracking().Where(m => m.ConversationId == conversationId)
                .OrderBy(m => m.Created).ThenBy(m => m.Id).ToListAsync();
            return rows.Select(MapToDto).ToList();
        }

        /// <summary>
        /// Pages back from the newest message: offset 0 holds the latest `limit` messages, and
        /// each page comes in chronological order.
        /// </summary>
        public async Task<IEnumerable<MessageDto>> GetMessagesByConversationIdAsync(string conversationId, int limit, int offset)
        {
            await using var _context = await _factory.CreateContextAsync();
            var rows = await _context.Messages.AsNoTracking().Where(m => m.ConversationId == conversationId)
                .OrderByDescending(m => m.Created).ThenByDescending(m => m.Id).Skip(offset).Take(limit).ToListAsync();
            rows.Reverse();
            return rows.Select(MapToDto).ToList();
        }

        public Task<MessageDto?> GetLastMessageByConversationIdAsync(string chatId)
            => new FriendRepository(_factory).GetLastMessageByConversationIdAsync(chatId);

        public Task<int> GetMessageCount(string chatId) => CountAsync(m => m.ConversationId == chatId);

        /// <summary>Messages the other user wrote in the chat.</summary>
        public Task<int> GetMessageCountAsync(string conversationId, string otherUserId)
            => CountAsync(m => m.ConversationId == conversationId && m.User == otherUserId);

        /// <summary>Messages the current user wrote in the chat.</summary>
        public Task<int> GetMessageCountsAsync(string conversationId, string currentUser)
            => CountAsync(m => m.ConversationId == conversationId && m.User == currentUser);

        private async Task<int> CountAsync(Expression<Func<Message, bool>> where)
        {
            await using var _context = await _factory.CreateContextAsync();
            return await _context.Messages.CountAsync(where);
        }

        // ── Unread / seen ──────────────────────────────────────────────────

        /// <summary>Unread: a message from someone else not yet seen (isBubbleMsgSeen).</summary>
        private static IQueryable<Message> Unread(AppDbContext ctx, string currentUser)
            => ctx.Messages.Where(m => m.User != currentUser && m.IsBubbleMsgSeen != true);

        public async Task<UnreadMessagesDto> GetUnreadCount(string chatId, string currentUser)
        {
            await using var _context = await _factory.CreateContextAsync();
            var rows = await Unread(_context, currentUser).AsNoTracking().Where(m => m.ConversationId == chatId)
                .OrderBy(m => m.Created).ToListAsync();
            return new UnreadMessagesDto { Length = rows.Count, Messages = rows.Select(MapToDto).ToList() };
        }

        public async Task<int> GetUnreadCounts(string chatId, string currentUser)
        {
            await using var _context = await _factory.CreateContextAsync();
            return await Unread(_context, currentUser).CountAsync(m => m.ConversationId == chatId);
        }

        public async Task<Dictionary<string, int>> GetAllUnreadCountsAsync(string currentUser)
        {
            await using var _context = await _factory.CreateContextAsync();
            return await Unread(_context, currentUser).Where(m => m.ConversationId != null)
                .GroupBy(m => m.ConversationId).Select(g => new { g.Key, Count = g.Count() })
                .ToDictionaryAsync(g => g.Key, g => g.Count);
        }

        public async Task<int> MarkMessagesAsReadAsync(string chatId, string currentUser)
        {
            await using var _context = await _factory.CreateContextAsync();
            return await Unread(_context, currentUser).Where(m => m.ConversationId == chatId)
                .ExecuteUpdateAsync(s => s.SetProperty(m => m.IsBubbleMsgSeen, true));
        }

        /// <summary>
        /// The chat was seen on another device up to `created` (all of it when that is no number):
        /// every unseen message from others at or before it is marked seen.
        /// </summary>
        public async Task<object> HandleSeenFromAppAsync(string conversationId, string created)
        {
            long upTo = long.TryParse(created, out var c) ? c : long.MaxValue;
            await using var _context = await _factory.CreateContextAsync();
            var rows = (await _context.Messages
                    .Where(m => m.ConversationId == conversationId && m.IsMine != true && m.IsBubbleMsgSeen != true).ToListAsync())
                .Where(m => long.TryParse(m.Created, out var mc) && mc <= upTo).ToList();
            foreach (var m in rows) m.IsBubbleMsgSeen = true;
            await _context.SaveChangesAsync();
            return new { success = true, updated = rows.Count };
        }

        // ── Status updates ─────────────────────────────────────────────────

        /// <summary>
        /// Delivery of `created` means every earlier message of mine in the chat arrived too: all
        /// of them not yet delivered are marked sent and delivered, and returned.
        /// </summary>
        public async Task<IEnumerable<MessageDto>> UpdateDeliveredMessageStatusAndReturnAsync(string chatId, long created)
        {
            await using var _context = await _factory.CreateContextAsync();
            var rows = (await _context.Messages
                    .Where(m => m.ConversationId == chatId && m.IsMine == true && m.IsMessageDelivered != true).ToListAsync())
                .Where(m => long.TryParse(m.Created, out var mc) && mc <= created).ToList();
            foreach (var m in rows) { m.IsMsgSent = true; m.IsMessageDelivered = true; }
            await _context.SaveChangesAsync();
            return rows.Select(MapToDto).ToList();
        }

        public async Task<MessageDto> UpdateMessageDeliveryTimeByIdAsync(string id, string deliveryTime, string conversationId)
            => MapToDto(await UpdateByCreatedAsync(id, m =>
            {
                if (long.TryParse(deliveryTime, out var t)) m.DeliveredTime = t;
                m.IsMessageDelivered = true;
            }, conversationId));

        public async Task<int> UpdateSentMessageStatusAsync(string id)
            => await UpdateByCreatedAsync(id, m => m.IsMsgSent = true) != null ? 1 : 0;

        public async Task<string> UpdateMessageNotDeliveredStatus(string chatId, string created)
            => await UpdateByCreatedAsync(created, m =>
            {
                m.IsMsgSent = false;
                m.IsMessageDelivered = false;
                m.IsMediaDeliveryFailed = true;
            }, chatId) != null ? "true" : "false";

        /// <summary>Clears the sent, delivered and failure flags so the page can send it again.</summary>
        public async Task<int> ResetMessageForResendAsync(string chatId, string created)
            => await UpdateByCreatedAsync(created, m =>
            {
                m.IsMsgSent = false;
                m.IsMessageDelivered = false;
                m.IsMediaDeliveryFailed = false;
                m.IsMediaUploadingFailed = false;
            }, chatId) != null ? 1 : 0;

        /// <summary>Returns the merged report, or null when no message has this Created.</summary>
        public async Task<string> UpdateGroupMessageDeliveryReportAsync(string created, string report)
            => (await UpdateByCreatedAsync(created, m => m.MessageDeliveryReport = MergeDeliveryReport(m.MessageDeliveryReport, report)))
                ?.MessageDeliveryReport;

        /// <summary>The reactions JSON replaces the stored one, whatever the message type.</summary>
        public Task<Message> UpdateMessageReactionsByIdAsync(string createdId, string type, string messageReactions)
            => UpdateByCreatedAsync(createdId, m => m.Reactions = messageReactions);

        /// <summary>An edit of content and caption, done by UpdateMessageByIdsAsync; returns the row as it now is.</summary>
        public async Task<MessageDto> UpdateExistingMessageByIdAsync(string createdId, MessageUpdateModel newMsg, string conversationId)
        {
            await UpdateMessageByIdsAsync(createdId, newMsg.content);
            return await GetMessageByIdAsync(createdId);
        }

        // ── Media ──────────────────────────────────────────────────────────

        public Task<string> SaveFileToFolderAsync(string base64File, string fileName, string type)
            => SaveMediaFileAsync(base64File, type, fileName);

        /// <summary>Cached read of a message's blob as a data URL; a miss is not kept.</summary>
        public async Task<string> GetBlobFromMessageStoreAsync(long messageId)
        {
            var dataUrl = await BlobCache.GetOrAdd(messageId, FetchBlobInternal);
            if (dataUrl == null) BlobCache.Invalidate(messageId);
            return dataUrl;
        }

        /// <summary>The blob read itself, past BlobCache.</summary>
        public Task<string?> FetchBlobInternal(long messageId) => GetImageBlobAsync(messageId);

        /// <summary>The image to render for a message id or Created value, read fresh.</summary>
        public async Task<string?> GetImageRenderBlobAsync(string messageId)
            => long.TryParse(messageId, out var id) ? await GetImageBlobAsync(id) : null;

        /// <summary>
        /// Writes a message's media, decrypted, into targetFolder (Downloads when none is given)
        /// under a free name and returns the full path; null when there is nothing to save, on
        /// failure or cancel (a partial file is removed). onProgress gets percent, path, bytes
        /// written and total.
        /// </summary>
        public async Task<string> SaveMediaToDownloadsAsync(long messageId, string created, string type, string fileName,
            Action<int, string, long, long>? onProgress, CancellationToken ct, string? targetFolder)
        {
            string? partial = null;
            try
            {
                var bytes = string.Equals(type, "video", StringComparison.OrdinalIgnoreCase)
                    ? (await GetVideoBytesAsync(created)).Data ?? (await GetVideoMusicBytesAsync(created)).Bytes
                    : DecryptMediaToBytes(await GetBlobDataUrlAsync(messageId, type));
                if (bytes == null || bytes.Length == 0) return null;
                ct.ThrowIfCancellationRequested();

                var folder = string.IsNullOrEmpty(targetFolder) ? GetDownloadsFolder() : targetFolder;
                Directory.CreateDirectory(folder);
                var name = Path.GetFileName(fileName ?? "");
                if (string.IsNullOrWhiteSpace(name)) name = string.IsNullOrEmpty(created) ? messageId.ToString() : created;
                var path = Path.Combine(folder, name);
                for (int i = 1; File.Exists(path); i++)
                    path = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(name)} ({i}){Path.GetExtension(name)}");

                using (var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
                {
                    partial = path;
                    for (int off = 0; off < bytes.Length;)
                    {
                        int n = Math.Min(81920, bytes.Length - off);
                        await fs.WriteAsync(bytes, off, n, ct);
                        off += n;
                        onProgress?.Invoke((int)(off * 100L / bytes.Length), path, off, bytes.Length);
                    }
                }
                partial = null;
                DownloadFolderPicker.RememberSaved(path);
                AppDebugLogger.Write("INFO", "Download", $"save hua | messageId={messageId} type={type} {bytes.Length} bytes");
                return path;
            }
            catch (Exception ex)
            {
                if (partial != null) try { File.Delete(partial); } catch { }
                AppDebugLogger.Write(ex is OperationCanceledException ? "INFO" : "ERROR", "Download",
                    $"save NAKAAM | messageId={messageId} type={type} {ex.GetType().Name}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// The user's Downloads folder: the shell's registered folder when it exists, else
        /// %USERPROFILE%\Downloads.
        /// </summary>
        public static string GetDownloadsFolder()
        {
            try
            {
                var shellFolder = Microsoft.Win32.Registry.GetValue(
                    @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders",
                    "{374DE290-123F-4565-9164-39C4925E467B}", null) as string;
                if (!string.IsNullOrWhiteSpace(shellFolder) && Directory.Exists(shellFolder)) return shellFolder;
            }
            catch (Exception) { }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }
    }
}
