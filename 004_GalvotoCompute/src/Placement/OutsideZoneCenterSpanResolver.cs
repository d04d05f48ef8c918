/*
 * Derives a placement span for an outside zone by scaling a base span about its midpoint. The
 * static helpers choose the scale factor: a tuned CenterSpanFactor in SimpleZoneParams wins, and
 * otherwise a per-zone-type default is used. Resolve takes its base span from the zone's own
 * CenterTMin/CenterTMax when the zone implements IOutsideCenterSpanZone. Otherwise it takes the
 * host-facing span that OutsideZoneHostFacingSpanResolver returns, and in that case the anchor
 * also comes from that resolver.
 */
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement.Conventions;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Zones;

namespace Galvoto.Compute.Placement;

internal sealed class OutsideZoneCenterSpanResolver : IOutsideZoneCenterSpanResolver
{
    // Fraction of the zone's host-facing span, centred on its midpoint, that becomes the
    // usable center span, per zone family.
    internal const double DefaultCenterSpanFactor = 1.0d;
    internal const double DuctCenterSpanFactor = 0.8d;
    internal const double OverhangCenterSpanFactor = 1.5d;

    // Spans narrower than this are treated as a single point rather than scaled.
    private const double DegenerateSpanEpsilonMm = 1e-6;

    /// <summary>
    /// Duct, elbow, transition, tap, end-cap, flex-connector and damper zone types shrink the span
    /// to 0.8 of its width. Penetration and pipe-accessory zones widen it to 1.5. Any other type
    /// keeps the full width.
    /// </summary>
    internal static double ResolveDefaultFactor(ZoneTypeName zoneType)
    {
        return zoneType switch
        {
            ZoneTypeName.DuctAboveZone or
            ZoneTypeName.DuctBelowZone or
            ZoneTypeName.ObliqueElbowAboveZone or
            ZoneTypeName.ObliqueElbowBelowZone or
            ZoneTypeName.TransitionAboveZone or
            ZoneTypeName.TransitionBelowZone or
            ZoneTypeName.TapRunRightZone or
            ZoneTypeName.TapRunLeftZone or
            ZoneTypeName.EndCapZone or
            ZoneTypeName.RectangularFlexConnectorSegmentZone or
            ZoneTypeName.DamperSideZone or
            ZoneTypeName.MiteredElbowOuterCornerZone or
            ZoneTypeName.MiteredElbowInnerCornerZone or
            ZoneTypeName.MiteredElbowLegZone or
            ZoneTypeName.SweepElbowOuterZone or
            ZoneTypeName.SweepElbowInnerCornerZone => DuctCenterSpanFactor,

            ZoneTypeName.PenetrationAboveZone or
            ZoneTypeName.PenetrationBelowZone or
            ZoneTypeName.PenetrationLeftZone or
            ZoneTypeName.PenetrationRightZone or
            ZoneTypeName.PipeAccessoryAboveZone or
            ZoneTypeName.PipeAccessoryBelowZone => OverhangCenterSpanFactor,

            _ => DefaultCenterSpanFactor
        };
    }

    internal static double ResolveFactorFromReference(ZoneReference zoneRef)
    {
        return ResolveFactor(zoneRef.Type, zoneRef.Params);
    }

    internal static double ResolveFactor(ZoneTypeName zoneType, ZoneParams zoneParams)
    {
        // The pattern matches only SimpleZoneParams whose CenterSpanFactor is non-null. Every
        // other params type, or a null factor, falls back to the type default.
        if (zoneParams is SimpleZoneParams { CenterSpanFactor: { } tunedFactor })
        {
            return tunedFactor;
        }

        return ResolveDefaultFactor(zoneType);
    }

    public OutsideZoneCenterSpan Resolve(IZone zone, ElementPlacementGeometry hostGeometry, double centerSpanFactor)
    {
        // NaN must be tested explicitly because NaN <= 0 is false and would otherwise slip past
        // the range check.
        if (double.IsNaN(centerSpanFactor) || double.IsInfinity(centerSpanFactor) || centerSpanFactor <= 0d)
        {
            throw new ArgumentOutOfRangeException(
                nameof(centerSpanFactor),
                centerSpanFactor,
                "OutsideZoneCenterSpanResolver: centerSpanFactor must be a finite value greater than zero.");
        }

        // Prefer the zone's own recorded center span when it carries one.
        if (zone is IOutsideCenterSpanZone measuredZone)
        {
            var anchor = zone.Anchor;
            var measuredSpanMin = measuredZone.CenterTMin;
            var measuredSpanMax = measuredZone.CenterTMax;
            var measuredSpanWidth = measuredSpanMax - measuredSpanMin;
            var measuredCenter = (measuredSpanMin + measuredSpanMax) * 0.5d;

            // A width below 1e-6 collapses to the midpoint and the factor is ignored. A reversed
            // span (max below min) has a negative width, so it collapses in the same way.
            if (measuredSpanWidth < DegenerateSpanEpsilonMm)
            {
                return new OutsideZoneCenterSpan(anchor, measuredCenter, measuredCenter);
            }

            // Example: min 10 and max 30 with factor 0.8 give width 20, center 20 and half-width
            // 8, so the span is 12 to 28.
            var measuredHalfWidth = measuredSpanWidth * centerSpanFactor * 0.5d;
            return new OutsideZoneCenterSpan(anchor, measuredCenter - measuredHalfWidth, measuredCenter + measuredHalfWidth);
        }

        // Otherwise project the zone onto the host geometry's facing span.
        var (anchorHostFacingElement, hostFacingTMin, hostFacingTMax) =
            OutsideZoneHostFacingSpanResolver.Resolve(zone, hostGeometry);
        // The host-facing span follows the same midpoint-scaling rule as a measured span,
        // including the collapse to a single point for widths below 1e-6.
        var hostFacingWidth = hostFacingTMax - hostFacingTMin;
        var hostFacingCenter = (hostFacingTMin + hostFacingTMax) * 0.5d;

        if (hostFacingWidth < DegenerateSpanEpsilonMm)
        {
            return new OutsideZoneCenterSpan(anchorHostFacingElement, hostFacingCenter, hostFacingCenter);
        }

        var halfWidth = hostFacingWidth * centerSpanFactor * 0.5d;
        return new OutsideZoneCenterSpan(
            anchorHostFacingElement,
            hostFacingCenter - halfWidth,
            hostFacingCenter + halfWidth);
    }
}
