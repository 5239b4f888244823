using System;
using System.IO;
using System.Windows.Forms;

namespace BrameNex.Helper;

/// <summary>
/// Folder and file pickers rooted at the account's mounted Xave disk.
///
/// Every picked path is resolved and checked to live INSIDE the mounted disk; the
/// relative path is re-validated with the same rules as <see cref="XaveIntegration.ResolveInside"/>.
/// A pick outside the disk shows a notice and reopens the dialog at the disk root.
/// </summary>
public static class XaveFolderDialog
{
    /// <summary>Folder picker rooted at the mounted disk. Returns (ok, relative path) or (false, reason).</summary>
    public static object Pick(IWin32Window owner, string xid, string? startRel, string title, string outsideText)
    {
        var root = XaveIntegration.FindMountedDiskFor(xid, out var other);
        if (root == null)
            return new { ok = false, reason = other != null ? "wrongAccount" : "notMounted" };
        var drive = root.TrimEnd('\\');

        title = Clean(title, "Save to Xave — choose a folder");
        outsideText = Clean(outsideText, "Choose a folder inside your Xave Secure Disk ({{drive}}).").Replace("{{drive}}", drive);

        var start = XaveIntegration.ResolveInside(root, startRel ?? "", out _);
        if (start == null || !Directory.Exists(start)) start = root;

        while (true)
        {
            using var fbd = new FolderBrowserDialog
            {
                Description             = title,
                ShowNewFolderButton     = true,
                SelectedPath            = start,
            };
            if (fbd.ShowDialog(owner) != DialogResult.OK)
                return new { ok = false, reason = "cancelled" };

            // The disk can be unmounted while the dialog is open; checking the root again stops a
            // stale pick from being accepted.
            if (!Directory.Exists(root)) return new { ok = false, reason = "notMounted" };

            // The dialog can return a path outside the disk (typed path, navigation, link), so the
            // pick is re-checked against the root before it is accepted.
            var rel = RelativeInside(root, fbd.SelectedPath);
            if (rel != null)
            {
                AppDebugLogger.Write("INFO", "Xave", "folder chuna → " + drive + "\\" + rel);
                return new { ok = true, path = rel };
            }
            AppDebugLogger.Write("INFO", "Xave", "disk ke bahar ka folder chuna — dobara");
            MessageBox.Show(owner, outsideText, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            // After a pick outside the disk, the next dialog opens at the disk root, not at the
            // rejected location.
            start = root;
        }
    }

    /// <summary>File picker rooted at the mounted disk, for sending a single file.
    /// Returns (ok, name, folder, size) on success, or (false, reason).</summary>
    public static object PickFile(IWin32Window owner, string xid, string? startRel, string title, string outsideText, out string? fullPath)
    {
        fullPath = null;
        var root = XaveIntegration.FindMountedDiskFor(xid, out var other);
        if (root == null)
            return new { ok = false, reason = other != null ? "wrongAccount" : "notMounted" };
        var drive = root.TrimEnd('\\');

        title = Clean(title, "Send from Xave");
        outsideText = Clean(outsideText, "Choose a file inside your Xave Secure Disk ({{drive}}).").Replace("{{drive}}", drive);

        var start = XaveIntegration.ResolveInside(root, startRel ?? "", out _);
        if (start == null || !Directory.Exists(start)) start = root;

        while (true)
        {
            using var ofd = new OpenFileDialog
            {
                Title              = title,
                InitialDirectory   = start,
                Multiselect        = false,
                CheckFileExists    = true,
                DereferenceLinks   = true,
                AutoUpgradeEnabled = true,
                Filter             = "All files (*.*)|*.*",
            };
            if (ofd.ShowDialog(owner) != DialogResult.OK)
                return new { ok = false, reason = "cancelled" };

            if (!Directory.Exists(root)) return new { ok = false, reason = "notMounted" };

            var picked = ofd.FileName;
            string? full = null;
            try { full = Path.GetFullPath(picked); } catch { }
            // Only the file's folder is checked against the disk; the file itself must also still
            // exist, so a pick that was deleted or moved is rejected.
            var rel = full != null ? RelativeInside(root, Path.GetDirectoryName(full)) : null;
            if (rel != null && File.Exists(full))
            {
                var fi = new FileInfo(full!);
                // Only the drive, extension and size are logged, not the file name or folder.
                AppDebugLogger.Write("INFO", "Xave", $"bhejne ke liye file chuni → {drive} ({fi.Extension}, {fi.Length} bytes)");
                fullPath = full;
                return new { ok = true, name = fi.Name, folder = rel, size = fi.Length };
            }
            AppDebugLogger.Write("INFO", "Xave", "disk ke bahar ki file chuni — dobara");
            MessageBox.Show(owner, outsideText, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            start = root;
        }
    }

    /// <summary>Recover the disk-relative folder from an absolute picked folder path, re-validated
    /// with the same rules as <see cref="XaveIntegration.ResolveInside"/>. Returns null when the
    /// path is not under the mounted disk (or walks outside it).</summary>
    internal static string? RelativeInside(string root, string? picked)
    {
        if (string.IsNullOrWhiteSpace(picked)) return null;
        string full;
        try { full = Path.GetFullPath(picked).TrimEnd('\\'); } catch { return null; }
        var rootFull = Path.GetFullPath(root).TrimEnd('\\');
        // Trailing backslashes are trimmed on both sides first, so the root itself, given with or
        // without one, maps to "" instead of being rejected.
        if (string.Equals(full, rootFull, StringComparison.OrdinalIgnoreCase)) return "";
        // The separator is appended so a sibling such as "X:\Disk2" does not match a root of
        // "X:\Disk" by prefix alone.
        if (!full.StartsWith(rootFull + "\\", StringComparison.OrdinalIgnoreCase)) return null;
        var rel = full[(rootFull.Length + 1)..];
        // The prefix test alone is not enough; the relative part goes through ResolveInside so
        // both pickers apply the same rules as every other disk path.
        return XaveIntegration.ResolveInside(root, rel, out var norm) == null ? null : norm;
    }

    private static string Clean(string? s, string fallback)
    {
        s = (s ?? "").Trim();
        if (s.Length == 0) return fallback;
        // Text is trimmed, falls back when empty and is cut to 200 chars; a 250-char title keeps
        // its first 200.
        return s.Length > 200 ? s[..200] : s;
    }
}
