using System.Collections.Concurrent;

namespace BrameNex.Helper
{
    /// <summary>
    /// Video bytes served for playback, keyed by the message's Created value. An entry is dropped
    /// when its video row changes; at most four videos are held.
    /// </summary>
    public static class NativeVideoStream
    {
        private const int MaxVideos = 4;
        private static readonly ConcurrentDictionary<string, (byte[] Data, string Mime)> _videos = new();

        public static bool TryGet(string msgCreated, out (byte[] Data, string Mime) video)
            => _videos.TryGetValue(msgCreated ?? "", out video);

        public static void Put(string msgCreated, byte[] data, string mime)
        {
            if (_videos.Count >= MaxVideos) _videos.Clear();
            _videos[msgCreated ?? ""] = (data, mime);
        }

        public static void Invalidate(string msgCreated) => _videos.TryRemove(msgCreated ?? "", out _);

        public static void Clear() => _videos.Clear();
    }

    /// <summary>
    /// Fetches a remote encrypted video through NativeVideoDownloader and keeps it in
    /// NativeVideoStream. The row's content is a JSON object with the storage "url" and the hex
    /// AES "key".
    /// </summary>
    public static class NativeVideoCacheService
    {
        public static async Task<(byte[]? Data, string? Mime)> TryGetVideoAsync(string content, string msgCreated)
        {
            if (NativeVideoStream.TryGet(msgCreated, out var held)) return held;
            string? url, key;
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(content);
                url = Scan.JsonHelper.GetString(doc.RootElement, "url");
                key = Scan.JsonHelper.GetString(doc.RootElement, "key");
            }
            catch (Exception) { return (null, null); }
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(key)) return (null, null);

            var res = await NativeVideoDownloader.DownloadAsync(url, key, null, CancellationToken.None).ConfigureAwait(false);
            if (res.Video == null)
            {
                MediaDiagLogger.Write("VIDEO-NATIVE", $"msgCreated={msgCreated} → download FAIL ❌ {res.Error}");
                return (null, null);
            }
            NativeVideoStream.Put(msgCreated, res.Video, res.Mime ?? "video/mp4");
            return (res.Video, res.Mime);
        }
    }
}
