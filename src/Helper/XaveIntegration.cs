using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace BrameNex.Helper;

/// <summary>
/// Xave desktop app integration.
///
///  • Installed?  HKLM (64- and 32-bit views) or HKCU \…\Uninstall\{AppId}_is1 →
///                InstallLocation → Xave.exe.
///  • Mounted?    drive labelled "XAVE &lt;xid&gt;". Drives carrying the Xave icon marker
///                (HKCU … Drives\&lt;letter&gt;\DefaultIcon → xave-disk) are checked first,
///                then the remaining live drives (CD-ROM skipped).
///  • Folder      default save folder "garriTo" at the disk root; folder listing is
///                top-level only, capped at 1000 folders.
///
/// Every path is re-validated to stay inside the mounted disk. Every error is a
/// reason code, localized in the UI.
/// </summary>
public static class XaveIntegration
{
    /// <summary>
    /// Matches a label such as "XAVE 123"; the captured digits are compared with NormalizeXid
    /// output, so both sides are digits only.
    /// </summary>
    private static readonly Regex XaveLabel = new(@"^XAVE (\d{1,64})$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>Inno AppId of the Xave desktop app; the uninstall entry is keyed under AppId + "_is1".</summary>
    public const string InnoAppId = "{5C0F2E7B-8A64-4C2E-9E2A-2F6B1D0A7C31}_is1";
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + InnoAppId;
    /// <summary>The default save folder on the disk.</summary>
    public const string FolderName = "garriTo";
    /// <summary>HKCU per-letter drive overrides — holds the Xave icon marker.</summary>
    private const string DriveIconsKey = @"Software\Classes\Applications\Explorer.exe\Drives";
    private const int MaxFolders = 1000;
    private static readonly HashSet<string> SkipFolders = new(StringComparer.OrdinalIgnoreCase)
        { "$RECYCLE.BIN", "System Volume Information" };
    private static readonly Regex ReservedName = new(@"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\..*)?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>The Xave data root: %XAVE_HOME% when set, otherwise %LOCALAPPDATA%\Xave.</summary>
    public static string XaveHome()
    {
        var e = Environment.GetEnvironmentVariable("XAVE_HOME");
        return !string.IsNullOrEmpty(e) ? e!
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Xave");
    }

    /// <summary>
    /// Keeps only digits, so "12-34" becomes "1234"; null or empty gives "", which never matches a
    /// disk.
    /// </summary>
    public static string NormalizeXid(string? xid) =>
        string.IsNullOrEmpty(xid) ? "" : new string((xid ?? "").Where(char.IsDigit).ToArray());

    // ---------- install registry (bitness-safe, per-user fallback) ----------
    /// <summary>Path to the installed Xave.exe, or null. HKLM is checked in BOTH registry views
    /// (32-bit hosts see a different view than a 64-bit install wrote).</summary>
    public static string? FindExe()
    {
        // HKLM is read in both registry views plus HKCU, so a 32-bit host still finds a 64-bit
        // install, and a per-user install is also found.
        foreach (var (hive, view) in new[]
        {
            (RegistryHive.LocalMachine, RegistryView.Registry64),
            (RegistryHive.LocalMachine, RegistryView.Registry32),
            (RegistryHive.CurrentUser,  RegistryView.Default),
        })
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var key = baseKey.OpenSubKey(UninstallKey);
                var loc = key?.GetValue("InstallLocation") as string;
                if (string.IsNullOrWhiteSpace(loc)) continue;
                // InstallLocation may be stored with quotes or spaces around it; these are removed
                // before Xave.exe is appended.
                var exe = Path.Combine(loc.Trim().Trim('"'), "Xave.exe");
                if (File.Exists(exe)) return exe;
            }
            catch { /* not readable — try next view */ }
        }
        return null;
    }

    /// <summary>Every mounted Xave disk: (root, xid). Drives with the Xave icon marker are
    /// checked first, then the remaining live drives.</summary>
    public static List<(string root, string xid)> FindMountedDisks()
    {
        var found = new List<(string root, string xid)>();
        var seen = new HashSet<char>();
        // Drives carrying the Xave icon marker first.
        foreach (var letter in XaveIconLetters())
        {
            // Marked letters go into seen even when the check misses, so the fallback loop never
            // checks the same drive twice.
            seen.Add(letter);
            var hit = CheckDrive(letter);
            if (hit != null) found.Add(hit.Value);
        }
        // Fallback: the remaining live drives, CD-ROM skipped.
        DriveInfo[] drives;
        try { drives = DriveInfo.GetDrives(); } catch { return found; }
        foreach (var d in drives)
        {
            var ch = char.ToUpperInvariant(d.Name.Length > 0 ? d.Name[0] : '?');
            if (!char.IsLetter(ch) || seen.Contains(ch)) continue;
            try
            {
                // CD-ROM drives are skipped; if DriveType itself throws, the drive is skipped too.
                if (d.DriveType == DriveType.CDRom) continue;
            }
            catch { continue; }
            var hit = CheckDrive(ch);
            if (hit != null) found.Add(hit.Value);
        }
        return found;
    }

    /// <summary>The mounted disk that BELONGS to this account, or null. When no disk matches,
    /// otherXid receives the xid of the first mounted disk (null when nothing is mounted).</summary>
    public static string? FindMountedDiskFor(string xid, out string? otherXid)
    {
        otherXid = null;
        var want = NormalizeXid(xid);
        foreach (var (root, diskXid) in FindMountedDisks())
        {
            // An empty xid never matches, so an account with no digits is always reported as not
            // mounted or wrong account.
            if (want.Length > 0 && diskXid == want) return root;
            // Only the first non-matching disk is kept, which the caller reports as the other
            // account's disk.
            otherXid ??= diskXid;
        }
        return null;
    }

    private static (string root, string xid)? CheckDrive(char letter)
    {
        try
        {
            var di = new DriveInfo(letter + ":\\");
            // A drive that is not ready is skipped before its label is read.
            if (!di.IsReady) return null;
            var m = XaveLabel.Match((di.VolumeLabel ?? "").Trim());
            return m.Success ? (di.RootDirectory.FullName, m.Groups[1].Value) : null;
        }
        catch { return null; }
    }

    /// <summary>Drive letters whose HKCU Explorer\Drives DefaultIcon points at the xave-disk icon.</summary>
    private static IEnumerable<char> XaveIconLetters()
    {
        var list = new List<char>();
        try
        {
            using var driveIcons = Registry.CurrentUser.OpenSubKey(DriveIconsKey);
            if (driveIcons == null) return list;
            foreach (var sub in driveIcons.GetSubKeyNames())
            {
                // Only single-letter subkeys are drive letters; any other subkey is ignored.
                if (sub.Length != 1 || !char.IsLetter(sub[0])) continue;
                try
                {
                    using var icon = driveIcons.OpenSubKey(sub + @"\DefaultIcon");
                    var def = icon?.GetValue(null) as string;
                    if (def != null && def.IndexOf("xave-disk", StringComparison.OrdinalIgnoreCase) >= 0)
                        list.Add(char.ToUpperInvariant(sub[0]));
                }
                catch { }
            }
        }
        catch { }
        return list;
    }

    // ---------- status ----------
    public static async Task<object> GetStatusAsync(string xid)
    {
        var want = NormalizeXid(xid);
        // The drive/registry work can block for a while (dying disk, enumeration hang) — the
        // UI must NOT stall on it, so give up after 5 seconds and report "not mounted".
        var work = Task.Run(() =>
        {
            var exe = FindExe();
            // Disks are only looked for when the app is installed, so a mounted disk without the
            // app shows mounted=false.
            var disks = exe != null ? FindMountedDisks() : new List<(string root, string xid)>();
            return (exe, disks);
        });
        // On timeout the background task keeps running and its result is dropped; FindExe is run
        // again on the UI path, since the registry read is cheap compared with drive enumeration.
        if (await Task.WhenAny(work, Task.Delay(5000)) != work)
        {
            AppDebugLogger.Write("WARN", "Xave", "status check 5s me pura nahi hua — mounted=false maana");
            return new { installed = FindExe() != null, mounted = false, matches = false,
                drive = (string?)null, diskXid = (string?)null, xid = want,
                vaultExists = VaultExists(want) };
        }
        var (exe, disks) = work.Result;
        // FirstOrDefault gives a tuple whose root is null when nothing matches, which is how
        // matches is decided.
        var match = (want.Length > 0 ? disks.FirstOrDefault(d => d.xid == want) : default);
        var matches = match.root != null;
        // With no match, the first mounted disk is shown, so the UI can name which disk is
        // mounted.
        var shown = matches ? match : disks.FirstOrDefault();
        AppDebugLogger.Write("INFO", "Xave", $"status → installed={exe != null} disks={disks.Count} matches={matches} " +
            $"drive={shown.root ?? "-"} diskXid={shown.xid ?? "-"} xid={want}");
        return new
        {
            installed = exe != null,
            mounted = disks.Count > 0, matches,
            drive = shown.root?.TrimEnd('\\'), diskXid = shown.xid,
            xid = want,
            vaultExists = VaultExists(want),
        };
    }

    // ---------- folder + paths INSIDE the disk ----------
    /// <summary>Safe join: <c>rel</c> must not walk out of <c>root</c> ("..", drive changes, parents).
    /// Returns the absolute path and the normalized relative path, or null if it escapes.</summary>
    public static string? ResolveInside(string root, string? rel, out string? normalizedRel)
    {
        normalizedRel = null;
        if (string.IsNullOrEmpty(root)) return null;
        // Forward slashes and leading or trailing backslashes are normalized first, so "/a/b/" and
        // "a\b" give the same path.
        rel = (rel ?? "").Replace('/', '\\').Trim().Trim('\\');
        // Any colon is refused, which blocks drive-relative paths such as "C:x" that Path.Combine
        // would otherwise let jump to another drive.
        if (rel.IndexOf(':') >= 0) return null; // no drive letters like C:\
        try
        {
            var rootFull = Path.GetFullPath(root);
            if (!rootFull.EndsWith("\\")) rootFull += "\\";
            var full = Path.GetFullPath(Path.Combine(rootFull, rel));
            // A trailing backslash is added to both sides before the prefix test, so the root
            // itself passes and "X:\ab" cannot pass for root "X:\a".
            var full2 = full.EndsWith("\\") ? full : full + "\\";
            if (!full2.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) return null;
            // With root "X:\" and full "X:\a\b", normalizedRel is "a\b"; the root itself gives "".
            normalizedRel = full.Length > rootFull.Length ? full.Substring(rootFull.Length).Trim('\\') : "";
            return full;
        }
        catch { return null; }
    }

    /// <summary>A folder name valid on NTFS and for the app: non-empty, ≤120 chars, no bad chars,
    /// not a reserved Windows name, no leading or trailing dot. Returns the error code or null.</summary>
    public static string? ValidateFolderName(string? name)
    {
        name = (name ?? "").Trim();
        if (name.Length == 0) return "emptyName";
        // A leading dot is refused too; listing hides dot folders, so such a folder would never
        // show up.
        if (name.Length > 120 || name == "." || name == ".." || name.StartsWith(".") || name.EndsWith(".")) return "badName";
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return "badName";
        if (ReservedName.IsMatch(name)) return "badName";
        return null;
    }

    /// <summary>Sub-folders of the given disk-relative path (one level, skipping
    /// hidden/system folders, capped at 1000), with drive capacity for the bar.</summary>
    public static object ListFoldersAt(string root, string? rel)
    {
        var full = ResolveInside(root, rel, out var norm);
        if (full == null || !Directory.Exists(full)) return new { ok = false, reason = "badPath" };
        var dirs = new List<string>();
        try
        {
            foreach (var d in new DirectoryInfo(full).EnumerateDirectories())
            {
                // At most 1000 folders are listed; the rest are not returned and the cap is not
                // reported to the caller.
                if (dirs.Count >= MaxFolders) break;
                var name = d.Name;
                // Dot-prefixed names and the recycle bin and volume-information folders are
                // skipped before reading attributes.
                if (name.StartsWith(".") || SkipFolders.Contains(name)) continue;
                // A folder whose attributes cannot be read is skipped rather than failing the
                // whole listing.
                try { if ((d.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue; } catch { continue; }
                dirs.Add(name);
            }
        }
        catch (Exception ex)
        {
            AppDebugLogger.Write("WARN", "Xave", $"folders list nahi hue ({norm}): {ex.GetType().Name}: {ex.Message}");
            return new { ok = false, reason = "failed" };
        }
        dirs.Sort(StringComparer.CurrentCultureIgnoreCase);
        long total = 0, free = 0;
        // When capacity cannot be read, total and free stay 0 and the listing still succeeds.
        try { var di = new DriveInfo(Path.GetPathRoot(full)!); total = di.TotalSize; free = di.AvailableFreeSpace; } catch { }
        return new
        {
            ok = true,
            drive = (Path.GetPathRoot(Path.GetFullPath(root)) ?? "").TrimEnd('\\'),
            path = norm,
            folders = dirs,
            total,
            free,
        };
    }

    public static object CreateFolderAt(string root, string? rel, string? name)
    {
        var err = ValidateFolderName(name);
        if (err != null) return new { ok = false, reason = err };
        var parent = ResolveInside(root, rel, out var parentRel);
        if (parent == null || !Directory.Exists(parent)) return new { ok = false, reason = "badPath" };
        var clean = name!.Trim();
        // The new path is joined and resolved again, so the name cannot point outside the disk
        // even after validation.
        var full = ResolveInside(root, string.IsNullOrEmpty(parentRel) ? clean : parentRel + "\\" + clean, out var norm);
        if (full == null) return new { ok = false, reason = "badName" };
        // CreateDirectory succeeds when the folder already exists, so a duplicate name returns ok.
        try { Directory.CreateDirectory(full); }
        catch (Exception ex)
        {
            AppDebugLogger.Write("WARN", "Xave", $"folder nahi bana ({norm}): {ex.GetType().Name}: {ex.Message}");
            return new { ok = false, reason = "failed" };
        }
        AppDebugLogger.Write("INFO", "Xave", "folder bana: " + norm);
        return new { ok = true, path = norm };
    }

    /// <summary>Resolves and creates ON DISK the given disk-relative save folder (default
    /// "garriTo") under <c>root</c> — used by the save flow.
    /// Returns the absolute path, or null if there is no valid folder.</summary>
    public static string? ResolveSaveFolderAt(string root, string? rel)
    {
        // A null rel means the default "garriTo" folder; an empty string means the disk root.
        var dir = ResolveInside(root, rel ?? FolderName, out _);
        if (dir == null) return null;
        // Creation errors are not caught here; they reach the save flow caller.
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Resolve the account's mounted disk; (null, reason) to refuse the operation.</summary>
    private static object? DiskFor(string xid, out string? root)
    {
        root = null;
        // The install check comes first, so "notInstalled" is reported even when a disk is
        // mounted.
        if (FindExe() == null) return new { ok = false, reason = "notInstalled" };
        var r = FindMountedDiskFor(xid, out var other);
        if (r != null) { root = r; return null; }
        if (other == null) return new { ok = false, reason = "notMounted" };
        // For the wrong account, the other disk's xid is returned so the UI can name it.
        return new { ok = false, reason = "wrongAccount", mountedXid = other };
    }

    // ---------- folders strictly INSIDE the mounted disk ----------
    public static object ListFolders(string xid, string? rel)
        => DiskFor(xid, out var root) is { } refused ? refused : ListFoldersAt(root!, rel);

    public static object CreateFolder(string xid, string? rel, string? name)
        => DiskFor(xid, out var root) is { } refused ? refused : CreateFolderAt(root!, rel, name);

    /// <summary>Did the account configure its own vault in Xave? Checks for the XID-named vault
    /// config under the Xave data root (vaults\Xave-Secure-&lt;xid&gt;\.config.pb).</summary>
    public static bool VaultExists(string xid)
    {
        var want = NormalizeXid(xid);
        if (want.Length == 0) return false;
        // The vault folder name uses the digits-only xid, so "12-34" looks under Xave-Secure-1234.
        try { return File.Exists(Path.Combine(XaveHome(), "vaults", "Xave-Secure-" + want, ".config.pb")); }
        catch { return false; }
    }

    public static bool OpenXave()
    {
        try
        {
            var exe = FindExe();
            if (exe == null) return false;
            // The working directory is set to the install folder, so the app starts from its own
            // folder.
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(exe) });
            AppDebugLogger.Write("INFO", "Xave", "Xave khola (popup)");
            return true;
        }
        catch (Exception ex) { AppDebugLogger.Write("WARN", "Xave", "Xave khul nahi saka: " + ex.GetType().Name + ": " + ex.Message); return false; }
    }

}
