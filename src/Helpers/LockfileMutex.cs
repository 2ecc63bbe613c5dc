/*
 * Gives a cross-process lock by holding a file open exclusively in the assembly's directory.
 * Acquire polls until the exclusive open succeeds. Release closes the file and deletes it, and
 * Dispose calls Release.
 */
using System;
using System.IO;
using System.Threading;

namespace QopsModule.Helpers
{
    public class LockfileMutex : IDisposable
    {
        private readonly string _fileName;

        private FileStream _stream;

        public LockfileMutex(string name)
        {
            // use directory of the executed assembly
            string assemblyPath = Path.GetDirectoryName(typeof(LockfileMutex).Assembly.Location) ??
                                  throw new FileNotFoundException("cannot determine assembly location");
            // The lock name is resolved against the assembly directory, so every process loading
            // the same assembly uses the same file.
            _fileName = Path.GetFullPath(Path.Combine(assemblyPath, name));
        }

        public bool Acquire()
        {
            while (true)
            {
                try
                {
                    // FileShare.None makes this open fail while another process holds the stream,
                    // which is what excludes other holders.
                    _stream = new FileStream(_fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    return true;
                }
                catch (IOException exception) when (exception.Message.Contains(_fileName))
                {
                    // Sharing failures whose message names the lock file are retried once a second
                    // with no limit; any other exception ends the wait with false.
                    Thread.Sleep(1000);
                    continue;
                }
                catch (Exception)
                {
                    return false;
                }
                
            }
        }

        public bool Release()
        {
            // When no stream is held there is nothing to release, and true is returned.
            if (_stream != null)
            {
                _stream.Dispose();
                _stream = null;
                try
                {
                    // The stream is already closed here, so a failed delete returns false while
                    // the lock is still given up.
                    File.Delete(_fileName);
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            return true;
        }

        public void Dispose()
        {
            Release();
            GC.SuppressFinalize(this);
        }
    }
}
