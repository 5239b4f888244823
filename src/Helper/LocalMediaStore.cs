using BrameNex.Helper.Others;

namespace BrameNex.Helper
{
    /// <summary>
    /// Reads media files the store keeps under %AppData%\media, by the relative path a row holds.
    /// </summary>
    public static class LocalMediaStore
    {
        /// <summary>
        /// The decrypted bytes and sniffed mime of a stored "/media/..." path; null when the value
        /// is no contained media path or its file is missing.
        /// </summary>
        public static (byte[]? Data, string? Mime)? GetBytesIfExists(string? path)
        {
            if (string.IsNullOrEmpty(path) || (!path.StartsWith(Const.AppEnvironment.MediaPathPrefix) && !path.StartsWith(Const.AppEnvironment.MediaPathPrefixBackslash))) return null;
            if (!MediaBlobStore.TryResolveContainedMediaPath(path, out var full) || !File.Exists(full)) return null;
            var data = SecureConfigService.UnprotectMediaFile(full, File.ReadAllBytes(full));
            return (data, NativeVideoDownloader.DetectMime(data));
        }
    }
}
