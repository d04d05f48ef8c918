using System.Collections.Generic;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Dimensioning;

/// <summary>
/// A typed, ranked dimension candidate. Every length is in millimetres. The record carries the
/// placement facts the search decides and exposes (ids, the host's grid station and rib parameter,
/// the two points, the text box, the cost, the ordering rule that decided it, and the soft flags the
/// retention passes set) plus the optional dimension-chain facts an adapter may populate.
/// </summary>
/// <remarks>
/// <para>
/// <paramref name="MemberId"/>/<paramref name="SpanIndex"/>/<paramref name="PocketIndex"/> identify
/// the owning member, span and pocket. <paramref name="StationMm"/>/<paramref name="DuctParameter"/>
/// are the owning grid's station and the captured point's rib parameter, carried unchanged.
/// </para>
/// <para>
/// <paramref name="Chain"/>/<paramref name="WitnessFromMm"/>/<paramref name="ChainOptions"/> and
/// <paramref name="TextPastGrid"/> are the dimension-chain facts. Callers that do not build a chain
/// leave <paramref name="Chain"/>/<paramref name="WitnessFromMm"/> and <paramref name="ChainOptions"/>
/// <see langword="null"/>. <paramref name="TextPastGrid"/> defaults to <see langword="false"/>.
/// </para>
/// </remarks>
public sealed record RankedDimensionCandidate(
    long MemberId,
    int SpanIndex,
    int PocketIndex,
    double StationMm,
    double DuctParameter,
    Point2D GridPointMm,
    Point2D ReferencePointMm,
    Point2D TextCenterMm,
    DimensionCandidateMetrics Metrics,
    double Cost,
    string? AlignsWithRequest = null,
    string RetainedFor = "",
    bool TextPastGrid = false,
    Point2D? ExtensionFromMm = null,
    double? TextLengthMm = null,
    DimensionChainTail? Chain = null,
    Point2D? WitnessFromMm = null,
    IReadOnlyList<DimensionChainTail>? ChainOptions = null);
