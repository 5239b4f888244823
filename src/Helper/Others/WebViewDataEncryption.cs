/*
 * Turns on NTFS EFS encryption for a folder tree holding WebView2 user data. Marking the root
 * encrypted affects only files created there later, so existing files are then encrypted one by
 * one. Errors are swallowed and nothing is reported back.
 */
using System;
using System.IO;

namespace BrameNex.Helper.Others
{
    /// <summary>
    /// Применяет <see cref="FileAttributes.Encrypted"/> (NTFS EFS) к папкам WebView2 с пользовательскими данными.
    /// </summary>
    public static class WebViewDataEncryption
    {
        /// <summary>
        /// Для существующего каталога: <c>File.Encrypt(root)</c> + рекурсивное <c>File.Encrypt</c> по файлам,
        /// которые ещё не зашифрованы. Синхронно.
        /// </summary>
        public static void TryEncryptFolder(string folderPath)
        {
            if (string.IsNullOrEmpty(folderPath) || !Directory.Exists(folderPath))
                return;

            try
            {
                // If EFS cannot be applied to the root, such as on a non-NTFS volume, no file is
                // touched.
                File.Encrypt(folderPath);
            }
            catch (Exception)
            {
                return;
            }

            int fileSuccess = 0, fileSkipped = 0, fileFailed = 0;
            try
            {
                foreach (var file in Directory.EnumerateFiles(folderPath, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        var attrs = new FileInfo(file).Attributes;
                        // Already-encrypted files are skipped, so repeated calls only process new
                        // plain files.
                        if ((attrs & FileAttributes.Encrypted) != 0)
                        {
                            fileSkipped++;
                            continue;
                        }
                        File.Encrypt(file);
                        fileSuccess++;
                    }
                    catch
                    {
                        // A locked or denied file is counted and the walk continues.
                        fileFailed++;
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
