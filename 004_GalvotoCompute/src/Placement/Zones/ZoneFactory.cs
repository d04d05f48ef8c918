/*
 * Turns a zone reference plus a placement candidate into zone objects. Create builds exactly one
 * zone: it checks geometry, rejects types that expand to several zones, resolves params and
 * offsets, remaps round air terminal types, and switches on the type to pick a constructor.
 * CreateMany is the general entry point. It returns an empty list when geometry is missing and
 * sends multi-zone types to their builders. Any other type goes through Create and comes back as a
 * one-item list, except World zones on mitered elbows that face a connector, which are dropped.
 * Both paths read the same shared settings, the optional grid groups keyed by element id, and the
 * visual frame.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement.Conventions;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Overflow;

namespace Galvoto.Compute.Placement.Zones;

/// <summary>
/// Constructs zone instances from zone references and placement candidates.
/// </summary>
public sealed class ZoneFactory(
    GlobalPlacementSettings settings,
    IReadOnlyDictionary<ElementKey, GridGroup>? gridGroups = null,
    OverflowVisualFrame? visualFrame = null)
{
    /// <summary>
    /// Supplies the inside host inset, the per-candidate outside host offset, the inter-tag padding
    /// and the model geometry padding that zones and builders receive.
    /// </summary>
    private readonly GlobalPlacementSettings _settings = settings;
    /// <summary>
    /// Optional lookup by element id; when it is null or has no entry for the candidate, the
    /// primary axis handed to air terminal, penetration and element-aligned corner zones stays
    /// null.
    /// </summary>
    private readonly IReadOnlyDictionary<ElementKey, GridGroup>? _gridGroups = gridGroups;
    /// <summary>
    /// A null constructor argument falls back to OverflowVisualFrame.Drawing, so every zone and
    /// builder that takes a frame receives a non-null one.
    /// </summary>
    private readonly OverflowVisualFrame _visualFrame = visualFrame ?? OverflowVisualFrame.Drawing;

    /// <summary>
    /// Create a zone from a typed zone reference and placement candidate.
    ///
    /// For <see cref="ZoneTypeName.FlexDuctSegmentZone"/> the typed-name overload
    /// is intentionally disabled because one configuration can expand into 1..N
    /// zones; use <see cref="CreateMany"/> instead.
    ///
    /// <paramref name="insideHostInsetOverrideMm"/> — when non-null, replaces
    /// <see cref="GlobalPlacementSettings.InsideHostInsetMm"/> for this single
    /// zone construction. Other callers should leave the parameter null.
    /// </summary>
    public IZone Create(ZoneReference reference, PlacementCandidate candidate, double? insideHostInsetOverrideMm = null)
    {
        // Runs the same HasRequiredGeometry check as CreateMany, but throws instead of returning
        // an empty list; callers that can live without the zone should go through CreateMany.
        if (!HasRequiredGeometry(reference, candidate))
        {
            throw new InvalidOperationException($"Zone {reference.Type} requires a resolved run axis for element {candidate.ElementId}. Use CreateMany to omit unavailable zones.");
        }

        // This guard and the ones after it keep Create's contract of returning a single zone; each
        // of these types is built by a dedicated builder inside CreateMany.
        if (reference.Type == ZoneTypeName.FlexDuctSegmentZone)
        {
            throw new InvalidOperationException(
                $"ZoneFactory.Create: zone type '{ZoneTypeName.FlexDuctSegmentZone}' " +
                $"expands to multiple zones. Use CreateMany instead.");
        }

        if (reference.Type == ZoneTypeName.RectangularFlexConnectorSegmentZone)
        {
            throw new InvalidOperationException(
                $"ZoneFactory.Create: zone type '{ZoneTypeName.RectangularFlexConnectorSegmentZone}' " +
                $"expands to multiple zones. Use CreateMany instead.");
        }

        if (reference.Type == ZoneTypeName.UnionEndZone)
        {
            throw new InvalidOperationException(
                $"ZoneFactory.Create: zone type '{ZoneTypeName.UnionEndZone}' " +
                $"expands to multiple zones. Use CreateMany instead.");
        }

        if (reference.Type == ZoneTypeName.DamperSideZone)
        {
            throw new InvalidOperationException(
                $"ZoneFactory.Create: zone type '{ZoneTypeName.DamperSideZone}' " +
                $"expands to multiple zones. Use CreateMany instead.");
        }

        // The check uses the raw requested type, before any round air terminal remapping, so both
        // corner names are rejected here whatever the candidate's shape.
        if (reference.Type is ZoneTypeName.ElementCornerZone or ZoneTypeName.WorldCornerZone)
        {
            throw new InvalidOperationException(
                $"ZoneFactory.Create: zone type '{reference.Type}' expands to multiple zones. Use CreateMany instead.");
        }

        if (reference.Type == ZoneTypeName.MiteredElbowLegZone)
        {
            throw new InvalidOperationException(
                $"ZoneFactory.Create: zone type '{ZoneTypeName.MiteredElbowLegZone}' " +
                $"expands to multiple zones. Use CreateMany instead.");
        }

        if (reference.Type == ZoneTypeName.SweepElbowOuterZone)
        {
            throw new InvalidOperationException(
                $"ZoneFactory.Create: zone type '{ZoneTypeName.SweepElbowOuterZone}' " +
                $"expands to multiple zones. Use CreateMany instead.");
        }

        // A null Params becomes SimpleZoneParams.Default; any params type other than
        // SimpleZoneParams throws inside ResolveParams.
        var p = ResolveParams(reference);
        // The null-coalescing operator only replaces null, so an explicit override of 0.0 is
        // honoured as a zero inset rather than falling back to the setting.
        var inside = insideHostInsetOverrideMm ?? _settings.InsideHostInsetMm;
        // The outside offset is resolved per candidate by the settings object rather than read as
        // one fixed value.
        var outside = _settings.ResolveOutsideHostOffsetMm(candidate);
        var gap = _settings.InterTagPaddingMm;
        // Remapping happens before the switch, so an AirTerminalAboveZone request for a round
        // terminal constructs a WorldAboveZone; the default branch's message still reports the
        // original reference.Type.
        var resolvedType = ResolveZoneTypeForCandidate(reference.Type, candidate);
        // Only the AirTerminal and Penetration constructors consume this axis; it stays null
        // unless the grid groups contain the candidate's element id.
        Vector2D? primaryAxis = null;
        if (_gridGroups?.TryGetValue(candidate.ElementId, out GridGroup group) == true)
        {
            primaryAxis = group.AssignedPrimaryAxis;
        }

        // Argument shapes follow the family: inside zones get the inset, outside zones get the
        // offset plus the gap and usually the frame, junction zones get only the frame, and
        // EndCapZone gets the outside offset and frame. Any type without an arm, including the
        // multi-zone types already rejected above, reaches the throwing default.
        return resolvedType switch
        {
            // Inside zones — `inside` controls the host-edge offset.
            ZoneTypeName.DuctInsideZone         => new DuctInsideZone(candidate, p, inside),
            ZoneTypeName.ObliqueElbowInsideZone => new ObliqueElbowInsideZone(candidate, p, inside),
            ZoneTypeName.SolidInsideZone        => new SolidInsideZone(candidate, p, inside),
            ZoneTypeName.TransitionInsideZone   => new TransitionInsideZone(candidate, p, inside),
            ZoneTypeName.MiteredElbowInsideZone => new MiteredElbowInsideZone(candidate, p, inside),
            ZoneTypeName.SweepElbowInsideZone   => new SweepElbowInsideZone(candidate, p, inside),
            ZoneTypeName.EndCapZone            => new EndCapZone(candidate, p, outside, _visualFrame),

            // Outside zones — `outside` is the offset added by the spacing
            // resolver.
            ZoneTypeName.DuctAboveZone         => new DuctAboveZone(candidate, p, outside, gap, _visualFrame),
            ZoneTypeName.DuctBelowZone         => new DuctBelowZone(candidate, p, outside, gap, _visualFrame),
            ZoneTypeName.ObliqueElbowAboveZone => new ObliqueElbowAboveZone(candidate, p, outside, gap, _visualFrame),
            ZoneTypeName.ObliqueElbowBelowZone => new ObliqueElbowBelowZone(candidate, p, outside, gap, _visualFrame),

            ZoneTypeName.TransitionAboveZone => new TransitionAboveZone(candidate, p, outside, gap),
            ZoneTypeName.TransitionBelowZone => new TransitionBelowZone(candidate, p, outside, gap),

            ZoneTypeName.TapInsideZone         => new TapInsideZone(candidate, p, inside),
            ZoneTypeName.TapRunRightZone       => new TapRunRightZone(candidate, p, outside, gap),
            ZoneTypeName.TapRunLeftZone        => new TapRunLeftZone(candidate, p, outside, gap),
            ZoneTypeName.WorldAboveZone        => new WorldAboveZone(candidate, p, outside, gap, _visualFrame),
            ZoneTypeName.WorldBelowZone        => new WorldBelowZone(candidate, p, outside, gap, _visualFrame),
            ZoneTypeName.WorldLeftZone         => new WorldLeftZone(candidate, p, outside, gap, _visualFrame),
            ZoneTypeName.WorldRightZone        => new WorldRightZone(candidate, p, outside, gap, _visualFrame),

            // Junction family.
            ZoneTypeName.WyeInsideZone   => new WyeInsideZone(candidate, p, _visualFrame),
            ZoneTypeName.TeeInsideZone   => new TeeInsideZone(candidate, p, _visualFrame),
            ZoneTypeName.CrossInsideZone => new CrossInsideZone(candidate, p, _visualFrame),

            // Round air terminals are diverted to the WorldXXXZone family by
            // ResolveZoneTypeForCandidate; the remaining air terminals use the
            // AirTerminalXXXZone family with the grid group's primary axis.
            ZoneTypeName.AirTerminalAboveZone => new AirTerminalAboveZone(candidate, p, outside, gap, _visualFrame, primaryAxis),
            ZoneTypeName.AirTerminalBelowZone => new AirTerminalBelowZone(candidate, p, outside, gap, _visualFrame, primaryAxis),
            ZoneTypeName.AirTerminalLeftZone  => new AirTerminalLeftZone (candidate, p, outside, gap, _visualFrame, primaryAxis),
            ZoneTypeName.AirTerminalRightZone => new AirTerminalRightZone(candidate, p, outside, gap, _visualFrame, primaryAxis),
            ZoneTypeName.PenetrationAboveZone => new PenetrationAboveZone(candidate, p, outside, gap, _visualFrame, primaryAxis),
            ZoneTypeName.PenetrationBelowZone => new PenetrationBelowZone(candidate, p, outside, gap, _visualFrame, primaryAxis),
            ZoneTypeName.PenetrationLeftZone  => new PenetrationLeftZone (candidate, p, outside, gap, _visualFrame, primaryAxis),
            ZoneTypeName.PenetrationRightZone => new PenetrationRightZone(candidate, p, outside, gap, _visualFrame, primaryAxis),

            ZoneTypeName.PipeAccessoryAboveZone => new PipeAccessoryAboveZone(candidate, p, outside, gap, _visualFrame),
            ZoneTypeName.PipeAccessoryBelowZone => new PipeAccessoryBelowZone(candidate, p, outside, gap, _visualFrame),
            ZoneTypeName.MiteredElbowOuterCornerZone => new MiteredElbowOuterCornerZone(candidate, p, outside, gap, _visualFrame),
            ZoneTypeName.MiteredElbowInnerCornerZone => new MiteredElbowInnerCornerZone(candidate, p, outside, gap, _visualFrame),

            ZoneTypeName.SweepElbowInnerCornerZone => new SweepElbowInnerCornerZone(candidate, p, outside, gap, _visualFrame),

            _ => throw new InvalidOperationException(
                $"ZoneFactory.Create: zone type '{reference.Type}' is not recognized. " +
                $"Valid types: DuctInsideZone, ObliqueElbowInsideZone, SolidInsideZone, TransitionInsideZone, MiteredElbowInsideZone, SweepElbowInsideZone, EndCapZone, DuctAboveZone, DuctBelowZone, ObliqueElbowAboveZone, ObliqueElbowBelowZone, TransitionAboveZone, TransitionBelowZone, TapInsideZone, TapRunRightZone, TapRunLeftZone, WorldAboveZone, WorldBelowZone, WorldLeftZone, WorldRightZone, WyeInsideZone, TeeInsideZone, CrossInsideZone, AirTerminalAboveZone, AirTerminalBelowZone, AirTerminalLeftZone, AirTerminalRightZone, PenetrationAboveZone, PenetrationBelowZone, PenetrationLeftZone, PenetrationRightZone, PipeAccessoryAboveZone, PipeAccessoryBelowZone, FlexDuctSegmentZone, RectangularFlexConnectorSegmentZone, UnionEndZone, DamperSideZone, MiteredElbowOuterCornerZone, MiteredElbowInnerCornerZone, MiteredElbowLegZone, SweepElbowOuterZone, SweepElbowInnerCornerZone"),
        };
    }

    /// <summary>
    /// Round air terminal override: AirTerminalXXXZone → WorldXXXZone. Non-round terminals and every other zone type pass through unchanged.
    /// </summary>
    private static ZoneTypeName ResolveZoneTypeForCandidate(ZoneTypeName requestedType, PlacementCandidate candidate)
    {
        // Only a candidate that is both in the AirTerminal group and classified Round is remapped;
        // every other combination returns the requested type unchanged.
        if (candidate.Geometry.ElementGroup != ElementGroup.AirTerminal ||
            candidate.Geometry.ShapeClassification != ShapeClassification.Round)
        {
            return requestedType;
        }

        // Five types are mapped: the four directional air terminal types and ElementCornerZone.
        // Types such as PenetrationAboveZone pass through unchanged even for a round terminal.
        return requestedType switch
        {
            ZoneTypeName.AirTerminalAboveZone => ZoneTypeName.WorldAboveZone,
            ZoneTypeName.AirTerminalBelowZone => ZoneTypeName.WorldBelowZone,
            ZoneTypeName.AirTerminalLeftZone  => ZoneTypeName.WorldLeftZone,
            ZoneTypeName.AirTerminalRightZone => ZoneTypeName.WorldRightZone,
            ZoneTypeName.ElementCornerZone    => ZoneTypeName.WorldCornerZone,
            _ => requestedType,
        };
    }

    /// <summary>
    /// Create one or more zones from a typed zone reference and placement
    /// candidate. Most zone types produce exactly one zone; the Flex-aware
    /// middle zone of a Duct Run with a simple Flex Duct Segment produces N
    /// alternating segmented/gap zones when the host length exceeds the
    /// default tag budget at primary lock.
    /// </summary>
    public IReadOnlyList<IZone> CreateMany(ZoneReference reference, PlacementCandidate candidate)
    {
        if (!HasRequiredGeometry(reference, candidate))
        {
            // An empty list lets callers omit a zone whose geometry is unavailable instead of
            // failing the whole placement.
            return [];
        }

        // The builder decides how many zones to emit; the factory only supplies the outside
        // offset, the inter-tag padding and the frame.
        if (reference.Type == ZoneTypeName.FlexDuctSegmentZone)
        {
            return FlexDuctSegmentZoneBuilder.BuildZones(
                candidate,
                _settings.ResolveOutsideHostOffsetMm(candidate),
                _settings.InterTagPaddingMm,
                _visualFrame);
        }

        // Rectangular flex connector. Same builder shape as flex duct: 1..N
        // zones are emitted.
        if (reference.Type == ZoneTypeName.RectangularFlexConnectorSegmentZone)
        {
            return RectangularFlexConnectorSegmentZoneBuilder.BuildZones(
                candidate,
                _settings.ResolveOutsideHostOffsetMm(candidate),
                _settings.InterTagPaddingMm,
                _visualFrame);
        }

        // Union end zones use the model geometry padding instead of the inter-tag padding.
        if (reference.Type == ZoneTypeName.UnionEndZone)
        {
            return UnionEndZoneBuilder.BuildZones(
                candidate,
                _settings.ResolveOutsideHostOffsetMm(candidate),
                _settings.ModelGeometryPaddingMm,
                _visualFrame);
        }

        if (reference.Type == ZoneTypeName.DamperSideZone)
        {
            // Damper side zones use the same builder signature as the flex types, with the
            // inter-tag padding as the gap.
            return DamperSideZoneBuilder.BuildZones(
                candidate,
                _settings.ResolveOutsideHostOffsetMm(candidate),
                _settings.InterTagPaddingMm,
                _visualFrame);
        }

        // Both corner names enter here. Example: ElementCornerZone on a round air terminal remaps
        // to WorldCornerZone and gets view-aligned corners, while the same request on a
        // rectangular terminal gets element-aligned corners oriented by the grid group's primary
        // axis, if one is assigned.
        if (reference.Type is ZoneTypeName.ElementCornerZone or ZoneTypeName.WorldCornerZone)
        {
            double offset = _settings.ResolveOutsideHostOffsetMm(candidate);
            if (ResolveZoneTypeForCandidate(reference.Type, candidate) == ZoneTypeName.WorldCornerZone)
                return HostCornerZoneBuilder.BuildViewAligned(candidate, offset, _visualFrame);
            // Same lookup as in Create; a missing grid group or element id yields a null axis.
            Vector2D? primaryAxis = _gridGroups?.TryGetValue(candidate.ElementId, out GridGroup counterGroup) == true
                ? counterGroup.AssignedPrimaryAxis
                : null;
            return HostCornerZoneBuilder.BuildElementAligned(candidate, offset, _visualFrame, primaryAxis);
        }

        if (reference.Type == ZoneTypeName.MiteredElbowLegZone)
        {
            return MiteredElbowLegZoneBuilder.BuildZones(
                candidate,
                _settings.ResolveOutsideHostOffsetMm(candidate),
                _settings.InterTagPaddingMm,
                _visualFrame);
        }

        if (reference.Type == ZoneTypeName.SweepElbowOuterZone)
        {
            // All outer zones are built first; the extension content types then trim the list,
            // while other content types get every zone the builder produced.
            var zones = SweepElbowOuterZoneBuilder.BuildZones(
                candidate,
                _settings.ResolveOutsideHostOffsetMm(candidate),
                _settings.InterTagPaddingMm,
                _visualFrame);
            // Top and bottom extensions each keep only the two zones nearest their own extension
            // connector.
            if (candidate.PlacementContentType == ContentType.TopExtension)
                return FilterOuterZonesToNearest(zones, candidate, isTop: true);
            if (candidate.PlacementContentType == ContentType.BottomExtension)
                return FilterOuterZonesToNearest(zones, candidate, isTop: false);
            return zones;
        }

        // HasRequiredGeometry has already passed, so Create's first check cannot throw here, but
        // an unrecognized type still throws from Create's switch and is not caught.
        var zone = Create(reference, candidate);
        // For mitered elbows, a World zone whose side faces a connector is dropped, leaving an
        // empty result rather than a zone on that side.
        if (ShouldSkipWorldZoneForMiteredElbow(candidate, zone))
        {
            return [];
        }

        return [zone];
    }

    /// <summary>
    /// Tap zones need at least one visible line of kind InteriorFeature, and a null VisibleLines
    /// counts as missing because of the == true comparison. The two flex segment types need a
    /// primary axis from ExplicitAxis. Every other type passes.
    /// </summary>
    private static bool HasRequiredGeometry(ZoneReference reference, PlacementCandidate candidate)
    {
        return reference.Type switch
        {
            ZoneTypeName.TapInsideZone or ZoneTypeName.TapRunRightZone or ZoneTypeName.TapRunLeftZone
                => candidate.Geometry.VisibleLines?.Any(line =>
                    line.Kind == ElementCollisionLineKind.InteriorFeature) == true,
            ZoneTypeName.FlexDuctSegmentZone or ZoneTypeName.RectangularFlexConnectorSegmentZone
                => candidate.Geometry.PrimaryAxisSource == PlacementAxisSource.ExplicitAxis,
            _ => true,
        };
    }

    /// <summary>
    /// Returns true only when the instance name is exactly "ElbowMitered" (ordinal,
    /// case-sensitive), the zone is one of the four World directional types, there are at least two
    /// connectors, and some connector points within 60 degrees of the zone's secondary axis.
    /// </summary>
    private static bool ShouldSkipWorldZoneForMiteredElbow(PlacementCandidate candidate, IZone zone)
    {
        if (!string.Equals(candidate.InstanceName, "ElbowMitered", StringComparison.Ordinal))
        {
            return false;
        }

        if (zone.TypeName is not (ZoneTypeName.WorldAboveZone or ZoneTypeName.WorldBelowZone
                or ZoneTypeName.WorldLeftZone or ZoneTypeName.WorldRightZone))
        {
            return false;
        }

        // The null-forgiving operator only silences the compiler; the next line still handles a
        // null list by keeping the zone.
        IReadOnlyList<ConnectorInfo> connectors = candidate.Geometry.Connectors!;
        if (connectors == null || connectors.Count < 2)
        {
            return false;
        }

        Vector2D secondaryAxis = zone.SecondaryAxisDirection;
        // A near-zero secondary axis has no usable direction, so the zone is kept rather than
        // dividing by almost zero.
        double axisLen = System.Math.Sqrt(secondaryAxis.X * secondaryAxis.X + secondaryAxis.Y * secondaryAxis.Y);
        if (axisLen < 1.0e-9)
        {
            return false;
        }

        // With both vectors normalized, the dot product below equals the cosine of the angle
        // between them.
        secondaryAxis = new Vector2D(secondaryAxis.X / axisLen, secondaryAxis.Y / axisLen);

        foreach (ConnectorInfo connector in connectors)
        {
            Vector2D d = connector.Direction;
            double len = System.Math.Sqrt(d.X * d.X + d.Y * d.Y);
            // A connector with a zero-length direction is skipped instead of being normalized.
            if (len < 1.0e-9)
            {
                continue;
            }

            d = new Vector2D(d.X / len, d.Y / len);
            // 0.5 is cos 60°, with a strict comparison. Example: axis (0,2) becomes (0,1), and
            // connector (1,1) becomes (0.707,0.707); the dot product is 0.707, so the zone is
            // skipped. Connector (1,0) gives 0 and does not count.
            if (secondaryAxis.X * d.X + secondaryAxis.Y * d.Y > 0.5)
            {
                return true;
            }
        }

        // No connector lies along the zone's secondary axis, so the World zone stays.
        return false;
    }

    /// <summary>
    /// SweepElbow topExtension/bottomExtension keep only the 2 zones nearest to the extension's port.
    /// Without a valid port, the first 2 zones are kept.
    /// </summary>
    private static IReadOnlyList<IZone> FilterOuterZonesToNearest(
        IReadOnlyList<IZone> zones,
        PlacementCandidate candidate,
        bool isTop)
    {
        ElementPlacementGeometry geom = candidate.Geometry;
        // Selects the top or bottom extension connector index according to which content type
        // called in.
        int? extIdx = isTop ? geom.TopExtensionConnectorIndex : geom.BottomExtensionConnectorIndex;

        // A null, negative or out-of-range index, or a null connector list, falls back to the
        // first two zones in builder order; a list of two or fewer zones is returned as the same
        // instance.
        if (extIdx == null || extIdx < 0 || geom.Connectors == null || extIdx >= geom.Connectors.Count)
        {
            return zones.Count > 2 ? zones.Take(2).ToList() : zones;
        }

        // Port position
        var port = geom.Connectors[extIdx.Value].Position;
        // Only X and Y of the connector position are used. OrderBy is stable, so zones at equal
        // distance keep builder order, and Take(2) returns every zone when fewer than two exist.
        var portPt = new Point2D(port.X, port.Y);

        // Sort zones by distance from port, take 2
        return zones
            .Select(z => (Zone: z, Distance: DistanceToPoint(z, portPt)))
            .OrderBy(t => t.Distance)
            .Take(2)
            .Select(t => t.Zone)
            .ToList();
    }

    /// <summary>
    /// Returns the Euclidean distance from a zone's centre to the point; the centre comes from the
    /// debug boundary when one is available, otherwise from the region's bounding box.
    /// </summary>
    private static double DistanceToPoint(IZone zone, Point2D p)
    {
        // Use the center of the zone's region (or debug boundary)
        Point2D center;
        // An empty debug boundary falls through to the region so the average below never divides
        // by zero.
        if (zone is IZoneDebugBoundary db && db.DebugBoundary.Count > 0)
        {
            double sx = 0, sy = 0;
            // The centre is the plain average of the boundary vertices, not an area centroid.
            // Example: (0,0), (4,0), (4,4), (0,4) average to (2,2).
            foreach (var pt in db.DebugBoundary) { sx += pt.X; sy += pt.Y; }
            center = new Point2D(sx / db.DebugBoundary.Count, sy / db.DebugBoundary.Count);
        }
        else
        {
            var r = zone.Region;
            // Midpoint of the bounding box. Example: MinX 0, MaxX 10, MinY 2, MaxY 6 gives (5,4).
            center = new Point2D((r.MinX + r.MaxX) * 0.5, (r.MinY + r.MaxY) * 0.5);
        }

        double dx = center.X - p.X;
        double dy = center.Y - p.Y;
        // Example: centre (5,4) and port (2,0) give dx 3 and dy 4, so the distance is 5.
        return System.Math.Sqrt(dx * dx + dy * dy);
    }

    private static SimpleZoneParams ResolveParams(ZoneReference reference)
    {
        // Null params yields SimpleZoneParams.Default and a SimpleZoneParams instance is used as
        // given; any other ZoneParams subtype throws, naming its runtime type.
        return reference.Params switch
        {
            null => SimpleZoneParams.Default,
            SimpleZoneParams p => p,

            _ => throw new InvalidOperationException(
                $"ZoneFactory.Create: zone type '{reference.Type}' expects SimpleZoneParams " +
                $"but received '{reference.Params.GetType().Name}'. " +
                $"Legacy params types are no longer supported."),
        };
    }
}
