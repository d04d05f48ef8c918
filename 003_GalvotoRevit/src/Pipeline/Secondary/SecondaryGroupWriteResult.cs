/*
 * Records the outcome of writing each secondary placement group and rolls those outcomes up for a
 * whole batch. A group result can only be built through Success or Failure. A failure therefore
 * always carries a reason and an empty id list, and a success carries its own copy of the tag ids
 * it wrote. The batch result copies its input once. It recomputes every count and id list on each
 * access by filtering the groups on IsSuccess.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Galvoto.Compute.Placement.Secondary;

namespace Galvoto.Revit.Pipeline.Secondary;

/// <summary>
/// Outcome of writing a single secondary group.
/// </summary>
public sealed class SecondaryGroupWriteResult
{
    private SecondaryGroupWriteResult(
        bool isSuccess,
        SecondaryGroupPlacementResult source,
        IReadOnlyList<long> writtenTagElementIds,
        string? failureReason)
    {
        IsSuccess = isSuccess;
        Source = source;
        WrittenTagElementIds = writtenTagElementIds;
        FailureReason = failureReason;
    }

    public bool IsSuccess { get; }

    public SecondaryGroupPlacementResult Source { get; }

    public IReadOnlyList<long> WrittenTagElementIds { get; }

    public string? FailureReason { get; }

    public static SecondaryGroupWriteResult Success(SecondaryGroupPlacementResult source, IReadOnlyList<long> tagIds)
        => new(true, source, new ReadOnlyCollection<long>(tagIds.ToArray()), null);

    public static SecondaryGroupWriteResult Failure(SecondaryGroupPlacementResult source, string reason)
        => new(false, source, Array.Empty<long>(), reason);
}

/// <summary>
/// Aggregated result for one batchified secondary write pass.
/// </summary>
public sealed class SecondaryWriteBatchResult
{
    public SecondaryWriteBatchResult(IReadOnlyList<SecondaryGroupWriteResult> groups)
    {
        Guard.ThrowIfNull(groups);
        Groups = new ReadOnlyCollection<SecondaryGroupWriteResult>(groups.ToArray());
    }

    public IReadOnlyList<SecondaryGroupWriteResult> Groups { get; }

    public int SuccessfulGroupCount => Groups.Count(g => g.IsSuccess);

    public int FailedGroupCount => Groups.Count(g => !g.IsSuccess);

    /// <summary>
    /// Only successful groups contribute, so a batch of all failures reports zero.
    /// </summary>
    public int UpdatedTagCount => Groups.Where(g => g.IsSuccess).Sum(g => g.WrittenTagElementIds.Count);

    /// <summary>
    /// Element id strings whose writes failed, for downstream quality gates / report rows.
    /// </summary>
    public IReadOnlyList<string> FailedWriteCandidateIds =>
        Groups.Where(g => !g.IsSuccess).SelectMany(g => g.Source.Group.CandidateIds).ToList();

    /// <summary>
    /// Builds a new list on every access, concatenating ids group by group in the batch's group
    /// order.
    /// </summary>
    public IReadOnlyList<long> AllWrittenTagElementIds =>
        Groups.Where(g => g.IsSuccess).SelectMany(g => g.WrittenTagElementIds).ToList();
}
