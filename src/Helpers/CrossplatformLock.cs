using System;
using System.Threading;

namespace QopsModule.Helpers
{
    /// <summary>
    /// Named lock across processes: a named Mutex on Windows, a lock file next to the assembly
    /// elsewhere. The name must be valid as both a mutex name and a file name.
    /// </summary>
    public class CrossplatformLock : IDisposable
    {
        public CrossplatformLock(string name)
        {
            Name = name;

            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                windowsMutex = new Mutex(false, name);
            }
            else
            {
                linuxMutex = new LockfileMutex(name);
            }
        }

        public string Name { get; set; }

        private Mutex windowsMutex;
        private LockfileMutex linuxMutex;

        public void Dispose()
        {
            // The lock is released before the underlying handles are disposed. A mutex this
            // thread does not hold (never locked, or already unlocked) throws on release, and
            // there is nothing to release then.
            try
            {
                Unlock();
            }
            catch (ApplicationException)
            {
            }
            linuxMutex?.Dispose();
            windowsMutex?.Dispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Blocks until the lock is held.
        /// </summary>
        public bool Lock()
        {
            if (windowsMutex != null)
                return windowsMutex.WaitOne();

            if (linuxMutex != null)
                return linuxMutex.Acquire();

            return false;
        }

        public bool Unlock()
        {
            if (windowsMutex != null)
            {
                windowsMutex.ReleaseMutex();
                return true;
            }

            if (linuxMutex != null)
                return linuxMutex.Release();

            return false;
        }
    }
}
