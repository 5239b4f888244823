/*
 * Forces Windows to rebuild its icon cache. On a thread-pool thread it deletes IconCache.db in the
 * local app data folder and every iconcache*.db under Microsoft\Windows\Explorer. It then tells
 * the shell that file associations and images changed. When an immediate delete throws, for
 * example because Explorer holds the file open, TryDeleteFile asks Windows to delete that file at
 * the next reboot instead. Every exception is swallowed, so the task completes normally even when
 * nothing was removed.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace BrameNex.Helper.Others
{
    public class IconRefresher
    {
        private const uint SHCNE_ASSOCCHANGED = 0x08000000;
        private const uint SHCNE_UPDATEIMAGE = 0x00001000;
        private const uint SHCNF_IDLIST = 0x0000;
        private const uint SHCNF_FLUSH = 0x1000;

        [DllImport("shell32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern void SHChangeNotify(uint wEventId, uint uFlags, nint dwItem1, nint dwItem2);

        // Константы для MoveFileEx
        private const int MOVEFILE_DELAY_UNTIL_REBOOT = 0x00000004;

        // P/Invoke для MoveFileEx
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool MoveFileEx(string lpExistingFileName, string? lpNewFileName, int dwFlags);

        // ✅ ПУБЛИЧНЫЙ метод для полного сброса кэша
        public static async Task RefreshIconsComplete()
        {
            try
            {
                // File work runs inside Task.Run so a UI-thread caller is not blocked, and the
                // shell is notified only after all deletions have been tried.
                await Task.Run(() =>
                {
                    var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    var cachePath = System.IO.Path.Combine(localAppData, "Microsoft", "Windows", "Explorer");

                    TryDeleteFile(System.IO.Path.Combine(localAppData, "IconCache.db"));
                    
                    // Also attempt to delete the Explorer icon cache DBs
                    if (System.IO.Directory.Exists(cachePath))
                    {
                        var iconCacheFiles = System.IO.Directory.GetFiles(cachePath, "iconcache*.db");
                        foreach (var iconCacheFile in iconCacheFiles)
                        {
                            TryDeleteFile(iconCacheFile);
                        }
                    }
                });

                // With SHCNF_FLUSH each call returns only once the notification has been
                // delivered; associations are announced first, then the image update.
                SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_FLUSH, IntPtr.Zero, IntPtr.Zero);
                SHChangeNotify(SHCNE_UPDATEIMAGE, SHCNF_FLUSH, IntPtr.Zero, IntPtr.Zero);
            }
            catch { }
        }

        /// <summary>
        /// A missing file is a no-op; a null new name with the delay-until-reboot flag makes
        /// MoveFileEx queue the file for deletion at the next restart.
        /// </summary>
        private static void TryDeleteFile(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch
            {
                // Если не получилось удалить, помечаем для удаления при перезагрузке
                MoveFileEx(filePath, null, MOVEFILE_DELAY_UNTIL_REBOOT);
            }
        }
    }
}
