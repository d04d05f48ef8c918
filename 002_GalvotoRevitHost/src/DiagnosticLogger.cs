/*
 * Appends timestamped, thread-tagged lines to a log file in the user's roaming application-data
 * folder, and can record the process's memory counters at named checkpoints. Writes are serialized
 * by one lock, and failures are swallowed so logging cannot throw into its callers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Galvoto.Revit.Host
{
    internal static class DiagnosticLogger
    {
        private static readonly string LogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Galvoto",
            "galvoto-host.log");
        private static readonly object Lock = new object();

        public static void Log(string message)
        {
            try
            {
                // Produces lines such as "[14:03:07.251] [T1] started": UTC time of day to the
                // millisecond, then the managed thread id.
                var line = string.Format(
                    "[{0:HH:mm:ss.fff}] [T{1}] {2}",
                    DateTime.UtcNow,
                    Thread.CurrentThread.ManagedThreadId,
                    message);
                lock (Lock)
                {
                    // The folder is recreated before each write, so logging resumes even if the
                    // directory is deleted while the host runs.
                    Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                    File.AppendAllText(LogPath, line + Environment.NewLine);
                }
            }
            catch
            {
                // Diagnostics must never affect button execution.
            }
        }

        public static void LogProcessMemory(string checkpoint)
        {
            try
            {
                using (var process = Process.GetCurrentProcess())
                {
                    // Private bytes and working set come from the OS process counters.
                    // GetTotalMemory(false) reads the managed heap size without forcing a
                    // collection, so taking a checkpoint does not change the heap it measures.
                    Log(string.Format(
                        "Memory checkpoint={0}, privateBytes={1}, ",
                        checkpoint,
                        process.PrivateMemorySize64)
                        + string.Format(
                            "workingSet={0}, managedBytes={1}.",
                            process.WorkingSet64,
                            GC.GetTotalMemory(false)));
                }
            }
            catch (Exception ex)
            {
                Log("Memory checkpoint=" + checkpoint + " failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }
}
