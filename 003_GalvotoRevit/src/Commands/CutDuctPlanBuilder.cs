using System.Numerics;
using Galvoto.Compute.Pipeline;

namespace Galvoto.Revit.Commands;

/// <summary>
/// Pure-C# (no Revit API) planner that decides where a duct should be cut given:
/// • the duct source kind,
/// • the duct's actual world-space endpoints,
/// • the active view's right and up vectors in world space,
/// • the view-cut length.
/// </summary>
internal static class CutDuctPlanBuilder
{
    /// <summary>
    /// Tolerance (feet) used when comparing a duct's projection onto the active view's right
    /// or up vector. Any endpoint difference smaller than this value is treated
    /// as "no directional signal on this axis" so the next axis is tried.
    /// </summary>
    public const float DirectionEpsilonFeet = 0.001f;

    /// <summary>
    /// Build the per-duct cut plan. Throws <see cref="ArgumentOutOfRangeException"/> when
    /// <paramref name="cutLengthFeet"/> or <paramref name="lengthFeet"/> is not a positive finite value.
    /// </summary>
    public static CutDuctPlan Build(
        long ductElementId,
        DuctSourceKind sourceKind,
        Vector3 ductStartPoint,
        Vector3 ductEndPoint,
        float lengthFeet,
        float cutLengthFeet,
        Vector3 viewRightDirection,
        Vector3 viewUpDirection)
    {
        // NaN fails every comparison, so it needs its own check; `lengthFeet <= 0f` alone would
        // let it through.
        if (float.IsNaN(lengthFeet) || float.IsInfinity(lengthFeet) || lengthFeet <= 0f)
        {
            throw new ArgumentOutOfRangeException(
                nameof(lengthFeet),
                lengthFeet,
                "Length must be a positive finite value (in feet).");
        }

        if (float.IsNaN(cutLengthFeet) || float.IsInfinity(cutLengthFeet) || cutLengthFeet <= 0f)
        {
            throw new ArgumentOutOfRangeException(
                nameof(cutLengthFeet),
                cutLengthFeet,
                "Cut length must be a positive finite value (in feet).");
        }

        // These projections are not divided by the vectors' lengths, so the epsilon reads as feet
        // only when both view vectors are unit length.
        float rightStart = Vector3.Dot(ductStartPoint, viewRightDirection);
        float rightEnd = Vector3.Dot(ductEndPoint, viewRightDirection);
        float upStart = Vector3.Dot(ductStartPoint, viewUpDirection);
        float upEnd = Vector3.Dot(ductEndPoint, viewUpDirection);

        Vector3 cutAxisStart;
        Vector3 cutAxisEnd;
        CutDuctDirectionResolution direction;
        // The right axis is always tried first, so a diagonal duct that moves on both axes is cut
        // left to right.
        if (Math.Abs(rightStart - rightEnd) > DirectionEpsilonFeet)
        {
            // Left→right: smaller projection onto the view-right vector wins as the cut origin.
            if (rightStart < rightEnd)
            {
                cutAxisStart = ductStartPoint;
                cutAxisEnd = ductEndPoint;
            }
            else
            {
                cutAxisStart = ductEndPoint;
                cutAxisEnd = ductStartPoint;
            }

            direction = CutDuctDirectionResolution.LeftToRight;
        }
        else if (Math.Abs(upStart - upEnd) > DirectionEpsilonFeet)
        {
            // Top→bottom: larger projection onto the view-up vector wins as the cut origin.
            if (upStart > upEnd)
            {
                cutAxisStart = ductStartPoint;
                cutAxisEnd = ductEndPoint;
            }
            else
            {
                cutAxisStart = ductEndPoint;
                cutAxisEnd = ductStartPoint;
            }

            direction = CutDuctDirectionResolution.TopToBottom;
        }
        else
        {
            // No directional signal in either view axis — the duct runs along the view
            // direction, or both endpoints coincide. Skip the duct rather than guess.
            return new CutDuctPlan
            {
                DuctElementId = ductElementId,
                SourceKind = sourceKind,
                CutAxisStart = ductStartPoint,
                CutAxisEnd = ductEndPoint,
                StartsAtOriginalStart = true,
                LengthFeet = lengthFeet,
                CutLengthFeet = cutLengthFeet,
                CutDistances = Array.Empty<float>(),
                DirectionResolution = CutDuctDirectionResolution.Unresolved,
            };
        }

        // Cut distances are whole multiples of the cut length, measured from cutAxisStart and
        // strictly shorter than the duct. For example, length 10 with cut 3 gives 3, 6, 9, and
        // length 9 with cut 3 gives 3, 6. A cut length at or above the duct length gives an empty
        // list, which makes the plan not cuttable.
        List<float> cutDistances = [];
        for (int i = 1; ; i++)
        {
            // Each distance is computed from i directly rather than summed step by step, so float
            // rounding does not build up over many segments.
            float candidateDistance = i * cutLengthFeet;
            // Using `>=` means no cut is placed at the far end, which would leave a zero-length
            // piece.
            if (candidateDistance >= lengthFeet)
            {
                break;
            }

            cutDistances.Add(candidateDistance);
        }

        return new CutDuctPlan
        {
            DuctElementId = ductElementId,
            SourceKind = sourceKind,
            CutAxisStart = cutAxisStart,
            CutAxisEnd = cutAxisEnd,
            StartsAtOriginalStart = cutAxisStart == ductStartPoint,
            LengthFeet = lengthFeet,
            CutLengthFeet = cutLengthFeet,
            CutDistances = cutDistances,
            DirectionResolution = direction,
        };
    }
}

/// <summary>
/// Outcome of building one duct's cut plan. Pure data.
/// </summary>
internal sealed record CutDuctPlan
{
    public required long DuctElementId { get; init; }
    public required DuctSourceKind SourceKind { get; init; }
    public required Vector3 CutAxisStart { get; init; }
    public required Vector3 CutAxisEnd { get; init; }
    public required bool StartsAtOriginalStart { get; init; }
    public required float LengthFeet { get; init; }
    public required float CutLengthFeet { get; init; }
    public required IReadOnlyList<float> CutDistances { get; init; }
    public required CutDuctDirectionResolution DirectionResolution { get; init; }

    /// <summary>
    /// True when the resolution produced at least one cut and a usable axis.
    /// </summary>
    public bool IsCuttable =>
        CutDistances.Count > 0
        && DirectionResolution != CutDuctDirectionResolution.Unresolved;
}
