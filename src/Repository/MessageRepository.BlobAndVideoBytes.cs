/*
 * Loads a message's stored media and returns it either as a base64 data URL or as raw bytes with a
 * MIME type. Both methods query a short-lived context from _factory without tracking, pick one
 * stored blob string, and decode it with DecryptMediaToBytes. GetBlobDataUrlAsync then detects the
 * MIME type and wraps the bytes in a data URL. GetVideoMusicBytesAsync reads the Videos table by
 * message creation key and returns the bytes directly. Failures surface as null results, not
 * exceptions, in the first method.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using BrameNex.Data;
using BrameNex.Helper;
using BrameNex.IRepository;
using BrameNex.Model;

namespace BrameNex.Repository
{
    public partial class MessageRepository : IMessageRepository
    {
        /// <summary>
        /// Returns null, after logging, when no row matches, every blob column is empty, decryption
        /// yields nothing, or any exception is thrown, so callers never see an exception from this
        /// method.
        /// </summary>
        public async Task<string?> GetBlobDataUrlAsync(long messageId, string type)
        {
            try
            {
                using var _db = await _factory.CreateContextAsync();

                // The numeric id is also tried as a string key, because the second lookup compares
                // it with text columns.
                var messageIdStr = messageId.ToString();

                var row = await _db.Messages.AsNoTracking()
                    .Where(m => m.Id == messageId)
                    .Select(m => new
                    {
                        m.ThumbnailBlob,
                        m.ImageBlob,
                        m.AudioBlob,
                        m.DocBlob
                    })
                    .FirstOrDefaultAsync();

                // When no row has this primary key, the same value is matched against AudioBlobId,
                // ImageBlobId or Created, and the first such row is used.
                if (row == null)
                {
                    row = await _db.Messages.AsNoTracking()
                        .Where(m => m.AudioBlobId == messageIdStr
                                 || m.ImageBlobId == messageIdStr
                                 || m.Created == messageIdStr)
                        .Select(m => new
                        {
                            m.ThumbnailBlob,
                            m.ImageBlob,
                            m.AudioBlob,
                            m.DocBlob
                        })
                        .FirstOrDefaultAsync();
                }

                if (row == null)
                {
                    AppDebugLogger.Write("WARN", "Download",
                        $"blob row NAHI mili | messageId={messageId} type={type}");
                    return null;
                }

                // A null type becomes an empty string, so it matches no case and goes straight to
                // the fallback order.
                var wanted = (type ?? "").ToLowerInvariant();
                (string? dataUrl, string? resolvedType) pick = wanted switch
                {
                    "document" when !string.IsNullOrEmpty(row.DocBlob)   => (row.DocBlob,   "document"),
                    "audio"    when !string.IsNullOrEmpty(row.AudioBlob) => (row.AudioBlob, "audio"),
                    "image"    when !string.IsNullOrEmpty(row.ImageBlob) => (row.ImageBlob, "image"),
                    _ => (null, null)
                };

                if (pick.dataUrl == null)
                {
                    // Fallback order is image, audio, document, then thumbnail. For example, type
                    // "audio" with only ImageBlob set gives (ImageBlob, "image"), while type
                    // "document" with only ImageBlob set keeps the label "document".
                    pick = !string.IsNullOrEmpty(row.DocBlob) && wanted == "document"
                        ? (row.DocBlob, "document")
                        : !string.IsNullOrEmpty(row.ImageBlob)
                            ? (row.ImageBlob,
                               wanted == "document" ? "document" : "image")
                        : !string.IsNullOrEmpty(row.AudioBlob)
                            ? (row.AudioBlob, "audio")
                        : !string.IsNullOrEmpty(row.DocBlob)
                            ? (row.DocBlob, "document")
                        : !string.IsNullOrEmpty(row.ThumbnailBlob)
                            ? (row.ThumbnailBlob, "image")
                        : (null, null);

                    if (pick.dataUrl != null)
                    {
                        AppDebugLogger.Write("INFO", "Download",
                            $"maanga type '{wanted}' ka blob nahi mila — fallback '{pick.resolvedType}' use kiya | messageId={messageId}");
                    }
                }

                if (pick.dataUrl == null)
                {
                    AppDebugLogger.Write("WARN", "Download",
                        $"row mili magar SAARE blob columns khali | messageId={messageId} type={wanted} " +
                        "— media is PC par download hui hi nahi");
                    return null;
                }

                // Decryption and base64 encoding run on the thread pool, and the inner catch turns
                // a decode error into a logged null instead of reaching the outer handler.
                return await Task.Run(() =>
                {
                    try
                    {
                        var bytes = DecryptMediaToBytes(pick.dataUrl);
                        if (bytes == null || bytes.Length == 0)
                        {
                            AppDebugLogger.Write("WARN", "Download", $"decrypt null/khali | messageId={messageId} type={pick.resolvedType}");
                            return null;
                        }

                        // The MIME type comes from the decrypted bytes, not from the requested or
                        // resolved type.
                        var mime = NativeVideoDownloader.DetectMime(bytes);
                        var b64 = Convert.ToBase64String(bytes);
                        return $"data:{mime};base64,{b64}";
                    }
                    catch (Exception ex)
                    {
                        AppDebugLogger.Write("ERROR", "Download", $"decrypt FAIL {ex.GetType().Name} | messageId={messageId} | {ex.Message}");
                        return null;
                    }
                });
            }
            catch (Exception ex)
            {
                AppDebugLogger.Write("ERROR", "Download", $"blob fetch FAIL {ex.GetType().Name} | messageId={messageId} | {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// An empty key or a missing Videos row gives (null, null), and database exceptions are not
        /// caught here.
        /// </summary>
        public async Task<(byte[]? Bytes, string? Mime)> GetVideoMusicBytesAsync(string msgCreated)
        {
            if (string.IsNullOrEmpty(msgCreated)) return (null, null);

            string? content, path;
            // The context is disposed once both strings are copied out, so the decoding below runs
            // without holding it.
            using (var _db = await _factory.CreateContextAsync())
            {
                var row = await _db.Videos.AsNoTracking()
                    .Where(x => x.MsgCreated == msgCreated)
                    .Select(x => new { x.Content, x.VideoFilePath })
                    .FirstOrDefaultAsync();
                if (row == null) return (null, null);
                content = row.Content;
                path    = row.VideoFilePath;
            }

            // Content is first read as a base64 data URL. Only if that gives no bytes is it
            // decrypted, and the file path is tried when content also fails, with the MIME type
            // then detected from whatever bytes result.
            var (bytes, mime) = VideoDataUrlToBytes(content);       // base64-url route
            if (bytes == null)
            {
                bytes = DecryptMediaToBytes(content) ?? DecryptMediaToBytes(path);
                mime  = NativeVideoDownloader.DetectMime(bytes);
            }
            content = null;
            return (bytes, mime);
        }
    }
}
