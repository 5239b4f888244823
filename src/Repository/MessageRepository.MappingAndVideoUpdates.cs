/*
 * Converts stored Message entities to MessageDto objects, merges an incoming Message into a stored
 * one, and manages the per-message Video rows keyed by the message's Created value.
 * UpdateMessageProperties holds the merge rules. Most nullable fields keep the stored value when
 * the incoming one is null, some values are overwritten outright, and a few states only ever move
 * from false to true. Each video method opens its own short-lived context from _factory, finds the
 * row by MsgCreated, and calls NativeVideoStream.Invalidate for that key after writing. The
 * conversion and thumbnail methods decrypt the stored video, hand the bytes to
 * VideoPlaybackConverter, and write the result back through a second context.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BrameNex.Data;
using BrameNex.Helper;
using BrameNex.Helper.Others;
using BrameNex.IRepository;
using BrameNex.Model;

namespace BrameNex.Repository
{
    public partial class MessageRepository : IMessageRepository
    {
        /// <summary>
        /// Builds the DTO by copying properties one to one into lowerCamelCase members, and returns
        /// null for null input. Some properties that UpdateMessageProperties merges are not copied
        /// into the DTO: TranslatedText, XaveMeta, DotBadge, ShowDayChangeBanner,
        /// IsShowGroupUserName, PhantomMessage and the MessageHeight, MessageWidth and MessageFont
        /// fields.
        /// </summary>
        private static global::BrameNex.Helper.DTO.MessageDto MapToDto(Message m)
        {
            if (m == null) return null;

            return new global::BrameNex.Helper.DTO.MessageDto
            {
                // Two members are derived rather than copied. isDecryptionFailed is numeric, so a
                // true entity flag becomes 1 and false becomes 0. For imageBlobId, a message with
                // both a non-empty ImageBlob and a non-empty Created reports Created. Otherwise
                // the stored ImageBlobId passes through as it is, null included.
                id = m.Id,
                conversationId = m.ConversationId,
                content = m.Content,

                bubbleMessageAddedTime = m.BubbleMessageAddedTime,
                duration = m.Duration,
                imageMetaData = m.ImageMetaData,
                created = m.Created,
                messageType = m.MessageType,

                renderTime = m.RenderTime,
                isMine = m.IsMine,
                metaData = m.MetaData,
                time = m.Time,
                @type = m.Type,
                user = m.User,

                isMediaUploaded = m.IsMediaUploaded,
                isMessageFor = m.IsMessageFor,
                isBubbleMsgSeen = m.IsBubbleMsgSeen,
                isMsgSent = m.IsMsgSent,
                lastDelivered = m.LastDelivered,
                isBubbleTimerFinished = m.IsBubbleTimerFinished,

                isMediaDownloaded = m.IsMediaDownloaded,
                isMessageDelivered = m.IsMessageDelivered,
                isMsgDeleted = m.IsMsgDeleted,
                isDeleted = m.IsDeleted,
                isRepliedMessageDeleted = m.IsRepliedMessageDeleted,
                isRepliedBubbleMessageSeen = m.IsRepliedBubbleMessageSeen,

                mediaProgress = m.MediaProgress,
                remainingDeliveredTo = m.RemainingDeliveredTo,

                mediaHash = m.MediaHash,

                isLastMessageSent = m.IsLastMessageSent,
                isLastMessageDelivered = m.IsLastMessageDelivered,
                isDecryptionFailed = m.IsDecryptionFailed != false ? 1 : 0,

                isMediaUploadingFailed = m.IsMediaUploadingFailed,
                reactions = m.Reactions,
                allowDownload = m.AllowDownload,
                edited = m.Edited,

                isMediaDownloading = m.IsMediaDownloading,
                sentTime = m.SentTime,
                deliveredTime = m.DeliveredTime,

                myOwnSyncMessage = m.MyOwnSyncMessage,

                imgPath = m.ImgPath,
                videoFilePath = m.VideoFilePath,
                voiceFilePath = m.VoiceFilePath,
                filePath = m.FilePath,
                // With a local image blob the id is the message's Created value
                imageBlobId = (m.ImageBlob != null && m.ImageBlob != "" && m.Created != null && m.Created != "") ? m.Created : m.ImageBlobId,
                imageBlobMime = m.ImageBlobMime,
                imageBlobSavedAt = m.ImageBlobSavedAt,
                imageBlob = m.ImageBlob,
                hasLocalImage = m.HasLocalImage,
                audioBlob = m.AudioBlob,
                audioBlobId = m.AudioBlobId,
                hasLocalAudio = m.HasLocalAudio,
                docBlob = m.DocBlob,
                pdfBlobId = m.PdfBlobId,
                hasLocalPdf = m.HasLocalPdf,
                fileName = m.FileName,
                isVideoDownloadingAvailable = m.IsVideoDownloadingAvailable,
                isVideoDownloaded = m.IsVideoDownloaded,

                videoCaption = m.VideoCaption,
                imgCaption = m.ImgCaption,
                documentCaption = m.DocumentCaption,
                messageDeliveryReport = m.MessageDeliveryReport,
                thumbnailBlob = m.ThumbnailBlob,
                groupId = m.GroupId,
                hideCallBannerMessage = m.HideCallBannerMessage,
                isFavorite = m.IsFavorite,
                isErased = m.IsErased,
                // View-once seen/reveal state must round-trip like delivery/seen.
                viewOnceOpened = m.ViewOnceOpened,
                viewOnceOpenedByFriend = m.ViewOnceOpenedByFriend,
            };
        }

        /// <summary>
        /// Merges an incoming copy of a message into the stored entity in place. Three rules apply.
        /// Nullable fields use updated ?? existing, so a null in the payload keeps the stored
        /// value. The block from IsMsgDeleted to IsFavorite is copied without any check, so the
        /// payload's value wins even when it is false or a default. Edited, the HasLocal flags and
        /// the two video download flags are only ever raised.
        /// </summary>
        private static void UpdateMessageProperties(Message existing, Message updated)
        {
            // View-once open state is sticky: a later payload must never reset it to false.
            var keepViewOnceOpened = existing.ViewOnceOpened || updated.ViewOnceOpened;
            // Both OR results are taken before any assignment below, so they reflect the stored
            // state on entry.
            var keepViewOnceOpenedByFriend = existing.ViewOnceOpenedByFriend || updated.ViewOnceOpenedByFriend;

            // A null ConversationId in the payload leaves the stored one in place.
            existing.ConversationId = updated.ConversationId ?? existing.ConversationId;

            // Once a message has been edited, a later payload without the edited flag
            // must not overwrite its content or captions.
            var keepEdited = existing.Edited && !updated.Edited;

            // Example: stored Edited=true and payload Edited=false give keepEdited=true, so
            // Content is left alone. Otherwise Content changes only when the payload carries a
            // non-empty string, so null or empty never clears it.
            if (!keepEdited && !string.IsNullOrEmpty(updated.Content))
                existing.Content = updated.Content;

            existing.BubbleMessageAddedTime = updated.BubbleMessageAddedTime ?? existing.BubbleMessageAddedTime;
            existing.Duration = updated.Duration ?? existing.Duration;
            existing.ImageMetaData = updated.ImageMetaData ?? existing.ImageMetaData;
            existing.Created = updated.Created ?? existing.Created;
            existing.MessageType = updated.MessageType ?? existing.MessageType;

            // RenderTime is written only while the stored value is null or 0. A stored 1500 stays
            // 1500 whatever later payloads carry, while a stored 0 takes the payload's value if
            // that value is non-null.
            if (existing.RenderTime == null || existing.RenderTime == 0)
                existing.RenderTime = updated.RenderTime ?? existing.RenderTime;
            existing.IsMine = updated.IsMine ?? existing.IsMine;
            existing.MetaData = updated.MetaData ?? existing.MetaData;
            existing.Time = updated.Time ?? existing.Time;
            existing.Type = updated.Type ?? existing.Type;
            existing.User = updated.User ?? existing.User;

            existing.IsMediaUploaded = updated.IsMediaUploaded ?? existing.IsMediaUploaded;
            existing.IsMessageFor = updated.IsMessageFor ?? existing.IsMessageFor;
            existing.IsBubbleMsgSeen = updated.IsBubbleMsgSeen ?? existing.IsBubbleMsgSeen;
            existing.IsMsgSent = updated.IsMsgSent ?? existing.IsMsgSent;
            existing.LastDelivered = updated.LastDelivered ?? existing.LastDelivered;
            existing.IsBubbleTimerFinished = updated.IsBubbleTimerFinished ?? existing.IsBubbleTimerFinished;

            existing.IsMediaDownloaded = updated.IsMediaDownloaded ?? existing.IsMediaDownloaded;
            existing.IsMessageDelivered = updated.IsMessageDelivered ?? existing.IsMessageDelivered;
            existing.RemainingDeliveredTo = updated.RemainingDeliveredTo ?? existing.RemainingDeliveredTo;

            existing.MediaHash = updated.MediaHash ?? existing.MediaHash;

            existing.IsLastMessageSent = updated.IsLastMessageSent ?? existing.IsLastMessageSent;
            existing.IsLastMessageDelivered = updated.IsLastMessageDelivered ?? existing.IsLastMessageDelivered;
            existing.ShowDayChangeBanner = updated.ShowDayChangeBanner ?? existing.ShowDayChangeBanner;
            existing.IsShowGroupUserName = updated.IsShowGroupUserName ?? existing.IsShowGroupUserName;

            existing.Reactions = updated.Reactions ?? existing.Reactions;
            existing.IsRepliedMessageEdited = updated.IsRepliedMessageEdited ?? existing.IsRepliedMessageEdited;

            existing.XaveMeta = updated.XaveMeta ?? existing.XaveMeta;
            existing.DotBadge = updated.DotBadge ?? existing.DotBadge;

            existing.SentTime = updated.SentTime ?? existing.SentTime;
            existing.DeliveredTime = updated.DeliveredTime ?? existing.DeliveredTime;

            existing.TranslatedText = updated.TranslatedText ?? existing.TranslatedText;
            existing.MyOwnSyncMessage = updated.MyOwnSyncMessage ?? existing.MyOwnSyncMessage;

            existing.ImgPath = updated.ImgPath ?? existing.ImgPath;
            existing.VideoFilePath = updated.VideoFilePath ?? existing.VideoFilePath;
            existing.VoiceFilePath = updated.VoiceFilePath ?? existing.VoiceFilePath;
            existing.FilePath = updated.FilePath ?? existing.FilePath;

            existing.ImageBlobId = updated.ImageBlobId ?? existing.ImageBlobId;
            existing.ImageBlobMime = updated.ImageBlobMime ?? existing.ImageBlobMime;
            existing.ImageBlobSavedAt = updated.ImageBlobSavedAt ?? existing.ImageBlobSavedAt;
            existing.ImageBlob = updated.ImageBlob ?? existing.ImageBlob;
            existing.AudioBlobId = updated.AudioBlobId ?? existing.AudioBlobId;
            existing.AudioBlob = updated.AudioBlob ?? existing.AudioBlob;
            existing.PdfBlobId = updated.PdfBlobId ?? existing.PdfBlobId;
            existing.DocBlob = updated.DocBlob ?? existing.DocBlob;
            existing.FileName = updated.FileName ?? existing.FileName;

            // Uses the same keepEdited guard as Content. When the guard allows it, each caption
            // still changes only if the payload's caption is non-null.
            if (!keepEdited)
            {
                existing.VideoCaption = updated.VideoCaption ?? existing.VideoCaption;
                existing.ImgCaption = updated.ImgCaption ?? existing.ImgCaption;
                existing.DocumentCaption = updated.DocumentCaption ?? existing.DocumentCaption;
            }

            // The stored and incoming delivery reports both go to MergeDeliveryReport, and its
            // result is stored instead of either input alone.
            existing.MessageDeliveryReport = MergeDeliveryReport(existing.MessageDeliveryReport, updated.MessageDeliveryReport);
            existing.ThumbnailBlob = updated.ThumbnailBlob ?? existing.ThumbnailBlob;

            existing.GroupId = updated.GroupId ?? existing.GroupId;
            // From here down, values are assigned with no null check. A payload that leaves these
            // members at their defaults resets the stored ones. For example, a stored IsFavorite
            // of true becomes false if the payload carries false.
            existing.IsMsgDeleted = updated.IsMsgDeleted;
            existing.IsDeleted = updated.IsDeleted;
            existing.IsRepliedMessageDeleted = updated.IsRepliedMessageDeleted;
            existing.IsRepliedBubbleMessageSeen = updated.IsRepliedBubbleMessageSeen;
            existing.MediaProgress = updated.MediaProgress;
            existing.IsDecryptionFailed = updated.IsDecryptionFailed;

            existing.MessageHeight = updated.MessageHeight;
            existing.MessageWidth = updated.MessageWidth;
            existing.MessageFont = updated.MessageFont;
            existing.ForceCalculateMessageHeightFlag = updated.ForceCalculateMessageHeightFlag;

            existing.IsMediaUploadingFailed = updated.IsMediaUploadingFailed;
            existing.AllowDownload = updated.AllowDownload;
            // An edit must not be undone by a payload without the edited flag;
            // only edited=true raises it.
            if (updated.Edited) existing.Edited = true;
            existing.IsMediaDeliveryFailed = updated.IsMediaDeliveryFailed;
            existing.IsMediaDownloading = updated.IsMediaDownloading;
            existing.IsMediaDecrypted = updated.IsMediaDecrypted;
            existing.IsDownloadClicked = updated.IsDownloadClicked;
            existing.IsMediaAvailable = updated.IsMediaAvailable;
            existing.IsMediaDownloadFailed = updated.IsMediaDownloadFailed;
            // Local-media availability and the video download state only move from false to true.
            // A payload carrying false leaves a stored true unchanged.
            if (updated.HasLocalImage) existing.HasLocalImage = true;
            if (updated.HasLocalAudio) existing.HasLocalAudio = true;
            if (updated.HasLocalPdf) existing.HasLocalPdf = true;
            if (updated.IsVideoDownloadingAvailable) existing.IsVideoDownloadingAvailable = true;
            if (updated.IsVideoDownloaded) existing.IsVideoDownloaded = true;

            existing.PhantomMessage = updated.PhantomMessage;
            existing.HideCallBannerMessage = updated.HideCallBannerMessage;
            existing.IsFavorite = updated.IsFavorite;

            // Runs after every other assignment, so the view-once values captured on entry are
            // applied last.
            KeepViewOnceOpened(existing, keepViewOnceOpened, keepViewOnceOpenedByFriend);
        }

        /// <summary>
        /// Stores downloaded video bytes as a data URL in the Video row matched by msgCreated, and
        /// creates the row if none exists. Returns false for an empty key or no bytes, when the
        /// encoded string would be too long, or on any exception, which is logged. Otherwise it
        /// returns whether SaveChanges reported at least one affected row.
        /// </summary>
        public async Task<bool> SaveDownloadedVideoAsync(string msgCreated, byte[] video, string mime, string remoteUrl)
        {
            if (string.IsNullOrEmpty(msgCreated) || video == null || video.Length == 0) return false;

            try
            {
                // A missing mime falls back to video/mp4 in the data URL prefix.
                var prefix = "data:" + (string.IsNullOrEmpty(mime) ? "video/mp4" : mime) + ";base64,";
                // Base64 uses 4 chars for each started 3-byte group, so 10 bytes give (10+2)/3*4 =
                // 16 chars. Doing the arithmetic in long keeps a large array from overflowing int
                // before the size check.
                long base64Len = ((long)video.Length + 2) / 3 * 4;
                // String length must fit in <2^30 chars (UTF-16)
                if (prefix.Length + base64Len > 1073741823)
                    return false;

                string content = prefix + Convert.ToBase64String(video);

                using var ctx = await _factory.CreateContextAsync();

                var row = await ctx.Videos.FirstOrDefaultAsync(v => v.MsgCreated == msgCreated);

                // A new row starts with the remote URL as its path, or with an empty string when
                // none is given.
                if (row == null)
                {
                    row = new global::BrameNex.Model.Video
                    {
                        MsgCreated = msgCreated,
                        VideoFilePath = remoteUrl ?? ""
                    };
                    ctx.Videos.Add(row);
                }

                row.Content = content;
                row.IsVideoDownloaded = true;

                // Keep remote path as fallback
                if (!string.IsNullOrEmpty(remoteUrl))
                    row.VideoFilePath = remoteUrl;

                // EF Core counts only rows whose values actually changed. Saving identical content
                // to an existing row can therefore return 0, and the method then reports false.
                // Invalidate runs whatever the count is.
                int affected = await ctx.SaveChangesAsync();
                NativeVideoStream.Invalidate(msgCreated);
                // Sizes are logged in whole KB through integer division, so 1,500 bytes logs as 1
                // KB.
                MediaDiagLogger.Write("VIDEO-NATIVE-SAVE", $"msgCreated={msgCreated} → {video.Length / 1024} KB ({mime}) SAVE HUA (rows={affected})");
                return affected > 0;
            }
            catch (Exception ex)
            {
                MediaDiagLogger.Write("VIDEO-NATIVE-SAVE", $"msgCreated={msgCreated} → FAIL ❌ {ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Overwrites Content, IsVideoDownloaded and VideoFilePath of an existing Video row. It
        /// never creates a row, and it returns false when no row matches. A null Content or path in
        /// updatedData is stored as an empty string, so unlike the message merge, a null here
        /// clears the stored value.
        /// </summary>
        public async Task<bool> UpdateVideoAsync(string msgCreated, Video updatedData)
        {
            // The context is created outside the try. If creating it fails, the exception reaches
            // the caller instead of being logged and turned into false.
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var video = await _context.Videos.FirstOrDefaultAsync(v => v.MsgCreated == msgCreated);
                const string tag = "VIDEO-UPDATE";
                // The incoming values are logged before the row check, so a lookup miss still
                // leaves a log entry.
                MediaDiagLogger.Write(tag, $"msgCreated={msgCreated} AAYA → " +
                    $"content={MediaDiagLogger.Short(updatedData.Content)} | " +
                    $"videoFilePath={MediaDiagLogger.Short(updatedData.VideoFilePath)} | " +
                    $"isVideoDownloaded={updatedData.IsVideoDownloaded}" +
                    (video == null ? " | row NAHI mili ❌ — kuch save nahi hua" : ""));
                if (video == null)
                    return false;

                video.Content = updatedData.Content ?? "";
                video.IsVideoDownloaded = updatedData.IsVideoDownloaded;
                video.VideoFilePath = updatedData.VideoFilePath ?? "";

                int affected = await _context.SaveChangesAsync();
                NativeVideoStream.Invalidate(msgCreated);
                MediaDiagLogger.Write(tag, $"msgCreated={msgCreated} SAVE HUA (rows={affected}) → " +
                    $"content={MediaDiagLogger.Short(video.Content)} | " +
                    $"videoFilePath={MediaDiagLogger.Short(video.VideoFilePath)} | " +
                    $"isVideoDownloaded={video.IsVideoDownloaded}");
                return affected > 0;
            }
            catch (Exception ex)
            {
                MediaDiagLogger.Write("VIDEO-UPDATE", $"msgCreated={msgCreated} → FAIL ❌ {ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }

        // Desktop video bubble: decrypted video bytes → desktop ffmpeg se H.264
        // MP4 me convert → wapas wahi video column me save, taaki web player
        // chala sake. Row MsgCreated se milti hai, Id se nahi. Result true =
        // converted aur save ho gaya; false + error = rehne do.
        public async Task<(bool Ok, string Error)> ConvertVideoForPlaybackAsync(string msgCreated)
        {
            // Failures come back as an error string instead of being thrown. The success path
            // returns a null error.
            if (string.IsNullOrEmpty(msgCreated))
                return (false, "msgCreated khaali");
            var tag = "msgCreated=" + msgCreated;

            byte[] source;
            // The first context reads without tracking and is disposed before conversion, so no
            // context stays open while the converter runs.
            using (var ctx = await _factory.CreateContextAsync())
            {
                var row = await ctx.Videos.AsNoTracking().FirstOrDefaultAsync(v => v.MsgCreated == msgCreated);
                if (row == null)
                    return (false, "video row nahi mili");
                // DecryptMediaToBytes is tried on Content first, and on VideoFilePath only if that
                // returns null.
                source = DecryptMediaToBytes(row.Content) ?? DecryptMediaToBytes(row.VideoFilePath);
            }
            if (source == null || source.Length == 0)
                return (false, "video ka data nahi mila");

            var res = await global::BrameNex.Helper.VideoPlaybackConverter.ConvertToPlayableMp4Async(source, tag);
            if (!res.Success)
                return (false, res.Error);

            // The write needs a fresh tracked load. The row may have been removed while conversion
            // ran, and that case is reported as an error.
            using (var ctx = await _factory.CreateContextAsync())
            {
                var row = await ctx.Videos.FirstOrDefaultAsync(v => v.MsgCreated == msgCreated);
                if (row == null)
                    return (false, "conversion ke dauran video row mit gayi");
                // The converted MP4 replaces the stored content as a video/mp4 data URL. The
                // SaveChanges count is not checked, so success is reported once the save returns.
                row.Content = "data:video/mp4;base64," + Convert.ToBase64String(res.Mp4);
                await ctx.SaveChangesAsync();
            }
            NativeVideoStream.Invalidate(msgCreated);
            MediaDiagLogger.Write("VIDEO-CONVERT", $"{tag} → H.264 ({res.Encoder}) SAVE HUA | " +
                $"{source.Length / 1024} KB → {res.Mp4.Length / 1024} KB");
            return (true, null);
        }

        // Desktop gallery: video ka local thumbnail banao — desktop ffmpeg se pehle
        // frame ka JPEG. Thumbnail MediaBlobStore me thumb_<msgCreated>.jpg save hoti
        // hai aur matching video Message rows ke ImageBlob me wahi path.
        public async Task<(bool Ok, string DataUrl, string Error)> RegenerateVideoThumbnailAsync(string msgCreated)
        {
            if (string.IsNullOrEmpty(msgCreated))
                return (false, null, "msgCreated khaali");
            var tag = "msgCreated=" + msgCreated;

            byte[] source;
            using (var ctx = await _factory.CreateContextAsync())
            {
                // Reads the video without tracking and decrypts it as the conversion method does,
                // trying Content first and then VideoFilePath.
                var row = await ctx.Videos.AsNoTracking().FirstOrDefaultAsync(v => v.MsgCreated == msgCreated);
                if (row == null)
                    return (false, null, "video row nahi mili");
                source = DecryptMediaToBytes(row.Content) ?? DecryptMediaToBytes(row.VideoFilePath);
            }
            if (source == null || source.Length == 0)
                return (false, null, "video ka data nahi mila");

            // Asks the converter for a JPEG frame of the decrypted bytes, passing the tag for
            // logging and 480 as its third argument.
            var res = await global::BrameNex.Helper.VideoPlaybackConverter.ExtractThumbnailJpegAsync(
                source, tag, 480);
            if (!res.Success)
                return (false, null, res.Error);

            var dataUrl = "data:image/jpeg;base64," + Convert.ToBase64String(res.Jpeg);
            // The file name comes from msgCreated, so regenerating for the same message targets
            // the same name. An empty returned path counts as failure, and no message row is
            // touched in that case.
            var path = await MediaBlobStore.SaveBase64ToFileAsync(dataUrl, "thumb_" + msgCreated + ".jpg", "thumbnail");
            if (string.IsNullOrEmpty(path))
                return (false, null, "thumbnail file save nahi hui");

            using (var ctx = await _factory.CreateContextAsync())
            {
                // Every video message row sharing this Created value gets the new path, so zero,
                // one or several rows may change. With zero rows the method still returns success.
                var rows = await ctx.Messages
                    .Where(m => m.Created == msgCreated && m.Type == "video")
                    .ToListAsync();
                foreach (var r in rows)
                {
                    // Rows that already point at this path are left unchanged, but
                    // BlobCache.Invalidate is still called for every row. A missing ImageBlobId is
                    // filled with the row's Id as text.
                    if (r.ImageBlob != path)
                    {
                        r.ImageBlob = path;
                        r.HasLocalImage = true;
                        if (string.IsNullOrEmpty(r.ImageBlobId))
                            r.ImageBlobId = r.Id.ToString();
                    }
                    global::BrameNex.Helper.Others.BlobCache.Invalidate(r);
                }
                await ctx.SaveChangesAsync();
                MediaDiagLogger.Write("VIDEO-THUMB", $"{tag} → ffmpeg thumbnail SAVE HUA | " +
                    $"{res.Jpeg.Length / 1024} KB | {path} | rows={rows.Count}");
            }
            // The caller receives the JPEG as a data URL, not the saved file path that was written
            // into the rows.
            return (true, dataUrl, null);
        }

    }
}
