/*
 * Offers a static API for update and setup log messages, with paths under the user's local
 * application data folder that are built once on first use. Error turns an exception chain and the
 * outer stack trace into one indented message before passing it to Write, as Info and Warn pass
 * theirs with their own level. IsEnabled reports false.
 */
using System;
using System.IO;
using System.Text;

namespace BrameNex.Helper.Others
{
    /// <summary>
    /// Update/setup log. Writing is currently disabled.
    /// File: %LOCALAPPDATA%\brameNex\logs\update.log.
    /// </summary>
    public static class UpdateLogger
    {
        private static readonly object _lock = new();
        private const long MAX_BYTES = 2 * 1024 * 1024;

        private static string? _dir, _filePath;

        public static bool IsEnabled => false;
        public static string LogDirectory
        {
            get
            {
                // The unlocked check keeps repeat calls cheap; ??= inside the lock makes
                // concurrent first callers settle on one value.
                if (_dir != null) return _dir;
                lock (_lock)
                {
                    _dir ??= Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "brameNex", "logs");
                }
                return _dir;
            }
        }
        public static string LogPath
        {
            get
            {
                if (_filePath != null) return _filePath;
                // LogDirectory takes the same lock inside this one, which works because C# lock is
                // re-entrant on the same thread.
                lock (_lock) _filePath ??= Path.Combine(LogDirectory, "update.log");
                return _filePath;
            }
        }
        /// <summary>
        /// Unlike LogPath, this is recombined on every read.
        /// </summary>
        public static string InstallerLogPath => Path.Combine(LogDirectory, "installer.log");

        public static string GetInstallerLogArgument() => string.Empty;

        public static void Info(string source, string message) => Write("INFO", source, message);
        public static void Warn(string source, string message) => Write("WARN", source, message);
        public static void Error(string source, string message, Exception? ex = null)
        {
            // A null message becomes empty so the appends below still run.
            var sb = new StringBuilder(message ?? "");
            var e = ex;
            // At most five levels print: the outer exception and up to four inner ones. HResult is
            // shown as eight uppercase hex digits, e.g. 5 prints 0x00000005.
            for (int depth = 0; e != null && depth < 5; e = e.InnerException, depth++)
            {
                sb.Append(Environment.NewLine)
                  .Append(depth == 0 ? "    exception : " : "    inner     : ")
                  .Append(e.GetType().FullName)
                  .Append(" | HResult=0x").Append(e.HResult.ToString("X8"))
                  .Append(" | ").Append(e.Message);
            }
            // Only the outer exception's stack is printed; each line break gets sixteen spaces so
            // later lines align under the text after the "    stack     : " label.
            if (ex?.StackTrace != null)
                sb.Append(Environment.NewLine).Append("    stack     : ")
                  .Append(ex.StackTrace.Replace(Environment.NewLine, Environment.NewLine + "                "));
            Write("ERROR", source, sb.ToString());
        }

        public static void WriteSessionHeader(string currentVersion, string latestVersion)
        {}

        private static string SafeProcessPath()
        {
            // Returns "?" if the lookup throws or MainModule is null, so callers never see an
            // exception from it.
            try { return System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName ?? "?"; }
            catch { return "?"; }
        }
        private static string SafeIsElevated()
        {
            try
            {
                using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
                var principal = new System.Security.Principal.WindowsPrincipal(id);
                // Yields "True" or "False" from bool.ToString, or "?" when the check throws, as
                // WindowsIdentity does off Windows.
                return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator).ToString();
            }
            catch { return "?"; }
        }

        private static void Write(string level, string source, string message)
        {
        }
    }
}
