using System.Diagnostics;

namespace BrameNex.Helper
{
    /// <summary>
    /// Hands video work to ffmpeg found on PATH: an H.264/AAC MP4 the web player can play, and a
    /// JPEG of the first frame. Input and output pass through a temp folder that is removed after.
    /// </summary>
    public static class VideoPlaybackConverter
    {
        /// <summary>
        /// The limit applies per ffmpeg run. On expiry the process is killed and the caller gets
        /// null with a timeout error.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(10);

        public sealed class ConvertResult
        {
            public bool Success;
            public string? Error;
            public byte[]? Mp4;
            public string? Encoder;
        }

        public sealed class ThumbnailResult
        {
            public bool Success;
            public string? Error;
            public byte[]? Jpeg;
        }

        public static async Task<ConvertResult> ConvertToPlayableMp4Async(byte[] source, string tag)
        {
            const string encoder = "libx264";
            var (output, error) = await RunFfmpegAsync(source, "out.mp4",
                $"-vf scale=trunc(iw/2)*2:trunc(ih/2)*2 -c:v {encoder} -preset veryfast -pix_fmt yuv420p -c:a aac -movflags +faststart", tag);
            return new ConvertResult { Success = output != null, Error = error, Mp4 = output, Encoder = encoder };
        }

        /// <summary>The first frame, scaled down so neither side exceeds maxSize.</summary>
        public static async Task<ThumbnailResult> ExtractThumbnailJpegAsync(byte[] source, string tag, int maxSize)
        {
            var (output, error) = await RunFfmpegAsync(source, "thumb.jpg",
                $"-frames:v 1 -vf \"scale=w=min({maxSize}\\,iw):h=min({maxSize}\\,ih):force_original_aspect_ratio=decrease\" -q:v 3", tag);
            return new ThumbnailResult { Success = output != null, Error = error, Jpeg = output };
        }

        private static async Task<(byte[]? Output, string? Error)> RunFfmpegAsync(byte[] source, string outName, string args, string tag)
        {
            // A fresh folder per call keeps concurrent runs from overwriting each other's in.bin
            // and output.
            var dir = Path.Combine(Path.GetTempPath(), "brx-ffmpeg-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(dir);
                string input = Path.Combine(dir, "in.bin"), output = Path.Combine(dir, outName);
                File.WriteAllBytes(input, source);
                // -nostdin and the redirected stdin keep ffmpeg from waiting on console input. -y
                // lets it write the output file without prompting.
                var psi = new ProcessStartInfo("ffmpeg", $"-nostdin -y -hide_banner -loglevel error -i \"{input}\" {args} \"{output}\"")
                {
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardInput = true,
                    CreateNoWindow = true
                };
                using var p = Process.Start(psi)!;
                // Reading stderr starts before the wait, so a full stderr pipe cannot stall ffmpeg
                // until the timeout.
                var stderr = p.StandardError.ReadToEndAsync();
                if (!await Task.Run(() => p.WaitForExit((int)Timeout.TotalMilliseconds)))
                {
                    try { p.Kill(); } catch { }
                    return (null, "ffmpeg timeout");
                }
                var err = (await stderr).Trim();
                // Exit code 0 alone is not trusted; a missing or empty output file also counts as
                // failure.
                if (p.ExitCode != 0 || !File.Exists(output) || new FileInfo(output).Length == 0)
                {
                    MediaDiagLogger.Write("VIDEO-CONVERT", $"{tag} → ffmpeg FAIL ❌ exit={p.ExitCode} {MediaDiagLogger.Short(err)}");
                    return (null, "ffmpeg fail: " + (err.Length > 0 ? err : "exit " + p.ExitCode));
                }
                return (File.ReadAllBytes(output), null);
            }
            catch (Exception ex)
            {
                // Win32Exception here means ffmpeg is not on PATH.
                MediaDiagLogger.Write("VIDEO-CONVERT", $"{tag} → ffmpeg nahi chala ❌ {ex.GetType().Name}: {ex.Message}");
                return (null, "ffmpeg nahi chala: " + ex.Message);
            }
            finally
            {
                // Cleanup errors are ignored so they never replace the result already returned.
                try { Directory.Delete(dir, true); } catch { }
            }
        }
    }
}
