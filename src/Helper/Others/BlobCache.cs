using System.Collections.Concurrent;

namespace BrameNex.Helper.Others
{
    /// <summary>
    /// Data URLs of message blobs by message id, shared by every reader; it holds the read's task,
    /// so concurrent readers of one blob await one read.
    /// </summary>
    public static class BlobCache
    {
        private static readonly ConcurrentDictionary<long, Task<string?>> _blobs = new();

        public static Task<string?> GetOrAdd(long messageId, Func<long, Task<string?>> read)
            => _blobs.GetOrAdd(messageId, read);

        public static void Invalidate(long messageId) => _blobs.TryRemove(messageId, out _);

        public static void Clear() => _blobs.Clear();
    }
}
