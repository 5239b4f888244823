/*
 * Limits how many SQLite connections are rented at once and reuses open ones. The semaphore counts
 * outstanding rentals up to maxSize. Rent and RentAsync take a slot and then reuse an open pooled
 * connection or create one through the factory; Return gives the slot back and keeps open
 * connections for reuse. PooledAppDbContext ties a rented connection to a context, so disposing
 * the context returns it once. After Dispose, returned connections are disposed instead of kept.
 */
using System.Management;
using System.Net.NetworkInformation;
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using BrameNex.Data;

namespace BrameNex.Helper
{
    internal sealed class PooledAppDbContext : AppDbContext
    {
        private readonly SqliteConnectionPool _pool;
        private Microsoft.Data.Sqlite.SqliteConnection? _conn;
        /// <summary>
        /// Holds 0 or 1 and is set by Interlocked.Exchange, so calling Dispose and then
        /// DisposeAsync, or disposing from two threads, returns the connection only once.
        /// </summary>
        private int _disposed;

        public PooledAppDbContext(SqliteConnectionPool pool, Microsoft.Data.Sqlite.SqliteConnection conn)
            : base(conn, ownsConnection: false)
        {
            _pool = pool;
            _conn = conn;
        }

        public override void Dispose()
        {
            // Base disposal runs first, so the context is done with the connection before another
            // renter can take it.
            base.Dispose();
            ReturnToPool();
        }

        public override async ValueTask DisposeAsync()
        {
            await base.DisposeAsync();
            ReturnToPool();
        }

        private void ReturnToPool()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            var conn = _conn;
            _conn = null;
            if (conn is not null) _pool.Return(conn);
        }
    }

    public sealed class SqliteConnectionPool : IDisposable
    {
        private readonly ConcurrentBag<Microsoft.Data.Sqlite.SqliteConnection> _bag = new();
        private readonly SemaphoreSlim _semaphore;
        private readonly Func<Microsoft.Data.Sqlite.SqliteConnection> _factory;
        private int _disposed;

        public SqliteConnectionPool(int maxSize, Func<Microsoft.Data.Sqlite.SqliteConnection> factory)
        {
            if (maxSize < 1) throw new ArgumentOutOfRangeException(nameof(maxSize));
            // maxSize is both the initial and the maximum count; with 4, four rentals can be
            // outstanding and a fifth Rent blocks until a Return.
            _semaphore = new SemaphoreSlim(maxSize, maxSize);
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        public Microsoft.Data.Sqlite.SqliteConnection Rent()
        {
            ThrowIfDisposed();
            _semaphore.Wait();
            // A pooled connection that is no longer Open is disposed and replaced by a new one
            // under the slot already taken.
            if (_bag.TryTake(out var c) && IsHealthy(c))
                return c;
            if (c is not null) SafeDispose(c);
            try
            {
                return _factory();
            }
            catch
            {
                // A throwing factory gives its slot back, so a failed creation does not shrink
                // capacity.
                SafeRelease();
                throw;
            }
        }

        public async Task<Microsoft.Data.Sqlite.SqliteConnection> RentAsync()
        {
            ThrowIfDisposed();
            await _semaphore.WaitAsync().ConfigureAwait(false);
            if (_bag.TryTake(out var c) && IsHealthy(c))
                return c;
            if (c is not null) SafeDispose(c);
            try
            {
                return await Task.Run(_factory).ConfigureAwait(continueOnCapturedContext: false);
            }
            catch
            {
                SafeRelease();
                throw;
            }
        }

        /// <summary>
        /// Creates idle connections only while a slot is free without waiting; each slot is
        /// released straight away because idle connections in the bag hold none. Stops at the first
        /// factory failure or on disposal.
        /// </summary>
        public void Prefill(int count)
        {
            for (int i = 0; i < count; i++)
            {
                if (Volatile.Read(ref _disposed) != 0) return;
                try { if (!_semaphore.Wait(0)) break; }
                catch (ObjectDisposedException) { break; }

                try
                {
                    var conn = _factory();
                    // Disposal may happen while the factory runs; the new connection is then
                    // discarded rather than added to a drained bag.
                    if (Volatile.Read(ref _disposed) != 0)
                    {
                        SafeDispose(conn);
                        SafeRelease();
                        break;
                    }
                    _bag.Add(conn);
                }
                catch
                {
                    SafeRelease();
                    break;
                }
                SafeRelease();
            }
        }

        /// <summary>
        /// Call once per successful rental. Each call releases a slot, and releasing past maxSize
        /// makes SemaphoreSlim throw SemaphoreFullException, which SafeRelease does not catch.
        /// </summary>
        public void Return(Microsoft.Data.Sqlite.SqliteConnection conn)
        {
            if (conn is null) return;
            if (Volatile.Read(ref _disposed) != 0 || !IsHealthy(conn))
            {
                SafeDispose(conn);
            }
            else
            {
                _bag.Add(conn);
            }
            SafeRelease();
        }

        public void Dispose()
        {
            // Rented connections are left alone here; their later Return sees _disposed and
            // disposes them, and SafeRelease ignores the disposed semaphore.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            while (_bag.TryTake(out var c)) SafeDispose(c);
            _semaphore.Dispose();
        }

        private static bool IsHealthy(Microsoft.Data.Sqlite.SqliteConnection conn)
            => conn is not null
               && conn.State == System.Data.ConnectionState.Open;

        private static void SafeDispose(Microsoft.Data.Sqlite.SqliteConnection conn)
        {
            try { conn.Dispose(); } catch { }
        }

        private void SafeRelease()
        {
            try { _semaphore.Release(); } catch (ObjectDisposedException) { }
        }

        private void ThrowIfDisposed()
        {
            if (Volatile.Read(ref _disposed) != 0)
                throw new ObjectDisposedException(nameof(SqliteConnectionPool));
        }
    }

}
