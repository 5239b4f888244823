/*
 * Stores media payloads as protected files under a media folder in ApplicationData and guards
 * deletes of them. SaveBase64ToFileAsync decodes base64 or a data URL, protects the bytes through
 * SecureConfigService.ProtectMedia and returns a /media/Folder/name URL; OffloadIfInlineAsync uses
 * it to move large data URLs out of stored values. TryDeleteMediaFile needs both
 * TryResolveContainedMediaPath and IsGarritoOwnedMediaFile to pass before it overwrites and
 * removes a file. A one-time background sweep asks SecureConfigService to upgrade legacy files and
 * writes a marker file once a run finishes with no failures.
 */
using System.Management;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Web;
using System.Collections.Concurrent;
using BrameNex.Helper.Others;

namespace BrameNex.Helper
{
    public static class MediaBlobStore
    {
        public const int InlineBlobThreshold = 512;

        /// <summary>
        /// Holds 0 or 1 and is flipped with Interlocked.Exchange, so only the first
        /// StartLegacyEntropySweepOnce call in a process starts a sweep, even when callers race.
        /// </summary>
        private static int _legacySweepStarted;
        /// <summary>
        /// Polled between files. Once it is set the sweep returns without writing the marker, so
        /// the next process that starts the sweep tries again.
        /// </summary>
        private static volatile bool _legacySweepStop;
        private const long LegacySweepMaxBytes = 64L * 1024 * 1024;

        public static void StopLegacyEntropySweep() => _legacySweepStop = true;

        public static void StartLegacyEntropySweepOnce(TimeSpan delay)
        {
            if (Interlocked.Exchange(ref _legacySweepStarted, 1) == 1) return;
            _ = Task.Run(async () =>
            {
                try
                {
                    // A present marker means an earlier run finished without failures, so neither
                    // the delay nor the scan happens.
                    if (File.Exists(LegacySweepMarker)) return;
                    await Task.Delay(delay);
                    // Checked again after the delay, because a stop may have been requested while
                    // waiting.
                    if (_legacySweepStop) return;
                    await RunLegacyEntropySweepAsync(MediaRoot, LegacySweepMarker);
                }
                catch (Exception ex)
                {
                    AppDebugLogger.Write("WARN", "Media", "legacy media safai ruk gayi (agli dafa phir): " + ex.GetType().Name + ": " + ex.Message);
                }
            });
        }

        private static string LegacySweepMarker => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "GarriToApp", "media-entropy-v1.done");

        internal static async Task RunLegacyEntropySweepAsync(string root, string markerPath)
        {
            int total = 0, upgraded = 0, current = 0, notOurs = 0, failed = 0, big = 0;
            if (Directory.Exists(root))
            {
                foreach (string file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
                {
                    if (_legacySweepStop) return;
                    // .d5tmp files are not sweep candidates: those older than an hour are deleted,
                    // newer ones are left, and neither kind is counted.
                    if (file.EndsWith(".d5tmp", StringComparison.OrdinalIgnoreCase))
                    {
                        try { if (File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddHours(-1)) File.Delete(file); } catch { }
                        continue;
                    }
                    total++;
                    long length;
                    try { length = new FileInfo(file).Length; }
                    catch { failed++; continue; }
                    // Empty files count toward total but fall into no other bucket.
                    if (length == 0) continue;
                    if (length > LegacySweepMaxBytes) { big++; continue; }
                    switch (SecureConfigService.UpgradeMediaFileIfLegacy(file))
                    {
                        case SecureConfigService.MediaUpgradeResult.Upgraded: upgraded++; break;
                        case SecureConfigService.MediaUpgradeResult.AlreadyCurrent: current++; break;
                        case SecureConfigService.MediaUpgradeResult.NotOurs: notOurs++; break;
                        // NoEntropy ends the whole sweep at once, skipping the summary and the
                        // marker, so the next run starts over from the first file.
                        case SecureConfigService.MediaUpgradeResult.NoEntropy:
                            AppDebugLogger.Write("WARN", "Media", "safai ruki — secure config abhi nahi khuli (agli dafa)");
                            return;
                        default: failed++; break;
                    }
                    // Adds a 15 ms pause per examined file, so 1,000 files take at least 15
                    // seconds.
                    await Task.Delay(15);
                }
            }
            AppDebugLogger.Write("INFO", "Media",
                $"legacy media safai: kul {total} | dobara likhi {upgraded} | pehle se nayi {current} | " +
                $"ghair {notOurs} | fail {failed} | bari (parhte waqt) {big}");
            // Only failures block the marker; NotOurs, big and already-current files do not. The
            // marker holds the UTC completion time in round-trip format.
            if (failed == 0 && !_legacySweepStop)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(markerPath)!);
                File.WriteAllText(markerPath, DateTime.UtcNow.ToString("o"));
            }
        }
        public static string MediaRoot =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "media");
        /// <summary>
        /// These are the only folder names IsGarritoOwnedMediaFile accepts directly under the media
        /// root; Videos is listed alongside Video, while GetFolderName produces only Video.
        /// </summary>
        internal static readonly string[] OwnedSubfolders =
            { "Thumbnails", "Images", "Documents", "Audio", "Video", "Videos", "Others" };
        private static readonly byte[] DpapiBlobHeader =
        {
            0x01, 0x00, 0x00, 0x00, 0xD0, 0x8C, 0x9D, 0xDF, 0x01, 0x15, 0xD1, 0x11,
            0x8C, 0x7A, 0x00, 0xC0, 0x4F, 0xC2, 0x97, 0xEB
        };
        public static bool IsGarritoOwnedMediaFile(string fullPath)
            => IsGarritoOwnedMediaFile(fullPath, MediaRoot);

        /// <summary>
        /// A file counts as owned only when it sits directly in one of OwnedSubfolders under the
        /// media root and begins with the DPAPI blob header (under Mono: opens with the media key);
        /// any exception gives false.
        /// </summary>
        internal static bool IsGarritoOwnedMediaFile(string fullPath, string mediaRoot)
        {
            try
            {
                if (string.IsNullOrEmpty(fullPath) || string.IsNullOrEmpty(mediaRoot)) return false;
                string full = Path.GetFullPath(fullPath);
                string? parent = Path.GetDirectoryName(full);
                // With mediaRoot D:\data\media, the file D:\data\media\Images\a.jpg has parent
                // Images and the root as grandparent, so it passes; D:\data\media\Images\sub\a.jpg
                // has grandparent Images and fails.
                string? grandparent = parent == null ? null : Path.GetDirectoryName(parent);
                // Trailing separators are trimmed on both sides, so a root given as media\ still
                // equals the grandparent's name.
                string root = Path.GetFullPath(mediaRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (grandparent == null || !string.Equals(grandparent.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), root, StringComparison.OrdinalIgnoreCase))
                    return false;
                if (!OwnedSubfolders.Contains(Path.GetFileName(parent), StringComparer.OrdinalIgnoreCase))
                    return false;
                // Mono's ProtectedData writes no DPAPI header; there a file is ours when the media
                // key opens it.
                return StartsWithDpapiHeader(full) || OpensWithMediaKey(full);
            }
            catch { return false; }
        }

        /// <summary>
        /// Ownership by trial: it reads the whole file, succeeds if UnprotectMediaFile does not
        /// throw, and discards the returned value.
        /// </summary>
        private static bool OpensWithMediaKey(string path)
        {
            try { SecureConfigService.UnprotectMediaFile(path, File.ReadAllBytes(path)); return true; }
            catch { return false; }
        }

        private static bool StartsWithDpapiHeader(string path)
        {
            try
            {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                var buf = new byte[DpapiBlobHeader.Length];
                int got = 0;
                // The loop fills the buffer across short reads; a file shorter than the header
                // gives false.
                while (got < buf.Length)
                {
                    int n = fs.Read(buf, got, buf.Length - got);
                    if (n <= 0) break;
                    got += n;
                }
                return got == buf.Length && buf.AsSpan().SequenceEqual(DpapiBlobHeader);
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (System.IO.IOException)
            {
                // Any IOException is treated as a header match, whereas denied access above counts
                // as no match.
                return true;
            }
        }

        public static bool TryResolveContainedMediaPath(string relativePath, out string fullPath)
        {
            fullPath = null!;
            if (string.IsNullOrWhiteSpace(relativePath)) return false;
            string cleaned;
            try
            {
                // Leading slashes are stripped so the URL is not treated as rooted. The path is
                // resolved against ApplicationData rather than the media root, so
                // /media/Images/a.png from SaveBase64ToFileAsync maps to
                // ApplicationData\media\Images\a.png.
                cleaned = relativePath.TrimStart('/', '\\');
                if (string.IsNullOrWhiteSpace(cleaned) || Path.IsPathRooted(cleaned))
                    return false;
                string mediaRoot = Path.GetFullPath(MediaRoot);
                string resolved = Path.GetFullPath(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), cleaned));
                // The check compares against the root plus a trailing separator, so the media root
                // itself and a sibling such as media2 are rejected; .. segments are already
                // collapsed by GetFullPath, so media/../x resolves outside and fails.
                string rootWithSep = mediaRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!resolved.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase))
                    return false;
                fullPath = resolved;
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool TryDeleteMediaFile(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath)) return false;
            if (!TryResolveContainedMediaPath(relativePath, out var fullPath)) return false;
            try
            {
                // A missing file counts as already deleted.
                if (!File.Exists(fullPath)) return true;
                // Files inside the media tree that fail the ownership checks are left in place and
                // reported as a failure.
                if (!IsGarritoOwnedMediaFile(fullPath))
                {
                    MediaDiagLogger.Write("DELETE", "SKIP — not garriTo media path=" + relativePath);
                    return false;
                }
                // The file is overwritten with fresh random bytes in 81,920-byte chunks, e.g.
                // 200,000 bytes take chunks of 81,920, 81,920 and 36,160. If this fails, for
                // instance because FileShare.None cannot be granted, the delete still goes ahead.
                try
                {
                    long len = new FileInfo(fullPath).Length;
                    if (len > 0)
                    {
                        using var fs = new FileStream(fullPath, FileMode.Open, FileAccess.Write, FileShare.None);
                        byte[] buf = new byte[81920];
                        long remaining = len;
                        while (remaining > 0)
                        {
                            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(buf);
                            int chunk = (int)Math.Min(buf.Length, remaining);
                            fs.Write(buf, 0, chunk);
                            remaining -= chunk;
                        }
                        fs.Flush(flushToDisk: true);
                    }
                }
                catch (Exception ov)
                {
                    MediaDiagLogger.Write("DELETE", $"overwrite nakaam (delete phir bhi karenge) path={relativePath} — {ov.GetType().Name}: {ov.Message}");
                }
                File.Delete(fullPath);
                MediaDiagLogger.Write("DELETE", "media file mita di ✅ path=" + relativePath);
                return true;
            }
            catch (Exception ex)
            {
                MediaDiagLogger.Write("DELETE", $"DELETE NAKAAM ❌ path={relativePath} — {ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }
        public static async Task<string?> SaveBase64ToFileAsync(string base64File, string fileName, string type)
        {
            
            try
            {
                // For a data URL only the segment after the first comma is decoded; plain base64
                // has no comma and is decoded whole.
                if (base64File.Contains(","))
                {
                    base64File = base64File.Split(',')[1];
                }

                var bytes = Convert.FromBase64String(base64File);
                var folder = GetFolderName(type);

                var baseDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "media",
                    folder
                );

                if (!Directory.Exists(baseDir))
                {
                    Directory.CreateDirectory(baseDir);
                    var di = new DirectoryInfo(baseDir);
                    di.Attributes |= FileAttributes.Hidden;
                }

                var protectedBytes = SecureConfigService.ProtectMedia(bytes);
                // Path.GetFileName drops any directory part, so a name like ..\x.png stays in the
                // type folder; a name that is empty after this throws, and the catch turns that
                // into null.
                var safeName = Path.GetFileName(fileName);
                if (string.IsNullOrWhiteSpace(safeName))
                    throw new ArgumentException("Invalid media fileName", nameof(fileName));
                var filePath = Path.Combine(baseDir, safeName);
                // FileMode.Create overwrites an existing file with the same name.
                using (var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, true)) await fs.WriteAsync(protectedBytes, 0, protectedBytes.Length);

                return $"/media/{folder}/{safeName}";
            }
            catch (Exception)
            {
                // Any failure, including invalid base64, returns null; OffloadIfInlineAsync then
                // keeps the original value.
                return null;
            }
        }

        private static string GetFolderName(string type) => type.ToLower() switch
        {
            "thumbnail" => "Thumbnails",
            "image" => "Images",
            "document" => "Documents",
            "pdf" => "Documents",
            "audio" => "Audio",
            "video" => "Video",
            _ => "Others"
        };

        public static bool IsInlineBase64(string value) =>
            !string.IsNullOrEmpty(value)
            && value.Length > InlineBlobThreshold
            && value.StartsWith("data:", StringComparison.OrdinalIgnoreCase);

        public static string? GetRoundTripExtension(string dataUrl, string type)
        {
            // Takes the MIME type between the first colon and the first semicolon, so
            // data:image/png;base64,... with type image or thumbnail gives .png. A missing
            // semicolon, or one before the colon, gives null. Video, pdf and other types have no
            // mapping, so their data URLs are never offloaded.
            int colon = dataUrl.IndexOf(':');
            int semi = dataUrl.IndexOf(';');
            if (colon < 0 || semi <= colon) return null;
            string mime = dataUrl.Substring(colon + 1, semi - colon - 1).Trim().ToLowerInvariant();
            string kind = type.ToLower() == "thumbnail" ? "image" : type.ToLower();

            return kind switch
            {
                "image" => mime switch
                {
                    "image/jpeg" => ".jpg",
                    "image/png" => ".png",
                    "image/gif" => ".gif",
                    "image/webp" => ".webp",
                    "image/bmp" => ".bmp",
                    "image/svg+xml" => ".svg",
                    _ => null
                },
                "audio" => mime switch
                {
                    "audio/mpeg" => ".mp3",
                    "audio/wav" => ".wav",
                    "audio/ogg" => ".ogg",
                    "audio/mp4" => ".m4a",
                    "audio/webm" => ".webm",
                    _ => null
                },
                "document" => mime switch
                {
                    "application/pdf" => ".pdf",
                    "application/msword" => ".doc",
                    "application/vnd.openxmlformats-officedocument.wordprocessingml.document" => ".docx",
                    "application/vnd.ms-excel" => ".xls",
                    "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" => ".xlsx",
                    "text/plain" => ".txt",
                    _ => null
                },
                _ => null
            };
        }

        public static bool ShouldOffload(string value, string type) =>
            IsInlineBase64(value) && GetRoundTripExtension(value, type) != null;

        public static async Task<string> OffloadIfInlineAsync(string value, string type)
        {
            if (!IsInlineBase64(value)) return value;
            string? ext = GetRoundTripExtension(value, type);
            if (ext == null) return value;
            // The name is new each time and ignores anything in the data: blob_, then 32 hex
            // digits, then the extension.
            string safeName = $"blob_{Guid.NewGuid():N}{ext}";
            var url = await SaveBase64ToFileAsync(value, safeName, type);
            // A failed save returns the inline value unchanged.
            return url ?? value;
        }

    }
}
