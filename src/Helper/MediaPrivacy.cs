/*
 * Reports whether Windows privacy settings block the camera and microphone by reading Deny values
 * under the capability consent store in the registry, and can open the matching Settings page.
 * StatusScript wraps that status as JSON in a call to a callback named by the caller.
 */
using System;
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace BrameNex.Helper
{
    public static class MediaPrivacy
    {
        private const string ConsentStore =
            @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\";

        /// <summary>
        /// Only plain identifiers match, so ids with dots, brackets or parentheses are rejected and
        /// no script is built.
        /// </summary>
        private static readonly Regex _jsIdentifierRegex =
            new(@"^[a-zA-Z_$][a-zA-Z0-9_$]*$", RegexOptions.Compiled);

        public static object GetStatus() => new
        {
            available = true,
            camera = Check("webcam"),
            microphone = Check("microphone")
        };

        public static string StatusScript(string callbackId)
        {
            if (string.IsNullOrWhiteSpace(callbackId) || !_jsIdentifierRegex.IsMatch(callbackId))
                return null;
            // For callbackId "onMedia" this yields
            // onMedia({"available":true,"camera":{...},"microphone":{...}}); with each capability
            // serialized from Check.
            return callbackId + "(" + JsonSerializer.Serialize(GetStatus()) + ");";
        }

        public static void OpenSettings(string kind)
        {
            var uri = kind switch
            {
                "camera" => "ms-settings:privacy-webcam",
                "microphone" => "ms-settings:privacy-microphone",
                _ => null
            };
            // Any kind other than camera or microphone does nothing.
            if (uri == null) return;

            try
            {
                Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppDebugLogger.Write("WARN", nameof(MediaPrivacy), $"settings nahi khuli ({uri}): {ex.Message}");
            }
        }

        private static object Check(string capability)
        {
            string blockedBy = null;
            // Checks run machine-wide, then per-user, then the per-user desktop-app key; the first
            // Deny found names the block, so a device-level Deny is reported even when the user
            // keys also deny.
            if (IsDenied(RegistryHive.LocalMachine, ConsentStore + capability)) blockedBy = "device";
            else if (IsDenied(RegistryHive.CurrentUser, ConsentStore + capability)) blockedBy = "apps";
            else if (IsDenied(RegistryHive.CurrentUser, ConsentStore + capability + @"\NonPackaged"))
                blockedBy = "desktopApps";

            if (blockedBy != null)
                AppDebugLogger.Write("WARN", nameof(MediaPrivacy), $"{capability} Windows ne band kiya hua hai ({blockedBy})");

            return new { state = blockedBy == null ? "allow" : "deny", blockedBy };
        }

        private static bool IsDenied(RegistryHive hive, string path)
        {
            try
            {
                // The 64-bit view is forced so a 32-bit process reads the same consent keys as a
                // 64-bit one.
                using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
                using var key = root.OpenSubKey(path);
                return string.Equals(key?.GetValue("Value") as string, "Deny", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // A missing key gives null and counts as not denied; read errors also count as not
                // denied, so unreadable settings report allow.
                return false;
            }
        }
    }
}
