using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace BrameNex.Helper
{
    /// <summary>
    /// AES-GCM jo kisi bhi IV length se khul jaye.
    ///
    /// len(IV)==12 → J0 = IV || 0x00000001
    /// len(IV)!=12 → J0 = GHASH(IV || pad || 64-bit lenIV), ek <see cref="GHash"/> instance se.
    /// </summary>
    public static partial class AesGcmAnyIv
    {
        /// <summary>
        /// The GCM tag is 16 bytes, the same as the block size, so GHash uses this constant for
        /// both.
        /// </summary>
        public const int TagSize = 16;

        /// <summary>GCM ka inc32: block ke akhri 4 baite (big-endian) +1, discard carry.</summary>
        private static void Inc32(byte[] block)
        {
            // Only the low 32 bits of the counter block count up, and uint addition wraps. For
            // example, 0xFFFFFFFF becomes 0 and bytes 0..11 stay unchanged.
            uint c = BinaryPrimitives.ReadUInt32BigEndian(block.AsSpan(12));
            BinaryPrimitives.WriteUInt32BigEndian(block.AsSpan(12), c + 1u);
        }

        /// <summary>
        /// AES-GCM decrypt without AAD (AES-ECB + GHASH + CTR): cipherAndTag is the ciphertext
        /// followed by the 16-byte tag. Null when the tag doesn't match.
        /// </summary>
        public static byte[]? Decrypt(byte[] key, ReadOnlySpan<byte> iv, ReadOnlySpan<byte> cipherAndTag)
        {
            if (cipherAndTag.Length < TagSize || iv.Length == 0) return null;
            using var aes = System.Security.Cryptography.Aes.Create();
            aes.Mode = System.Security.Cryptography.CipherMode.ECB;
            aes.Padding = System.Security.Cryptography.PaddingMode.None;
            aes.Key = key;
            using var ecb = aes.CreateEncryptor();
            byte[] h = new byte[TagSize], j0 = new byte[TagSize], lens = new byte[TagSize];
            ecb.TransformBlock(h, 0, TagSize, h, 0);
            var gh = new GHash(h);
            if (iv.Length == 12) { iv.CopyTo(j0); j0[15] = 1; }
            else
            {
                gh.Update(iv); gh.PadToBlock();
                BinaryPrimitives.WriteUInt64BigEndian(lens.AsSpan(8), (ulong)iv.Length * 8);
                gh.UpdateBlock(lens); gh.Final(j0); gh.Reset();
            }
            int n = cipherAndTag.Length - TagSize;
            var cipher = cipherAndTag.Slice(0, n);
            gh.Update(cipher); gh.PadToBlock();
            BinaryPrimitives.WriteUInt64BigEndian(lens.AsSpan(0), 0);
            BinaryPrimitives.WriteUInt64BigEndian(lens.AsSpan(8), (ulong)n * 8);
            gh.UpdateBlock(lens);
            byte[] s = new byte[TagSize], ek = new byte[TagSize];
            gh.Final(s);
            ecb.TransformBlock(j0, 0, TagSize, ek, 0);
            // Constant-time compare of the computed tag E(K, J0) ^ S with the received one.
            int diff = 0;
            for (int i = 0; i < TagSize; i++) diff |= ek[i] ^ s[i] ^ cipherAndTag[n + i];
            if (diff != 0) return null;

            // CTR from inc32(J0), a batch of counter blocks encrypted per call.
            var plain = new byte[n];
            var ctr = (byte[])j0.Clone();
            var blocks = new byte[4096];
            var stream = new byte[blocks.Length];
            for (int off = 0; off < n; off += blocks.Length)
            {
                int len = Math.Min(blocks.Length, n - off), count = (len + TagSize - 1) / TagSize;
                for (int b = 0; b < count; b++) { Inc32(ctr); Buffer.BlockCopy(ctr, 0, blocks, b * TagSize, TagSize); }
                ecb.TransformBlock(blocks, 0, count * TagSize, stream, 0);
                for (int i = 0; i < len; i++) plain[off + i] = (byte)(cipher[off + i] ^ stream[i]);
            }
            return plain;
        }

        /// <summary>
        /// GCM ka GHASH — Shoup 4-bit nibble table har GHASH instance ke liye. Per-block x*H mult
        /// bit-by-bit (128 iter) ke bajaye 16 precomputed entries se hota hai. Instance stateful hai
        /// (stream-safe).
        /// </summary>
        private sealed class GHash
        {
            // Shoup 4-bit precomputed table, H*k for k in [0..15]. Each entry is {hi,lo} 64-bit pair.
            // H is the GCM hash subkey (E_K(0^128)).
            private readonly ulong[] _hl = new ulong[16];
            /// <summary>
            /// _hh holds the high 64 bits and _hl the low 64 bits of each 128-bit table entry; they
            /// share an index.
            /// </summary>
            private readonly ulong[] _hh = new ulong[16];
            private readonly byte[] _y = new byte[16];      // running GHASH accumulator
            private readonly byte[] _partial = new byte[16]; // pending bytes awaiting a full block
            private int _partialLen;

            // Reduction table for the 4 bits shifted out per step.
            private static readonly ulong[] Last4 = { 0x0000, 0x1c20, 0x3840, 0x2460, 0x7080, 0x6ca0, 0x48c0, 0x54e0,
                                                      0xe100, 0xfd20, 0xd940, 0xc560, 0x9180, 0x8da0, 0xa9c0, 0xb5e0 };

            /// <summary>
            /// GCM puts the most significant bit first, so index 8 (binary 1000) holds H itself.
            /// Indexes 4, 2 and 1 are H shifted right once, twice and three times, each step
            /// reduced by 0xE1. Every other index is the XOR of those entries, because
            /// multiplication is linear. For example, 5 is 4 XOR 1 and 7 is 4 XOR 3.
            /// </summary>
            public GHash(ReadOnlySpan<byte> h)            // h = H = E_K(0^128)
            {
                ulong vh = BinaryPrimitives.ReadUInt64BigEndian(h);
                ulong vl = BinaryPrimitives.ReadUInt64BigEndian(h.Slice(8));
                _hl[8] = vl; _hh[8] = vh;               // _hl[8] = H
                _hl[0] = 0; _hh[0] = 0;                 // zero block
                for (int i = 4; i > 0; i >>= 1)
                {
                    ulong mask = (vl & 1) * 0xE1000000UL;
                    vl = (vh << 63) | (vl >> 1);
                    vh = (vh >> 1) ^ (mask << 32);
                    _hl[i] = vl; _hh[i] = vh;
                }
                for (int i = 2; i <= 8; i *= 2)
                {
                    vh = _hh[i]; vl = _hl[i];
                    for (int j = 1; j < i; j++)
                    {
                        _hh[i + j] = vh ^ _hh[j];
                        _hl[i + j] = vl ^ _hl[j];
                    }
                }
            }

            /// <summary>Fresh Y ke liye accumulator zero kar do (instance reuse).</summary>
            public void Reset()
            {
                // Must be called before hashing a new message; otherwise the old Y and any
                // leftover partial bytes carry over into it.
                Array.Clear(_y, 0, _y.Length);
                _partialLen = 0;
            }

            /// <summary>
            /// Data ko incrementally feed karo, full 16-byte blocks turant mix ho jaate hain (block loop
            /// hī — per byte nahi) — akhri partial block yaad rakho. <see cref="PadToBlock"/> pad karta hai.
            /// </summary>
            public void Update(ReadOnlySpan<byte> data)
            {
                int i = 0;
                // Pichhle Update ka partial block pehle poora karo.
                if (_partialLen > 0)
                {
                    // Bytes are carried between calls, so GHASH over data fed in chunks of 3, 13
                    // and 16 bytes matches GHASH over all 32 bytes fed at once.
                    while (_partialLen < TagSize && i < data.Length)
                        _partial[_partialLen++] = data[i++];
                    if (_partialLen < TagSize) return; // abhi bhi incomplete
                    UpdateBlock(_partial);
                    _partialLen = 0;
                }
                while (i + TagSize <= data.Length)       // bulk 16-byte blocks
                {
                    UpdateBlock(data.Slice(i, TagSize));
                    i += TagSize;
                }
                while (i < data.Length)
                    _partial[_partialLen++] = data[i++];
            }

            /// <summary>Bachi hui partial block ko 16 tak pad karo (zero) aur processed karo.</summary>
            public void PadToBlock()
            {
                // Zero padding is added only when bytes are pending. An exact multiple of 16
                // therefore adds no extra block, which keeps the AAD and ciphertext sections
                // block-aligned.
                if (_partialLen == 0) return;
                for (int i = _partialLen; i < TagSize; i++) _partial[i] = 0;
                UpdateBlock(_partial);
                _partialLen = 0;
            }

            /// <summary>Ek block process karo: Y = M(Y ^ block, H).</summary>
            public void UpdateBlock(ReadOnlySpan<byte> block)
            {
                for (int i = 0; i < TagSize; i++) _y[i] ^= block[i];
                Mult(_y);
            }

            /// <summary>Return Y (16 bytes).</summary>
            public void Final(Span<byte> output) => _y.CopyTo(output);

            // Shoup 4-bit GF(2^128) mult: x = x * H (x[0] MSB in GCM).
            private void Mult(byte[] x)
            {
                // The loop handles one nibble per step, low nibble then high, from byte 15 down to
                // 0. Each step shifts Z right by 4 bits and folds the 4 bits that fall off back in
                // through Last4. Byte 15's low nibble only seeds Z, which is why the i != 15
                // branch skips it.
                int lo = x[15] & 0x0f;
                ulong zh = _hh[lo];
                ulong zl = _hl[lo];
                for (int i = 15; i >= 0; i--)
                {
                    lo = x[i] & 0x0f;
                    int hi = (x[i] >> 4) & 0x0f;
                    if (i != 15)
                    {
                        int rem = (int)(zl & 0x0f);
                        zl = (zh << 60) | (zl >> 4);
                        zh >>= 4;
                        zh ^= Last4[rem] << 48;
                        zh ^= _hh[lo];
                        zl ^= _hl[lo];
                    }
                    int rem2 = (int)(zl & 0x0f);
                    zl = (zh << 60) | (zl >> 4);
                    zh >>= 4;
                    zh ^= Last4[rem2] << 48;
                    zh ^= _hh[hi];
                    zl ^= _hl[hi];
                }
                BinaryPrimitives.WriteUInt64BigEndian(x, zh);
                BinaryPrimitives.WriteUInt64BigEndian(x.AsSpan(8), zl);
            }
        }
    }

    /// <summary>
    /// Video storage (S3 / CloudFront, sirf https) se ek poori encrypted video fetch karo, us ka
    /// AES-GCM envelope (IV 12 ya 16 baite) decrypt karo, aur plaintext (base64 ho to un-base64 karke)
    /// mime ke saath return karo. Ek waqt me sirf ek download.
    /// </summary>
    public static class NativeVideoDownloader
    {
        /// <summary>
        /// 1 GiB cap, which also keeps every buffer index within int range for the (int) casts in
        /// FetchAsync.
        /// </summary>
        public const long MaxBytes = 1024L * 1024 * 1024;

        /// <summary>
        /// The 20-minute timeout covers the whole body, because the body is read through this
        /// client.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient()
        {
            Timeout = TimeSpan.FromMinutes(20)
        };

        /// <summary>
        /// Each download can hold up to 1 GiB in memory, plus copies while decoding, so only one
        /// runs at a time.
        /// </summary>
        private static readonly SemaphoreSlim OneAtATime = new SemaphoreSlim(1, 1);

        private static readonly Regex Base64Head = new Regex(@"^[A-Za-z0-9+/=\r\n]+$", RegexOptions.CultureInvariant);

        public sealed class Result
        {
            public byte[]? Video;
            public string? Mime;
            public string? Error;
        }

        private sealed class TooLargeException : Exception
        {
        }

        private static Result Fail(string error) => new Result { Error = error };

        public static bool IsAllowedUrl(string url)
        {
            // Only https is accepted, and the host must end with ".amazonaws.com" or
            // ".cloudfront.net". The leading dot means a bare "amazonaws.com" host is rejected.
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps) return false;
            string host = uri.Host.ToLowerInvariant();
            return host.EndsWith(".amazonaws.com", StringComparison.Ordinal) ||
                   host.EndsWith(".cloudfront.net", StringComparison.Ordinal);
        }

        public static async Task<Result> DownloadAsync(string url, string hexKey, Action<int, long, long>? progress, CancellationToken ct)
        {
            if (!IsAllowedUrl(url)) return Fail("unsupportedUrl");
            byte[]? key = ParseHexKey(hexKey);
            if (key == null) return Fail("badKey");

            // The URL and key are checked before waiting, so bad input never queues behind a
            // running download.
            await OneAtATime.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                byte[]? raw;
                try
                {
                    raw = await FetchAsync(url, progress, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown to the caller rather than turned into a "network"
                    // result.
                    throw;
                }
                catch (TooLargeException)
                {
                    return Fail("tooLarge");
                }
                catch (Exception ex)
                {
                    AppDebugLogger.Write("WARN", "VideoDl", "download fail: " + ex.GetType().Name + ": " + ex.Message);
                    return Fail("network");
                }
                if (raw == null || raw.Length == 0) return Fail("network");

                return await Task.Run(() =>
                {
                    // Setting raw and payload to null releases the large buffers early, since the
                    // decrypted copy now lives at the same time.
                    byte[]? payload = LooksBase64(raw) ? DecodeBase64InPlace(raw!) : raw;
                    raw = null;
                    if (payload == null) return Fail("decryptFailed");

                    // IV pehle aata hai: 12 ya 16 baite, baaki ciphertext + tag.
                    byte[]? plain = null;
                    // The IV length is not stored, so 12 is tried first and then 16. A 16-byte try
                    // only runs when the 12-byte decrypt returns null. Each try needs more than IV
                    // plus a 16-byte tag.
                    foreach (int ivLen in new[] { 12, 16 })
                    {
                        if (payload.Length > ivLen + AesGcmAnyIv.TagSize)
                        {
                            plain = AesGcmAnyIv.Decrypt(key, payload.AsSpan(0, ivLen), payload.AsSpan(ivLen));
                            if (plain != null) break;
                        }
                    }
                    payload = null;
                    if (plain == null) return Fail("decryptFailed");

                    // The decrypted content may itself be base64 text, so it gets a second decode.
                    if (LooksBase64(plain))
                    {
                        plain = DecodeBase64InPlace(plain);
                        if (plain == null) return Fail("decryptFailed");
                    }
                    return new Result { Video = plain, Mime = DetectMime(plain) };
                }, ct).ConfigureAwait(false);
            }
            finally
            {
                OneAtATime.Release();
            }
        }

        private static async Task<byte[]> FetchAsync(string url, Action<int, long, long>? progress, CancellationToken ct)
        {
            using HttpResponseMessage resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            long total = resp.Content.Headers.ContentLength ?? -1;
            // A declared length over the cap fails before any body bytes are read.
            if (total > MaxBytes) throw new TooLargeException();

            using Stream s = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
            // With a known length, exactly that many bytes are allocated. Without one, the buffer
            // starts at 4 MiB and doubles, capped at MaxBytes: 4, 8, 16 MiB and so on.
            byte[] buffer = total > 0 ? new byte[total] : new byte[4 * 1024 * 1024];
            long received = 0;
            int lastPct = -1;
            byte[] chunk = new byte[256 * 1024];
            while (true)
            {
                int n = await s.ReadAsync(chunk, 0, chunk.Length, ct).ConfigureAwait(false);
                if (n <= 0) break;
                if (received + n > buffer.Length)
                {
                    // A body longer than its declared Content-Length counts as too large, not as a
                    // reason to grow the buffer.
                    if (total > 0 || received + n > MaxBytes) throw new TooLargeException();
                    Array.Resize(ref buffer, (int)Math.Min(MaxBytes, Math.Max(buffer.Length * 2L, received + n)));
                }
                Buffer.BlockCopy(chunk, 0, buffer, (int)received, n);
                received += n;
                if (total > 0 && progress != null)
                {
                    // For example, 5 MiB received of 10 MiB gives 50. The callback fires only when
                    // the whole percent changes, at most 101 times, and any exception it throws is
                    // ignored.
                    int pct = (int)(received * 100 / total);
                    if (pct != lastPct)
                    {
                        lastPct = pct;
                        try { progress(pct, received, total); } catch { }
                    }
                }
            }
            // A short body with a known length throws an IOException, which the caller reports as
            // "network".
            if (total > 0 && received != total) throw new IOException($"adhoori file ({received}/{total})");
            if (buffer.Length != received) Array.Resize(ref buffer, (int)received);
            return buffer;
        }

        internal static bool LooksBase64(byte[]? data)
        {
            if (data == null || data.Length == 0) return false;
            // Only the first 100 bytes (trimmed) are tested, so the decision rests on the head of
            // the data alone.
            string head = Encoding.UTF8.GetString(data, 0, Math.Min(100, data.Length)).Trim();
            return head.Length > 0 && Base64Head.IsMatch(head);
        }

        internal static byte[]? DecodeBase64InPlace(byte[] data)
        {
            // Whitespace (space, CR, LF, tab) hata kar usi buffer me decode karo.
            int len = 0;
            for (int i = 0; i < data.Length; i++)
            {
                byte b = data[i];
                if (b != ' ' && b != '\r' && b != '\n' && b != '\t') data[len++] = b;
            }
            // Decoding in place works because output is always shorter than input: len base64
            // bytes give at most len*3/4 bytes. Any invalid or incomplete input returns null.
            if (Base64.DecodeFromUtf8InPlace(data.AsSpan(0, len), out int written) != OperationStatus.Done) return null;
            return data.AsSpan(0, written).ToArray();
        }

        internal static string DetectMime(byte[]? v)
        {
            // EBML header → webm
            if (v != null && v.Length >= 4 && v[0] == 0x1A && v[1] == 0x45 && v[2] == 0xDF && v[3] == 0xA3)
                return "video/webm";
            return "video/mp4";
        }

        internal static byte[]? ParseHexKey(string? hex)
        {
            if (string.IsNullOrWhiteSpace(hex)) return null;
            hex = hex.Trim();
            // Odd-length strings are rejected up front. Only 16, 24 or 32 bytes, the AES-128, 192
            // and 256 key sizes, are accepted, and invalid hex returns null.
            if (hex.Length % 2 != 0) return null;
            try
            {
                byte[] key = Enumerable.Range(0, hex.Length / 2).Select(i => byte.Parse(hex.Substring(i * 2, 2), System.Globalization.NumberStyles.AllowHexSpecifier)).ToArray();
                return key.Length is 16 or 24 or 32 ? key : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
