/*
 * Covers two sides of message media: expiring a message and saving an uploaded file.
 * ExpireMessageAsync reads a message's media paths, deletes its rows, then removes each file that
 * no remaining message references. SaveMediaFileAsync decodes base64 input, protects the bytes
 * with SecureConfigService.ProtectMedia, and writes them under a per-type folder in the
 * application data directory. It returns a "/media/..." relative path, or null on any failure.
 */
using Microsoft.EntityFrameworkCore;
using System.IO;
using DTO = BrameNex.Helper.DTO;
using BrameNex.Data;
using BrameNex.Helper.Others;
using BrameNex.IRepository;
using BrameNex.Model;

namespace BrameNex.Repository
{
    public partial class MessageRepository : IMessageRepository
    {
        public async Task ExpireMessageAsync(string convoId, string id)
        {
            // Both the delete and the reference checks use this one context.
            using var context = await _factory.CreateContextAsync();

            // Remember the media paths before the row is gone
            var media = await context.Messages
                .Where(m => m.ConversationId == convoId && m.Created == id && m.MessageType == "bubble")
                .Select(m => new { m.ImageBlob, m.ThumbnailBlob, m.AudioBlob, m.DocBlob })
                .FirstOrDefaultAsync();

            // This removes every row with this conversation and Created value, whatever its
            // MessageType, while media paths come only from a "bubble" row.
            await context.Messages
                .Where(m => m.ConversationId == convoId && m.Created == id)
                .ExecuteDeleteAsync();

            // When no bubble row matched, there are no paths, so no file cleanup runs.
            if (media == null) return;

            // Delete media files from disk only when no other message still points to them
            int deletedCount = 0;
            // Distinct makes a path shared by two columns, such as an image reused as its
            // thumbnail, get checked once.
            foreach (var path in new[] { media.ImageBlob, media.ThumbnailBlob, media.AudioBlob, media.DocBlob }.Distinct())
            {
                // Paths that IsOwnMediaPath rejects are left on disk.
                if (!IsOwnMediaPath(path)) continue;

                // This runs after the delete, so the expired row no longer counts as a user.
                bool stillUsed = await context.Messages.AnyAsync(m =>
                    m.ImageBlob == path || m.ThumbnailBlob == path || m.AudioBlob == path || m.DocBlob == path);

                if (!stillUsed && TryDeleteMediaFile(path))
                    deletedCount++;
            }

            if (deletedCount > 0)
                Helper.AppDebugLogger.Write("INFO", "Flicker", $"expire created={id} -> {deletedCount} media file(s) disk se mita di");
        }

        public static async Task<string> SaveMediaFileAsync(string base64File, string type, string fileName)
        {
            string prefix = "<null>";
            int inputLength = base64File?.Length ?? -1;
            byte[] fileBytes = null;

            try
            {
                int commaIndex = base64File?.IndexOf(',') ?? -1;
                // For "data:image/png;base64,AAAA" the comma is at index 21, so the logged prefix
                // is "data:image/png;base64".
                prefix = commaIndex >= 0 ? base64File.Substring(0, Math.Min(commaIndex, 60)) : "<data: prefix nahi>";

                if (base64File.Contains(","))
                    base64File = base64File.Split(',')[1];

                fileBytes = Convert.FromBase64String(base64File);

                // Matching is case-insensitive, "pdf" shares the Documents folder, and unknown
                // types go to Others.
                string folder = type.ToLower() switch
                {
                    "thumbnail" => "Thumbnails",
                    "image" => "Images",
                    "document" => "Documents",
                    "pdf" => "Documents",
                    "audio" => "Audio",
                    "video" => "Video",
                    _ => "Others"
                };

                string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "media", folder);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                    new DirectoryInfo(directory).Attributes |= FileAttributes.Hidden;
                }

                byte[] protectedBytes = SecureConfigService.ProtectMedia(fileBytes);

                // Directory parts are dropped, so "../x/a.png" becomes "a.png" inside the chosen
                // folder.
                string safeFileName = Path.GetFileName(fileName);
                if (string.IsNullOrWhiteSpace(safeFileName))
                    throw new ArgumentException("Invalid media fileName", nameof(fileName));

                // FileMode.Create overwrites an existing file of the same name.
                using (var fs = new FileStream(Path.Combine(directory, safeFileName), FileMode.Create, FileAccess.Write, FileShare.None, 4096, true)) await fs.WriteAsync(protectedBytes, 0, protectedBytes.Length);

                string relativePath = $"/media/{folder}/{safeFileName}";
                Helper.MediaDiagLogger.Write("SAVE", $"type={type} name={Helper.MediaDiagLogger.Short(fileName)} → KAAMYAB ✅ in={inputLength} chars prefix='{prefix}' decoded={fileBytes.Length} bytes | {Helper.MediaDiagLogger.Magic(fileBytes)} → {relativePath}");
                return relativePath;
            }
            catch (Exception ex)
            {
                // Null input, bad base64 or an I/O error all end here, giving null rather than an
                // exception.
                Helper.MediaDiagLogger.Write("SAVE", $"type={type} name={Helper.MediaDiagLogger.Short(fileName)} → FAIL ❌ in={inputLength} chars prefix='{prefix}' | {ex.GetType().Name}: {ex.Message} — file NAHI bani, React ko null gaya");
                return null;
            }
        }
    }
}
