using System;
using System.Collections.Generic;
using Galvoto.Compute;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Review;
using Galvoto.Revit.Pipeline.PipeLeaders;

namespace Galvoto.Revit.Pipeline;

/// <summary>
/// Raw physical-candidate record consumed by <see cref="TagMeasurementPass"/>.
/// Each row pairs one ADD-matched candidate with the tag-symbol
/// identity actually used.
/// </summary>
/// <param name="Candidate">The ADD-matched physical candidate.</param>
/// <param name="RawTagElementId">Raw <c>ElementId.Value</c> of the tag symbol actually used.</param>
/// <param name="AttemptedTagFamilyName">Family name of the actually matched tag symbol, or the preferred family chain when no symbol was found.</param>
/// <param name="AttemptedTagTypeName">Type name of the actually matched tag symbol, or the preferred type chain when no symbol was found.</param>
/// <param name="AttemptedOrientationCalibration">True iff this row's tag came from an orientation-calibration placement.</param>
public sealed record RawTagRecord(
    PhysicalTagCandidate Candidate,
    long RawTagElementId,
    string AttemptedTagFamilyName,
    string AttemptedTagTypeName,
    bool AttemptedOrientationCalibration)
{
    /// <summary>Element group of the candidate, exposed for downstream attribution.</summary>
    public ElementGroup ElementGroup => Candidate.ElementGroup;
}

/// <summary>
/// Candidate skipped by measurement before placement. Review routing
/// consumes the structured family/type context below.
/// </summary>
/// <param name="Candidate">The candidate that could not be measured.</param>
/// <param name="AttemptedTagFamilyName">Exact tag family requested by ADD, when available.</param>
/// <param name="AttemptedTagTypeName">Exact tag type requested by ADD, when available.</param>
/// <param name="Reason">Free-form provenance string. NOT the user-facing
/// label — the structured categorization is carried by
/// <see cref="UserReason"/>.</param>
public sealed record TagMeasurementSkippedCandidate(
    PhysicalTagCandidate Candidate,
    string? AttemptedTagFamilyName,
    string? AttemptedTagTypeName,
    string Reason)
{
    /// <summary>
    /// Structured user-facing categorization the review tab uses to
    /// render the reason string.
    /// </summary>
    public TaggingReviewReason UserReason { get; set; }
}

/// <summary>
/// Output of <see cref="TagMeasurementPass.Measure"/>. Carries everything
/// the generator needs in one shot:
///  - <see cref="ReadingNotes"/> — the reading-note measurement bundle;
///  - <see cref="TagSizes"/>     — measured tag profiles;
///  - <see cref="RawTagRecords"/> — per-match raw tag identity and attempt metadata;
///  - <see cref="SkippedReasons"/> — free-form log lines for diagnostics;
///  - <see cref="SkippedCandidates"/> — skipped candidates with their
///    originating <see cref="PhysicalTagCandidate"/> reference;
///  - <see cref="MarkerObstacles"/> — raw view obstacles of marker symbols;
///  - <see cref="UnresolvedRenderedTagCandidateIds"/> — stable candidate ids
///    whose rendered model symbols could not be resolved.
/// </summary>
public sealed class TagMeasurementResult
{
    /// <summary>
    /// Every member defaults to an empty collection rather than null, so a bare result reads as
    /// nothing measured.
    /// </summary>
    public ReadingNoteMeasurement ReadingNotes { get; init; } = new();

    /// <summary>
    /// Each instance gets its own empty dictionary, so default size maps are never shared between
    /// results.
    /// </summary>
    public TagSizeMap TagSizes { get; init; } = new(new Dictionary<string, MeasuredTagProfile>());

    /// <summary>
    /// Each record stores the raw ElementId.Value of the tag symbol actually used, not the
    /// ElementId itself.
    /// </summary>
    public IReadOnlyList<RawTagRecord> RawTagRecords { get; init; } = Array.Empty<RawTagRecord>();

    /// <summary>
    /// These lines are free-form diagnostics only. Structured review reasons travel with
    /// SkippedCandidates.
    /// </summary>
    public IReadOnlyList<string> SkippedReasons { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Skipped candidates with handles. Carries the structured
    /// <see cref="TagMeasurementSkippedCandidate.UserReason"/>
    /// the review tab consumes directly. Defaults to an empty list.
    /// </summary>
    public IReadOnlyList<TagMeasurementSkippedCandidate> SkippedCandidates { get; set; }
        = Array.Empty<TagMeasurementSkippedCandidate>();

    /// <summary>
    /// Unlike the init-only members, SkippedCandidates has a public setter and can be replaced
    /// after the result is built.
    /// </summary>
    public IReadOnlyList<RawViewObstacle> MarkerObstacles { get; init; } = Array.Empty<RawViewObstacle>();

    /// <summary>
    /// Candidate ids are compared ordinally, so ids that differ only by case are distinct entries.
    /// </summary>
    public IReadOnlySet<string> MissingFootprintCandidateIds { get; init; }
        = ReadOnlySetHelper.Create(new HashSet<string>(StringComparer.Ordinal));

    /// <summary>
    /// Keys are candidate ids compared ordinally, with the reason text as the value.
    /// </summary>
    public IReadOnlyDictionary<string, string> MissingFootprintReasons { get; init; }
        = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Ordinal comparison, matching the other candidate-id sets in this result.
    /// </summary>
    public IReadOnlySet<string> UnresolvedRenderedTagCandidateIds { get; init; }
        = ReadOnlySetHelper.Create(new HashSet<string>(StringComparer.Ordinal));
}
