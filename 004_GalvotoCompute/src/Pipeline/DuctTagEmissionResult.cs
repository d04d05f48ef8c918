using System.Collections.Generic;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Pipeline;

/// <summary>
/// One planned duct tag emission for one run × placement, parallel to
/// <see cref="PlannedTagEmission.Placements"/>.
/// </summary>
public sealed record PlannedDuctTagEmission
{
    /// <summary>The duct run id.</summary>
    public required string RunId { get; init; }
    /// <summary>The element key the placement resolves.</summary>
    public required ElementKey ElementId { get; init; }
    /// <summary>The 1-based chain position inside the run.</summary>
    public required int PositionInRun { get; init; }
    /// <summary>The content type the run resolves.</summary>
    public required ContentType ContentType { get; init; }
    /// <summary>One of the five emission kinds.</summary>
    public required DuctTagEmissionKind Kind { get; init; }
    /// <summary>The declaration reasons that contributed to this emission.</summary>
    public required IReadOnlySet<DuctTagEmissionReason> Reasons { get; init; }
}

/// <summary>
/// One attributed declaration diagnostic produced while parsing + applying the feed-tag
/// content declaration. Distinct from <c>Galvoto.Core.Configuration.ConfigDiagnostic</c> —
/// a pipeline-time emission validity finding, NOT a pipeline-assembly structural issue.
/// </summary>
public sealed record DuctTagEmissionDiagnostic
{
    /// <summary>The <c>FEEDTAG_*</c> code.</summary>
    public required string Code { get; init; }
    /// <summary>A diagnostic message.</summary>
    public required string Message { get; init; }
    /// <summary>The declaring element, or <c>null</c>.</summary>
    public ElementKey? ElementId { get; init; }
    /// <summary>The declaring run id, or <c>null</c>.</summary>
    public string? RunId { get; init; }
    /// <summary>The declared content type, or <c>null</c> on a per-element token.</summary>
    public ContentType? ContentType { get; init; }
}

/// <summary>
/// The result of the declaration → emission stage
/// (<see cref="DuctTagEmission"/>). An <b>explanatory</b> result node — tag creation does NOT
/// consume it to emit tags; it always runs the normal route-attached <c>CreateDuctTags</c>
/// pipeline.
/// </summary>
public sealed record DuctTagEmissionResult
{
    /// <summary>One <see cref="PlannedDuctTagEmission"/> per eligible run × placement.</summary>
    public required IReadOnlyList<PlannedDuctTagEmission> PlannedEmissions { get; init; }
    /// <summary>
    /// Aggregated per-<c>(element, contentType)</c> atomic requirements: a duct whose runs resolve to both
    /// <see cref="ContentType.FrequencyTag"/> and another content type gets
    /// <see cref="AtomicContentRequirement.SuppressFaceCarrier"/>, so its co-located marker
    /// with the name label may not be suppressed by the split/fitting branches.
    /// </summary>
    public required IReadOnlyList<AtomicContentRequirement> AtomicRequirements { get; init; }
    /// <summary>Attributed diagnostics; never masks valid emissions.</summary>
    public required IReadOnlyList<DuctTagEmissionDiagnostic> Diagnostics { get; init; }
}

/// <summary>
/// One ordered element declared toward one content type within one run.
/// </summary>
internal sealed record DuctContentRunEntry
{
    /// <summary>The duct run id.</summary>
    public required string RunId { get; init; }
    /// <summary>The element key.</summary>
    public required ElementKey ElementId { get; init; }
    /// <summary>The 1-based source-column order inside the run.</summary>
    public required int PositionInRun { get; init; }
    /// <summary>The declared content type.</summary>
    public required ContentType ContentType { get; init; }
    /// <summary>
    /// Whether a positive-numeric, non-zero declaration accompanied this <c>DisplayTag</c>
    /// declaration in the same <c>(DataSheet,column)</c> — the marker
    /// contract for integrated-frequency names.
    /// </summary>
    public required bool HasValue { get; init; }
}

/// <summary>
/// One reconstructed run-local preferred-content run — transient
/// policy input derived from the typed <see cref="DuctRouteConfigSnapshot"/>, never
/// persisted, never computed in the add-in. <c>image-key</c> and the <c>polyline-start</c>
/// route anchor <b>never</b> produce a run.
/// </summary>
internal sealed record DuctContentRun
{
    /// <summary>The duct run id (the <c>PipelineName</c> value).</summary>
    public required string RunId { get; init; }
    /// <summary>The preferred content type whose elements emit <b>normally</b> in this run.</summary>
    public required ContentType ContentType { get; init; }
    /// <summary>The run's elements, sorted by ascending source-column order.</summary>
    public required IReadOnlyList<DuctContentRunEntry> Entries { get; init; }
}

/// <summary>
/// The result of <see cref="DuctContentRunConstruction"/> — the runs eligible for
/// declaration validation plus pre-validation diagnostics.
/// </summary>
internal sealed record DuctContentRunResult
{
    /// <summary>The constructed runs without PRECEDENCE_CONFLICT exclusion.</summary>
    public required IReadOnlyList<DuctContentRun> Runs { get; init; }
    /// <summary>Pre-validation diagnostics (e.g. <c>FEEDTAG_PRECEDENCE_CONFLICT</c>).</summary>
    public required IReadOnlyList<DuctTagEmissionDiagnostic> Diagnostics { get; init; }
}

/// <summary>
/// The result of the <see cref="DuctFrequencyFillEmission"/> pass: the
/// fill-only branded emissions, positionally parallel to each run's exactly-one
/// <c>skipped-occupied</c> placement, with NO routing field — routing
/// is RE-DERIVED at tag creation from the run-sheet row's route/suppress cells.
/// </summary>
internal sealed record DuctFrequencyFillResult
{
    /// <summary>One <see cref="PlannedDuctTagEmission"/> per eligible run × skipped placement.</summary>
    public required IReadOnlyList<PlannedDuctTagEmission> FillEmissions { get; init; }
    /// <summary>Attributed diagnostics; never masks valid emissions.</summary>
    public required IReadOnlyList<DuctTagEmissionDiagnostic> Diagnostics { get; init; }
}
