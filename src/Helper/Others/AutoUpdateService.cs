/*
 * Checks a remote version manifest, downloads an installer and accepts it only after several
 * separate checks. CheckForUpdateAsync fetches the manifest text and its detached ".sig" file
 * through one shared HttpClient. That client's TLS callback requires the chain root's public-key
 * hash to be in a fixed set. The method then verifies an ECDSA P-256 signature over the raw
 * manifest bytes, parses both versions and limits the download URL to https on the manifest's own
 * host. The result's DownloadUrl and Sha256 are the inputs DownloadFileAsync takes; it makes up to
 * four resumable attempts, compares SHA-256 in constant time, then runs WinVerifyTrust and an
 * exact signer CN/O check.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace BrameNex.Helper.Others
{
    /// <summary>
    /// Holds no instance state: the instance methods share only the static pinned HttpClient and
    /// static constants, so separate instances behave the same.
    /// </summary>
    public class AutoUpdateService
    {
        // ⭐ TLS SPKI PIN — chain platform trust pass kare AUR in roots mein se kisi ek par khatam ho.
        //    Cert rotation ke liye NEW APP VERSION ship karna hoga.
        private static readonly HashSet<string> _pinnedRootSpkiSha256 = new(StringComparer.Ordinal)
        {
            "++MBgDH5WGvL9Bcn5Be30cRcL0f5O+NyoXuWtQdX1aI=",
            "f0KW/FtqTjs108NpYj42SrGvOB2PpxIVM8nWxjPqJGE=",
            "NqvDJlas/GRcYbcWE8S/IceH9cq77kg0jVhZeAPXq8k=",
            "9+ze1cZgR9KO1kZrVDxA4HQ6voHRCSVNz4RdTCx4U8U=",
            "KwccWaCgrnaw6tsrrSO61FgLacNgG2MMLq8GE6+oP5I=",
        };

        private const bool RequireVersionJsonSignature = true;
        private const bool RequireAuthenticodeSignature = true;

        // version.json signer ki public key (base64 SPKI DER, ECDSA P-256)
        private const string VersionSignerPublicKeyB64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEgWLqfVB5m9MR8uLP8+NmMN9SQe8hN1Np7tVzDNOmBEoIYRYpNlTXbsLGBXAFy9aV3PlbvPh/O+wUpkxyZI1w3Q==";

        private const string ExpectedSignerOrganization = "GARRITO.com Corp";
        private const string ExpectedSignerCommonName = "GARRITO.com Corp";

        /// <summary>
        /// Counts every attempt including the first, so a failing download gets three backoff waits
        /// (after attempts 1, 2 and 3) and no wait after the fourth.
        /// </summary>
        private const int MaxDownloadAttempts = 4;

        /// <summary>
        /// Re-armed after every successful read, so it limits silence between chunks, not the total
        /// download time.
        /// </summary>
        private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Each fetch (manifest and .sig) gets its own token with this limit, so the two requests
        /// together can take up to about 40 seconds.
        /// </summary>
        private static readonly TimeSpan VersionCheckTimeout = TimeSpan.FromSeconds(20);

        /// <summary>
        /// Created once per process; every request in this class goes through its pinned validation
        /// callback and no-redirect setting.
        /// </summary>
        private static readonly HttpClient _http = CreatePinnedHttpClient();

        private static HttpClient CreatePinnedHttpClient()
        {
            // With redirects off, a 3xx answer is returned as-is and fails the non-success checks,
            // so data is only ever read from the URL that was actually checked.
            HttpClient client = new HttpClient(new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = ValidateServerCertChain,
                AllowAutoRedirect = false
            });
            // Kept large so the client-wide limit does not cut off long installer downloads; the
            // shorter limits come from per-call tokens and the stall guard.
            client.Timeout = TimeSpan.FromHours(2);
            return client;
        }

        /// <summary>
        /// Accepts a server only when platform validation reports no policy errors AND the last
        /// chain element's key hash is in the pinned set; returning false aborts the TLS handshake,
        /// so the request throws.
        /// </summary>
        private static bool ValidateServerCertChain(HttpRequestMessage request, X509Certificate2? leaf, X509Chain? chain, System.Net.Security.SslPolicyErrors sslErrors)
        {
            if (sslErrors != System.Net.Security.SslPolicyErrors.None) return false;
            if (chain == null || chain.ChainElements.Count == 0) return false;
            // The last element of the built chain is the root end, so the pin applies to the
            // root's key, not the leaf's.
            string? rootSpki = ComputeSpkiSha256(chain.ChainElements[^1].Certificate);
            if (rootSpki != null && _pinnedRootSpkiSha256.Contains(rootSpki)) return true;
            return false;
        }

        /// <summary>
        /// Hashes the DER SubjectPublicKeyInfo rather than the whole certificate, so a reissued
        /// root that keeps the same key still matches; any failure yields null, which the caller
        /// treats as a mismatch.
        /// </summary>
        private static string? ComputeSpkiSha256(X509Certificate2? cert)
        {
            if (cert == null) return null;
            try
            {
                byte[] spki = cert.PublicKey.ExportSubjectPublicKeyInfo();
                return Convert.ToBase64String(SHA256.HashData(spki));
            }
            catch (Exception) { return null; }
        }

        // ⭐ Inno Setup app ki AppId
        private const string InnoAppId = "{F7D3A9B2-4E8C-4F1A-B6D5-2C9E7A3F5B8D}";

        /// <summary>
        /// Installed version ka single source of truth.
        /// Order: chal rahi exe ka file version → assembly version → registry (Inno uninstall key).
        /// </summary>
        public static string GetInstalledVersion()
        {
            // 1) ⭐ SABSE BHAROSEMAND — ye ASLI file jo abhi chal rahi hai.
            try
            {
                // ProcessPath can be null, and the file check guards against a path that no longer
                // exists.
                string? exe = Environment.ProcessPath;
                if (!string.IsNullOrWhiteSpace(exe) && File.Exists(exe))
                {
                    var info = FileVersionInfo.GetVersionInfo(exe);
                    // FileVersion pehle, phir ProductVersion — dono parse-safe.
                    string? fromExe = Normalize(info.FileVersion) ?? Normalize(info.ProductVersion);
                    // Returning here means the exe version wins even when the assembly or registry
                    // disagree.
                    if (fromExe != null) return fromExe;
                }
            }
            catch (Exception) { /* fall through */ }

            // 2) Assembly version
            try
            {
                string? fromAssembly = Normalize(Assembly.GetExecutingAssembly().GetName().Version?.ToString());
                if (fromAssembly != null) return fromAssembly;
            }
            catch (Exception) { /* fall through */ }

            // 3) Registry (Inno uninstall key ka DisplayVersion)
            try
            {
                string? fromReg = Normalize(ReadFromRegistry());
                if (fromReg != null) return fromReg;
            }
            catch (Exception) { /* fall through */ }

            // With every source failing, callers get "0.0.0", which any parseable remote version
            // above 0.0.0 beats in the comparison.
            return "0.0.0";
        }

        private static string? Normalize(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            string v = NormalizeVersion(raw.Trim());
            if (!Version.TryParse(v, out var parsed)) return null;
            if (parsed.Major == 0 && parsed.Minor == 0 && parsed.Build <= 0) return null;
            return v;
        }

        private static string? ReadFromRegistry()
        {
            // The same two subkey paths are each tried under both the current-user and
            // local-machine hives below.
            const string userKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + InnoAppId + "_is1";
            const string machineKey = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\" + InnoAppId + "_is1";

            // Order fixes priority: both current-user paths first, then both local-machine paths;
            // the first non-blank value wins.
            string?[] candidates =
            {
                TryRead(Registry.CurrentUser, userKey),
                TryRead(Registry.CurrentUser, machineKey),
                TryRead(Registry.LocalMachine, userKey),
                TryRead(Registry.LocalMachine, machineKey),
            };

            foreach (var c in candidates)
                if (!string.IsNullOrWhiteSpace(c)) return c;
            return null;
        }

        /// <summary>
        /// A missing key makes OpenSubKey return null and the ?. yields null; a DisplayVersion
        /// stored as a non-string also becomes null through the as cast.
        /// </summary>
        private static string? TryRead(RegistryKey root, string subKey)
        {
            try
            {
                using var k = root.OpenSubKey(subKey);
                return k?.GetValue("DisplayVersion") as string;
            }
            catch { return null; }
        }

        /// <summary>
        /// Fails closed: any fetch, signature, parse or URL-policy failure returns null after
        /// logging. A non-null result may still report IsUpdateAvailable false when the remote
        /// version is not newer.
        /// </summary>
        public async Task<UpdateCheckResult?> CheckForUpdateAsync(string versionCheckUrl, string currentVersion)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(versionCheckUrl)) return null;

                // Disposed at the end of the method; it only bounds the manifest fetch, because
                // the .sig fetch below creates its own source.
                using var checkCts = new CancellationTokenSource(VersionCheckTimeout);

                // ⭐ version.json ko raw string mein liya — signature RAW bytes par
                //    verify hoti hai. Deserialize NEECHE, isi string se.
                string json = await _http.GetStringAsync(versionCheckUrl, checkCts.Token);

                // ⭐ SIGNATURE: version.json.sig = base64 ECDSA P-256 signature. STRICT mode.
                string sigUrl = versionCheckUrl + ".sig";
                // Stays null when the .sig fetch fails, and VerifyVersionJsonSignature then
                // rejects, so a missing signature never lets the manifest through.
                string? sigB64 = null;
                using (var sigCts = new CancellationTokenSource(VersionCheckTimeout))
                {
                    try
                    {
                        // Trimming drops a trailing newline or spaces around the base64 text,
                        // which Convert.FromBase64String would otherwise have to cope with.
                        string sigRaw = await _http.GetStringAsync(sigUrl, sigCts.Token);
                        sigB64 = sigRaw?.Trim();
                    }
                    catch (Exception sigEx)
                    {
                        UpdateLogger.Warn("Check", $".sig fetch failed ({sigUrl}) — {sigEx.GetType().Name}: {sigEx.Message}");
                    }
                }
                // Runs before any parsing, so no field of an unverified manifest is acted on.
                if (!VerifyVersionJsonSignature(json, sigB64))
                {
                    // ⚠ STRICT: signature miss ya tampered — hard reject.
                    UpdateLogger.Error("Check", "version.json signature missing/invalid — STRICT mode → update REJECTED. Publish karte waqt version.json.sig upload + PUBLIC karna zaroori hai (sign: tools/update-signing).", null);
                    return null;
                }

                // Deserializes the exact string whose bytes were verified, so the signed content
                // and the parsed content cannot differ.
                var info = JsonSerializer.Deserialize<RemoteVersionInfo>(json);
                if (info == null || string.IsNullOrWhiteSpace(info.version))
                {
                    UpdateLogger.Error("Check", "version.json me 'version' field missing/blank — update skip.", null);
                    return null;
                }

                // ⭐ FAIL-CLOSED version parsing: parse fail = update SKIP + clear log line.
                if (!Version.TryParse(info.version, out Version? latest))
                {
                    // The remote version string is parsed as given, without NormalizeVersion, so
                    // all of its parts count in the comparison.
                    UpdateLogger.Error("Check", "remote version parse fail: '" + info.version + "' — update skip.", null);
                    return null;
                }
                if (!Version.TryParse(NormalizeVersion(currentVersion), out Version? current))
                {
                    UpdateLogger.Error("Check", "current version parse fail: '" + currentVersion + "' — update skip.", null);
                    return null;
                }

                // ⭐ Signed manifest ke baad bhi downloadUrl ka policy check (https + manifest ka host).
                if (!IsInstallerUrlAllowed(info.downloadUrl, versionCheckUrl, out var urlPolicyReason))
                {
                    // Runs even though the manifest is signed, limiting where the installer may
                    // come from to https on the manifest's host.
                    UpdateLogger.Error("Check", "downloadUrl REJECTED — " + urlPolicyReason, null);
                    return null;
                }

                // Sha256 is passed through unchecked here; DownloadFileAsync validates its format
                // before downloading.
                return new UpdateCheckResult
                {
                    IsUpdateAvailable = latest > current,
                    CurrentVersion = current.ToString(),
                    LatestVersion = latest.ToString(),
                    DownloadUrl = info.downloadUrl,
                    ReleaseNotes = info.releaseNotes ?? string.Empty,
                    Sha256 = info.sha256,
                };
            }
            catch (Exception ex)
            {
                // The outer catch turns timeouts, TLS rejections and deserialization errors into a
                // logged null result.
                UpdateLogger.Error("Check", "update check FAILED (url=" + versionCheckUrl + ")", ex);
                return null;
            }
        }

        // ⭐ URL POLICY: scheme == https AND host == manifest ka host (exact match).
        private static bool IsInstallerUrlAllowed(string downloadUrl, string manifestUrl, out string? reason)
        {
            // Reason is set on every false path and stays null only when true is returned.
            reason = null;
            if (string.IsNullOrWhiteSpace(downloadUrl)) { reason = "downloadUrl khaali hai"; return false; }
            if (!Uri.TryCreate(downloadUrl, UriKind.Absolute, out Uri? dlUri)) { reason = "downloadUrl absolute URI nahi"; return false; }
            if (!string.Equals(dlUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) { reason = "scheme '" + dlUri.Scheme + "' — sirf https allowed"; return false; }
            if (!Uri.TryCreate(manifestUrl, UriKind.Absolute, out Uri? manUri)) { reason = "manifest URL parse nahi hui"; return false; }
            // Only the host names are compared, ignoring case; port and path are not compared, and
            // a subdomain of the manifest host counts as a mismatch.
            if (!string.Equals(dlUri.Host, manUri.Host, StringComparison.OrdinalIgnoreCase))
            {
                reason = $"host '{dlUri.Host}' manifest host '{manUri.Host}' se match nahi karta";
                return false;
            }
            return true;
        }

        /// <summary>version.json (raw string ke UTF-8 bytes) ke liye ECDSA-P256 signature verify karo.
        ///     Public key SPKI DER. Koi bhi gadbad (bad key blob/sig) = false.</summary>
        private static bool VerifyVersionJsonSignature(string json, string? signatureB64)
        {
            // Blank or missing signature text rejects at once, before any key or crypto work.
            if (string.IsNullOrWhiteSpace(signatureB64)) return false;

            // ⚠ Placeholder key reject
            if (string.IsNullOrWhiteSpace(VersionSignerPublicKeyB64) || VersionSignerPublicKeyB64.StartsWith("REPLACE_WITH"))
                return false;

            // Any exception here (bad base64, a key blob that won't import, a wrong-size
            // signature) ends as false through the catch below.
            try
            {
                byte[] pub = Convert.FromBase64String(VersionSignerPublicKeyB64);
                byte[] sig = Convert.FromBase64String(signatureB64!);
                // The UTF-8 bytes of the string as received must equal the bytes that were signed;
                // re-serializing the JSON could change spacing or key order and break
                // verification.
                byte[] data = Encoding.UTF8.GetBytes(json);   // ⭐ raw bytes verbatim — JsonSerializer.Serialize NAHI
                using var ecdsa = ECDsa.Create();
                // Reads the curve and point from the SPKI DER, so the key type comes from the blob
                // itself.
                ecdsa.ImportSubjectPublicKeyInfo(pub, out _);
                // This overload hashes the data with SHA-256 and expects the fixed-size IEEE P1363
                // form (r‖s, 64 bytes for P-256), not a DER-encoded signature.
                return ecdsa.VerifyData(data, sig, HashAlgorithmName.SHA256);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Steps run in a fixed order: https check, hash parse, download with retries, size log,
        /// SHA-256 compare, Authenticode check. Every failure throws, and once writing has begun
        /// each failure path shown deletes savePath before throwing.
        /// </summary>
        public async Task DownloadFileAsync(string downloadUrl, string savePath, string expectedSha256, IProgress<int>? progress, CancellationToken cancellationToken)
        {
            // ⭐ Defense-in-depth: sirf absolute https URL.
            if (!Uri.TryCreate(downloadUrl, UriKind.Absolute, out var dlUri)
                || !string.Equals(dlUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                UpdateLogger.Error("Download", "installer URL HTTPS nahi: " + downloadUrl, null);
                throw new InvalidOperationException("Update rejected: installer URL must be absolute HTTPS.");
            }

            // Expected hash pehle hi parse kar lo, taake hash valid na ho to download waste na ho.
            byte[] expectedBytes;
            try
            {
                // Parsed before any network traffic, so a malformed hash fails quickly instead of
                // after a full download.
                expectedBytes = ParseExpectedHash(expectedSha256);
            }
            catch (Exception hashEx)
            {
                UpdateLogger.Error("Download", "expected hash invalid: '" + expectedSha256 + "'", hashEx);
                throw;
            }

            // -1 stands for an unknown total size; receivedBytes doubles as the resume offset
            // passed to each attempt.
            long totalBytes = -1;
            long receivedBytes = 0;
            Exception? lastError = null;

            // ⭐ RESUME: attempt > 1 HTTP Range se wahin se uthata hai jahan se toota
            for (int attempt = 1; attempt <= MaxDownloadAttempts; attempt++)
            {
                // Checked at the top of each attempt so a cancel during a retry loop stops before
                // a new request is sent.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    (totalBytes, receivedBytes) = await DownloadAttemptAsync(
                        downloadUrl, savePath, receivedBytes, attempt, progress, cancellationToken);
                    // Clearing lastError marks success for the check after the loop.
                    lastError = null;
                    break;   // ⭐ file poori mil gayi
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // The when filter means only a caller-requested cancel lands here; stall
                    // timeouts and other cancellations fall to the next catch and are retried.
                    UpdateLogger.Info("Download", $"user ne CANCEL kiya — {receivedBytes:N0} / {(totalBytes > 0 ? totalBytes.ToString("N0") : "?")} bytes.");
                    TryDeleteFile(savePath);
                    throw;   // ⭐ cancel = user ki marzi, retry NAHI
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    // The resume point comes from the file on disk, because the failed attempt's
                    // byte counter is lost with its exception; a missing file gives 0, so the next
                    // attempt starts over.
                    receivedBytes = SafeFileLengthBytes(savePath);   // partial bachi file
                    UpdateLogger.Warn("Download", $"attempt {attempt}/{MaxDownloadAttempts} FAIL — {receivedBytes:N0} bytes disk par. {ex.GetType().Name}: {ex.Message}");

                    // No backoff after the last attempt; lastError stays set and the code below
                    // reports the failure.
                    if (attempt == MaxDownloadAttempts) break;

                    var backoff = TimeSpan.FromSeconds(2 * attempt);   // ⭐ 2s, 4s, 6s
                    UpdateLogger.Info("Download", $"{backoff.TotalSeconds:0}s baad resume karenge ({receivedBytes:N0} bytes se).");
                    // Uses the caller's token, so a cancel during the wait throws out of the
                    // method at once.
                    await Task.Delay(backoff, cancellationToken);
                }
            }

            // Reached only when every attempt failed, because a success clears lastError and
            // breaks out of the loop.
            if (lastError != null)
            {
                UpdateLogger.Error("Download", $"download NAAKAAM — {MaxDownloadAttempts} koshishein, aakhri position {receivedBytes:N0} / {(totalBytes > 0 ? totalBytes.ToString("N0") : "?")} bytes (url={downloadUrl})", lastError);
                TryDeleteFile(savePath);   // ⭐ aadhi file = agle update par corrupt hogi

                // ⭐ user ko sirf network wali baat
                string pct = totalBytes > 0 && receivedBytes > 0
                    ? $" (stopped around {(int)((double)receivedBytes / totalBytes * 100)}%)"
                    : "";
                // The percentage is added only when both sizes are known, for example 30,000,000
                // of 120,000,000 bytes gives " (stopped around 25%)".
                throw new InvalidOperationException(
                    $"Download could not complete after {MaxDownloadAttempts} attempts{pct}. " +
                    "Please check your internet connection and try again.", lastError);
            }

            // ⭐ SIZE SANITY
            if (totalBytes > 0 && receivedBytes != totalBytes)
            {
                // A size mismatch is only logged here; the SHA-256 comparison below is what
                // rejects a wrong file.
                UpdateLogger.Error("Download", $"ADHOORA download — {receivedBytes:N0} bytes mile, {totalBytes:N0} expected the.", null);
            }

            // ⭐ INTEGRITY — downloaded file ka hash nikalo + match karo.
            byte[] actualBytes;
            try
            {
                // Opened read-only with FileShare.Read, and hashed in a stream so the installer is
                // never loaded whole into memory.
                await using var verifyStream = new FileStream(savePath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 81920, useAsync: true);
                using var sha = System.Security.Cryptography.SHA256.Create();
                actualBytes = await sha.ComputeHashAsync(verifyStream, cancellationToken);
            }
            catch (Exception ex)
            {
                UpdateLogger.Error("Verify", "downloaded file ka hash nikalte waqt fail: " + savePath, ex);
                TryDeleteFile(savePath);
                throw;
            }

            // ⭐ Constant-time compare (FixedTimeEquals ReadOnlySpan<byte> chahta hai)
            if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(expectedBytes, actualBytes))
            {
                // Hex forms are built only for the log and the exception message; the comparison
                // above works on the raw bytes.
                string actualHex = Convert.ToHexString(actualBytes);
                string expectedHex = Convert.ToHexString(expectedBytes);
                UpdateLogger.Error("Verify", $"SHA-256 MISMATCH — download reject.\n    expected  : {expectedHex}\n    actual    : {actualHex}\n    size      : {SafeFileLength(savePath)} bytes\n    aam wajah : S3 par exe replace hui magar version.json ka sha256 purana reh gaya.", null);
                TryDeleteFile(savePath);
                throw new InvalidOperationException(
                    "Update integrity check FAILED — possible tampering detected.\n" +
                    $"Expected: {expectedHex}\nActual:   {actualHex}\n\n" +
                    "Installer file deleted. Update aborted.");
            }

            // The hash matching is not the last check; the Authenticode check below still has to
            // pass.
            UpdateLogger.Info("Verify", "SHA-256 OK — " + savePath);

            // ⭐ SIGNATURE VERIFICATION — Authenticode + signer identity check
            if (!VerifyAuthenticodeSignature(savePath))
            {
                // Reached both for a missing or untrusted signature and for a valid signature from
                // a different signer.
                UpdateLogger.Error("Authenticode", "installer signature missing/untrusted — STRICT mode → update REJECTED.", null);
                TryDeleteFile(savePath);
                throw new InvalidOperationException(
                    "Update REJECTED — installer ka Authenticode signature missing/untrusted.\n" +
                    "Installer file deleted.");
            }
            UpdateLogger.Info("Authenticode", "installer signature OK.");
        }

        /// <summary>
        /// Runs one GET from resumeFrom and returns the total size (or -1) and the bytes now on
        /// disk. It throws on a non-success status, on a stall, or when the stream ends before the
        /// known total.
        /// </summary>
        private static async Task<(long totalBytes, long receivedBytes)> DownloadAttemptAsync(
            string downloadUrl, string savePath, long resumeFrom, int attempt,
            IProgress<int>? progress, CancellationToken cancellationToken)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, downloadUrl);
            // With no resume offset no Range header is sent, so the server returns the whole file.
            if (resumeFrom > 0)
            {
                // ⭐ "bytes=N-" = N ke baad se poora resource — server 206 + Content-Range
                request.Headers.Range = new RangeHeaderValue(resumeFrom, null);
            }

            // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk
            // instead of buffered in memory.
            using var response = await _http.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

            UpdateLogger.Info("Download", $"attempt {attempt}: HTTP {(int)response.StatusCode} {response.StatusCode}" + (resumeFrom > 0 ? $" (Range se {resumeFrom:N0})" : "") + " content-length=" + (response.Content.Headers.ContentLength?.ToString() ?? "unknown"));

            // 206 Partial Content is in the 2xx range, so a resumed response passes.
            response.EnsureSuccessStatusCode();   // 206 bhi success hai

            // Example: resuming at 40,000,000 with a 206 and Content-Range "bytes
            // 40000000-99999999/100000000" gives a total of 100,000,000. A 200 with Content-Length
            // 100,000,000 resets resumeFrom to 0 and gives the same total. With no length header
            // the total is -1, and progress is not reported.
            bool resumed = response.StatusCode == System.Net.HttpStatusCode.PartialContent;
            if (resumeFrom > 0 && !resumed)
            {
                UpdateLogger.Warn("Download", "server ne Range ignore kiya (206 ke bajaye 200) — file zero se dobara download hogi.");
                // Resetting here also makes the file open with FileMode.Create below, truncating
                // the old partial data instead of appending a full copy after it.
                resumeFrom = 0;   // server full file de raha hai — append galat hoga
            }

            // ⭐ Total file size: 206 par Content-Range  "bytes N-M/TOTAL" se
            //    (Content-Length sirf REMAINING portion batata hai)
            long totalBytes = resumed && response.Content.Headers.ContentRange?.Length is { } rangeTotal
                ? rangeTotal
                : (response.Content.Headers.ContentLength is { } cl ? resumeFrom + cl : -1);

            // Counting starts from the resume offset so progress and the final total check cover
            // the whole file, not just this attempt's bytes.
            long receivedBytes = resumeFrom;   // ⭐ progress pehle se bache hue se count
            var buffer = new byte[81920];
            // Starting at -10 makes the first chunk log even at 0%.
            int lastLoggedPercent = -10;

            using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
            // Append keeps the bytes already on disk; Create truncates any leftover file.
            // FileShare.None blocks other writers during the attempt.
            using var fileStream = new FileStream(savePath,
                resumeFrom > 0 ? FileMode.Append : FileMode.Create,
                FileAccess.Write, FileShare.None, buffer.Length, useAsync: true);

            // ⭐ STALL GUARD: itne waqt mein koi byte nahi aaya = connection behis hai
            using var stallCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Linked to the caller's token, so a user cancel also cancels reads; the catch below
            // tells the two cases apart.
            stallCts.CancelAfter(StallTimeout);

            while (true)
            {
                int read;
                try
                {
                    // A cancel from the stall timer alone surfaces as TimeoutException, which the
                    // outer loop retries; a user cancel passes through unchanged.
                    read = await contentStream.ReadAsync(buffer, stallCts.Token);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // stallCts se cancel hua (user se nahi, stall guard se)
                    throw new TimeoutException(
                        $"Download stalled — {StallTimeout.TotalSeconds:0}s tak koi data nahi aaya " +
                        $"({receivedBytes:N0} bytes par).");
                }

                // A zero-length read is end of stream; whether the file is complete is checked
                // after the loop.
                if (read <= 0) break;   // ⭐ 0 = server ne stream close ki (EOF)

                await fileStream.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                receivedBytes += read;
                // CancelAfter re-arms the timer from now, so the 60-second window restarts after
                // every chunk.
                stallCts.CancelAfter(StallTimeout);   // ⭐ data mila = guard reset

                if (totalBytes > 0)
                {
                    // Example: 50,000,000 of 200,000,000 bytes → 25; progress is reported on every
                    // chunk, but the log only about every 10 points.
                    int percent = (int)((double)receivedBytes / totalBytes * 100);
                    progress?.Report(percent);

                    if (percent >= lastLoggedPercent + 10)
                    {
                        lastLoggedPercent = percent;
                        UpdateLogger.Info("Download", $"{percent}%  ({receivedBytes:N0} / {totalBytes:N0} bytes)");
                    }
                }
            }

            // Flushed before returning so the hash pass in DownloadFileAsync reads all written
            // bytes.
            await fileStream.FlushAsync(cancellationToken);

            // ⭐ TRUNCATION = throw → outer retry uthayega.
            if (totalBytes > 0 && receivedBytes < totalBytes)
            {
                // A short stream can only be detected when the total is known; with -1 an early
                // close returns as success and only the hash check can catch it.
                throw new IOException($"Connection closed early — {receivedBytes:N0} / {totalBytes:N0} bytes.");
            }

            // ⭐ SHA-256 verify DownloadFileAsync mein hota hai (saare retries ke baad), yahan nahi.
            return (totalBytes, receivedBytes);
        }

        /// <summary>
        /// ⭐ Downloaded installer ka Authenticode signature + signer identity verify karo.
        /// (1) WinVerifyTrust — signature embedded + valid + chain trusted,
        /// (2) Signer ka O + CN exact match.
        /// </summary>
        private static bool VerifyAuthenticodeSignature(string filePath)
        {
            // Any exception (no embedded signature, unreadable file) is caught below and reported
            // as false, so callers only see true or false.
            try
            {
                // ⭐ PHASE 1 — WinVerifyTrust: signature embed hai + valid + chain trusted
                if (!IsAuthenticodeTrusted(filePath))
                {
                    UpdateLogger.Warn("Authenticode", "WinVerifyTrust FAILED — signature missing / invalid / untrusted chain / revoked.");
                    return false;
                }

                // ⭐ PHASE 2 — Signer identity
                using var bareCert = X509Certificate.CreateFromSignedFile(filePath);
                // CreateFromSignedFile above reads the signer certificate from the file's embedded
                // signature; wrapping it in X509Certificate2 gives access to SubjectName for the
                // RDN parse.
                using var cert2 = new X509Certificate2(bareCert);
                if (!IsExpectedSigner(cert2))
                {
                    UpdateLogger.Warn("Authenticode", "signer '" + cert2.Subject + "' GARRITO.com Corp NAHI — REJECT.");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Only the message is logged, and the update is then rejected by the caller.
                UpdateLogger.Warn("Authenticode", "verify failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Signer ka Subject RDN-wise parse karke CN + O ka EXACT check.
        /// </summary>
        private static bool IsExpectedSigner(X509Certificate2 cert)
        {
            // Both fields start null, so a subject missing either CN or O fails the ordinal
            // comparison below.
            string? cn = null, org = null;
            // Multi-valued RDNs are skipped; if a subject repeats CN or O, the last one enumerated
            // wins.
            foreach (var rdn in cert.SubjectName.EnumerateRelativeDistinguishedNames(reversed: true))
            {
                if (rdn.HasMultipleElements) continue;   // O aur CN dono single-valued hain
                string? attr = rdn.GetSingleElementType().Value;
                if (attr == "2.5.4.3")          // CN
                    cn = rdn.GetSingleElementValue();
                else if (attr == "2.5.4.10")    // O
                    org = rdn.GetSingleElementValue();
            }

            // Ordinal comparison, so case and every character must match the constants exactly.
            return string.Equals(cn, ExpectedSignerCommonName, StringComparison.Ordinal)
                && string.Equals(org, ExpectedSignerOrganization, StringComparison.Ordinal);
        }

        // ⭐ WinVerifyTrust constants
        private const uint WTD_UI_NONE = 0x00000002;            // UI suppress — silent mode
        /// <summary>
        /// Used on the second WinVerifyTrust call, which runs only after the revocation check could
        /// not complete.
        /// </summary>
        private const uint WTD_REVOKE_NONE = 0x00000000;        // revocation skip
        private const uint WTD_REVOKE_WHOLECHAIN = 0x00000001;  // poori chain ka revocation check
        /// <summary>
        /// Sent only when revocation checking is on, so the root itself is not checked for
        /// revocation.
        /// </summary>
        private const uint WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT = 0x00000080;
        /// <summary>
        /// These three results mean revocation status could not be found; IsAuthenticodeTrusted
        /// treats them as a reason to retry without revocation, not as a rejection.
        /// </summary>
        private const int CERT_E_REVOCATION_FAILURE = -2146762482;   // 0x800B010E
        private const int CRYPT_E_REVOCATION_OFFLINE = -2146885613;  // 0x80092013
        private const int CRYPT_E_NO_REVOCATION_CHECK = -2146885614; // 0x80092012

        /// <summary>
        /// WinVerifyTrust pehle poori chain ke revocation check ke saath. Agar revocation
        /// server tak pohanch na ho, to ek baar bina revocation check ke dobara verify.
        /// </summary>
        private static bool IsAuthenticodeTrusted(string filePath)
        {
            // Zero means the signature and chain passed; any other value is an HRESULT-style error
            // code.
            int result = RunWinVerifyTrust(filePath, WTD_REVOKE_WHOLECHAIN);

            // ⭐ Revocation offline → bina revocation check ek BAAR phir verify
            if (result == CERT_E_REVOCATION_FAILURE || result == CRYPT_E_REVOCATION_OFFLINE
                || result == CRYPT_E_NO_REVOCATION_CHECK)
            {
                UpdateLogger.Warn("Authenticode", $"revocation server tak nahi pohanch sake (0x{result:X8}) — bina revocation check.");
                // A second failure here, or any non-revocation error from the first call, leaves
                // result non-zero and rejects the file.
                result = RunWinVerifyTrust(filePath, WTD_REVOKE_NONE);
            }

            if (result != 0)
                UpdateLogger.Warn("Authenticode", $"WinVerifyTrust result 0x{result:X8}.");

            // Only an exact zero counts as passing.
            return result == 0;
        }

        /// <summary>
        /// Low-level WinVerifyTrust call — ek revocation setting se.
        /// </summary>
        private static int RunWinVerifyTrust(string filePath, uint revocationChecks)
        {
            // WinVerifyTrust ko WINTRUST_FILE_INFO structure lagta hai
            WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
                pcwszFilePath = filePath,
                hFile = IntPtr.Zero,
                pgKnownSubject = IntPtr.Zero
            };

            // WINTRUST_DATA carries a pointer to this structure, so it has to live in unmanaged
            // memory for the duration of the call.
            IntPtr fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
            IntPtr trustDataPtr = IntPtr.Zero;
            try
            {
                // false because the memory is newly allocated and holds no earlier structure to
                // free.
                Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

                // WTD_UI_NONE keeps the check silent, and the choice field tells the API to read
                // pFile as a WINTRUST_FILE_INFO.
                WINTRUST_DATA trustData = new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                    dwUIChoice = WTD_UI_NONE,
                    fdwRevocationChecks = revocationChecks,
                    dwUnionChoice = WTD_CHOICE_FILE,
                    pFile = fileInfoPtr,
                    dwStateAction = WTD_STATEACTION_VERIFY,
                    dwProvFlags = revocationChecks == WTD_REVOKE_NONE
                        ? 0
                        : WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT,
                };

                // Written to unmanaged memory so WinVerifyTrust can fill in its state handle,
                // which is read back below.
                trustDataPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_DATA>());
                Marshal.StructureToPtr(trustData, trustDataPtr, false);

                // A zero window handle together with WTD_UI_NONE means no dialog is shown.
                int result = WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, trustDataPtr);

                // The verify call stores a state handle in hWVTStateData, so the struct is read
                // back and sent again with the CLOSE action to release that state.
                WINTRUST_DATA closeState = Marshal.PtrToStructure<WINTRUST_DATA>(trustDataPtr)!;
                closeState.dwStateAction = WTD_STATEACTION_CLOSE;
                Marshal.StructureToPtr(closeState, trustDataPtr, false);
                // The close call's return value is ignored; only the verify result is returned.
                WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, trustDataPtr);

                return result;
            }
            catch (Exception) { return unchecked((int)0x80004005); /* E_FAIL */ }
            finally
            {
                // DestroyStructure frees the path string that StructureToPtr marshalled, and
                // FreeHGlobal then frees the block itself.
                if (fileInfoPtr != IntPtr.Zero)
                {
                    Marshal.DestroyStructure<WINTRUST_FILE_INFO>(fileInfoPtr);
                    Marshal.FreeHGlobal(fileInfoPtr);
                }
                if (trustDataPtr != IntPtr.Zero)
                {
                    // Freed whether the calls succeeded or threw, and only when it was allocated.
                    Marshal.FreeHGlobal(trustDataPtr);
                }
            }
        }

        // ⭐ WINTRUST_DATA & WINTRUST_FILE_INFO structs (WinTrust.h) — fields native order mein.
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_DATA
        {
            /// <summary>
            /// Field order, types and count must match the native struct, because cbStruct reports
            /// its marshalled size to the API.
            /// </summary>
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            /// <summary>
            /// Marshalled as a wide string; it is left null in every struct this class builds.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)] public string? pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            /// <summary>
            /// Set to the marshalled size so the API can check which structure version it got.
            /// </summary>
            public uint cbStruct;
            /// <summary>
            /// Marshalled as a wide-character path; hFile stays zero, so the API opens the file by
            /// this path.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// The action identifier passed to both the verify call and the close call.
        /// </summary>
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        private const uint WTD_CHOICE_FILE = 1;
        /// <summary>
        /// VERIFY runs the check and keeps state; CLOSE releases that state and must follow each
        /// VERIFY.
        /// </summary>
        private const uint WTD_STATEACTION_VERIFY = 1;
        private const uint WTD_STATEACTION_CLOSE = 2;

        // ⭐ WinVerifyTrust P/Invoke — wintrust.dll ka entry point.
        [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, IntPtr pWVTData);

        // ⭐ STRICT HEX PARSE + VALIDATION: separators hata kar exactly 64 hex chars zaroori.
        private static byte[] ParseExpectedHash(string? expectedSha256)
        {
            // A blank hash is rejected outright, so a manifest without sha256 can never be
            // installed.
            if (string.IsNullOrWhiteSpace(expectedSha256))
                throw new InvalidOperationException("Update rejected: integrity hash (sha256) missing in update metadata.");

            // Separators are stripped before the length check, for example "AB:CD:…" or "ab-cd-…"
            // with 32 byte pairs becomes 64 characters.
            string normalized = expectedSha256.Replace("-", "").Replace(" ", "").Replace(":", "").Trim();
            if (normalized.Length != 64)
                throw new InvalidOperationException($"Update rejected: SHA-256 must be 64 hex chars, got {normalized.Length}.");

            try
            {
                // Accepts upper- and lower-case hex; any other character throws and is turned into
                // the message below.
                return Convert.FromHexString(normalized);
            }
            catch
            {
                throw new InvalidOperationException("Update rejected: SHA-256 in update metadata is not valid hex.");
            }
        }

        private static void TryDeleteFile(string path)
        {
            // Errors are swallowed so cleanup never hides the exception the caller is about to
            // throw.
            try { if (File.Exists(path)) File.Delete(path); } catch { /* cleanup best effort */ }
        }

        private static string SafeFileLength(string path)
        {
            // Used only for log text, giving a formatted length or "?".
            try { return File.Exists(path) ? new FileInfo(path).Length.ToString("N0") : "?"; }
            catch { return "?"; }
        }

        private static long SafeFileLengthBytes(string path)
        {
            // Returns 0 when the file is missing or unreadable, which makes the next attempt start
            // from zero with FileMode.Create.
            try { return File.Exists(path) ? new FileInfo(path).Length : 0; } catch { return 0; }
        }

        private static string NormalizeVersion(string version)
        {
            // Blank input gives "0.0.0", which then parses to a zero version.
            if (string.IsNullOrWhiteSpace(version)) return "0.0.0";
            string[] parts = version.Trim().Split('.');
            if (parts.Length < 3) return version;
            return $"{parts[0]}.{parts[1]}.{parts[2]}";
        }
    }
}
