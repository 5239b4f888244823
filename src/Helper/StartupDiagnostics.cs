/*
 * Records timestamped startup milestones in a bounded in-memory queue and, if the app is not
 * marked ready within 45 seconds of Start, writes one diagnostic report to a log under the roaming
 * application-data folder. Start arms a one-shot watchdog timer, and Mark and NoteBridgeAction add
 * events. MarkReady then sets the ready flag and disposes the timer. Flush builds a header naming
 * the last bridge action, adds a machine snapshot and the event timeline, and appends the result
 * under a file lock, rotating the log past 1 MiB. Each step swallows its exceptions, so
 * diagnostics do not interrupt startup.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;

namespace BrameNex.Helper;

internal static class StartupDiagnostics
{
    private const int StuckAfterSeconds = 45;
    private const int MaxEvents = 300;
    private const long MaxFileBytes = 1_048_576;

    /// <summary>
    /// Elapsed times are measured from when this stopwatch starts, which happens when the class's
    /// static fields are initialized.
    /// </summary>
    private static readonly Stopwatch _sw = Stopwatch.StartNew();
    private static readonly ConcurrentQueue<string> _events = new();
    private static readonly object _fileLock = new();

    /// <summary>
    /// Volatile so the timer thread sees MarkReady's write; once true, Mark, NoteBridgeAction and
    /// MarkReady all return immediately.
    /// </summary>
    private static volatile bool _ready;
    /// <summary>
    /// Stays 0 until the first Flush claims it with Interlocked.Exchange; it is never reset, so at
    /// most one report is written per process.
    /// </summary>
    private static int _flushed;
    private static System.Threading.Timer? _watchdog;
    private static string? _lastAction;
    private static double _lastActionAt;

    public static string LogPath => Path.Combine(LogDirectory, "startup-stuck.log");

    private static string LogDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GarriToApp");

    // ── Public API ──────────────────────────────────────────────────────────

    public static void Start()
    {
        Mark("process start");
        try
        {
            // Due after 45 seconds with an infinite period, so the callback runs at most once, and
            // it only flushes if the ready flag is still false at that moment.
            _watchdog = new System.Threading.Timer(
                _ => { if (!_ready) Flush($"app {StuckAfterSeconds}s me ready nahi hui"); },
                null,
                TimeSpan.FromSeconds(StuckAfterSeconds),
                System.Threading.Timeout.InfiniteTimeSpan);
        }
        catch (Exception) { }
    }

    public static void Mark(string evt)
    {
        if (_ready) return;
        try
        {
            // Elapsed seconds are right-aligned to 7 characters with 3 decimals, e.g. 2.5 seconds
            // becomes "T+  2.500s".
            _events.Enqueue($"T+{_sw.Elapsed.TotalSeconds,7:F3}s  {evt}");
            while (_events.Count > MaxEvents) _events.TryDequeue(out _);
        }
        catch { }
    }

    public static void NoteBridgeAction(string action)
    {
        if (_ready || string.IsNullOrEmpty(action)) return;
        // Stored separately so the report can say how long the bridge has been silent since this
        // call.
        _lastAction   = action;
        _lastActionAt = _sw.Elapsed.TotalSeconds;
        Mark("bridge → " + action);
    }

    public static void MarkReady(string why)
    {
        if (_ready) return;
        _ready = true;
        // Disposing cancels a pending watchdog, so an app that reaches ready never writes the
        // report.
        try { _watchdog?.Dispose(); _watchdog = null; } catch { }
    }

    public static void Flush(string reason)
    {
        // Only the first caller proceeds; later calls return at once, including the watchdog
        // firing after a manual Flush.
        if (Interlocked.Exchange(ref _flushed, 1) != 0) return;

        try
        {
            var sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("==================================================================");
            sb.AppendLine($"  STUCK ON LOADING — {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"  Wajah   : {reason}");
            sb.AppendLine($"  Elapsed : {_sw.Elapsed.TotalSeconds:F1}s");
            if (_lastAction != null)
                sb.AppendLine($"  Aakhri bridge action: '{_lastAction}' @ T+{_lastActionAt:F3}s " +
                              $"(uske baad {_sw.Elapsed.TotalSeconds - _lastActionAt:F1}s khamoshi)");
            else
                sb.AppendLine("  Aakhri bridge action: KOI NAHI — React ne C# se kabhi baat hi nahi ki");
            sb.AppendLine("==================================================================");

            sb.AppendLine("-- Machine / build ------------------------------------------------");
            foreach (string line in Snapshot()) sb.AppendLine("   " + line);

            sb.AppendLine("-- Timeline -------------------------------------------------------");
            // Enumerating a ConcurrentQueue walks a moment-in-time snapshot, so concurrent Mark
            // calls cannot break this loop.
            foreach (string ev in _events) sb.AppendLine("   " + ev);
            sb.AppendLine();

            lock (_fileLock)
            {
                Directory.CreateDirectory(LogDirectory);
                try
                {
                    var f = new FileInfo(LogPath);
                    // Past 1,048,576 bytes the log is renamed to a .1 backup, replacing any older
                    // backup, so at most two files exist. A failed rotation is ignored and the
                    // append still happens.
                    if (f.Exists && f.Length > MaxFileBytes)
                        { File.Delete(LogPath + ".1"); File.Move(LogPath, LogPath + ".1"); }
                }
                catch { }

                File.AppendAllText(LogPath, sb.ToString(), Encoding.UTF8);
            }
        }
        catch (Exception) { }
    }

    // ── Helpers ─────────────────────────────────────────────────────────────

    private static string[] Snapshot()
    {
        var lines = new List<string>();

        // Each section has its own try, so a failure in one still leaves the other sections' lines
        // in the snapshot.
        try
        {
            lines.Add($"app       : {Assembly.GetExecutingAssembly().GetName().Version}");
            lines.Add($"os        : {Environment.OSVersion} ({(Environment.Is64BitProcess ? "x64" : "x86")}), cores={Environment.ProcessorCount}");
        }
        catch { }

        // DB file sizes
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GarriToApp");
            foreach (string fn in new[] { "garriTo.sqlite", "garriTo.sqlite-wal", "garriTo.sqlite-shm", "secure.dat", "tokens.dat" })
            {
                string p = Path.Combine(dir, fn);
                // Missing files are listed as absent rather than skipped, so every name gets one
                // line.
                lines.Add(File.Exists(p) ? $"{fn,-18}: {new FileInfo(p).Length:N0} bytes" : $"{fn,-18}: (nahi hai)");
            }

            // lock test — agar koi doosra process DB khol ke baitha ho
            string db = Path.Combine(dir, "garriTo.sqlite");
            if (File.Exists(db))
            {
                try
                {
                    // FileShare.None requests exclusive access, so an IOException here means some
                    // handle already holds the database open.
                    using (File.Open(db, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    {
                        lines.Add("db lock           : free (koi doosra process hold nahi kiye)");
                    }
                }
                catch (IOException) { lines.Add("db lock           : ⚠️ LOCKED — koi aur process garriTo.sqlite hold kiye hue hai"); }
                catch (Exception ex) { lines.Add("db lock           : check fail (" + ex.GetType().Name + ")"); }
            }
        }
        catch (Exception ex) { lines.Add("db snapshot fail  : " + ex.Message); }

        // doosri instances
        try
        {
            int own = Process.GetCurrentProcess().Id;
            var others = new List<int>();
            foreach (Process p in Process.GetProcessesByName("brameNex"))
            {
                // The current process is excluded by id, and each Process object is disposed to
                // release its handle.
                if (p.Id != own) others.Add(p.Id);
                p.Dispose();
            }
            lines.Add(others.Count == 0 ? "other instances   : koi nahi" : $"other instances   : ⚠️ {others.Count} zinda (PIDs: {string.Join(", ", others)})");
        }
        catch { }

        // WebView2 user data folder
        try
        {
            string wv = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "brameNex", "WebView2Data");
            lines.Add("webview2 folder   : " + (Directory.Exists(wv) ? "mojood" : "NAHI hai"));
            var webViewProcesses = Process.GetProcessesByName("msedgewebview2");
            lines.Add($"msedgewebview2    : {webViewProcesses.Length} process");
            foreach (Process p in webViewProcesses) p.Dispose();
        }
        catch { }

        return lines.ToArray();
    }
}
