using System.Collections.Concurrent;
using BrameNex.Model;

namespace BrameNex.Helper.Others
{
    /// <summary>
    /// Data URLs of message blobs by the number a reader asked with (message id, Created or blob
    /// id), shared by every reader; it holds the read's task, so concurrent readers of one blob
    /// await one read.
    /// </summary>
    public static class BlobCache
    {
        private static readonly ConcurrentDictionary<long, Task<string?>> _blobs = new();

        public static Task<string?> GetOrAdd(long messageId, Func<long, Task<string?>> read)
            => _blobs.GetOrAdd(messageId, read);

        public static void Invalidate(long messageId) => _blobs.TryRemove(messageId, out _);

        /// <summary>Drops every key a reader may have read this message under: its id, Created and blob ids.</summary>
        public static void Invalidate(Message message)
        {
            Invalidate(message.Id);
            foreach (var key in new[] { message.Created, message.ImageBlobId, message.AudioBlobId })
                if (long.TryParse(key, out var id)) Invalidate(id);
        }

        public static void Clear() => _blobs.Clear();
    }
}
