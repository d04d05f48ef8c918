using System.Net.Http;
using Galvoto.Revit.Host.CommandPack;
using Galvoto.Revit.Host.Ribbon;
using Galvoto.Revit.Host.Abstractions;

namespace Galvoto.Revit.Host.Update;

/// <summary>
/// Orchestrates check-for-update, download, verification, staged folder swap,
/// and rollback for the Galvoto command pack.
///
/// Does NOT hold state between calls. Each operation takes the current pack
/// from the caller.
///
/// An HttpClient parameter is accepted so tests can stub network calls, but
/// UpdateService itself does not construct an HttpClient internally.
/// </summary>
/// <param name="httpClient">
/// An HttpClient used for update checks and downloads.
/// The service must not construct its own handler.
/// </param>
/// <param name="packLoader">
/// CommandPackLoader used to load new packs after folder swap and to
/// retire old packs.
/// </param>
/// <param name="ribbonReloader">
/// RibbonHotReloader used to apply updated ribbon definitions at runtime.
/// </param>
/// <param name="clickRouter">
/// ClickRouter whose active-pack reference must be updated so that button
/// clicks stop reaching the old pack before new pack files are loaded.
/// </param>
/// <param name="packRootDirectory">
/// Absolute path to the command-pack root directory (the parent of "current/").
/// </param>
/// <param name="revitFolderName">
/// The Revit version subfolder name to extract from the ZIP (e.g. "Revit_2024").
/// </param>
public sealed class UpdateService
{
    private readonly HttpClient _httpClient;
    private readonly CommandPackLoader _packLoader;
    private readonly RibbonHotReloader _ribbonReloader;
    private readonly ClickRouter _clickRouter;
    private readonly string _packRootDirectory;
    private readonly string _revitFolderName;

    public UpdateService(
        HttpClient httpClient,
        CommandPackLoader packLoader,
        RibbonHotReloader ribbonReloader,
        ClickRouter clickRouter,
        string packRootDirectory,
        string revitFolderName)
    {
        _httpClient = httpClient;
        _packLoader = packLoader;
        _ribbonReloader = ribbonReloader;
        _clickRouter = clickRouter;
        _packRootDirectory = packRootDirectory;
        // Extraction picks the ZIP subfolder by this name, so an empty name is rejected at
        // construction.
        _revitFolderName = string.IsNullOrWhiteSpace(revitFolderName)
            ? throw new ArgumentException("Revit folder name must not be null or empty.", nameof(revitFolderName))
            : revitFolderName;
    }

    /// <summary>
    /// Checks whether an update is available for the currently installed
    /// command pack. Returns an <see cref="UpdateInfo"/> when the website
    /// backend published a release newer than <paramref name="currentVersion"/>.
    /// Returns null when the installed command pack is already current.
    /// </summary>
    /// <param name="currentVersion">
    /// The version string of the currently installed button code pack,
    /// read from the Galvoto manifest version. Must not be null or empty.
    /// </param>
    /// <param name="cancellationToken">
    /// Cancels the network request.
    /// </param>
    public async Task<UpdateInfo?> CheckForUpdateAsync(string currentVersion, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(currentVersion))
        {
            throw new ArgumentException("Current version must not be null or empty.", nameof(currentVersion));
        }

        // A new client per call wraps the shared HttpClient; nothing persists between checks.
        var updateClient = new UpdateCheckClient(_httpClient);
        return await updateClient.CheckForUpdateAsync(currentVersion, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Downloads the update pack ZIP from <see cref="UpdateInfo.DownloadUrl"/>,
    /// verifies its SHA-256 checksum, extracts the correct Revit version folder,
    /// and replaces the <c>current/</c> folder.
    ///
    /// Does NOT load the new pack into Revit; <see cref="ApplyUpdate"/> does that.
    ///
    /// On failure: the error message is logged via <see cref="DiagnosticLogger"/>,
    /// any partial files in the pending directory are cleaned up, and the method
    /// returns a result with <see cref="UpdateResult.FailedNoStateChanged"/> or
    /// <see cref="UpdateResult.FailedRolledBack"/>.
    /// </summary>
    /// <param name="update">
    /// The update info returned by <see cref="CheckForUpdateAsync"/>.
    /// Must not be null.
    /// </param>
    /// <param name="progress">
    /// Optional progress reporter. Called on any thread; callers should use
    /// a main-thread sync mechanism when updating UI state.
    /// </param>
    /// <param name="cancellationToken">
    /// Cancels the download. Cancellation before the extract/swap phase leaves
    /// no state changed.
    /// </param>
    public async Task<UpdatePrepareResult> PrepareUpdateAsync(
        UpdateInfo update,
        IProgress<UpdateProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (update is null)
        {
            throw new ArgumentNullException(nameof(update));
        }

        DiagnosticLogger.Log($"PrepareUpdateAsync: version={update.Version}, downloadUrl={update.DownloadUrl}");

        var currentDir = Path.Combine(_packRootDirectory, "current");
        var previousDir = Path.Combine(_packRootDirectory, "previous");
        var pendingDir = Path.Combine(_packRootDirectory, "pending");

        // ------------------------------------------------------------------
        // 1. Download and verify the backend release ZIP.
        // ------------------------------------------------------------------
        string zipPath;
        try
        {
            var downloader = new UpdatePackageDownloader(_httpClient);
            zipPath = await downloader.DownloadAndVerifyAsync(
                update,
                progress,
                cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            DiagnosticLogger.Log("PrepareUpdateAsync: download cancelled by user.");
            // Cancellation is rethrown rather than turned into a result, so callers see
            // OperationCanceledException.
            throw;
        }
        catch (UpdateException ex)
        {
            DiagnosticLogger.Log($"PrepareUpdateAsync: download/verify failed (UpdateException): {ex.Message}");
            // Download failures happen before pending/ or current/ are touched, so no folder state
            // has changed.
            return new UpdatePrepareResult(
                UpdateResult.FailedNoStateChanged,
                ex.Message);
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log($"PrepareUpdateAsync: download failed (unexpected {ex.GetType().Name}): {ex.Message}");
            return new UpdatePrepareResult(
                UpdateResult.FailedNoStateChanged,
                $"DownloadAndVerify: failed to download or verify the pack ZIP from '{update.DownloadUrl}'. {ex.Message}");
        }

        // ------------------------------------------------------------------
        // 2. Extract the verified ZIP into a clean staging folder.
        // ------------------------------------------------------------------
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new UpdateProgress(UpdatePhase.Extracting, null, "Extracting..."));

            // Staging into pending/ leaves current/ untouched until the swap step.
            CommandPackFolderOperations.PreparePendingFolder(pendingDir);

            CommandPackArchiveExtractor.ExtractRevitVersion(
                zipPath,
                _revitFolderName,
                pendingDir);

            // Remove the ZIP file after extraction succeeds.
            File.Delete(zipPath);

            // The ZIP is already deleted at this point. The cancel handler's second delete is
            // harmless because File.Delete does not throw for a missing file.
            cancellationToken.ThrowIfCancellationRequested();
        }
        catch (OperationCanceledException)
        {
            DiagnosticLogger.Log("PrepareUpdateAsync: update cancelled before folder swap.");
            CommandPackFolderOperations.CleanupDirectory(pendingDir);
            // Best effort: a locked or already-removed ZIP must not mask the cancellation.
            try { File.Delete(zipPath); } catch { }
            throw;
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log($"PrepareUpdateAsync: extract failed ({ex.GetType().Name}): {ex.Message}");
            CommandPackFolderOperations.CleanupDirectory(pendingDir);
            try { File.Delete(zipPath); } catch { }

            return new UpdatePrepareResult(
                UpdateResult.FailedNoStateChanged,
                $"Extract: failed to extract the verified pack ZIP. {ex.Message}");
        }

        // ------------------------------------------------------------------
        // 3. Swap: current/ → previous/, pending/ → current/.
        // ------------------------------------------------------------------
        try
        {
            // This is the last cancellation point. Once SwapFolders starts, the token is not
            // consulted again.
            cancellationToken.ThrowIfCancellationRequested();
            CommandPackFolderOperations.SwapFolders(currentDir, previousDir, pendingDir);
        }
        catch (OperationCanceledException)
        {
            DiagnosticLogger.Log("PrepareUpdateAsync: update cancelled before folder swap.");
            CommandPackFolderOperations.CleanupDirectory(pendingDir);
            throw;
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log($"PrepareUpdateAsync: swap failed ({ex.GetType().Name}): {ex.Message}");
            CommandPackFolderOperations.CleanupDirectory(pendingDir);

            return new UpdatePrepareResult(
                UpdateResult.FailedRolledBack,
                $"Swap: failed to replace the active command pack. The previous pack was restored. {ex.Message}");
        }

        return new UpdatePrepareResult(UpdateResult.Succeeded, null);
    }

    public UpdatePrepareResult PrepareDeveloperReload()
    {
        var currentDir = Path.Combine(_packRootDirectory, "current");
        var previousDir = Path.Combine(_packRootDirectory, "previous");
        var pendingDir = Path.Combine(_packRootDirectory, "pending");
        var devPendingDir = Path.Combine(_packRootDirectory, "dev-pending");

        try
        {
            // Validation runs before pending/ is touched, so a malformed dev build never reaches
            // the swap.
            CommandPackArchiveExtractor.ValidateExtractedPack(devPendingDir);
            CommandPackFolderOperations.PreparePendingFolder(pendingDir);
            // Copied rather than moved, so dev-pending/ stays available for the next reload.
            CopyDirectory(devPendingDir, pendingDir);
            CommandPackFolderOperations.SwapFolders(currentDir, previousDir, pendingDir);
            return new UpdatePrepareResult(UpdateResult.Succeeded, null);
        }
        catch (Exception ex)
        {
            CommandPackFolderOperations.CleanupDirectory(pendingDir);
            DiagnosticLogger.Log($"PrepareDeveloperReload: failed ({ex.GetType().Name}): {ex.Message}");
            // Every failure here, a swap failure included, is reported as FailedNoStateChanged.
            return new UpdatePrepareResult(
                UpdateResult.FailedNoStateChanged,
                $"Developer reload: {ex.Message}");
        }
    }

    private static void CopyDirectory(string source, string destination)
    {
        // Recursively copy directory structure.
        foreach (var dir in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
        {
            // Relative path by prefix strip. For example, source "C:\p\dev-pending" and
            // "C:\p\dev-pending\bin\x" give "bin\x".
            var relative = dir.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The first pass recreates empty subfolders, which the file pass alone would drop.
            Directory.CreateDirectory(Path.Combine(destination, relative));
        }

        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var relative = file.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var destFile = Path.Combine(destination, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destFile)!);
            // Overwrite matters only if PreparePendingFolder left files in pending/.
            File.Copy(file, destFile, overwrite: true);
        }
    }

    /// <summary>
    /// Hot-swaps the active command pack: retires the currently loaded pack,
    /// loads a new pack from <c>current/</c>, rebuilds the ribbon, and updates
    /// the click router.
    ///
    /// On any failure after the old pack is retired, rolls back
    /// <c>previous/</c> to <c>current/</c>, reloads the previous pack, and
    /// restores the ribbon.
    /// </summary>
    /// <param name="currentPack">
    /// The currently loaded command pack. Must not be null. It is retired
    /// before new DLLs are loaded.
    /// </param>
    /// <param name="hostServices">
    /// Host services to pass to the new pack and to the restored pack on rollback.
    /// </param>
    /// <returns>
    /// <see cref="UpdateResult.Succeeded"/> when the swap and ribbon rebuild
    /// both succeed. <see cref="UpdateResult.FailedRolledBack"/> when the
    /// swap or ribbon rebuild fails and the rollback succeeded. When the
    /// rollback also fails, an <see cref="UpdateException"/> is thrown and the
    /// user must restart Revit.
    /// </returns>
    public UpdatePrepareResult ApplyUpdate(LoadedCommandPack currentPack, IGalvotoHostServices hostServices)
    {
        if (currentPack is null)
        {
            throw new ArgumentNullException(nameof(currentPack));
        }

        if (hostServices is null)
        {
            throw new ArgumentNullException(nameof(hostServices));
        }

        var currentDir = Path.Combine(_packRootDirectory, "current");
        var previousDir = Path.Combine(_packRootDirectory, "previous");

        // Declared outside the try so the catch can retire a pack that loaded but failed at a
        // later step.
        LoadedCommandPack? newPack = null;
        try
        {
            // 1. Stop ClickRouter from invoking the old pack and retire it
            //    before any DLL is replaced.
            UnloadCurrentPackForHotReload(_packLoader, _clickRouter, currentPack);

            // Null out the caller's local so the retired pack is not used again.
            currentPack = null;

            // 2. Load the new pack from current/.
            DiagnosticLogger.Log("ApplyUpdate: loading new pack from current/.");
            // Loads from current/, which PrepareUpdateAsync has already swapped to the new files.
            newPack = _packLoader.Load(currentDir, hostServices);
            DiagnosticLogger.Log($"ApplyUpdate: new pack loaded. Version={newPack.Version}");

            // 3. Rebuild ribbon and re-wire click handlers.
            DiagnosticLogger.Log("ApplyUpdate: rebuilding ribbon.");
            // Any throw from here on triggers rollback with newPack set.
            _ribbonReloader.ApplyRibbon(newPack.Manifest, newPack.PackDirectory);
            UpdateButtonHelper.AddUpdateButton();

            GalvotoHostApplication.InvokePackOnRibbonBuilt(newPack);

            DiagnosticLogger.Log("ApplyUpdate: ribbon rebuilt + update button added + pack notified.");

            // 4. Publish the new pack for routing.
            newPack = _clickRouter.SetActivePack(newPack)
                ?? throw new UpdateException("ApplyUpdate: new pack was loaded but not published as active.");

            UpdateButtonHelper.RefreshUpdateButtonIcon();

            DiagnosticLogger.Log("ApplyUpdate: SUCCESS.");
            return new UpdatePrepareResult(UpdateResult.Succeeded, null);
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log($"ApplyUpdate FAILED: {FormatExceptionChain(ex)}");

            // The return value is ignored. If rollback fails it throws UpdateException from inside
            // this catch, and that propagates out of ApplyUpdate in place of a result.
            RollbackAndRecover(
                currentDir,
                previousDir,
                hostServices,
                newPack);

            return new UpdatePrepareResult(
                UpdateResult.FailedRolledBack,
                $"ApplyUpdate: {FormatExceptionChain(ex)}");
        }
    }

    /// <summary>
    /// Clears the click router and retires the old pack before its files are
    /// replaced.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void UnloadCurrentPackForHotReload(
        CommandPackLoader packLoader,
        ClickRouter clickRouter,
        LoadedCommandPack currentPack)
    {
        // Stop new Revit button clicks from invoking the old pack.
        DiagnosticLogger.Log("ApplyUpdate: clearing click router pack reference.");
        // Null must be set before Retire below; the order is what keeps clicks off the retiring
        // pack.
        clickRouter.SetActivePack(null);

        DiagnosticLogger.Log("ApplyUpdate: retiring old pack.");
        packLoader.Retire(currentPack);
    }

    internal IDisposable AcquireCommandPackFolderLock(TimeSpan timeout)
    {
        // The caller owns the returned lock and must dispose it to release the folder.
        return CommandPackFolderLock.Acquire(_packRootDirectory, timeout);
    }

    internal static void ClearReadOnly(string directory)
    {
        CommandPackFolderOperations.ClearReadOnly(directory);
    }

    /// <summary>
    /// Three stages with different failure handling. Retiring the partial pack is best effort. A
    /// failed folder restore or a failed reload throws UpdateException. Only full success returns
    /// FailedRolledBack.
    /// </summary>
    private UpdateResult RollbackAndRecover(
        string currentDir,
        string previousDir,
        IGalvotoHostServices hostServices,
        LoadedCommandPack? partiallyLoadedNewPack)
    {
        DiagnosticLogger.Log($"RollbackAndRecover: currentDir={currentDir}, previousDir={previousDir}, hasPartialPack={partiallyLoadedNewPack != null}");

        // Retire the partially loaded new pack (if present).
        if (partiallyLoadedNewPack is not null)
        {
            try
            {
                // A retire failure is only logged, so restoring the folder is still attempted.
                _packLoader.Retire(partiallyLoadedNewPack);
            }
            catch (Exception ex)
            {
                DiagnosticLogger.Log($"RollbackAndRecover: failed to retire partial pack (best effort): {ex.Message}");
            }
        }

        // Restore the previous version folder.
        try
        {
            // When previous/ is absent, current/ is left as it is, and the reload below tries
            // whatever it holds.
            if (Directory.Exists(previousDir))
            {
                if (Directory.Exists(currentDir))
                {
                    // Directory.Delete fails on read-only files, so the attribute is cleared
                    // first. Directory.Move also needs the destination to be absent.
                    ClearReadOnly(currentDir);
                    Directory.Delete(currentDir, true);
                }

                ClearReadOnly(previousDir);
                // After the move, previous/ no longer exists, so a second rollback would have
                // nothing to restore.
                Directory.Move(previousDir, currentDir);
            }
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log($"RollbackAndRecover: FAILED to restore previous pack: {ex.Message}");
            throw new UpdateException(
                $"RollbackAndRecover: failed to restore previous pack from '{previousDir}' to '{currentDir}'. " +
                $"The user should restart Revit. The Galvoto ribbon may be in a broken state.",
                ex);
        }

        // Reload the restored pack and rebuild the ribbon for it.
        LoadedCommandPack? restoredPack = null;
        try
        {
            DiagnosticLogger.Log("RollbackAndRecover: reloading restored previous pack.");
            restoredPack = _packLoader.Load(currentDir, hostServices);
            _ribbonReloader.ApplyRibbon(restoredPack.Manifest, restoredPack.PackDirectory);
            UpdateButtonHelper.AddUpdateButton();

            GalvotoHostApplication.InvokePackOnRibbonBuilt(restoredPack);

            // The same publish-last rule as ApplyUpdate: a null return counts as a failed
            // rollback.
            restoredPack = _clickRouter.SetActivePack(restoredPack)
                ?? throw new UpdateException("RollbackAndRecover: restored pack was loaded but not published as active.");

            UpdateButtonHelper.RefreshUpdateButtonIcon();
            DiagnosticLogger.Log("RollbackAndRecover: rollback SUCCESS — previous pack restored.");
            return UpdateResult.FailedRolledBack;
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log($"RollbackAndRecover: FAILED to load restored pack: {ex.Message}");
            // A null from SetActivePack throws before restoredPack is reassigned, so a pack that
            // loaded is still retired here.
            if (restoredPack is not null)
            {
                try
                {
                    _packLoader.Retire(restoredPack);
                }
                catch (Exception retireEx)
                {
                    DiagnosticLogger.Log($"RollbackAndRecover: failed to retire restored pack after rollback failure: {retireEx.Message}");
                }
            }

            throw new UpdateException(
                $"RollbackAndRecover: previous pack restored to '{currentDir}' but failed to load. " +
                $"The user should restart Revit. The Galvoto ribbon may be in a broken state.", ex);
        }
    }

    private static string FormatExceptionChain(Exception exception)
    {
        var message = exception.ToString();
        const int maxLength = 4000;
        // ToString includes inner exceptions and stack traces, so long chains are capped. A
        // 5000-char message becomes 4000 chars plus "…(truncated)", 4012 in all.
        return message.Length <= maxLength
            ? message
            : $"{message.Substring(0, maxLength)}…(truncated)";
    }
}
