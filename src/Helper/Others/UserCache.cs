using BrameNex.Helper.DTO;

namespace BrameNex.Helper.Others
{
    /// <summary>
    /// Holds the own-user row that the page's user reads are served from. Every user write calls
    /// Invalidate, so the next read loads the stored row again.
    /// </summary>
    public static class UserCache
    {
        private static readonly object _sync = new();
        private static Task<UserDto?>? _user;

        /// <summary>
        /// Returns the cached row, or starts one load that concurrent readers share. A failed load
        /// is not kept.
        /// </summary>
        public static async Task<UserDto?> GetAsync(Func<Task<UserDto?>> load)
        {
            Task<UserDto?> task;
            lock (_sync) { task = _user ??= load(); }
            try { return await task.ConfigureAwait(false); }
            catch
            {
                lock (_sync) { if (_user == task) _user = null; }
                throw;
            }
        }

        public static void Invalidate()
        {
            lock (_sync) { _user = null; }
        }
    }
}
