/*
 * Removes stale taskbar pins for the app. It scans the per-user TaskBar pinned-shortcut folder
 * under roaming AppData and deletes each .lnk whose name contains GarriTo, in any case. It then
 * broadcasts an association-changed event so the shell refreshes. Progress and errors go only to
 * the console, and no exception escapes the method.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace BrameNex.Helper.Others
{
    public class TaskbarPinManager
    {
        private const uint SHCNE_ASSOCCHANGED = 0x08000000;
        private const uint SHCNF_IDLIST = 0x0000;

        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(uint wEventId, uint uFlags, nint dwItem1, nint dwItem2);

        public static void UpdateTaskbarPin()
        {
            try
            {
                // Удаляем старые закрепления
                Console.WriteLine("🔄 Updating taskbar pin...");

                // Удаляем старый LNK файл из панели задач если существует
                var quickLaunchPath = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    @"Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar"
                );

                // If no pin folder exists for this user, the code skips straight to the shell
                // notification.
                if (System.IO.Directory.Exists(quickLaunchPath))
                {
                    // Only .lnk files directly in the folder are listed, not those in subfolders.
                    var pinnedFiles = System.IO.Directory.GetFiles(quickLaunchPath, "*.lnk");
                    foreach (var file in pinnedFiles)
                    {
                        // Удаляем файлы, которые могут быть нашими
                        var fileName = System.IO.Path.GetFileNameWithoutExtension(file);
                        // Any pinned shortcut whose name contains GarriTo, in any case, is
                        // removed, not just an exact match.
                        if (fileName.Contains("GarriTo", StringComparison.OrdinalIgnoreCase))
                        {
                            // Each delete is tried on its own, so one locked shortcut does not
                            // stop the rest from being removed.
                            try
                            {
                                File.Delete(file);
                                Console.WriteLine($"✅ Removed old pin: {fileName}");
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"⚠️ Could not delete {fileName}: {ex.Message}");
                            }
                        }
                    }
                }

                // Обновляем кэш ассоциаций
                SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);

                Console.WriteLine("✅ Taskbar pins updated");
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-file loop, such as access denied while listing
                // the folder.
                Console.WriteLine($"❌ Error: {ex.Message}");
            }
        }
    }
}
