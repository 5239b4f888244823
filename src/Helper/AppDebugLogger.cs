/*
 * Appends timestamped, level- and source-tagged lines to a per-user debug log, but only while
 * IsEnabled reports ServerDebugAllowed. Each message passes through Redact before it is written.
 * One lock guards both the lazy creation of the log path and the rotate-then-append step, so
 * concurrent writers neither interleave lines nor race on the rename. Errors while writing are
 * swallowed.
 */
using System.Text.RegularExpressions;

namespace BrameNex.Helper
{
    public static class AppDebugLogger
    {
        private static readonly object _lock = new();
        private const  long   MAX_BYTES   = 5 * 1024 * 1024;
        private static string? _filePath;

        /// <summary>
        /// The mask keeps its quotes, so a masked JSON value is still a JSON string.
        /// </summary>
        private const string MASK = "\"***REDACTED***\"";
        private const string SensitiveKeys =
            "password|privateKey|digitPin|decoyPin|pin|authToken|" +
            "x_access_token|xaccesstoken|unAuthToken|deviceToken|" +
            "secretKey|sharedSecretKey|DbPassword|MediaEntropy|" +
            "iirg9787|oowl5521|plks2219|jkeror9e|jpjbfrcxa|mneupytqt|kmgevhawc|pmaqtbjur|mctalbtce|bcxstplbw|mcstplvzq";

        /// <summary>
        /// Group k keeps the quoted key and colon, and the value may contain escaped quotes, e.g.
        /// {"password": "a\"b"} becomes {"password": "***REDACTED***"}; non-string values such as
        /// numbers are not matched.
        /// </summary>
        private static readonly Regex _jsonSecret = new(
            "(?<k>\"(?:" + SensitiveKeys + ")\"\\s*:\\s*)\"(?:[^\"\\\\]|\\\\.)*\"",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Covers key=value and key: value text where the key follows the start, a brace, comma,
        /// semicolon or whitespace and the value is quoted; a quoted key cannot match here, so this
        /// pattern and the JSON pattern cover separate forms.
        /// </summary>
        private static readonly Regex _looseSecret = new(
            "(?<k>(?:^|[{,;\\s])(?:" + SensitiveKeys + ")\\s*[:=]\\s*)" +
            "(?:'(?:[^'\\\\]|\\\\.)*'|\"(?:[^\"\\\\]|\\\\.)*\")",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        private static readonly Regex _jwt = new(
            @"eyJ[A-Za-z0-9_\-]{6,}\.[A-Za-z0-9_\-]{6,}\.[A-Za-z0-9_\-]+",
            RegexOptions.Compiled);

        public static bool IsEnabled => SingleRingKeeper.Instance.ServerDebugAllowed;

        private static string? GetVersionSafe()
        {
            try { return System.Diagnostics.FileVersionInfo.GetVersionInfo(
                System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion ?? "?"; }
            catch { return "?"; }
        }

        private static string FilePath
        {
            get
            {
                // Write reads this while already holding _lock; C# lock is re-entrant on the same
                // thread, so the nested lock does not deadlock.
                if (_filePath is not null) return _filePath;
                lock (_lock)
                {
                    if (_filePath is null)
                    {
                        var logDir = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "brameNex", "logs");
                        Directory.CreateDirectory(logDir);
                        _filePath = Path.Combine(logDir, "app-debug.log");
                    }
                }
                return _filePath;
            }
        }

        /// <summary>
        /// Appends one redacted line to app-debug.log while the server allows debug logging; the
        /// file is rotated to ".1" past MAX_BYTES and a new file starts with the app version.
        /// </summary>
        public static void Write(string level, string source, string message)
        {
            try
            {
                if (!IsEnabled) return;
                lock (_lock)
                {
                    var file = new FileInfo(FilePath);
                    // The old .1 is deleted first because File.Move throws when the target exists;
                    // the header check below then starts the new file.
                    if (file.Exists && file.Length > MAX_BYTES) { File.Delete(FilePath + ".1"); File.Move(FilePath, FilePath + ".1"); }
                    string header = File.Exists(FilePath) ? "" : $"=== brameNex {GetVersionSafe()} ==={Environment.NewLine}";
                    File.AppendAllText(FilePath, header + $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{source}] {Redact(message)}{Environment.NewLine}");
                }
            }
            catch { }
        }

        /// <summary>
        /// Removes secret-looking material (keyed secrets and JWTs) from a log message.
        /// </summary>
        internal static string Redact(string message)
        {
            if (string.IsNullOrEmpty(message)) return message;
            try
            {
                string s = _jsonSecret.Replace(message, m => m.Groups["k"].Value + MASK);
                s = _looseSecret.Replace(s, m => m.Groups["k"].Value + MASK);
                s = _jwt.Replace(s, "***JWT-REDACTED***");
                return s;
            }
            catch
            {
                // If a regex fails, the whole message is withheld rather than logged unredacted.
                return "(message withheld — redaction failed)";
            }
        }

        public static void LogFromWeb(string level, string message) => Write(level, "Web", message);

        public static string GetLogPath() => FilePath;
    }
}
