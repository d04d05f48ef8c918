/*
 * Immutable record pairing an oriented box with tag reading axes; join offset defaults to null.
 */
using System.Collections.Generic;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement;

internal sealed record LeaderExitSubject(
    OBB Bounds,
    IReadOnlyList<TagReadingAxisSource> ReadingAxes,
    Vector2D? MeasuredJoinOffset = null);
