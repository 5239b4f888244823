/*
 * Formats diagnostic text about attachment bytes and strings, and resolves a log path under the
 * roaming application-data folder. Write has an empty body, so nothing is written to the file.
 */
using System;
using System.IO;
using System.Linq;

namespace BrameNex.Helper
{
    /// <summary>
    /// Dedicated diagnostic log for file-preview / attachment / href-open issues.
    /// Path: %AppData%\GarriToApp\media-diag.log, so the user can send this one
    /// small file instead of the whole debug.log. Writing is currently off.
    /// </summary>
    internal static class MediaDiagLogger
    {
        private static readonly object _gate = new object();
        private static string? _path;
        private static bool _headerDone;

        /// <summary>
        /// Computes the path once and caches it; CreateDirectory also creates the folder if it is
        /// missing and does nothing if it exists.
        /// </summary>
        private static string LogPath
        {
            get
            {
                if (_path != null) return _path;
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string dir = Path.Combine(appData, "GarriToApp");
                Directory.CreateDirectory(dir);
                _path = Path.Combine(dir, "media-diag.log");
                return _path;
            }
        }

        internal static void Write(string tag, string msg)
        {
            // Diagnostic logging is OFF for normal users. No lock, no file, no allocation.
        }

        /// <summary>
        /// Shows up to 8 leading bytes as hex and as printable ASCII, with other bytes shown as
        /// '.'. Signatures are checked in order, so text-form PDF and data-URL prefixes are
        /// reported before binary formats. Example: 25 50 44 46 2D gives magic=255044462D '%PDF-'
        /// kind=PDF.
        /// </summary>
        internal static string Magic(byte[] bytes)
        {
            if (bytes == null) return "magic=<null>";
            if (bytes.Length == 0) return "magic=<0 bytes>";
            int n = Math.Min(8, bytes.Length);
            string head = BitConverter.ToString(bytes, 0, n).Replace("-", "");
            string ascii = new string(bytes.Take(n).Select(b => b >= 0x20 && b < 0x7f ? (char)b : '.').ToArray());
            string kind =
                StartsWithAscii(bytes, "%PDF")   ? "PDF" :
                StartsWithAscii(bytes, "JVBER")  ? "BASE64-TEXT-of-PDF (double base64) ❌" :
                StartsWithAscii(bytes, "data:")  ? "DATA-URL-TEXT ❌" :
                (bytes.Length > 1 && bytes[0] == 0x50 && bytes[1] == 0x4B) ? "ZIP (docx/xlsx/pptx/zip)" :
                (bytes.Length > 1 && bytes[0] == 0xD0 && bytes[1] == 0xCF) ? "OLE (doc/xls/ppt)" :
                (bytes.Length > 1 && bytes[0] == 0xFF && bytes[1] == 0xD8) ? "JPEG" :
                (bytes.Length > 3 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47) ? "PNG" :
                LooksLikeBase64Text(bytes) ? "BASE64-TEXT? ❌" : "UNKNOWN";
            return $"magic={head} '{ascii}' kind={kind}";
        }

        private static bool StartsWithAscii(byte[] bytes, string s)
        {
            if (bytes.Length < s.Length) return false;
            for (int i = 0; i < s.Length; i++) if (bytes[i] != (byte)s[i]) return false;
            return true;
        }

        /// <summary>
        /// Returns true only when the buffer has at least 16 bytes and each of its first 64 bytes
        /// is a standard or URL-safe base64 character; later bytes are never examined.
        /// </summary>
        private static bool LooksLikeBase64Text(byte[] bytes)
        {
            int n = Math.Min(64, bytes.Length);
            if (n < 16) return false;
            for (int i = 0; i < n; i++)
            {
                byte b = bytes[i];
                bool ok = (b >= 'A' && b <= 'Z') || (b >= 'a' && b <= 'z') || (b >= '0' && b <= '9') ||
                          b == '+' || b == '/' || b == '=' || b == '-' || b == '_';
                if (!ok) return false;
            }
            return true;
        }

        /// <summary>
        /// Strings of up to 80 characters are returned whole. A 100-character value becomes its
        /// first 60 characters followed by ...(len=100).
        /// </summary>
        internal static string Short(string? value)
        {
            if (value == null) return "<null>";
            if (value.Length == 0) return "<khali \"\">";
            return value.Length <= 80 ? value : value.Substring(0, 60) + "...(len=" + value.Length + ")";
        }
    }
}
