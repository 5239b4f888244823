using System;
using System.Collections.Generic;
using BrameNex.Data;
using BrameNex.Controllers;

namespace BrameNex.Helper
{
    /// <summary>
    /// Factory for creating AppDbContext instances with properly configured connections.
    /// 
    /// Instead of managing a single shared context (which causes threading issues with EF Core),
    /// this factory creates a NEW DbContext instance for each operation. Each instance has its
    /// own connection from the pool, eliminating connection competition and locking issues.
    /// </summary>
    public class AppDbContextFactory : IDisposable
    {
        /// <summary>
        /// The initializer both supplies new connections for the pool and guarantees the schema
        /// exists before use.
        /// </summary>
        private readonly CreateDbTables _dbInitializer;
        private readonly SqliteConnectionPool _pool;

        // Connection pool size allows concurrent operations without competition issues.
        private const int PoolMaxSize = 8;

        /// <summary>
        /// Fewer than PoolMaxSize, so up to five more connections can still be created on demand.
        /// </summary>
        private const int WarmConnectionCount = 3;

        /// <summary>
        /// Constructs a new AppDbContextFactory with the specified database initializer.
        /// </summary>
        /// <param name="dbInitializer">Database initializer that manages connections and schema</param>
        /// <exception cref="ArgumentNullException">Thrown if dbInitializer is null</exception>
        public AppDbContextFactory(CreateDbTables dbInitializer)
        {
            _dbInitializer = dbInitializer ?? throw new ArgumentNullException(nameof(dbInitializer));

            // Initialize connection pool with factory function
            _pool = new SqliteConnectionPool(PoolMaxSize, () => _dbInitializer.CreateNewConnection());



            // Warmup: Pre-establish some initial connections to reduce concurrent pool competition
            // during early startup operations
            _ = WarmUpPoolAsync();
        }

        /// <summary>
        /// Creates a new AppDbContext instance with a connection rented from the pool.
        /// 
        /// Dispose the context when done to return the connection to the pool.
        /// Use with 'using' statements for automatic cleanup.
        /// </summary>
        /// <returns>A new AppDbContext instance ready for database operations</returns>
        public AppDbContext CreateContext()
        {
            // The synchronous path does not wait for schema initialization, unlike
            // CreateContextAsync; callers must know the tables already exist.
            var connection = _pool.Rent();
            // PooledAppDbContext takes the pool so the rented connection goes back to it when the
            // context is disposed.
            return new PooledAppDbContext(_pool, connection);
        }

        /// <summary>
        /// Asynchronously creates a new AppDbContext instance with a connection rented from the pool.
        /// 
        /// This async version is preferred in async methods to avoid thread pool starvation
        /// and deadlocks that can occur when using the synchronous CreateContext() in
        /// an async context during startup initialization.
        /// </summary>
        /// <returns>A task that returns a new AppDbContext instance ready for database operations</returns>
        public async System.Threading.Tasks.Task<AppDbContext> CreateContextAsync()
        {
            // CRITICAL: Ensure database schema is initialized before creating EF context
            // This prevents "SQL logic error" and "no such table" errors when Entity Framework
            // tries to access tables that don't exist yet.
            await _dbInitializer.EnsureInitializedAsync().ConfigureAwait(false);

            // Renting happens only after initialization so that no connection reaches EF before
            // the tables exist.
            var connection = await _pool.RentAsync().ConfigureAwait(false);
            return new PooledAppDbContext(_pool, connection);
        }

        /// <summary>
        /// Pre-warms the connection pool during startup to establish connections before
        /// heavy concurrent database operations begin.
        /// </summary>
        private async System.Threading.Tasks.Task WarmUpPoolAsync()
        {
            // This task is started without being awaited, so any exception must be caught here or
            // it would go unobserved.
            try
            {
                // Ensure DB initialized before warming
                await _dbInitializer.EnsureInitializedAsync().ConfigureAwait(false);
                // Pre-warm the pool to avoid connection contention during startup I/O bursts
                await System.Threading.Tasks.Task.Run(() => _pool.Prefill(WarmConnectionCount)).ConfigureAwait(false);
            }
            catch
            {
                // Warmup failure is non-critical - normal operation still works
                // Connections will be created on-demand if needed
            }
        }

        /// <summary>
        /// Disposes the factory and closes all pooled connections.
        /// </summary>
        public void Dispose()
        {
            // Disposing the pool closes its connections; contexts still in use after this point
            // hold connections the pool no longer tracks.
            _pool?.Dispose();
        }
    }
    public class DbUpgrade
    {
        public int Version { get; set; }
        public Dictionary<string, List<List<string>>> Upgrades { get; set; }

        public DbUpgrade()
        {
        }
    }

}
