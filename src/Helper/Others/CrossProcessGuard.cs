namespace BrameNex.Helper.Others
{
    /// <summary>
    /// Holds the named mutex for its lifetime, so a read-modify-write of a shared file is
    /// serialised across processes.
    /// </summary>
    internal sealed class CrossProcessGuard : IDisposable
    {
        private readonly Mutex _mutex;
        private bool _held;

        public CrossProcessGuard(string mutexName)
        {
            _mutex = new Mutex(false, mutexName);
            try { _held = _mutex.WaitOne(); }
            // A process that died while holding it leaves the mutex abandoned; it is ours now.
            catch (AbandonedMutexException) { _held = true; }
        }

        public void Dispose()
        {
            if (_held) { _mutex.ReleaseMutex(); _held = false; }
            _mutex.Dispose();
        }
    }
}
