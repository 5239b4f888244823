/*
 * Manages message and video rows and the media files on disk that they point to. Each public
 * method opens its own context from _factory and disposes it on return, and most of them swallow
 * exceptions and return null, 0 or false. Most row deletes first gather the rows' media paths,
 * then delete, then pass the paths to PurgeUnreferencedMediaAsync, which removes a file only when
 * no message or video row still names it. Bubble and view-once methods change flags on a message
 * found by Created. The video methods upsert Video rows and find playable bytes in a local file, a
 * data URL or a native cache.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using BrameNex.Data;
using Microsoft.EntityFrameworkCore;
using BrameNex.Helper;
using BrameNex.Helper.DTO;
using BrameNex.IRepository;
using BrameNex.Model;

namespace BrameNex.Repository
{
    public partial class MessageRepository : IMessageRepository
    {
        // ── helpers ───────────────────────────────────────────────────────

        private static Task<List<string>> CollectMediaPathsAsync(IQueryable<Model.Message> rows)
            => rows.Select(m => (m.ImageBlob ?? "") + "|" + (m.ThumbnailBlob ?? "") + "|" +
                                (m.AudioBlob ?? "") + "|" + (m.DocBlob ?? "") + "|" +
                                (m.VideoFilePath ?? "") + "|" + (m.VoiceFilePath ?? ""))
                   .AsNoTracking().ToListAsync()
                   .ContinueWith(t =>
                   {
                       // Each row arrives as one pipe-joined string of its six media fields, so
                       // the query needs only a single scalar projection. Here it is split back,
                       // and every row contributes six entries, with an empty string for each null
                       // field. If the query failed, t.Result rethrows its exception, wrapped,
                       // into the callers' try blocks.
                       var list = new List<string>();
                       foreach (var combo in t.Result)
                           foreach (var p in combo.Split('|'))
                               list.Add(p);
                       return list;
                   });

        /// <summary>
        /// Must run after the owning rows are deleted and saved, because until then the row being
        /// removed still counts as a reference and its files are kept.
        /// </summary>
        private static async Task PurgeUnreferencedMediaAsync(AppDbContext ctx, List<string> candidatePaths)
        {
            if (candidatePaths == null || candidatePaths.Count == 0) return;
            // Paths that differ only by case are checked once, so a file shared by several deleted
            // rows is handled a single time.
            var distinct = candidatePaths.Distinct(StringComparer.OrdinalIgnoreCase);
            int gone = 0, kept = 0;

            foreach (var path in distinct)
            {
                // A failure on one path is logged and the loop moves on, so one bad path does not
                // stop the rest.
                try
                {
                    // A path is still in use if any message media field or any Video row's
                    // VideoFilePath equals it. The Video query runs only when no message matched.
                    bool stillUsed = await ctx.Messages.AsNoTracking().AnyAsync(m =>
                            m.ImageBlob == path || m.ThumbnailBlob == path ||
                            m.AudioBlob == path || m.DocBlob == path ||
                            m.VideoFilePath == path || m.VoiceFilePath == path)
                        || await ctx.Videos.AsNoTracking().AnyAsync(v => v.VideoFilePath == path);
                    if (stillUsed) { kept++; continue; }
                    // Deletion goes through MediaBlobStore. A false result is counted neither as
                    // gone nor as kept.
                    if (MediaBlobStore.TryDeleteMediaFile(path)) gone++;
                }
                catch (Exception exM)
                {
                    MediaDiagLogger.Write("DELETE", $"purge me masla path={path} — " + exM.GetType().Name + ": " + exM.Message);
                }
            }
            // The summary is written only when at least one path was deleted or found still
            // referenced.
            if (gone > 0 || kept > 0)
                MediaDiagLogger.Write("DELETE", $"purge mukammal — mitayi={gone} | abhi bhi referenced={kept}");
        }

        /// <summary>
        /// Finds a message by its Created value, removes it and returns the DTO built before
        /// removal. Returns null when nothing matches, when the save writes nothing, or on any
        /// exception.
        /// </summary>
        public async Task<MessageDto?> RemoveMessageByIdAsync(string id)
        {
            await using var _context = await _factory.CreateContextAsync();
            try
            {
                var messageToRemove = await _context.Messages.FirstOrDefaultAsync(m => m.Created == id);
                if (messageToRemove != null)
                {
                    // The DTO and the media list are taken from the tracked entity before Remove,
                    // since purge needs those fields after the row is gone.
                    var messageDto = MapToDto(messageToRemove);
                    var media = new List<string>();
                    AddIfMediaPath(media, messageToRemove.ImageBlob); AddIfMediaPath(media, messageToRemove.ThumbnailBlob);
                    AddIfMediaPath(media, messageToRemove.AudioBlob); AddIfMediaPath(media, messageToRemove.DocBlob);
                    AddIfMediaPath(media, messageToRemove.VideoFilePath); AddIfMediaPath(media, messageToRemove.VoiceFilePath);
                    _context.Messages.Remove(messageToRemove);
                    var result = await _context.SaveChangesAsync();
                    if (result > 0)
                    {
                        // Purge runs only after the save reports rows, so the deleted message no
                        // longer protects its own files.
                        await PurgeUnreferencedMediaAsync(_context, media);
                        return messageDto;
                    }
                    return null;
                }
                return null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Deletes by Created with a set-based delete and returns the row count, or 0 on error.
        /// </summary>
        public async Task<int> RemoveGroupMessageFromHereByIdAsync(string id)
        {
            await using var _context = await _factory.CreateContextAsync();
            try
            {
                // ExecuteDeleteAsync runs directly in the database and gives back only a count, so
                // the paths must be read first with the same filter.
                var media = await CollectMediaPathsAsync(_context.Messages.Where(m => m.Created == id));
                var rows = await _context.Messages.Where(m => m.Created == id).ExecuteDeleteAsync();
                if (rows > 0) await PurgeUnreferencedMediaAsync(_context, media);
                return rows;
            }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// Returns the mapped message after setting HideCallBannerMessage, or an anonymous { status
        /// = false } object when the message is missing or on error, so callers receive two
        /// different shapes.
        /// </summary>
        public async Task<object?> HideCallBannerSingleMessageAsync(string created)
        {
            await using var _context = await _factory.CreateContextAsync();
            try
            {
                var message = await _context.Messages.FirstOrDefaultAsync(m => m.Created == created);
                if (message != null)
                {
                    message.HideCallBannerMessage = true;
                    await _context.SaveChangesAsync();
                    return MapToDto(message);
                }
                return new { status = false };
            }
            catch (Exception) { return new { status = false }; }
        }

        /// <summary>
        /// The row stays and only IsErased is set. Returns the updated DTO, or null when not found
        /// or on error.
        /// </summary>
        public async Task<MessageDto?> MarkMessageAsErasedAsync(string id)
        {
            await using var _context = await _factory.CreateContextAsync();
            try
            {
                var message = await _context.Messages.FirstOrDefaultAsync(m => m.Created == id);
                if (message != null)
                {
                    message.IsErased = true;
                    await _context.SaveChangesAsync();
                    return MapToDto(message);
                }
                return null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Bulk update of every message in the conversation with the given Type; returns the
        /// affected count. There is no try block here, so database errors reach the caller.
        /// </summary>
        public async Task<int> HideCallLogsInMessagesAsync(string conversationId, string type)
        {
            await using var _context = await _factory.CreateContextAsync();
            return await _context.Messages
                .Where(m => m.ConversationId == conversationId && m.Type == type)
                .ExecuteUpdateAsync(s => s.SetProperty(m => m.IsVisibleInCallLogs, false));
        }

        public async Task<int> UpdateMessageByIdsAsync(string id, string content)
        {
            await using var _context = await _factory.CreateContextAsync();
            try
            {
                var message = await _context.Messages.FirstOrDefaultAsync(m => m.Created == id);
                if (message != null)
                {
                    // Content falls back to an empty string for null, but the caption fields below
                    // take content as passed, so a null content sets the caption to null.
                    message.Content = content ?? "";
                    message.Edited  = true;
                    // Edit ke saath image/video/document ka caption
                    // (ImgCaption/VideoCaption/DocumentCaption) bhi update karo.
                    switch (message.Type)
                    {
                        // Types other than these three leave all caption fields unchanged.
                        case "image":    message.ImgCaption = content;      break;
                        case "video":    message.VideoCaption = content;    break;
                        case "document": message.DocumentCaption = content; break;
                    }
                    // Returns the number of saved entries. 0 means not found or a failure, and a
                    // failure is logged with the id.
                    return await _context.SaveChangesAsync();
                }
                return 0;
            }
            catch (Exception ex)
            {
                AppDebugLogger.Write("ERROR", "MsgSave", $"UpdateMessageByIdsAsync NAKAAM → created='{id}' {ex.GetType().Name}: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Loads every bubble message, untracked, as flat DTOs for a sweep. isBubbleMsgSeen becomes
        /// 1 only for true, so both false and null map to 0.
        /// </summary>
        public async Task<List<BubbleSweepItemDto>> GetBubbleMessagesForSweepAsync()
        {
            await using var _context = await _factory.CreateContextAsync();
            return await _context.Messages
                .AsNoTracking()
                .Where(m => m.MessageType == "bubble")
                .Select(m => new BubbleSweepItemDto
                {
                    created               = m.Created,
                    conversationId        = m.ConversationId,
                    user                  = m.User,
                    duration              = m.Duration,
                    bubbleMessageAddedTime = m.BubbleMessageAddedTime,
                    isBubbleMsgSeen       = m.IsBubbleMsgSeen == true ? 1 : 0,
                    type                  = m.Type,
                    metaData              = m.MetaData
                })
                .ToListAsync();
        }

        /// <summary>
        /// Marks the matched message closed and sets BubbleMessageTtl to -5. When no row matches,
        /// SaveChangesAsync runs with nothing to write, and errors are not caught.
        /// </summary>
        public async Task HandleBubbleMessageExpireAsync(string id, string convoId)
        {
            await using var _context = await _factory.CreateContextAsync();
            var message = await _context.Messages.FirstOrDefaultAsync(m => m.Created == id);
            if (message != null)
            {
                message.IsMediaClosed    = true;
                message.BubbleMessageTtl = -5;
            }
            await _context.SaveChangesAsync();
        }

        /// <summary>View-once message khulne par uski state update karo.
        /// byFriend=true → receiver ne khola; byFriend=false → sender ne khola.
        /// deletePaths: apni media cache ki files disk se mitao.</summary>
        public async Task<bool> MarkViewOnceOpenedAsync(string created, bool byFriend, string[]? deletePaths)
        {
            await using var _context = await _factory.CreateContextAsync();
            var message = await _context.Messages.FirstOrDefaultAsync(m => m.Created == created);
            // Returns false only when no message has this Created value. Every other path returns
            // true, including the early idempotent return.
            if (message == null) return false;

            // Requested cache files are deleted before the idempotency check, so repeated calls
            // still remove them. Only paths starting with /media/ are passed on, and each delete
            // failure is ignored.
            if (deletePaths != null)
                foreach (var p in deletePaths)
                    if (!string.IsNullOrEmpty(p) && IsOwnMediaPath(p))
                        try { TryDeleteMediaFile(p); } catch { }

            if (message.IsResponseRcved == true) return true;   // idempotent

            if (byFriend)
            {
                // In the receiver branch, RecDuration takes a copy of the message's Duration at
                // the moment the friend opens it.
                message.IsMediaOpenFriend = true;
                message.RecDuration       = message.Duration;
                message.PlayStatus        = true;
            }
            else
            {
                message.IsMediaOpen    = false;       // kabhi mat khola → sweep khol sakti
                message.SenderTimer    = false;       // abhi shuru nahi hua
                message.IsMediaClosed  = false;
                // The sender branch resets the open, timer and closed flags and sets the TTL to 0,
                // which puts the message back in its unopened state.
                message.BubbleMessageTtl = 0;
            }
            await _context.SaveChangesAsync();
            return true;
        }

        /// <summary>File ko sirf apni media cache (AppData\media\) ke andar se delete karo —
        /// full path check path-traversal rokta hai, taake kabhi bhi system file na udh jaye.</summary>
        private static bool IsOwnMediaPath(string path)
            => !string.IsNullOrEmpty(path) && path.StartsWith("/media/", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Resolves the path under AppData and deletes it only if the result lies inside
        /// AppData/media. For example, /media/a.jpg becomes AppData/media/a.jpg and passes, while
        /// /media/../x.db resolves to AppData/x.db and is refused. Returns false when refused,
        /// missing or failing.
        /// </summary>
        private static bool TryDeleteMediaFile(string relativePath)
        {
            try
            {
                var mediaRoot = System.IO.Path.GetFullPath(System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "media"));
                var full = System.IO.Path.GetFullPath(System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    relativePath.TrimStart('/')));
                // The separator is appended so that a sibling folder such as media2 does not pass
                // the prefix test.
                if (!full.StartsWith(mediaRoot + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    return false;
                if (!System.IO.File.Exists(full)) return false;
                System.IO.File.Delete(full);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Finds the message by created, clears every open, timer, closed and response flag, sets
        /// the TTL to 0 and sets BubbleMessageAddedTime to "3". Returns false if the message is not
        /// found.
        /// </summary>
        public async Task<bool> StartBubbleMessageTimerAsync(string id, string convoId, string created)
        {
            await using var _context = await _factory.CreateContextAsync();
            var message = await _context.Messages.FirstOrDefaultAsync(m => m.Created == created);
            if (message == null) return false;
            message.IsMediaOpen            = false;
            message.IsMediaOpenFriend      = false;
            message.SenderTimer            = false;
            message.IsMediaClosed          = false;
            message.IsResponseRcved        = false;
            message.BubbleMessageTtl       = 0;
            message.BubbleMessageAddedTime = "3";
            await _context.SaveChangesAsync();
            return true;
        }

        // ── Delete methods ─────────────────────────────────────────────────

        public async Task DeleteMessagesByConversationIdAsync(string chatId)
        {
            // Removes all messages of the chat and then purges those of their media files that
            // nothing else references. Errors are swallowed.
            await using var _context = await _factory.CreateContextAsync();
            try
            {
                var media = await CollectMediaPathsAsync(_context.Messages.Where(m => m.ConversationId == chatId));
                var rows = await _context.Messages.Where(m => m.ConversationId == chatId).ExecuteDeleteAsync();
                if (rows > 0) await PurgeUnreferencedMediaAsync(_context, media);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Same steps as DeleteMessagesByConversationIdAsync, filtered on conversationId.
        /// </summary>
        public async Task DeleteMessagesByConversationIdsAsync(string conversationId)
        {
            await using var _context = await _factory.CreateContextAsync();
            try
            {
                var media = await CollectMediaPathsAsync(_context.Messages.Where(m => m.ConversationId == conversationId));
                var rows = await _context.Messages.Where(m => m.ConversationId == conversationId).ExecuteDeleteAsync();
                if (rows > 0) await PurgeUnreferencedMediaAsync(_context, media);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Narrows the delete to one user's messages in the conversation.
        /// DeleteParticipantMessagesFromGroupAsync calls it after removing the conversation row.
        /// </summary>
        public async Task DeleteMessagesByConversationAndUserAsync(string conversationId, string userId)
        {
            await using var _context = await _factory.CreateContextAsync();
            try
            {
                var media = await CollectMediaPathsAsync(
                    _context.Messages.Where(m => m.ConversationId == conversationId && m.User == userId));
                var rows = await _context.Messages
                    .Where(m => m.ConversationId == conversationId && m.User == userId)
                    .ExecuteDeleteAsync();
                if (rows > 0) await PurgeUnreferencedMediaAsync(_context, media);
            }
            catch (Exception) { }
        }

        // Conversation se sirf diye gaye MESSAGE TYPES hatao — baqi saare
        // chat ke messages qaim rehte hain.
        public async Task<int> DeleteMessagesByTypesAsync(string conversationId, IReadOnlyCollection<string> types)
        {
            // A null or empty conversation id or type list returns 0 without opening a context.
            if (string.IsNullOrEmpty(conversationId) || types == null || types.Count == 0)
                return 0;
            await using var _context = await _factory.CreateContextAsync();
            try
            {
                // Empty entries are dropped and duplicates removed. For example,
                // ["image","","image"] becomes ["image"], which the set delete turns into a
                // membership test.
                var wantedTypes = types.Where(t => !string.IsNullOrEmpty(t)).Distinct().ToList();
                if (wantedTypes.Count == 0) return 0;
                // Only rows are removed here; no media purge step runs.
                return await _context.Messages
                    .Where(m => m.ConversationId == conversationId && wantedTypes.Contains(m.Type))
                    .ExecuteDeleteAsync();
            }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// Tracked delete by Created; returns true when the save wrote at least one change. There
        /// is no try block, so errors propagate to the caller.
        /// </summary>
        public async Task<bool> DeleteMessageByIdAsync(string id, string? deletedBy = null)
        {
            await using var _context = await _factory.CreateContextAsync();
            var message = await _context.Messages.FirstOrDefaultAsync(m => m.Created == id);
            if (message != null)
            {
                _context.Messages.Remove(message);
                return await _context.SaveChangesAsync() > 0;
            }
            return false;
        }

        /// <summary>
        /// The conversation row is removed only if it matches chatId and contains the user. The
        /// message delete runs either way, but is skipped if the save throws, since both share one
        /// try.
        /// </summary>
        public async Task DeleteParticipantMessagesFromGroupAsync(string user, string chatId)
        {
            await using var _context = await _factory.CreateContextAsync();
            try
            {
                var conversation = await _context.Conversations
                    .FirstOrDefaultAsync(c => c.ChatId == chatId && c.Users.Contains(user));
                if (conversation != null)
                    _context.Conversations.Remove(conversation);
                await _context.SaveChangesAsync();
                // The deletion helper opens its own context and removes only this user's messages.
                await DeleteMessagesByConversationAndUserAsync(chatId, user);
            }
            catch (Exception) { }
        }

        // ── Video save / load ──────────────────────────────────────────────

        public async Task SaveVideosAsync(IEnumerable<Model.Video> videos)
        {
            // Upserts videos keyed on MsgCreated inside one transaction. A null or empty input
            // returns after the context is created but before any transaction starts.
            await using var _context = await _factory.CreateContextAsync();

            if (videos == null || !videos.Any())
                return;

            await using var transaction = await _context.Database.BeginTransactionAsync();

            try
            {
                // The input is materialized once so that the later passes all see the same items.
                var videoList   = videos.ToList();
                var msgCreatedKeys = videoList.Select(v => v.MsgCreated).ToList();

                // Existing rows are fetched in one query and tracked, so edits to them are written
                // by the later SaveChangesAsync.
                var existingMap = await _context.Videos
                    .Where(v => msgCreatedKeys.Contains(v.MsgCreated))
                    .ToDictionaryAsync(v => v.MsgCreated);

                var toInsert = new List<Model.Video>();

                foreach (var video in videoList)
                {
                    MediaDiagLogger.Write("VIDEO-SAVE",
                        $"msgCreated={video.MsgCreated} AAYA → content={MediaDiagLogger.Short(video.Content)} | videoFilePath={MediaDiagLogger.Short(video.VideoFilePath)} | isVideoDownloaded={video.IsVideoDownloaded} | {(existingMap.ContainsKey(video.MsgCreated) ? "row pehle se thi → update" : "nayi row → insert")}");
                    // Only Content, IsVideoDownloaded and VideoFilePath are copied onto an
                    // existing row, with null strings turned into empty ones. When two inputs
                    // share a stored MsgCreated, the later one's values win.
                    if (existingMap.TryGetValue(video.MsgCreated, out var ev))
                    {
                        ev.Content         = video.Content      ?? "";
                        ev.IsVideoDownloaded = video.IsVideoDownloaded;
                        ev.VideoFilePath   = video.VideoFilePath ?? "";
                    }
                    else
                        toInsert.Add(video);
                }

                if (toInsert.Count > 0)
                    await _context.Videos.AddRangeAsync(toInsert);

                await _context.SaveChangesAsync();
                // Commit comes after the save. Any exception before it rolls back both inserts and
                // updates, and the exception is rethrown after logging.
                await transaction.CommitAsync();

                foreach (var v in videoList)
                {
                    // In the success log, an updated key shows the stored row and a new key shows
                    // the inserted object.
                    var row = existingMap.TryGetValue(v.MsgCreated, out var ev) ? ev : v;
                    MediaDiagLogger.Write("VIDEO-SAVE", $"msgCreated={row.MsgCreated} SAVE HUA ✅ → content={MediaDiagLogger.Short(row.Content)} | videoFilePath={MediaDiagLogger.Short(row.VideoFilePath)} | isVideoDownloaded={row.IsVideoDownloaded}");
                }
            }
            catch (Exception exV)
            {
                MediaDiagLogger.Write("VIDEO-SAVE", "SAVE FAIL ❌ " + exV.GetType().Name + ": " + exV.Message);
                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Returns the mapped Video row for msgCreated, or null when absent or on error, and logs
        /// either outcome.
        /// </summary>
        public async Task<VideoDto?> GetVideoByMsgCreatedAsync(string msgCreated)
        {
            await using var _context = await _factory.CreateContextAsync();

            try
            {
                var video = await _context.Videos
                    .AsNoTracking()
                    .FirstOrDefaultAsync(v => v.MsgCreated == msgCreated);
                MediaDiagLogger.Write("VIDEO-GET",
                    video == null
                        ? "msgCreated=" + msgCreated + " → row NAHI mili"
                        : $"msgCreated={msgCreated} → React ko gaya: content={MediaDiagLogger.Short(video.Content)} | videoFilePath={MediaDiagLogger.Short(video.VideoFilePath)} | isVideoDownloaded={video.IsVideoDownloaded}");
                return video != null ? MapVideoToDto(video) : null;
            }
            catch (Exception exV)
            {
                MediaDiagLogger.Write("VIDEO-GET", $"msgCreated={msgCreated} → FAIL ❌ {exV.GetType().Name}: {exV.Message}");
                return null;
            }
        }

        /// <summary>
        /// Tries sources in order: a file through LocalMediaStore, then Content parsed as a base64
        /// data URL, then the native video cache. A missing row, or Content equal to "0", returns
        /// (null, null) at once.
        /// </summary>
        public async Task<(byte[]? Data, string? Mime)> GetVideoBytesAsync(string msgCreated)
        {
            await using var _context = await _factory.CreateContextAsync();
            try
            {
                var v = await _context.Videos.AsNoTracking()
                    .FirstOrDefaultAsync(x => x.MsgCreated == msgCreated);
                if (v == null || v.Content == "0") return (null, null);
                var loc = LocalMediaStore.GetBytesIfExists(v.VideoFilePath);
                if (loc.HasValue) return loc.Value;
                var parsed = VideoDataUrlToBytes((v.Content ?? "").Trim());
                if (parsed.Data != null) return parsed;
                var storedMime = v.MimeType ?? "";
                var native = await NativeVideoCacheService.TryGetVideoAsync((v.Content ?? "").Trim(), msgCreated: msgCreated);
                // When the native cache has no bytes either, a known video type comes back with null
                // data, so callers must handle a known type without bytes.
                if (native.Data == null && storedMime.StartsWith("video/", StringComparison.OrdinalIgnoreCase))
                    return new(null, storedMime);
                // Otherwise the native cache result is returned as it is.
                return native;
            }
            catch (Exception) { return (null, null); }
        }

        /// <summary>
        /// Parses data:&lt;mime&gt;;base64,&lt;payload&gt;, and the comma must appear within the
        /// first 256 characters. For data:video/mp4;base64,AAAA the header is video/mp4;base64, the
        /// mime is video/mp4, and the four payload characters decode to 3 bytes.
        /// </summary>
        private static (byte[]? Data, string? Mime) VideoDataUrlToBytes(string s)
        {
            if (string.IsNullOrEmpty(s) || !s.StartsWith("data:", StringComparison.Ordinal))
                return (null, null);
            var commaIdx = s.IndexOf(',', 0, Math.Min(s.Length, 256));
            if (commaIdx < 0) return (null, null);
            var header = s.Substring(5, commaIdx - 5);
            if (!header.EndsWith(";base64", StringComparison.OrdinalIgnoreCase))
                return (null, null);
            var mime = header.Substring(0, header.Length - 7);
            var b64 = s.AsSpan(commaIdx + 1);                    // base64 slice
            var len = b64.Length;
            // The payload length must be a nonzero multiple of 4, so unpadded payloads or payloads
            // with whitespace are rejected. This also guarantees at least four characters for the
            // two-character padding check.
            if (len == 0 || (len % 4) != 0) return (null, null);
            int pad = (b64[len - 1] == '=' ? 1 : 0) + (b64[len - 2] == '=' ? 1 : 0);
            byte[] bytes;
            try { bytes = Convert.FromBase64String(b64.ToString()); } catch (FormatException) { return (null, null); }
            // The decoded length must match the padded formula. For example, AAA= gives 4/4*3-1 =
            // 2 bytes.
            if (bytes.Length != (len / 4) * 3 - pad)
                return (null, null);
            // A mime label that is not video/ is replaced by the type
            // NativeVideoDownloader.DetectMime finds in the bytes.
            if (!mime.StartsWith("video/", StringComparison.OrdinalIgnoreCase))
            {
                mime = NativeVideoDownloader.DetectMime(bytes);
            }
            return (bytes, mime);
        }
    }
}
