/*
 * Manages the on-disk folders for an extracted command pack. PreparePendingFolder recreates an
 * empty pending folder to receive new files. SwapFolders then moves the old current folder to
 * previous and the pending folder to current. CleanupDirectory removes leftovers without throwing.
 * Every delete or move first calls ClearReadOnly on the tree, because a recursive Directory.Delete
 * fails on read-only files. PreparePendingFolder has to run before extraction and SwapFolders
 * after it, since SwapFolders moves pendingDir as it stands and fails if that folder is missing.
 */
using System;
using System.IO;

namespace Galvoto.Revit.Host.Update;

internal static class CommandPackFolderOperations
{
    /// <summary>
    /// Creates a fresh pending folder for the new extracted files.
    /// </summary>
    public static void PreparePendingFolder(string pendingDir)
    {
        DiagnosticLogger.Log($"PreparePendingFolder: pendingDir={pendingDir}, existed={Directory.Exists(pendingDir)}.");
        // An existing pending folder is wiped rather than reused, so files left by an earlier
        // interrupted run cannot mix with the new extraction.
        if (Directory.Exists(pendingDir))
        {
            ClearReadOnly(pendingDir);
            Directory.Delete(pendingDir, recursive: true);
        }

        Directory.CreateDirectory(pendingDir);
        DiagnosticLogger.Log($"PreparePendingFolder: ready pendingDir={pendingDir}.");
    }

    /// <summary>
    /// Deletes a directory if it exists, suppressing any exceptions.
    /// Used for best-effort cleanup of temporary directories.
    /// </summary>
    public static void CleanupDirectory(string dir)
    {
        try
        {
            if (Directory.Exists(dir))
            {
                DiagnosticLogger.Log($"CleanupDirectory: deleting dir={dir}.");
                ClearReadOnly(dir);
                Directory.Delete(dir, recursive: true);
                DiagnosticLogger.Log($"CleanupDirectory: deleted dir={dir}.");
            }
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log($"CleanupDirectory: failed dir={dir}, error={ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Swaps current with previous and pending with current.
    /// Sequence: delete previous (if exists), move current → previous, move pending → current.
    /// </summary>
    public static void SwapFolders(string currentDir, string previousDir, string pendingDir)
    {
        var movedCurrentToPrevious = false;
        DiagnosticLogger.Log($"SwapFolders: start current={currentDir}, previous={previousDir}, pending={pendingDir}.");

        try
        {
            // previous must be gone before the move, because Directory.Move throws when the
            // destination directory already exists, so only one prior version is ever kept.
            if (Directory.Exists(previousDir))
            {
                DiagnosticLogger.Log($"SwapFolders: deleting stale previous={previousDir}.");
                ClearReadOnly(previousDir);
                Directory.Delete(previousDir, recursive: true);
            }

            if (Directory.Exists(currentDir))
            {
                DiagnosticLogger.Log($"SwapFolders: moving current -> previous. current={currentDir}, previous={previousDir}.");
                ClearReadOnly(currentDir);
                Directory.Move(currentDir, previousDir);
                // Set only after the move succeeds, so the catch block knows whether the old
                // current now lives under previous and has to be moved back.
                movedCurrentToPrevious = true;
            }

            DiagnosticLogger.Log($"SwapFolders: moving pending -> current. pending={pendingDir}, current={currentDir}.");
            ClearReadOnly(pendingDir);
            Directory.Move(pendingDir, currentDir);
            DiagnosticLogger.Log("SwapFolders: success.");
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log($"SwapFolders: failed after movedCurrentToPrevious={movedCurrentToPrevious}. {ex.GetType().Name}: {ex.Message}");
            // The restore runs only if current was moved away and the pending move did not create
            // a new current. For example, if the pending move fails while current is missing and
            // previous exists, previous is moved back to current. An exception thrown during this
            // restore replaces the original one.
            if (movedCurrentToPrevious && !Directory.Exists(currentDir) && Directory.Exists(previousDir))
            {
                DiagnosticLogger.Log("SwapFolders: restoring previous -> current after partial swap failure.");
                ClearReadOnly(previousDir);
                Directory.Move(previousDir, currentDir);
                DiagnosticLogger.Log("SwapFolders: partial swap restore complete.");
            }

            // The original exception is rethrown after any restore, so callers still see the swap
            // as failed.
            throw;
        }
    }

    /// <summary>
    /// Clears the read-only attribute on all files in a directory tree.
    /// </summary>
    public static void ClearReadOnly(string directory)
    {
        // Only files are enumerated, and directory attributes are left as they are.
        // Directory.GetFiles throws if the directory does not exist, which is why callers check
        // Directory.Exists first wherever the folder may be absent.
        foreach (var filePath in Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
        {
            var attrs = File.GetAttributes(filePath);
            if ((attrs & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                File.SetAttributes(filePath, attrs & ~FileAttributes.ReadOnly);
            }
        }
    }
}
