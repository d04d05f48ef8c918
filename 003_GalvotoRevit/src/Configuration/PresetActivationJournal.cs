/*
 * Makes a preset activation undoable by writing the previous active configuration bytes and active
 * preset id to a journal before anything changes them. Begin takes an exclusive file lease, runs a
 * recovery pass over any journal left behind, then writes a Pending record and keeps the lease in
 * _attempt until Commit, Rollback or Dispose. Commit marks the record Committed and deletes it,
 * while Rollback writes the captured before-state back. ReadConfiguration and ReadinessFailure
 * each hold the lease only briefly, run the same recovery pass and report any unresolved failure.
 * Every public method except the constructor locks _gate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Logging;

namespace Galvoto.Revit.Configuration;

/// <summary>
/// Makes preset activation recoverable across an entire Revit session. Before the active
/// configuration file or marker is mutated, the exact previous state is recorded and retained
/// until an ordered recovery pass commits or restores it. This coordinator owns the exclusive
/// file lease and lock-protected recovery state.
/// </summary>
public sealed partial class PresetActivationJournal : IDisposable
{
    /// <summary>
    /// The activation in progress. Undo is what Rollback restores, which is an earlier interrupted
    /// record rather than Record when that record could not be restored. Lease stays open until
    /// Commit, Rollback or Dispose. OwnerThreadId lets nested reads on the same thread bypass the
    /// lease.
    /// </summary>
    private sealed record ActivationAttempt(
        JournalRecord Record,
        RecoveryRecord? Undo,
        FileStream Lease,
        int OwnerThreadId);

    /// <summary>
    /// PreviousBytes is null when no active config existed, and Restore then deletes the file
    /// instead of writing it.
    /// </summary>
    private sealed record RecoveryRecord(JournalRecord Record, byte[]? PreviousBytes);

    /// <summary>
    /// The journal sits beside the active user config, so sessions sharing that folder share one
    /// journal.
    /// </summary>
    private const string JournalFileName = "activation-journal.json";
    private const int FormatVersion = 1;
    /// <summary>
    /// These phase strings are serialized into the journal, and Validate accepts only these two.
    /// </summary>
    private const string PendingPhase = "Pending";
    private const string CommittedPhase = "Committed";

    private readonly IRevitTagMappingPathService _pathService;
    private readonly ITagMappingConfigurationFileStore _fileStore;
    private readonly ITagMappingPresetRepository _presetRepository;
    private readonly string _lockPath;
    /// <summary>
    /// Non-null only between a successful Begin and the next Commit, Rollback or Dispose.
    /// </summary>
    private ActivationAttempt? _attempt;
    /// <summary>
    /// Set when a recovery or rollback could not complete. ReadConfiguration returns it as
    /// Unavailable instead of reading. Each recovery pass and each Commit clears it.
    /// </summary>
    private ConfigurationFileFailure? _unresolvedFailure;
    private readonly object _gate = new();

    public PresetActivationJournal(
        IRevitTagMappingPathService pathService,
        ITagMappingConfigurationFileStore fileStore,
        ITagMappingPresetRepository presetRepository)
    {
        _pathService = pathService ?? throw new ArgumentNullException(nameof(pathService));
        _fileStore = fileStore ?? throw new ArgumentNullException(nameof(fileStore));
        _presetRepository = presetRepository ?? throw new ArgumentNullException(nameof(presetRepository));

        // Every session which can mutate the shared configuration folder must contend on the
        // same physical lease, so an exclusive file lease supplies the mutual exclusion.
        using SHA256 sha = SHA256.Create();
        // Upper-casing the full path makes spellings that differ only in case, such as
        // C:\Cfg\a.json and c:\cfg\A.JSON, share one lock. SHA-256 turns any path into a
        // 64-character hex file name.
        byte[] pathBytes = Encoding.UTF8.GetBytes(Path.GetFullPath(pathService.ActiveUserConfigPath).ToUpperInvariant());
        string key = BitConverter.ToString(sha.ComputeHash(pathBytes)).Replace("-", string.Empty);
        _lockPath = Path.Combine(Path.GetTempPath(), "Galvoto.ConfigurationLocks", key + ".lock");
    }

    /// <summary>
    /// Gives the bundle one coherent read view. Nested calls, including decoding/validation
    /// inside the supplied read, are owned by the active application attempt.
    /// </summary>
    public TagMappingReadResult ReadConfiguration(Func<TagMappingReadResult> read)
    {
        Guard.ThrowIfNull(read, nameof(read));
        lock (_gate)
        {
            // The owning thread already holds the lease, and a second FileShare.None open would
            // fail even in-process. Running recovery here would also find this attempt's own
            // Pending journal and restore it mid-activation.
            if (_attempt?.OwnerThreadId == Environment.CurrentManagedThreadId)
                return read();
            FileStream? lease = TryAcquireLease(out ConfigurationFileFailure? busyFailure);
            try
            {
                if (lease is null)
                    return new TagMappingReadResult.Unavailable(busyFailure!);
                // Each read first settles any journal a crashed or concurrent session left, so
                // read() never sees a half-applied configuration.
                RecoverInterruptedActivation();
                return _unresolvedFailure is null
                    ? read()
                    : new TagMappingReadResult.Unavailable(_unresolvedFailure!);
            }
            finally
            {
                // Reads release the lease at once. Only Begin keeps it past its return.
                lease?.Dispose();
            }
        }
    }

    /// <summary>
    /// Reports whether recovery or exclusive access blocks routing now.
    /// </summary>
    public ConfigurationFileFailure? ReadinessFailure()
    {
        lock (_gate)
        {
            if (_attempt?.OwnerThreadId == Environment.CurrentManagedThreadId)
                return null;
            FileStream? lease = TryAcquireLease(out ConfigurationFileFailure? busyFailure);
            try
            {
                if (lease is null)
                    return busyFailure;
                RecoverInterruptedActivation();
                return _unresolvedFailure;
            }
            finally
            {
                lease?.Dispose();
            }
        }
    }

    /// <summary>
    /// Starts a recoverable preset application.
    /// </summary>
    public ConfigurationFileFailure? Begin(string activeConfigPath, string targetPresetId)
    {
        Guard.ThrowIfNullOrWhiteSpace(activeConfigPath, nameof(activeConfigPath));
        Guard.ThrowIfNullOrWhiteSpace(targetPresetId, nameof(targetPresetId));
        lock (_gate)
        {
            // One attempt per instance. A second Begin before Commit or Rollback is refused as if
            // another session held the lease.
            if (_attempt is not null)
                return ExclusiveAccessFailure();

            FileStream? lease = TryAcquireLease(out ConfigurationFileFailure? busyFailure);
            if (lease is null)
                return busyFailure;

            try
            {
                // Interrupted activation always outranks stale preset markers.
                RecoveryRecord? undoBeforeBegin = RecoverInterruptedActivation();

                // Read and obtain the recovery record before the first mutation.
                byte[]? previousBytes = _fileStore.ReadBytes(activeConfigPath);
                var record = new JournalRecord(
                    FormatVersion,
                    PendingPhase,
                    targetPresetId,
                    Path.GetFullPath(activeConfigPath),
                    previousBytes is not null,
                    previousBytes is null ? null : Convert.ToBase64String(previousBytes),
                    SafeActivePresetId(),
                    DateTime.UtcNow);
                // The new record goes through the same check as one read from disk. For example, a
                // target id of "../x" fails IsPresetId, the exception below catches it, and
                // nothing has been written.
                RecoveryRecord? undo = Validate(record);
                if (undo is null)
                    throw new InvalidOperationException("The activation before-state is not a valid recovery record.");

                RecoveryRecord? undoStack = undoBeforeBegin;
                // With an unresolved failure the new record is not written, so the interrupted
                // journal stays on disk and undoStack remains undoBeforeBegin, which may be null
                // if that journal was unreadable.
                if (_unresolvedFailure is null)
                {
                    // An unresolved interrupted attempt remains the first rollback in this
                    // session even if an unrelated user activation reaches us afterwards.
                    WriteRecord(record);
                    undoStack = undo;
                }

                // Lease ownership moves into _attempt here, which is why the finally block
                // disposes the lease only when _attempt is still null.
                _attempt = new ActivationAttempt(
                    record,
                    undoStack,
                    lease,
                    Environment.CurrentManagedThreadId);
                return null;
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or
                UnauthorizedAccessException or ArgumentException)
            {
                Logger.Error($"Recording the state before activating '{targetPresetId}' failed: {ex}");
                // Only the journal write can have run before a throw here, so the active config
                // and marker are unchanged.
                return new ConfigurationFileFailure(
                    ConfigurationFileFailureKind.NotWritable,
                    JournalPath,
                    "The preset was not applied because Galvoto could not record the current configuration for recovery.",
                    "No activation writes were made. Check that the Galvoto folder is writable, then try again.");
            }
            finally
            {
                if (_attempt is null)
                    lease.Dispose();
            }
        }
    }

    /// <summary>Retains a fully validated outcome and releases the exclusive lease.</summary>
    public void Commit()
    {
        lock (_gate)
        {
            ActivationAttempt attempt = _attempt
                ?? throw new InvalidOperationException("No preset activation is in progress.");
            // The Committed phase is written before deletion, so a crash in between leaves a
            // record the next recovery pass discards instead of restoring. If Begin kept an
            // interrupted journal, writing this record replaces it.
            FinishRecord(attempt.Record);
            _unresolvedFailure = null;
            _attempt = null;
            attempt.Lease.Dispose();
        }
    }

    /// <summary>Restores the captured pair and records any restoration which still fails.</summary>
    public ConfigurationFileFailure? Rollback()
    {
        lock (_gate)
        {
            ActivationAttempt? attempt = _attempt;
            if (attempt is null)
                return _unresolvedFailure;
            try
            {
                // Undo is null only when the earlier journal could not be read. There is nothing
                // to restore, so an existing failure is kept or a new one made.
                if (attempt.Undo is null)
                {
                    return _unresolvedFailure ??= RecoveryFailure(
                        JournalPath,
                        "The original recovery record could not be read, so the previous configuration cannot be confirmed.");
                }

                // Restore returns null only when the file, marker and journal cleanup all
                // succeeded. Otherwise the failure keeps reads blocked.
                _unresolvedFailure = Restore(attempt.Undo);
                return _unresolvedFailure;
            }
            finally
            {
                // The attempt and lease are released even when restoring fails, so a later call
                // can acquire the lease and retry recovery from the journal still on disk.
                _attempt = null;
                attempt.Lease.Dispose();
            }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // The lease is released without any rollback. A Pending journal left on disk is
            // restored by the next recovery pass.
            _attempt?.Lease.Dispose();
            _attempt = null;
        }
    }

    private string JournalPath
    {
        get
        {
            // If the config path has no directory part, the journal name is used as a relative
            // path.
            string? directory = Path.GetDirectoryName(_pathService.ActiveUserConfigPath);
            return Path.Combine(directory ?? string.Empty, JournalFileName);
        }
    }

    private FileStream? TryAcquireLease(out ConfigurationFileFailure? failure)
    {
        failure = null;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_lockPath)!);
            // FileShare.None makes any other open of this file, from this process or another, fail
            // with IOException while the handle lives.
            return new FileStream(_lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Any I/O or access error is reported as contention, whatever its actual cause.
            failure = ExclusiveAccessFailure();
            return null;
        }
    }

    private ConfigurationFileFailure ExclusiveAccessFailure()
    {
        return new ConfigurationFileFailure(
            ConfigurationFileFailureKind.NotWritable,
            _lockPath,
            "Galvoto could not get exclusive access to the active configuration.",
            "Another Revit session may be changing presets. Wait for it to finish and retry. If this persists, check access to Galvoto's temporary lock folder.");
    }

    private RecoveryRecord? RecoverInterruptedActivation()
    {
        // Reset first, so the result reflects only this pass.
        _unresolvedFailure = null;
        RecoveryRecord? recovery;
        try
        {
            byte[]? bytes = _fileStore.ReadBytes(JournalPath);
            // No journal means no interrupted activation, and so no failure.
            if (bytes is null)
                return null;

            var record = JsonSerializer.Deserialize<JournalRecord>(bytes);
            // A null deserialization and a record that fails validation are handled the same as
            // unreadable bytes.
            recovery = record is null ? null : Validate(record);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or
            UnauthorizedAccessException or JsonException)
        {
            Logger.Error($"Reading activation recovery '{JournalPath}' failed: {ex}");
            recovery = null;
        }

        if (recovery is null)
        {
            // The journal is left in place, so each later pass reports this failure again.
            _unresolvedFailure = RecoveryFailure(
                JournalPath,
                "Galvoto found an incomplete or unreadable preset recovery record. No configuration files were changed.");
            return null;
        }
        // Committed means the activation finished and only the journal deletion was missed.
        if (recovery.Record.Phase == CommittedPhase)
        {
            TryDiscardRecord();
            return null;
        }

        _unresolvedFailure = Restore(recovery);
        // Null is returned on a successful restore, because Restore has already finished the
        // record. The record is returned only when it still needs undoing, for Begin to keep.
        return _unresolvedFailure is null ? null : recovery;
    }

    private static bool IsPresetId(string? value)
    {
        // For example, "default" passes, while ".", "..", "a/b" and "a\b" fail. Ids are rejected
        // when they could be read as path segments.
        return !string.IsNullOrWhiteSpace(value)
            && value is not ("." or "..")
            && value.IndexOfAny(['/', '\\']) < 0;
    }

    /// <summary>
    /// A record is usable only as a whole: this format version, a known phase, valid preset ids,
    /// a rooted config path, and before-bytes present exactly when a config existed. Anything
    /// else gives null.
    /// </summary>
    private static RecoveryRecord? Validate(JournalRecord record)
    {
        // HadActiveConfig must agree with whether Base64 bytes exist, so a record claiming a
        // config without bytes, or the reverse, is rejected whole.
        if (record.FormatVersion != FormatVersion
            || record.Phase is not (PendingPhase or CommittedPhase)
            || !IsPresetId(record.TargetPresetId)
            || (record.PreviousActivePresetId is not null && !IsPresetId(record.PreviousActivePresetId))
            || string.IsNullOrWhiteSpace(record.ActiveConfigPath)
            || !Path.IsPathRooted(record.ActiveConfigPath)
            || record.HadActiveConfig != (record.PreviousActiveConfigBase64 is not null))
            return null;

        if (!record.HadActiveConfig)
            return new RecoveryRecord(record, null);

        try
        {
            return new RecoveryRecord(record, Convert.FromBase64String(record.PreviousActiveConfigBase64!));
        }
        catch (FormatException)
        {
            // Corrupt Base64 makes the whole record unusable rather than restoring partial bytes.
            return null;
        }
    }

    private ConfigurationFileFailure? Restore(RecoveryRecord recovery)
    {
        JournalRecord record = recovery.Record;
        var failedParts = new List<string>();

        // The active configuration is restored first; the marker is then reconciled to the
        // same captured before-state.
        try
        {
            // The config and the marker are restored in separate try blocks, so a failed file
            // restore still lets the marker be reconciled.
            if (record.HadActiveConfig)
                _fileStore.WriteBytesAtomic(record.ActiveConfigPath, recovery.PreviousBytes!);
            else
                _fileStore.Delete(record.ActiveConfigPath);
        }
        catch (InvalidOperationException ex)
        {
            Logger.Error($"Restoring '{record.ActiveConfigPath}' failed: {ex}");
            failedParts.Add("the active configuration file");
        }

        try
        {
            _presetRepository.RestoreActivePreset(record.PreviousActivePresetId);
        }
        catch (InvalidOperationException ex)
        {
            Logger.Error($"Restoring the active preset marker failed: {ex}");
            failedParts.Add("the active preset marker");
        }

        // The journal is finished only when both parts were restored. Otherwise its Pending record
        // stays so the next recovery pass retries.
        if (failedParts.Count == 0)
        {
            try
            {
                FinishRecord(record);
                return null;
            }
            catch (InvalidOperationException ex)
            {
                Logger.Error($"Finishing activation recovery failed: {ex}");
                failedParts.Add("the recovery record");
            }
        }

        // If both parts failed, the message joins them as "the active configuration file and the
        // active preset marker".
        return RecoveryFailure(
            record.ActiveConfigPath,
            "Applying a preset did not finish, and " + string.Join(" and ", failedParts)
            + " could not be restored or confirmed.");
    }

    private ConfigurationFileFailure RecoveryFailure(string source, string message)
    {
        return new ConfigurationFileFailure(
            ConfigurationFileFailureKind.ActivationRecoveryRequired,
            source,
            message,
            "Auto-Tag is paused so it does not run on a half-applied configuration. Open Configure Auto-Tag and use a preset to recover, or restore a file from '"
            + _pathService.BackupDirectoryPath + "'.");
    }

    private string? SafeActivePresetId()
    {
        try
        {
            // A failure to read the marker is recorded as a null previous preset id, which
            // Validate accepts.
            return _presetRepository.GetActivePresetId();
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    private void WriteRecord(JournalRecord record)
    {
        JsonFileStore.WriteAtomic(
            JournalPath,
            record,
            "WriteActivationJournal",
            "Ensure the Galvoto folder is writable.");
    }

    private void FinishRecord(JournalRecord record)
    {
        // The with-expression changes only Phase. The atomic write lands before the delete, so an
        // interrupted finish leaves a Committed record.
        WriteRecord(record with { Phase = CommittedPhase });
        TryDiscardRecord();
    }

    private void TryDiscardRecord()
    {
        try
        {
            _fileStore.Delete(JournalPath);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Logger.Warn("The completed activation record could not be removed: " + ex.Message);
        }
    }

    /// <summary>
    /// The JSON shape of the journal. StartedAtUtc is recorded but never checked by Validate.
    /// </summary>
    private sealed record JournalRecord(
        int FormatVersion,
        string Phase,
        string TargetPresetId,
        string ActiveConfigPath,
        bool HadActiveConfig,
        string? PreviousActiveConfigBase64,
        string? PreviousActivePresetId,
        DateTime StartedAtUtc);
}
