/*
 * Provides update-time housekeeping and two data shapes for version checks. KillOldProcesses ends
 * every other process named brameNex. ClearApplicationCache deletes the app's WebView2 cache
 * folder and the local dl3 assembly cache folder. Both methods catch every error and only write it
 * to debug output, so callers get no failure signal. RemoteVersionInfo mirrors a remote version
 * payload field for field, and UpdateCheckResult carries the same data plus the running version
 * and an availability flag.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrameNex.Helper.Others
{
    public class AppVersionManager
    {
        /// <summary>
        /// Kills any running instance of the desktop app other than the current one.
        /// </summary>
        public static void KillOldProcesses()
        {
            try
            {
                var current = Process.GetCurrentProcess();
                // Matches by process name only, so every other brameNex process of any version or
                // user session visible here is killed.
                var allProcesses = Process.GetProcessesByName("brameNex");
                foreach (var proc in allProcesses)
                {
                    if (proc.Id != current.Id)
                    {
                        try
                        {
                            proc.Kill();
                            // Waits at most 10 seconds (10000 ms) per killed process; on timeout
                            // the loop simply goes on to the next one.
                            proc.WaitForExit(10000);
                        }
                        catch (Exception ex)
                        {
                            Debug.WriteLine($"[AppVersion] Could not kill PID {proc.Id}: {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[AppVersion] KillOldProcesses error: {ex.Message}");
            }
        }

        /// <summary>
        /// Clears the WebView2 cache + the .NET assembly cache so the next
        /// update is fully fresh.
        /// </summary>
        public static void ClearApplicationCache()
        {
            try
            {
                var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // Only the Default profile's Cache folder is deleted; other WebView2 data under
                // WebView2Data, such as cookies, stays.
                var cachePath = Path.Combine(localAppData, "brameNex", "WebView2Data", "Default", "Cache");
                if (Directory.Exists(cachePath))
                {
                    // Files held open by a running WebView2 make the recursive delete throw; that
                    // is logged and the assembly cache is still tried.
                    try { Directory.Delete(cachePath, true); }
                    catch (Exception ex) { Debug.WriteLine($"[AppVersion] Could not clear WebView2 cache: {ex.Message}"); }
                }

                var assemblyCachePath = Path.Combine(localAppData, "assembly", "dl3");
                if (Directory.Exists(assemblyCachePath))
                {
                    try { Directory.Delete(assemblyCachePath, true); }
                    catch (Exception ex) { Debug.WriteLine($"[AppVersion] Could not clear assembly cache: {ex.Message}"); }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[AppVersion] ClearApplicationCache error: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Property names stay lowercase so System.Text.Json's default case-sensitive matching binds
    /// them to lowercase JSON keys.
    /// </summary>
    public class RemoteVersionInfo
    {
        public string? version { get; set; }

        public string? downloadUrl { get; set; }

        public string? releaseNotes { get; set; }

        public string? sha256 { get; set; }
    }

    /// <summary>
    /// Result of an update check.
    /// </summary>
    public class UpdateCheckResult
    {
        public bool IsUpdateAvailable { get; set; }
        public string? CurrentVersion { get; set; }
        public string? LatestVersion { get; set; }
        public string? DownloadUrl { get; set; }
        public string? ReleaseNotes { get; set; }
        public string? Sha256 { get; set; }
    }
}
