/*
 * Turns message media references into a list of paths, a readable per-field status line, or a
 * base64 payload for one message. Path collection and blob lookup both read only the columns they
 * need, without tracking, and both swallow exceptions. The collector logs the error and returns
 * what it has, while the blob lookup returns null. Every null outcome of the blob lookup also
 * invalidates the BlobCache entry for that id.
 */
using System.IO;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using BrameNex.Data;
using BrameNex.Helper;
using BrameNex.Model;
using BrameNex.Helper.Others;
using BrameNex.IRepository;

namespace BrameNex.Repository;

public partial class MessageRepository : IMessageRepository
{
    /// <summary>
    /// Only values that pass both the /media/ prefix check and the containment check are added to
    /// audit.referenced. They are added before the existence check, so files that are missing still
    /// count as referenced.
    /// </summary>
    private static string DescribeMediaPath(string label, string? path, ref MediaAudit audit)
    {
        if (string.IsNullOrEmpty(path)) return label + "=<khali>";
        /* agar inline data hai to file nahi bani abhi — woh bhi
         * shajre me hona chahiye, warna zindanyat poori nazar nahi aati */
        if (!path.StartsWith("/media/") && !path.StartsWith("\\media\\"))
            return label + "=<path nahi, inline data len=" + path.Length + ">";
        if (!MediaBlobStore.TryResolveContainedMediaPath(path, out var full))
            return label + "=" + path + " [CONTAINMENT REJECT ❌]";
        audit.referenced.Add(full);
        if (!File.Exists(full)) return label + "=" + path + " [FILE GAYAB ❌]";
        long sz = 0;
        // If reading the length fails, the reported size stays 0.
        try { sz = new FileInfo(full).Length; } catch { }
        return label + "=" + path + " [OK ✅ " + sz + "b]";
    }
    public async Task<List<string>> GetMediaPathsForMessagesAsync(
        IQueryable<Message> rows)
    {
        var paths = new List<string>();
        try
        {
            /* Sirf 6 path columns chahiye — poora Message entity har delete
             * batch me materialize karna zaroori nahi. */
            var rowsData = await rows.AsNoTracking().Select(m => new
            {
                m.ImageBlob, m.ThumbnailBlob, m.AudioBlob, m.DocBlob,
                m.VideoFilePath, m.VoiceFilePath
            }).ToListAsync();
            // Each row offers up to six values, and AddIfMediaPath decides which of them enter the
            // list.
            foreach (var row in rowsData)
            {
                AddIfMediaPath(paths, row.ImageBlob);
                AddIfMediaPath(paths, row.ThumbnailBlob);
                AddIfMediaPath(paths, row.AudioBlob);
                AddIfMediaPath(paths, row.DocBlob);
                AddIfMediaPath(paths, row.VideoFilePath);
                AddIfMediaPath(paths, row.VoiceFilePath);
            }
        }
        catch (Exception ex)
        {
            // An exception from the query leaves the list empty, while one thrown during the loop
            // returns the paths gathered so far.
            MediaDiagLogger.Write("DELETE", "media paths jama karne me masla — " +
                ex.GetType().Name + ": " + ex.Message);
        }
        return paths;
    }
    public async Task<string?> GetImageBlobAsync(long messageId)
    {
        using var context = await _factory.CreateContextAsync();
        try
        {
            var info = await context.Messages.AsNoTracking()
                .Where(m => m.Id == messageId)
                .Select(m => new { m.ImageBlob, m.AudioBlob, m.DocBlob })
                .FirstOrDefaultAsync();
            if (info == null)
            {
                var messageIdStr = messageId.ToString();
                // This is the fallback when no row has this Id. The number as text is matched
                // against AudioBlobId, ImageBlobId or Created, and the first hit is taken.
                info = await context.Messages.AsNoTracking()
                    .Where(m => m.AudioBlobId == messageIdStr || m.ImageBlobId == messageIdStr || m.Created == messageIdStr)
                    .Select(m => new { m.ImageBlob, m.AudioBlob, m.DocBlob })
                    .FirstOrDefaultAsync();
            }
            if (info == null)
            {
                BlobCache.Invalidate(messageId);
                return null;
            }
            // Picks the first non-empty field in image, audio, document order. For example, an
            // empty ImageBlob with AudioBlob "/media/a" gives ("/media/a", "audio").
            var blobInfo = !string.IsNullOrEmpty(info.ImageBlob) ? (info.ImageBlob, "image")
                : !string.IsNullOrEmpty(info.AudioBlob) ? (info.AudioBlob, "audio")
                : !string.IsNullOrEmpty(info.DocBlob) ? (info.DocBlob, "document")
                : ((string?)null, (string?)null);
            if (blobInfo.Item1 == null)
            {
                BlobCache.Invalidate(messageId);
                return null;
            }
            // The conversion runs on a thread-pool thread, and a null result is handled like a
            // missing blob.
            var result = await Task.Run(() => ConvertFilePathToBase64(blobInfo.Item1, blobInfo.Item2));
            if (result == null) BlobCache.Invalidate(messageId);
            return result;
        }
        catch (Exception)
        {
            // Failures after the context is created become a null result, but an error while
            // creating the context itself is not caught here.
            BlobCache.Invalidate(messageId);
            return null;
        }
    }
}
