using System.Security.Cryptography;

namespace BrameNex.Helper.Others
{
    /// <summary>
    /// Protects media files with DPAPI (CurrentUser) and a per-install entropy. The entropy is
    /// kept DPAPI-protected in %AppData%\GarriToApp\secure.dat. Legacy media files were protected
    /// without entropy; they are still read and are upgraded by the legacy sweep.
    /// </summary>
    public static class SecureConfigService
    {
        public enum MediaUpgradeResult { Upgraded, AlreadyCurrent, NotOurs, NoEntropy, Failed }

        private static readonly string SecurePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GarriToApp", "secure.dat");

        private static readonly object _sync = new();
        private static byte[]? _mediaEntropy;

        /// <summary>Loads the entropy from secure.dat, creating it on first use; null when it can't be had.</summary>
        private static byte[]? MediaEntropy
        {
            get
            {
                lock (_sync)
                {
                    if (_mediaEntropy != null) return _mediaEntropy;
                    try
                    {
                        if (File.Exists(SecurePath))
                        {
                            _mediaEntropy = ProtectedData.Unprotect(File.ReadAllBytes(SecurePath), null, DataProtectionScope.CurrentUser);
                        }
                        else
                        {
                            var entropy = new byte[32];
                            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(entropy);
                            Directory.CreateDirectory(Path.GetDirectoryName(SecurePath)!);
                            File.WriteAllBytes(SecurePath, ProtectedData.Protect(entropy, null, DataProtectionScope.CurrentUser));
                            _mediaEntropy = entropy;
                        }
                    }
                    catch (Exception ex)
                    {
                        AppDebugLogger.Write("WARN", "SecureConfig", "secure.dat nahi khuli: " + ex.GetType().Name);
                    }
                    return _mediaEntropy;
                }
            }
        }

        public static byte[] ProtectMedia(byte[] data)
        {
            var entropy = MediaEntropy ?? throw new CryptographicException("Media entropy is not available.");
            return ProtectedData.Protect(data, entropy, DataProtectionScope.CurrentUser);
        }

        /// <summary>Decrypts a stored media file's bytes; a legacy file protected without entropy is read too.</summary>
        public static byte[] UnprotectMediaFile(string fullPath, byte[] data)
        {
            try
            {
                return ProtectedData.Unprotect(data, MediaEntropy, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException)
            {
                AppDebugLogger.Write("INFO", "SecureConfig", "legacy media (entropy ke baghair): " + Path.GetFileName(fullPath));
                return ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
            }
        }

        /// <summary>Re-protects a legacy media file with the current entropy, through a .d5tmp file.</summary>
        public static MediaUpgradeResult UpgradeMediaFileIfLegacy(string path)
        {
            var entropy = MediaEntropy;
            if (entropy == null) return MediaUpgradeResult.NoEntropy;
            try
            {
                var data = File.ReadAllBytes(path);
                try
                {
                    ProtectedData.Unprotect(data, entropy, DataProtectionScope.CurrentUser);
                    return MediaUpgradeResult.AlreadyCurrent;
                }
                catch (CryptographicException) { }

                byte[] plain;
                try { plain = ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser); }
                catch (CryptographicException) { return MediaUpgradeResult.NotOurs; }

                var tmp = path + ".d5tmp";
                File.WriteAllBytes(tmp, ProtectedData.Protect(plain, entropy, DataProtectionScope.CurrentUser));
                File.Replace(tmp, path, null);
                return MediaUpgradeResult.Upgraded;
            }
            catch (Exception)
            {
                return MediaUpgradeResult.Failed;
            }
        }
    }
}
