using System;
using Autodesk.Revit.DB;
using Galvoto.Revit.Adapters.Families;
using Galvoto.Revit.Pipeline.ViewVisuals;

namespace Galvoto.Revit.Pipeline;

/// <summary>
/// Guards transaction teardown: a rollback that Revit rejects, for example because its
/// document listener already rolled the transaction back, is swallowed so it cannot mask
/// the original exception.
/// </summary>
internal static class RevitTransactionSafety
{
    /// <summary>
    /// Rolls back unless the transaction is uninitialized or already rolled back. If Revit
    /// rejects the rollback, the current status is returned instead of throwing.
    /// </summary>
    internal static TransactionStatus TryRollBack(Transaction transaction)
    {
        TransactionStatus status = transaction.GetStatus();
        // Uninitialized has nothing to undo and RolledBack is already done, so the call is skipped
        // and the status returned as is.
        if (status is TransactionStatus.Uninitialized or TransactionStatus.RolledBack)
        {
            return status;
        }

        try
        {
            // A rejected rollback returns the current status instead of throwing, so a rollback in
            // cleanup cannot replace the exception that caused it.
            return transaction.RollBack();
        }
        catch (Exception)
        {
            // Already rolled back, e.g. by Revit's document listener.
            return transaction.GetStatus();
        }
    }

    /// <summary>
    /// Same guard for a nested <see cref="SubTransaction"/>.
    /// </summary>
    internal static TransactionStatus TryRollBack(SubTransaction transaction)
    {
        TransactionStatus status = transaction.GetStatus();
        if (status is TransactionStatus.Uninitialized or TransactionStatus.RolledBack)
        {
            return status;
        }

        try
        {
            return transaction.RollBack();
        }
        catch (Exception)
        {
            return transaction.GetStatus();
        }
    }
}

/// <summary>
/// Bracket for work whose document writes are expected to be rolled back. While open it
/// counts <c>DocumentChanged</c> events for the bracketed document; if the work did not end
/// rolled back and changes were seen, the document's cached view visuals and project census
/// are dropped on dispose.
///
/// Only one bracket may be open at a time; a nested Begin throws.
/// </summary>
internal sealed class RolledBackWork : IDisposable
{
    // Bracket state is guarded by its own lock.
    private static RolledBackWork? _open;
    /// <summary>
    /// Begin, Covers and Dispose all read and write the open slot under this lock.
    /// </summary>
    private static readonly object Sync = new();

    private readonly Document _document;
    private readonly string _documentKey;
    private readonly Autodesk.Revit.ApplicationServices.Application _application;
    // Ordered before the change subscription: if acquisition throws, nothing to undo.
    private readonly IDisposable _aftercareSelfWrites;
    private readonly EventHandler<Autodesk.Revit.DB.Events.DocumentChangedEventArgs> _countChange;
    private bool _rolledBack;
    private bool _disposed;

    private RolledBackWork(Document document)
    {
        _document = document;
        _documentKey = KeyOf(document);
        _application = document.Application;
        _aftercareSelfWrites = Galvoto.Revit.Telemetry.TagAftercare.TagAftercareWatch.SuppressSelfWrites();
        // Changes are matched by document key, so events from other open documents are not
        // counted.
        _countChange = (_, e) =>
        {
            if (string.Equals(KeyOf(e.GetDocument()), _documentKey, StringComparison.OrdinalIgnoreCase))
            {
                IgnoredChanges++;
            }
        };
        _application.DocumentChanged += _countChange;
    }

    /// <summary>Document changes raised for THIS document while the work ran (expected: 0).</summary>
    public int IgnoredChanges { get; private set; }

    public static RolledBackWork Begin(Document document)
    {
        lock (Sync)
        {
            if (_open is not null)
            {
                throw new InvalidOperationException(
                    "Rolled-back work is already open.");
            }

            _open = new RolledBackWork(document);
            return _open;
        }
    }

    /// <summary>
    /// Whether the open bracket covers <paramref name="document"/>. Read under the same lock
    /// as Begin/Dispose.
    /// </summary>
    public static bool Covers(Document document)
    {
        lock (Sync)
        {
            return _open is not null
                && string.Equals(_open._documentKey, KeyOf(document), StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Records the transaction outcome. Once a rolled-back status has been seen, the bracket
    /// stays marked as rolled back.
    /// </summary>
    public bool RolledBack(TransactionStatus status)
    {
        // The flag is sticky: a later non-rolled-back status does not clear it.
        if (status == TransactionStatus.RolledBack)
        {
            _rolledBack = true;
        }

        return _rolledBack;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before any cleanup so a second Dispose does nothing, even if a later step throws.
        _disposed = true;
        lock (Sync)
        {
            // The slot is cleared only if this instance still holds it.
            if (ReferenceEquals(_open, this))
            {
                _open = null;
            }
        }

        try
        {
            _application.DocumentChanged -= _countChange;
        }
        catch (Exception)
        {
            // Host already torn down — nothing can fire anymore.
        }

        _aftercareSelfWrites.Dispose();

        // Caches are kept when the work rolled back or when no change to this document was seen.
        if (_rolledBack || IgnoredChanges == 0)
        {
            return;
        }

        // The work changed the document without rolling back, so cached state for it may be stale.
        ViewVisualsCache.Forget(_document, "rolled-back work did not roll back");
        ProjectCensusCache.Forget(_document, "rolled-back work did not roll back");
    }

    private static string KeyOf(Document document)
    {
        // Unsaved documents have no path, so the title is combined with the hash code to tell
        // apart unsaved documents that share a title.
        return string.IsNullOrWhiteSpace(document.PathName)
            ? $"{document.Title}#{document.GetHashCode()}"
            : document.PathName;
    }
}
