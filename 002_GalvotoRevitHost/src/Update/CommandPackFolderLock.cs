/*
 * Provides a cross-process lock on a pack root by opening a ".command-pack.lock" file with
 * FileShare.None. Holding the returned handle holds the lock, and disposing it releases the lock.
 * Acquire creates the directory if needed and retries every 100 ms until the timeout, then throws
 * TimeoutException.
 */
using System;
using System.IO;
using System.Threading;

namespace Galvoto.Revit.Host.Update;

/// <summary>
/// Cross-process lock on packs/&lt;version&gt;. Held only for the directory swap — not during compute or queue drain.
/// </summary>
internal static class CommandPackFolderLock
{
    public static IDisposable Acquire(string packRootDirectory, TimeSpan timeout)
    {
        Directory.CreateDirectory(packRootDirectory);
        var lockPath = Path.Combine(packRootDirectory, ".command-pack.lock");
        var deadline = DateTime.UtcNow + timeout;
        DiagnosticLogger.Log($"CommandPackFolderLock: acquiring lockPath={lockPath}, timeout={timeout}.");

        while (true)
        {
            try
            {
                // FileShare.None makes every other open fail while this stream is held.
                // OpenOrCreate lets the first caller create the file, which is left on disk after
                // release.
                var stream = new FileStream(
                    lockPath,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None);
                DiagnosticLogger.Log($"CommandPackFolderLock: acquired lockPath={lockPath}.");
                return new Handle(stream);
            }
            catch (IOException) when (DateTime.UtcNow < deadline)
            {
                // Sharing violations and access denials are retried until the deadline; a 5s
                // timeout allows roughly 50 attempts. After the deadline the filters no longer
                // match, and the catches below convert the error.
                Thread.Sleep(100);
            }
            catch (UnauthorizedAccessException) when (DateTime.UtcNow < deadline)
            {
                Thread.Sleep(100);
            }
            catch (IOException ex)
            {
                throw Timeout(lockPath, ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw Timeout(lockPath, ex);
            }
        }
    }

    /// <summary>
    /// Keeps the last open failure as the inner exception.
    /// </summary>
    private static TimeoutException Timeout(string lockPath, Exception innerException)
    {
        DiagnosticLogger.Log($"CommandPackFolderLock: timeout waiting for lockPath={lockPath}.");
        return new TimeoutException(
            "Timed out waiting for Galvoto command-pack folder lock. " +
            "Another Revit instance or deploy script may be updating the pack.",
            innerException);
    }

    private sealed class Handle : IDisposable
    {
        private readonly FileStream _stream;
        private bool _disposed;

        public Handle(FileStream stream)
        {
            _stream = stream;
        }

        public void Dispose()
        {
            // Repeated Dispose calls do nothing, so the stream is closed and the release is logged
            // only once.
            if (_disposed) return;
            _stream.Dispose();
            _disposed = true;
            DiagnosticLogger.Log("CommandPackFolderLock: released.");
        }
    }
}
