/*
 * Immutable record grouping a member id, corridor span, free-space result and nearby obstacles.
 */
using System;
using System.Collections.Generic;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Dimensioning;

/// <summary>
/// The last three parameters default to null when omitted.
/// </summary>
public sealed record DimensionCandidateSpanInput(
    long MemberId,
    DimensionCorridorSpan Span,
    DimensionFreeSpaceResult FreeSpace,
    IReadOnlyList<DimensionAvoidanceObstacle> NearbyObstacles,
    Point2D? ExtensionFromMm = null,
    DimensionChainWidth? Chain = null,
    DimensionMemberBody? BodyMm = null);
