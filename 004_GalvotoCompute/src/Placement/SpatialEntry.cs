using System.Collections.Generic;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement;

/// <summary>
/// One indexed footprint. Host bodies carry their element's convex polygon in plan (and the originating
/// tag record for grid candidates). Tag-candidate and general-annotation entries count as annotations.
/// Immutable.
/// </summary>
public readonly record struct SpatialEntry(
    Rect2D BoundingBox,
    ElementKey ElementId,
    OBB? OrientedBox,
    Point2D[]? ConvexPolygon = null,
    SpatialEntryKind Kind = SpatialEntryKind.HostBody,
    string? TagCandidateId = null,
    ElementKey? TagElementId = null)
{
    /// <summary>
    /// Host bodies and any other kind are not annotations.
    /// </summary>
    public bool IsAnnotation => Kind is SpatialEntryKind.TagCandidate or SpatialEntryKind.GeneralAnnotation;
}

public readonly record struct GridCell(Rect2D Bounds, int EntryCount);

/// <summary>
/// The label candidate's plan footprint. <see cref="Envelope"/> is the axis-aligned envelope;
/// <see cref="ExactBox"/> is the exact, possibly rotated box. An axis-aligned tag has an
/// <see cref="ExactBox"/> equal to its envelope; a rotated label's envelope is the AABB of its exact box.
/// </summary>
public readonly record struct TagFootprint2D(Rect2D Envelope, OBB ExactBox)
{
    /// <summary>
    /// Taken from the exact box rather than the envelope, so a rotated label yields its rotated
    /// corners.
    /// </summary>
    public IReadOnlyList<Point2D> Corners => ExactBox.GetCorners();

    /// <summary>A 0° label: exact box == envelope.</summary>
    public static TagFootprint2D AxisAligned(Rect2D envelope) => new(envelope, ToAxisAlignedObb(envelope));

    /// <summary>A rotated label: envelope is the AABB of its exact box.</summary>
    public static TagFootprint2D Oriented(OBB exactBox) => new(exactBox.ToAABB(), exactBox);

    /// <summary>
    /// Unit X and Y axes with half the envelope's width and height, so the corners fall exactly on
    /// the envelope; a 4 by 2 envelope gives half-extents 2 and 1 about its center.
    /// </summary>
    private static OBB ToAxisAlignedObb(Rect2D envelope) => new(
        envelope.Center, new Vector2D(1.0, 0.0), new Vector2D(0.0, 1.0), envelope.Width / 2.0, envelope.Height / 2.0);
}
