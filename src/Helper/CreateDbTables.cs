using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using BrameNex.Const;
using BrameNex.Data;

namespace BrameNex.Helper
{
    /// <summary>
    /// Opens connections to the local store (%AppData%\GarriToApp\garriTo.sqlite, WAL journal) and
    /// creates its schema from AppDbContext's model once per process.
    /// </summary>
    public class CreateDbTables
    {
        public static string DbPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Consts.GarriToApp, Consts.xPalsqlite);

        /// <summary>
        /// The most recently constructed instance, used by the static checkpoint request. While it
        /// is null, requests do nothing.
        /// </summary>
        private static CreateDbTables? _last;
        /// <summary>
        /// Holds 0 or 1 and is switched only with Interlocked.
        /// </summary>
        private static int _checkpointQueued;
        private readonly SemaphoreSlim _initLock = new(1, 1);
        /// <summary>
        /// Volatile for the lock-free first check in EnsureInitializedAsync.
        /// </summary>
        private volatile bool _initialized;

        public CreateDbTables() { _last = this; }

        public SqliteConnection CreateNewConnection()
        {
            // The data folder may not exist on first run. CreateDirectory does nothing when it
            // already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(DbPath)!);
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DbPath }.ToString());
            connection.Open();
            using var pragma = connection.CreateCommand();
            // busy_timeout applies per connection: a locked database waits up to 5000 ms before
            // failing. WAL mode is stored in the database file.
            pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=5000;";
            pragma.ExecuteNonQuery();
            return connection;
        }

        public async Task EnsureInitializedAsync()
        {
            // Checked without the lock for speed, then again inside it, so only one caller creates
            // the schema.
            if (_initialized) return;
            await _initLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_initialized) return;
                using var connection = CreateNewConnection();
                using var context = new AppDbContext(connection);
                // EnsureCreated does nothing when the database already has tables. It does not
                // alter an existing schema.
                await context.Database.EnsureCreatedAsync().ConfigureAwait(false);
                // Set only on success, so after a throw the next call tries again.
                _initialized = true;
            }
            finally { _initLock.Release(); }
        }

        public async Task ClearAllTablesDataAsync()
        {
            var (_, failed) = await ClearTablesAsync().ConfigureAwait(false);
            // Tables already cleared stay cleared. The throw only reports how many failed.
            if (failed > 0) throw new InvalidOperationException($"{failed} table(s) could not be cleared.");
        }

        /// <summary>Settings → Advanced → Wipe User Data: every table and the owned media files.</summary>
        public async Task<WipeResult> WipeUserDataAsync()
        {
            var r = new WipeResult();
            (r.TablesCleared, r.TablesFailed) = await ClearTablesAsync().ConfigureAwait(false);
            // Runs after the deletes so their pages are written back to the database file and the
            // WAL is truncated.
            r.Checkpointed = Checkpoint();
            foreach (var sub in MediaBlobStore.OwnedSubfolders)
            {
                var dir = Path.Combine(MediaBlobStore.MediaRoot, sub);
                // Only top-level files are deleted. Subfolders are left.
                if (!Directory.Exists(dir)) continue;
                foreach (var file in Directory.EnumerateFiles(dir))
                {
                    // A file that cannot be deleted is counted as left, and the remaining files
                    // are still tried.
                    try { File.Delete(file); r.FilesDeleted++; }
                    catch (Exception) { r.FilesLeft++; }
                }
            }
            // Ok ignores Checkpointed, so a failed checkpoint alone does not fail the wipe.
            r.Ok = r.TablesFailed == 0 && r.FilesLeft == 0;
            AppDebugLogger.Write("INFO", "Wipe", $"tables={r.TablesCleared} fail={r.TablesFailed} files={r.FilesDeleted} left={r.FilesLeft}");
            return r;
        }

        /// <summary>Queues one WAL checkpoint on the thread pool; calls while one is queued are folded into it.</summary>
        public static void RequestCheckpointAfterDelete()
        {
            var db = _last;
            // Exchange returns the old value. A 1 means a checkpoint is already queued, so this
            // call folds into it.
            if (db == null || Interlocked.Exchange(ref _checkpointQueued, 1) == 1) return;
            _ = Task.Run(() =>
            {
                // Reset before the checkpoint runs, so a delete during it queues another
                // checkpoint instead of being missed.
                Interlocked.Exchange(ref _checkpointQueued, 0);
                db.Checkpoint();
            });
        }

        private async Task<(int Cleared, int Failed)> ClearTablesAsync()
        {
            await EnsureInitializedAsync().ConfigureAwait(false);
            using var connection = CreateNewConnection();
            using var context = new AppDbContext(connection);
            int cleared = 0, failed = 0;
            // Distinct because several entity types can map to one table.
            foreach (var table in context.Model.GetEntityTypes().Select(e => e.GetTableName()).Distinct())
            {
                try
                {
                    using var cmd = connection.CreateCommand();
                    cmd.CommandText = $"DELETE FROM \"{table}\";";
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                    cleared++;
                }
                catch (SqliteException ex)
                {
                    failed++;
                    AppDebugLogger.Write("WARN", "ClearTables", $"{table}: {ex.Message}");
                }
            }
            return (cleared, failed);
        }

        private bool Checkpoint()
        {
            try
            {
                using var connection = CreateNewConnection();
                using var cmd = connection.CreateCommand();
                // TRUNCATE also shrinks the WAL file to zero bytes after the checkpoint.
                cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                cmd.ExecuteNonQuery();
                return true;
            }
            catch (SqliteException) { return false; }
        }

        public class WipeResult
        {
            public bool Ok { get; set; }
            public int TablesCleared { get; set; }
            public int TablesFailed { get; set; }
            public bool Checkpointed { get; set; }
            public int FilesDeleted { get; set; }
            public int FilesLeft { get; set; }
        }
    }
}
