using System.Collections.Generic;

namespace Galvoto.Revit.Dimensioning;

/// <summary>
/// One candidate grid that was tried and not used: its rank, its status and why.
/// </summary>
public sealed record DimensionRejectedAttempt(int Rank, long MemberId, DimensionWriteStatus Status, string Detail);

/// <summary>
/// The outcome of committing one resolved member: the dimension that was made, the geometry it was made on
/// and why a better grid was not.
/// </summary>
public sealed record DimensionWriteOutcome(string RequestId, long MemberId, long GridId,
    DimensionWriteStatus Status, long? DimensionId, string Detail, int? Rank,
    IReadOnlyList<DimensionRejectedAttempt> Rejected);
