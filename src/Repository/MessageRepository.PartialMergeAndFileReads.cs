/*
 * Merges an incoming message into the stored row field by field, maps a stored video to its DTO,
 * and turns a stored media path into a decrypted base64 data URL. UpdateMessagePropertiesPartial
 * copies strings and nullable values only when they are supplied. It lets some flags move only one
 * way and writes other fields unconditionally. It passes the delivery report through
 * MergeDeliveryReport and ends by calling KeepViewOnceOpened. ConvertFilePathToBase64 resolves and
 * reads the file under the media root and decrypts it through SecureConfigService. GetMimeType
 * then picks the MIME prefix.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using BrameNex.Controllers;
using BrameNex.IRepository;
using System.Security.Cryptography;
using BrameNex.Helper.DTO;
using System.Linq;
using BrameNex.Helper;
using BrameNex.Helper.Others;
using Message = BrameNex.Model.Message;
using Video = BrameNex.Model.Video;

namespace BrameNex.Repository
{
    public partial class MessageRepository : IMessageRepository
    {
        /// <summary>
        /// Updates the properties of an existing message with the values from an updated message.
        /// </summary>
        /// <param name="existing">The existing message to update.</param>
        /// <param name="updated">The updated message containing the new values.</param>
        private static void UpdateMessagePropertiesPartial(Message existing, Message updated)
        {
            // The view-once flags are captured as an OR of both rows before any merging, so a
            // message opened on either side stays opened; they are applied only at the end, in
            // KeepViewOnceOpened.
            var keepViewOnceOpened = existing.ViewOnceOpened || updated.ViewOnceOpened;
            var keepViewOnceOpenedByFriend = existing.ViewOnceOpenedByFriend || updated.ViewOnceOpenedByFriend;

            // For every string field in this method, null or "" in `updated` means "not supplied"
            // and the existing value stays, so this merge can change a string field but never
            // blank it.
            if (!string.IsNullOrEmpty(updated.ConversationId))
                existing.ConversationId = updated.ConversationId;

            // An edited row keeps its text and captions unless the update is itself an edit.
            var keepEdited = existing.Edited && !updated.Edited;

            // Don't overwrite existing Content with a null/empty updated Content.
            if (!keepEdited && !string.IsNullOrEmpty(updated.Content))
                existing.Content = updated.Content;
            if (!string.IsNullOrEmpty(updated.BubbleMessageAddedTime))
                existing.BubbleMessageAddedTime = updated.BubbleMessageAddedTime;
            if (!string.IsNullOrEmpty(updated.Duration))
                existing.Duration = updated.Duration;
            if (!string.IsNullOrEmpty(updated.ImageMetaData))
                existing.ImageMetaData = updated.ImageMetaData;
            if (!string.IsNullOrEmpty(updated.Created))
                existing.Created = updated.Created;
            if (!string.IsNullOrEmpty(updated.MessageType))
                existing.MessageType = updated.MessageType;
            if (!string.IsNullOrEmpty(updated.MetaData))
                existing.MetaData = updated.MetaData;
            if (!string.IsNullOrEmpty(updated.Time))
                existing.Time = updated.Time;
            if (!string.IsNullOrEmpty(updated.Type))
                existing.Type = updated.Type;
            if (!string.IsNullOrEmpty(updated.User))
                existing.User = updated.User;
            if (!string.IsNullOrEmpty(updated.IsMessageFor))
                existing.IsMessageFor = updated.IsMessageFor;
            if (!string.IsNullOrEmpty(updated.RemainingDeliveredTo))
                existing.RemainingDeliveredTo = updated.RemainingDeliveredTo;
            if (!string.IsNullOrEmpty(updated.MediaHash))
                existing.MediaHash = updated.MediaHash;
            if (!string.IsNullOrEmpty(updated.Reactions))
                existing.Reactions = updated.Reactions; 
            if (!string.IsNullOrEmpty(updated.IsRepliedMessageEdited))
                existing.IsRepliedMessageEdited = updated.IsRepliedMessageEdited;
            if (!string.IsNullOrEmpty(updated.XaveMeta))
                existing.XaveMeta = updated.XaveMeta;
            if (!string.IsNullOrEmpty(updated.TranslatedText))
                existing.TranslatedText = updated.TranslatedText;
            if (!string.IsNullOrEmpty(updated.ImgPath))
                existing.ImgPath = updated.ImgPath;
            if (!string.IsNullOrEmpty(updated.VideoFilePath))
                existing.VideoFilePath = updated.VideoFilePath;
            if (!string.IsNullOrEmpty(updated.VoiceFilePath))
                existing.VoiceFilePath = updated.VoiceFilePath;
            if (!string.IsNullOrEmpty(updated.FilePath))
                existing.FilePath = updated.FilePath;
            // Blob metadata/content — take from `updated` when present.
            if (!string.IsNullOrEmpty(updated.ImageBlobId))
                existing.ImageBlobId = updated.ImageBlobId;
            if (!string.IsNullOrEmpty(updated.ImageBlobMime))
                existing.ImageBlobMime = updated.ImageBlobMime;
            if (!string.IsNullOrEmpty(updated.ImageBlob))
                existing.ImageBlob = updated.ImageBlob;
            if (!string.IsNullOrEmpty(updated.AudioBlobId))
                existing.AudioBlobId = updated.AudioBlobId;
            if (!string.IsNullOrEmpty(updated.AudioBlob))
                existing.AudioBlob = updated.AudioBlob;
            if (!string.IsNullOrEmpty(updated.PdfBlobId))
                existing.PdfBlobId = updated.PdfBlobId;
            if (!string.IsNullOrEmpty(updated.DocBlob))
                existing.DocBlob = updated.DocBlob;
            if (!string.IsNullOrEmpty(updated.FileName))
                existing.FileName = updated.FileName;
            // Captions follow the same edit rule as Content. For example, if existing.Edited is
            // true, updated.Edited is false and updated.ImgCaption is "new", then keepEdited is
            // true and the stored caption is kept.
            if (!keepEdited && !string.IsNullOrEmpty(updated.VideoCaption))
                existing.VideoCaption = updated.VideoCaption;
            if (!keepEdited && !string.IsNullOrEmpty(updated.ImgCaption))
                existing.ImgCaption = updated.ImgCaption;
            if (!keepEdited && !string.IsNullOrEmpty(updated.DocumentCaption))
                existing.DocumentCaption = updated.DocumentCaption;
            // The merged report is assigned whether or not `updated` carries one, so whatever
            // MergeDeliveryReport returns for a null input becomes the stored value.
            existing.MessageDeliveryReport = MergeDeliveryReport(existing.MessageDeliveryReport, updated.MessageDeliveryReport);
            if (!string.IsNullOrEmpty(updated.ThumbnailBlob))
                existing.ThumbnailBlob = updated.ThumbnailBlob;
            if (!string.IsNullOrEmpty(updated.GroupId))
                existing.GroupId = updated.GroupId;
            // The first non-zero render time wins. If existing is null or 0 and updated is 350,
            // the result is 350; if existing is 350 and updated is 400, it stays 350.
            if (updated.RenderTime != null && (existing.RenderTime == null || existing.RenderTime == 0))
                existing.RenderTime = updated.RenderTime;
            // For nullable flags and times, null in `updated` means "not supplied" and leaves the
            // stored value alone.
            if (updated.IsMine != null)
                existing.IsMine = updated.IsMine;
            if (updated.IsMediaUploaded != null)
                existing.IsMediaUploaded = updated.IsMediaUploaded;
            // Seen, sent and delivered are latched: a stored true is never turned back to false,
            // while false to true and null to any value are allowed. The same guard repeats for
            // IsMsgSent and IsMessageDelivered.
            if (updated.IsBubbleMsgSeen != null && !(existing.IsBubbleMsgSeen == true && updated.IsBubbleMsgSeen == false))
                existing.IsBubbleMsgSeen = updated.IsBubbleMsgSeen;
            if (updated.IsMsgSent != null && !(existing.IsMsgSent == true && updated.IsMsgSent == false))
                existing.IsMsgSent = updated.IsMsgSent;
            if (updated.LastDelivered != null)
                existing.LastDelivered = updated.LastDelivered;
            if (updated.IsBubbleTimerFinished != null)
                existing.IsBubbleTimerFinished = updated.IsBubbleTimerFinished;
            if (updated.IsMediaDownloaded != null)
                existing.IsMediaDownloaded = updated.IsMediaDownloaded;
            if (updated.IsMessageDelivered != null && !(existing.IsMessageDelivered == true && updated.IsMessageDelivered == false))
                existing.IsMessageDelivered = updated.IsMessageDelivered;
            if (updated.IsLastMessageSent != null)
                existing.IsLastMessageSent = updated.IsLastMessageSent;
            if (updated.IsLastMessageDelivered != null)
                existing.IsLastMessageDelivered = updated.IsLastMessageDelivered;
            if (updated.ShowDayChangeBanner != null)
                existing.ShowDayChangeBanner = updated.ShowDayChangeBanner;
            if (updated.IsShowGroupUserName != null)
                existing.IsShowGroupUserName = updated.IsShowGroupUserName;
            if (updated.DotBadge != null)
                existing.DotBadge = updated.DotBadge;
            if (updated.SentTime != null)
                existing.SentTime = updated.SentTime;
                
            if (updated.DeliveredTime != null)
                existing.DeliveredTime = updated.DeliveredTime;
            if (updated.MyOwnSyncMessage != null)
                existing.MyOwnSyncMessage = updated.MyOwnSyncMessage;
            // Written unconditionally so a "not deleted" update also un-hides a previously deleted row.
            existing.IsMsgDeleted = updated.IsMsgDeleted;
            // Only carried forward when present, so an update without the value does not clear it.
            if (updated.ImageBlobSavedAt != null)
                existing.ImageBlobSavedAt = updated.ImageBlobSavedAt;
            // From here, non-nullable fields are copied as-is, so an update that leaves them at
            // their defaults resets them on the stored row; the caller's object must carry their
            // current values.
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
            // Edited flag is one-way: a later update never clears it.
            if (updated.Edited == true)
                existing.Edited = true;
            existing.IsMediaDeliveryFailed = updated.IsMediaDeliveryFailed;
            existing.IsMediaDownloading = updated.IsMediaDownloading;
            existing.IsMediaDecrypted = updated.IsMediaDecrypted;
            existing.IsDownloadClicked = updated.IsDownloadClicked;
            existing.IsMediaAvailable = updated.IsMediaAvailable;
            existing.IsMediaDownloadFailed = updated.IsMediaDownloadFailed;
            // These plain bools are copied only when true, so within this merge they can be set
            // but not cleared. The exceptions are HasLocalImage and IsVideoDownloaded, which
            // KeepViewOnceOpened can reset.
            if (updated.HasLocalImage)
                existing.HasLocalImage = true;
            if (updated.HasLocalAudio)
                existing.HasLocalAudio = true;
            if (updated.HasLocalPdf)
                existing.HasLocalPdf = true;
            if (updated.IsVideoDownloadingAvailable)
                existing.IsVideoDownloadingAvailable = true;
            if (updated.IsVideoDownloaded)
                existing.IsVideoDownloaded = true;
            // Written unconditionally, like the block above the Edited check.
            existing.PhantomMessage = updated.PhantomMessage;
            existing.HideCallBannerMessage = updated.HideCallBannerMessage;
            existing.IsFavorite = updated.IsFavorite;
            // Must stay the last step: it blanks media fields after they were copied above, and
            // any assignment placed after it could restore view-once media.
            KeepViewOnceOpened(existing, keepViewOnceOpened, keepViewOnceOpenedByFriend);
        }

        /// <summary>
        /// Re-applies the "view once opened" placeholder over the existing row after `UpdateMessagePropertiesPartial`
        /// has done its generic merge. When the bubble was already opened (or the friend already opened the
        /// view-once shot), keep it opened and its media cleared.
        /// </summary>
        private static void KeepViewOnceOpened(Message existing, bool opened, bool openedByFriend)
        {
            // The friend flag is latched independently of whether this side opened the message.
            if (openedByFriend)
                existing.ViewOnceOpenedByFriend = true;
            // When the message was never opened, the merged media stays untouched.
            if (!opened)
                return;

            // Once opened, text, image, thumbnail and video references are wiped so view-once
            // content cannot be shown again. Path-like strings become "" and blob fields become
            // null.
            existing.ViewOnceOpened = true;
            existing.Content = "";
            existing.ImgPath = "";
            existing.ImageBlob = null;
            existing.ThumbnailBlob = null;
            existing.ImageBlobId = null;
            existing.ImageBlobMime = null;
            existing.HasLocalImage = false;
            existing.VideoFilePath = "";
            existing.IsVideoDownloaded = false;
        }

        /// <summary>
        /// Maps a Video object to a VideoDto object.
        /// </summary>
        /// <param name="video">The Video object to be mapped.</param>
        /// <returns>The mapped VideoDto object.</returns>
        private static Helper.DTO.VideoDto MapVideoToDto(Video video)
        {
            // Null in gives null out, so callers must handle a missing video.
            if (video == null) return null;

            // Only these five fields are carried into the DTO; other Video properties are not
            // exposed.
            return new Helper.DTO.VideoDto
            {
                id = video.Id,
                msgCreated = video.MsgCreated,
                videoFilePath = video.VideoFilePath,
                content = video.Content,
                isVideoDownloaded = video.IsVideoDownloaded
            };
        }

        /// <summary>
        /// Converts a file path to a base64-encoded data URL of the decrypted file content.
        /// </summary>
        /// <param name="filePath">The path of the file to convert.</param>
        /// <param name="fileType">The type of the file (image, audio, document).</param>
        /// <returns>A base64-encoded data URL of the file content.</returns>
        private string ConvertFilePathToBase64(string filePath, string fileType)
        {
            // The whole method returns null on any failure instead of throwing; the outer catch
            // covers unexpected exceptions such as I/O errors, and each failure branch logs its
            // own diagnostic line first.
            try
            {
                // An empty or null stored path yields null, so callers see the same result as for
                // a missing file.
                if (string.IsNullOrEmpty(filePath))
                {
                    MediaDiagLogger.Write("READ", $"type={fileType} → path KHALI hai ❌ (DB column me kuch nahi tha)");
                    return null;
                }
                // Only paths starting with "/media/" or "\media\" are treated as stored files.
                // Anything else is handed back unchanged, so the result can be either a data URL
                // or the caller's original string.
                if (!filePath.StartsWith("/media/") && !filePath.StartsWith("\\media\\"))
                {
                    MediaDiagLogger.Write("READ", $"type={fileType} → path /media/ se shuru nahi hota, jaisa hai waisa wapas kar rahe hain: {MediaDiagLogger.Short(filePath)}");
                    return filePath; // Return original path if it's not in the expected format
                }

                // Resolve the relative DB path to an absolute file and refuse anything that escapes the media root.
                if (!MediaBlobStore.TryResolveContainedMediaPath(filePath, out string fullPath))
                {
                    MediaDiagLogger.Write("READ", $"type={fileType} path={filePath} → CONTAINMENT ne reject kiya ❌ (media folder se bahar ka path)");
                    return null;
                }

                // A path that resolves inside the media root but has no file on disk gives null.
                if (!File.Exists(fullPath))
                {
                    MediaDiagLogger.Write("READ", $"type={fileType} path={filePath} → file DISK PAR NAHI hai ❌ | dekha yahan: {fullPath}");
                    return null;
                }

                // The whole encrypted file is read into memory, so memory use grows with file
                // size.
                byte[] encrypted = File.ReadAllBytes(fullPath);
                MediaDiagLogger.Write("READ", $"type={fileType} path={filePath} → file mil gayi ✅ size={encrypted.Length} bytes | {fullPath}");

                byte[] decrypted;
                // Decryption failures are caught separately so the log distinguishes a bad or
                // undecryptable file from a read error; both still return null.
                try
                {
                    // The resolved full path is passed along with the bytes, so decryption may
                    // depend on the file's location as well as its content.
                    decrypted = SecureConfigService.UnprotectMediaFile(fullPath, encrypted);
                }
                catch (Exception decEx)
                {
                    MediaDiagLogger.Write("READ", $"type={fileType} path={filePath} → DECRYPT FAIL ❌ {decEx.GetType().Name}: {decEx.Message}");
                    return null;
                }

                // The MIME type comes from the resolved path's extension together with the
                // caller's fileType.
                string mimeType = GetMimeType(fullPath, fileType);
                string prefix = "data:" + mimeType + ";base64,";
                // For example, a decrypted PNG under fileType "image" yields
                // "data:image/png;base64," followed by the base64 of the decrypted bytes.
                string result = prefix + Convert.ToBase64String(decrypted);
                MediaDiagLogger.Write("READ", $"type={fileType} path={filePath} → KAAMYAB ✅ decrypt={decrypted.Length} bytes mime={mimeType} base64Len={result.Length} | {(MediaDiagLogger.Magic(decrypted))}");
                return result;
            }
            catch (Exception ex)
            {
                MediaDiagLogger.Write("READ", $"type={fileType} path={MediaDiagLogger.Short(filePath)} → EXCEPTION ❌ {ex.GetType().Name}: {ex.Message}");
                return null;
            }
        }

        private async Task MediaDiagAuditAsync()
        {
        }

        /// <summary>
        /// Picks a MIME type from the lowercased extension within the group named by fileType,
        /// which must match "image", "audio" or "document" exactly. For example, ("a.JPEG",
        /// "image") gives "image/jpeg", ("a.heic", "image") falls back to "image/jpeg", and
        /// ("a.mp3", "video") gives "application/octet-stream".
        /// </summary>
        private string GetMimeType(string filePath, string fileType)
        {
            // Get file extension
            string extension = Path.GetExtension(filePath).ToLower();
            
            // Default MIME types based on file type
            if (fileType == "image")
            {
                // Unknown image extensions default to JPEG rather than a generic type.
                return extension switch
                {
                    ".jpg" or ".jpeg" => "image/jpeg",
                    ".png" => "image/png",
                    ".gif" => "image/gif",
                    ".webp" => "image/webp",
                    ".bmp" => "image/bmp",
                    ".svg" => "image/svg+xml",
                    _ => "image/jpeg" // default
                };
            }
            else if (fileType == "audio")
            {
                // Unknown audio extensions default to "audio/mpeg"; ".webm" is mapped as audio
                // here because the group is chosen by fileType.
                return extension switch
                {
                    ".mp3" => "audio/mpeg",
                    ".wav" => "audio/wav",
                    ".ogg" => "audio/ogg",
                    ".m4a" => "audio/mp4",
                    ".webm" => "audio/webm",
                    _ => "audio/mpeg" // default
                };
            }
            else if (fileType == "document")
            {
                // Unknown document extensions fall back to "application/octet-stream", the same
                // value returned for an unrecognised fileType.
                return extension switch
                {
                    ".pdf" => "application/pdf",
                    ".doc" => "application/msword",
                    ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                    ".xls" => "application/vnd.ms-excel",
                    ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                    ".txt" => "text/plain",
                    _ => "application/octet-stream" // default
                };
            }
            
            // Fallback
            return "application/octet-stream";
        }
        
    }
}
