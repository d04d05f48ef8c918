/*
 * Lets the user pick elements in a plan view, rebuilds their placement geometry through the same
 * data-building services the tagging pipeline uses, and draws every elbow placement zone as detail
 * lines with a text label showing its priority. Each picked element gets one probe candidate per
 * content type. The zone factory expands every candidate's convention zones, which are then
 * deduplicated by type and anchor. For sweep elbows, the zone order produced by the TopExtension
 * and BottomExtension candidates gives outer zones a TOP or BOTTOM rank, and the two connectors
 * are labelled from extension parameters read before any transaction opens. Geometry is in
 * millimetres and is converted to feet at each drawing call, all inside one assimilated
 * transaction group so a single undo removes the probe.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Conventions;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Overflow;
using Galvoto.Compute.Placement.Zones;
using Galvoto.Revit.Pipeline;
using Galvoto.Revit.Runtime;
using InvalidOperationException = System.InvalidOperationException;

namespace Galvoto.Revit.Commands
{
    /// <summary>
    /// Debug probe: draws priority zones on ELBOW pick only (sweep + mitered).
    /// - Sweep: Inside before Inner before Outer; outer zones are ranked for TOP/BOTTOM from the connector extensions.
    /// - Mitered: Inside before Inner before Outer (no extensions).
    /// </summary>
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class DebugElbowZonePriorityProbeCommand : IExternalCommand
    {
        /// <summary>
        /// Millimetres per Revit internal foot. Placement geometry is in millimetres while Revit
        /// XYZ and parameter doubles are in feet, so every conversion here uses this factor; for
        /// example 1524 mm / 304.8 = 5 ft.
        /// </summary>
        private const double MmPerFoot = 304.8;

        /// <summary>
        /// Returns Cancelled when the view is not a plan, the pick is cancelled or empty, or no
        /// picked element has placement geometry. Any other exception is logged, copied into
        /// message, shown in a dialog and returned as Failed.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                var serviceProvider = GalvotoApplication.EnsureServices();
                var configService = serviceProvider.GetRequiredService<IConfigService>();
                // Reloads before configService.Current is read further down, so this run uses the
                // settings as they are now.
                configService.Reload();
                var scopeFactory = serviceProvider.GetRequiredService<IRevitContextScopeFactory>();
                var accessor = serviceProvider.GetRequiredService<IRevitContextAccessor>();
                // The scope exposes this command's Revit context through the accessor and is
                // disposed when Execute returns, so the context is only valid inside this method.
                using var scope = scopeFactory.BeginScope(new RevitCommandContext(commandData.Application));

                var context = accessor.GetRequiredContext();
                var doc = context.Document ?? throw new InvalidOperationException("no document");
                var view = context.UiDocument?.ActiveView ?? throw new InvalidOperationException("no view");
                // A plan view is required because the drawing elevation comes from plan.GenLevel
                // and the placement settings come from plan.Scale.
                if (view is not ViewPlan plan)
                {
                    TaskDialog.Show("Elbow Zone Priority", "Only works in Floor Plan / Ceiling Plan.");
                    return Result.Cancelled;
                }

                ICollection<ElementId> selectedIds;
                try
                {
                    // PickObjects throws OperationCanceledException when the user presses Esc; the
                    // handler below turns that into Cancelled.
                    selectedIds = (context.UiDocument ?? throw new InvalidOperationException("no uiDoc"))
                        .Selection.PickObjects(ObjectType.Element,
                            "Pick ELBOWS to visualize zone priority (sweep + mitered), then Finish.")
                        .Select(r => r.ElementId)
                        .ToList();
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    return Result.Cancelled;
                }

                // Finishing the pick with nothing selected also cancels, before any geometry is
                // built.
                if (selectedIds.Count == 0)
                    return Result.Cancelled;

                var settings = configService.Current;

                var buildResult = serviceProvider.GetRequiredService<IRevitDataBuilder>()
                    .Build(settings, selectedIds);

                var customData = serviceProvider.GetRequiredService<ICustomDataBuilder>()
                    .Build(buildResult.TaggingData, settings);

                // Geometry for mapped elements. Their ids are passed to the supplemental builder
                // so it builds geometry only for selected elements not already covered here.
                var taggableGeometries = PlacementEngine.BuildElementGeometries(customData);

                var supplementalGeometries = DebugSelectedGeometryBuilder.BuildUnmappedSelectedGeometry(
                    serviceProvider,
                    settings,
                    buildResult.TaggingData.ViewContext,
                    doc,
                    plan,
                    selectedIds,
                    ReadOnlySetHelper.Create<long>(taggableGeometries.Select(g => g.ElementId.ElementId).ToHashSet()));

                // Obstacle geometry drops ids that the supplemental set already holds, so such an
                // element is not added twice from those two sources.
                var supplementalIds = supplementalGeometries.Select(g => g.ElementId).ToHashSet();
                var obstacleGeometries = CollisionGeometryBuilder.BuildAll(
                        buildResult.CollisionElements,
                        buildResult.TaggingData.ViewContext.NonBlockingElementIds)
                    .Where(g => !supplementalIds.Contains(g.ElementId));

                var allGeometries = taggableGeometries
                    .Concat(obstacleGeometries)
                    .Concat(supplementalGeometries)
                    .ToList();

                // Raw id values of the pick, used both to filter geometry and as the key for the
                // extension lookup.
                var selectedSet = new HashSet<long>(selectedIds.Select(id => id.GetIdValue()));

                // Only geometry of picked elements is probed. The other geometries are gathered
                // only to be filtered here.
                var elbowGeoms = allGeometries
                    .Where(g => selectedSet.Contains(g.ElementId.ElementId))
                    .ToList();

                if (elbowGeoms.Count == 0)
                {
                    TaskDialog.Show("Elbow Zone Priority", "No placement geometry for selection.");
                    return Result.Cancelled;
                }

                // The view scale and left/right-only leader attachment go into the settings from
                // which the zone factory is built.
                var globalSettings = GlobalPlacementSettings.FromConfig(
                    settings.AutoTagMapping?.GlobalPlacementSettings,
                    plan.Scale,
                    LeaderAttachmentSides.LeftRightOnly);

                // The view's right and up directions, flattened to XY, become the visual frame
                // handed to the zone factory.
                var screenFrame = OverflowVisualFrame.FromModelAxes(
                    new Vector2D(view.RightDirection.X, view.RightDirection.Y),
                    new Vector2D(view.UpDirection.X, view.UpDirection.Y));

                var zoneFactory = new ZoneFactory(globalSettings, visualFrame: screenFrame);

                var smallestTextTypeId = GetSmallestTextNoteTypeId(doc);

                var viewGenLevel = plan.GenLevel;
                // The drawing elevation is in feet: the plan's level elevation, or 0 when the view
                // has no generating level.
                double zFeet = viewGenLevel?.Elevation ?? 0.0;

                // Read top/bottom extensions per element before the transaction.
                var extMmById = new Dictionary<long, (double? Top, double? Bottom)>();
                foreach (var elementId in selectedIds)
                {
                    var e = doc.GetElement(elementId);
                    double? top = TryReadExtensionMm(e, "top");
                    double? bottom = TryReadExtensionMm(e, "bottom");
                    extMmById[elementId.GetIdValue()] = (top, bottom);
                }

                // The group is assimilated after the inner commit, so the whole probe appears as
                // one undo step.
                using var txg = new TransactionGroup(doc, "Galvoto — Elbow Zone Priority Probe");
                txg.Start();

                using var tx = new Transaction(doc, "Draw Elbow Zone Priority");
                tx.Start();

                int drawn = 0;
                foreach (var geom in elbowGeoms)
                {
                    // Combines the default convention bundle with the configured mapping to pick,
                    // per geometry and content type, the convention whose zone references are
                    // expanded below.
                    var conventionResolver = new ConventionResolver(
                        DefaultConventionBundle.Build(),
                        settings.AutoTagMapping,
                        settings.MappingIndex);

                    // One candidate per content type, so every zone referenced by any of these
                    // conventions gets built. The TOP and BOTTOM rankings read the
                    // TopExtension and BottomExtension entries.
                    var contentTypes = new[]
                    {
                        ContentType.Size,
                        ContentType.Identifier,
                        ContentType.SystemAbbreviation,
                        ContentType.TopExtension,
                        ContentType.BottomExtension,
                        ContentType.Elevation
                    };

                    var candidateBatch = new List<PlacementCandidate>();
                    foreach (var contentType in contentTypes)
                    {
                        var convention = conventionResolver.Resolve(geom, contentType);
                        // The fixed 60 x 20 probe size matches the 60 and 20 used in
                        // GetZoneFitDebug, so the fit lines on the labels refer to this tag.
                        var size = new TagSize(60, 20);
                        // The binding id joins the element id and the content type, so each of the
                        // six candidates of an element has a distinct binding.
                        var physicalBinding = new PhysicalTagBinding(
                            new PhysicalBindingId($"{geom.ElementId}:{contentType}"),
                            ReadOnlySetHelper.Create<ContentType>(new HashSet<ContentType> { contentType }),
                            "ProbeTag",
                            "ProbeType",
                            IsEnabled: true);
                        candidateBatch.Add(new PlacementCandidate(
                            new PhysicalTagCandidate(
                                geom.ElementId,
                                geom.ElementGroup,
                                geom.InstanceName,
                                geom.FamilyName,
                                geom.FamilyName,
                                physicalBinding,
                                ReadOnlySetHelper.Create<ContentType>(new HashSet<ContentType> { contentType }),
                                contentType,
                                ReadOnlySetHelper.Create<string>(new HashSet<string> { "probe" })),
                            geom,
                            convention,
                            size,
                            0.0,
                            new Vector2D(0, 0)));
                    }

                    var cands = new List<(IZone zone, ZoneReference reference, PlacementCandidate candidate)>();
                    // The key is the zone type plus its anchor formatted to one decimal. Anchors
                    // (100.04, 50) and (100.01, 50) both give "…:100.0,50.0", so a zone produced
                    // by several conventions is drawn once.
                    var seen = new HashSet<string>();

                    foreach (var c in candidateBatch)
                    {
                        foreach (var reference in c.Convention.Zones)
                        {
                            IReadOnlyList<IZone> created;
                            // A reference the factory cannot build for this candidate is skipped,
                            // so one failing zone type does not stop the others.
                            try
                            {
                                created = zoneFactory.CreateMany(reference, c);
                            }
                            catch
                            {
                                continue;
                            }

                            foreach (var z in created)
                            {
                                var key = $"{z.TypeName}:{z.Anchor.X:F1},{z.Anchor.Y:F1}";
                                // The first producer wins, so the stored reference and candidate
                                // come from the earliest content type in contentTypes order that
                                // yields that zone.
                                if (!seen.Add(key))
                                    continue;
                                cands.Add((z, reference, c));
                            }
                        }
                    }

                    // An element without zones is logged and skipped entirely, including its
                    // connector labels and info note.
                    if (cands.Count == 0)
                    {
                        Logger.Warn($"ElbowZonePriority: no zones for element {geom.ElementId}");
                        continue;
                    }

                    // Precedence: oblique first, then sweep, then mitered. An element with none of
                    // these zone types leaves all three flags false and its labels show only the
                    // type and arc details.
                    bool isOblique = geom.UsesObliqueElbowZones || cands.Any(t => t.zone.TypeName == ZoneTypeName.ObliqueElbowInsideZone);
                    bool isSweep = !isOblique && cands.Any(t => t.zone.TypeName == ZoneTypeName.SweepElbowOuterZone || t.zone.TypeName == ZoneTypeName.SweepElbowInsideZone);
                    bool isMitered = !isOblique && !isSweep && cands.Any(t => t.zone.TypeName == ZoneTypeName.MiteredElbowInsideZone || t.zone.TypeName == ZoneTypeName.MiteredElbowOuterCornerZone);

                    var conns = geom.Connectors ?? new List<ConnectorInfo>();
                    int topIdx = -1, botIdx = -1;
                    // TOP/BOTTOM connector assignment is attempted only for sweep elbows with
                    // exactly two connectors and an extension entry for this id.
                    if (isSweep && conns.Count == 2 && extMmById.TryGetValue(geom.ElementId.ElementId, out var ext))
                    {
                        var plan2 = ComputeTopBottomGuessPlan(conns, ext.Top, ext.Bottom);
                        topIdx = plan2.Top;
                        botIdx = plan2.Bottom;
                        // When the extensions are missing, differ by less than 0.5 mm, or the
                        // connector lines are parallel, the guess returns -1 and connector 0
                        // becomes TOP and connector 1 BOTTOM by default.
                        if (topIdx < 0) { topIdx = 0; botIdx = 1; }
                    }

                    // Rank zones by the order in which the TOP/BOTTOM candidates produce them.
                    var outerThreeRank = new Dictionary<IZone, int>();
                    var outerFiveRank = new Dictionary<IZone, int>();
                    if (isSweep)
                    {
                        // The zone order produced by the TopExtension candidate is the TOP
                        // ranking. The rank is the 1-based position in that order, and zones it
                        // never produces get no rank.
                        var topCandOuter = candidateBatch.FirstOrDefault(c => c.PlacementContentType == ContentType.TopExtension);
                        if (topCandOuter is not null)
                        {
                            // The factory builds fresh zone instances here, so they are matched
                            // back to the drawn zones with ZonesMatch rather than by reference,
                            // and the rank is keyed by the drawn instance.
                            var topZones = ExpandCandidateZones(topCandOuter, zoneFactory);
                            for (int k = 0; k < topZones.Count; k++)
                            {
                                // With no match, FirstOrDefault returns a default tuple whose zone
                                // is null, which the check below skips. If two expanded zones
                                // match the same drawn zone, the later k overwrites the rank.
                                var pair = cands.FirstOrDefault(t => ZonesMatch(t.zone, topZones[k]));
                                if (pair.zone is not null) outerThreeRank[pair.zone] = k + 1;
                            }
                        }

                        // The BottomExtension candidate's zone order is the BOTTOM ranking, built
                        // the same way as TOP.
                        var botCandOuter = candidateBatch.FirstOrDefault(c => c.PlacementContentType == ContentType.BottomExtension);
                        if (botCandOuter is not null)
                        {
                            // Same matching as TOP, so a zone produced by both candidates can
                            // carry a rank in each dictionary.
                            var botZones = ExpandCandidateZones(botCandOuter, zoneFactory);
                            for (int k = 0; k < botZones.Count; k++)
                            {
                                var pair = cands.FirstOrDefault(t => ZonesMatch(t.zone, botZones[k]));
                                if (pair.zone is not null) outerFiveRank[pair.zone] = k + 1;
                            }
                        }
                    }

                    foreach (var (zone, _, _) in cands)
                    {
                        var color = GetZoneColor(zone.TypeName);

                        // A zone with a boundary polygon of at least three points draws that
                        // polygon. Any other zone draws the rectangle spanned by its local T and D
                        // ranges, mapped to world by ToWorldPosition, so it may be rotated
                        // relative to the XY axes.
                        if (zone is IZoneDebugBoundary withBoundary && withBoundary.DebugBoundary.Count >= 3)
                        {
                            DrawDebugBoundary(doc, plan, withBoundary.DebugBoundary, zFeet, color);
                        }
                        else
                        {
                            var p0 = zone.ToWorldPosition(zone.T_min, zone.D_min);
                            var p1 = zone.ToWorldPosition(zone.T_max, zone.D_min);
                            var p2 = zone.ToWorldPosition(zone.T_max, zone.D_max);
                            var p3 = zone.ToWorldPosition(zone.T_min, zone.D_max);
                            TryCreateDetailLine(doc, plan, ToRevitXYZ(p0.X, p0.Y, zFeet), ToRevitXYZ(p1.X, p1.Y, zFeet), color);
                            TryCreateDetailLine(doc, plan, ToRevitXYZ(p1.X, p1.Y, zFeet), ToRevitXYZ(p2.X, p2.Y, zFeet), color);
                            TryCreateDetailLine(doc, plan, ToRevitXYZ(p2.X, p2.Y, zFeet), ToRevitXYZ(p3.X, p3.Y, zFeet), color);
                            TryCreateDetailLine(doc, plan, ToRevitXYZ(p3.X, p3.Y, zFeet), ToRevitXYZ(p0.X, p0.Y, zFeet), color);
                        }

                        // Boundary zones are labelled at their vertex average; other zones at the
                        // centre of their world Region box.
                        var labelAnchor = zone is IZoneDebugBoundary ? Centroid(zone) : new Point2D((zone.Region.MinX + zone.Region.MaxX) / 2, (zone.Region.MinY + zone.Region.MaxY) / 2);

                        string plabel = BuildPriorityLabel(zone, isSweep, isMitered, outerThreeRank, outerFiveRank, isOblique);

                        // The fit line tests the probe tag at the label anchor, not at the zone's
                        // own placement point.
                        var fitDebug = GetZoneFitDebug(zone, labelAnchor);
                        if (!string.IsNullOrEmpty(fitDebug))
                            plabel += "\n" + fitDebug;

                        TryCreateTextNote(doc, plan,
                            ToRevitXYZ(labelAnchor.X, labelAnchor.Y, zFeet), plabel, smallestTextTypeId, color: color);

                        // Counts zones processed across all elements for the final dialog. It
                        // rises even if some line or note creation failed, since those results are
                        // not checked.
                        drawn++;
                    }

                    // Label each connector of a sweep elbow as TOP or BOTTOM and mark its position.
                    if (isSweep && conns.Count == 2 && topIdx >= 0)
                    {
                        for (int ci = 0; ci < conns.Count; ci++)
                        {
                            var c = conns[ci];
                            // Since the indices here are always 0 and 1 in some order, each
                            // connector gets TOP or BOTTOM with its extension in whole
                            // millimetres.
                            var tag = ci == topIdx
                                ? $"TOP {extMmById[geom.ElementId.ElementId].Top:F0}mm"
                                : (ci == botIdx ? $"BOTTOM {extMmById[geom.ElementId.ElementId].Bottom:F0}mm" : $"C{ci}");

                            var pC = new Point2D(c.Position.X, c.Position.Y);
                            var d = c.Direction;
                            var dLen = System.Math.Sqrt(d.X * d.X + d.Y * d.Y);
                            var dn = dLen > 1e-9 ? new Vector2D(d.X / dLen, d.Y / dLen) : new Vector2D(1, 0);
                            var perp = new Vector2D(-dn.Y, dn.X);
                            // The label is offset 180 mm along the left-hand perpendicular and 80
                            // mm along the connector direction. A connector at (0,0) pointing +X
                            // puts the label at (80, 180). A zero-length direction falls back to
                            // +X.
                            var label = new Point2D(pC.X + perp.X * 180 + dn.X * 80, pC.Y + perp.Y * 180 + dn.Y * 80);
                            TryCreateTextNote(doc, plan, ToRevitXYZ(label.X, label.Y, zFeet), tag, smallestTextTypeId, color: new Autodesk.Revit.DB.Color(0, 0, 0));
                            // A red cross marks the connector position itself.
                            DrawMarker(doc, plan, pC, zFeet, new Autodesk.Revit.DB.Color(255, 0, 0));
                        }
                    }

                    var bb = geom.BoundingBox;
                    // The element info note is placed 250 mm beyond the top-right corner of the
                    // element's bounding box.
                    var elbowInfo = isOblique
                        ? $"oblique-end-on {geom.ElementId}  Inside+Above+Below duct-like (1 arm end-on)"
                        : $"elbow {geom.ElementId}";
                    // isSweep is false whenever isOblique is true, so the oblique text is kept for
                    // oblique elbows and replaced for sweep and mitered ones.
                    if (isSweep)
                    {
                        var topAssigned = topIdx < 0 ? "TOP=?" : $"TOP=C{topIdx}({extMmById[geom.ElementId.ElementId].Top:F0}mm)";
                        var botAssigned = botIdx < 0 ? "BOTTOM=?" : $"BOTTOM=C{botIdx}({extMmById[geom.ElementId.ElementId].Bottom:F0}mm)";
                        elbowInfo = $"sweep {geom.ElementId}  {topAssigned}  {botAssigned}  |  Angle/Number/BendRadius: ANY of 6 zones  |  TOP tries 2 outer nearest TOP only, BOTTOM tries 2 outer nearest BOTTOM only (fail if blocked)";
                    }
                    else if (isMitered)
                        elbowInfo = $"mitered {geom.ElementId}  Angle/Number/Throat: ANY (Inside+Inner+Outer - no extensions)";

                    TryCreateTextNote(doc, plan,
                        ToRevitXYZ(bb.MaxX + 250, bb.MaxY + 250, zFeet),
                        elbowInfo,
                        smallestTextTypeId, color: new Autodesk.Revit.DB.Color(0, 0, 0));
                }

                tx.Commit();
                // Assimilate merges the committed transaction into one undo entry named after the
                // group.
                txg.Assimilate();

                TaskDialog.Show("Elbow Zone Priority",
                    $"Drew {drawn} zones. Check per-zone labels: Top:1/2 only on 2 nearest outer near TOP connector, same for Bot. Angle/Num/BendRadius show as 'Any'. Undo to remove.");

                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                Logger.Error($"ElbowZonePriority: {ex.Message}\n{ex.StackTrace}");
                message = ex.Message;
                TaskDialog.Show("Elbow Zone Priority", message);
                return Result.Failed;
            }
        }

        private static bool IsSweepElbow(ElementPlacementGeometry g) => g.InstanceName == "ElbowRadius";
        private static bool IsMiteredElbow(ElementPlacementGeometry g) => g.InstanceName == "ElbowMitered";

        /// <summary>
        /// Builds the multi-line zone label: a shortened type name, arc details for sweep outer
        /// zones, and a priority line chosen by elbow kind, checked as oblique, then sweep, then
        /// mitered. For example, SweepElbowInnerCornerZone becomes "SE:InnerCorner" once the prefix
        /// is shortened and "Zone" is removed.
        /// </summary>
        private static string BuildPriorityLabel(
            IZone zone,
            bool isSweep,
            bool isMitered,
            Dictionary<IZone, int> outerThreeRank,
            Dictionary<IZone, int> outerFiveRank,
            bool isOblique = false)
        {
            string type = zone.TypeName.ToString()
                .Replace("SweepElbow", "SE:")
                .Replace("MiteredElbow", "ME:")
                .Replace("ObliqueElbow", "OE:")
                .Replace("Zone", "");

            string arcInfo = "";
            if (zone is SweepElbowOuterZone seo)
            {
                // Index, arc position to two decimals, and whether the outer zone is a fan or a
                // rectangle.
                arcInfo = $" #{seo.ZoneIndex} pos{seo.NormalizedArcPosition:F2} {(seo.IsFan ? "fan" : "rect")}";
            }

            if (isOblique)
            {
                string numLabel = zone.TypeName switch
                {
                    ZoneTypeName.ObliqueElbowInsideZone => "Number: #1 Inside first",
                    ZoneTypeName.ObliqueElbowAboveZone => "Number: #2 Above",
                    ZoneTypeName.ObliqueElbowBelowZone => "Number: #3 Below",
                    _ => "Number: duct-like"
                };
                return $"{type}{arcInfo}\n{numLabel}";
            }

            if (isSweep)
            {
                string h = zone.TypeName switch
                {
                    ZoneTypeName.SweepElbowInsideZone => "Angle/Num/BendR: #1 Inside first",
                    ZoneTypeName.SweepElbowInnerCornerZone => "Angle/Num/BendR: #2 Inner second",
                    ZoneTypeName.SweepElbowOuterZone => "Angle/Num/BendR: #3 Outer (any of 5)",
                    _ => "Angle/Num/BendR: #3 Outer"
                };

                if (zone.TypeName == ZoneTypeName.SweepElbowOuterZone)
                {
                    // TOP is checked first, so a zone ranked in both dictionaries shows only its
                    // TOP rank. A zone in neither shows "TOP/BOTTOM: no".
                    string topNum = outerThreeRank.TryGetValue(zone, out int tr) ? $"TOP #{tr} only" : (outerFiveRank.TryGetValue(zone, out int fr) ? $"BOTTOM #{fr} only" : "TOP/BOTTOM: no");
                    return $"{type}{arcInfo}\n{h}\n{topNum}";
                }

                return $"{type}{arcInfo}\n{h}\nTOP/BOTTOM: no";
            }
            else if (isMitered)
            {
                string h = zone.TypeName switch
                {
                    ZoneTypeName.MiteredElbowInsideZone => "Angle/Num/Throat: #1 Inside first",
                    ZoneTypeName.MiteredElbowInnerCornerZone => "Angle/Num/Throat: #2 Inner second",
                    _ => "Angle/Num/Throat: #3 Outer (any)"
                };
                return $"{type}{arcInfo}\n{h}";
            }

            return $"{type}{arcInfo}";
        }

        /// <summary>
        /// Euclidean distance from p to the zone centre, computed the same way as the label anchor
        /// in Execute.
        /// </summary>
        private static double Distance(IZone zone, Point2D p)
        {
            var c = zone is IZoneDebugBoundary
                ? Centroid(zone)
                : new Point2D((zone.Region.MinX + zone.Region.MaxX) / 2, (zone.Region.MinY + zone.Region.MaxY) / 2);
            double dx = c.X - p.X;
            double dy = c.Y - p.Y;
            return System.Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Average of the boundary vertices rather than the area centroid, so closely spaced
        /// vertices pull it toward their edge. With no boundary points it falls back to the centre
        /// of the Region box.
        /// </summary>
        private static Point2D Centroid(IZone zone)
        {
            if (zone is IZoneDebugBoundary db && db.DebugBoundary.Count > 0)
            {
                double sx = 0, sy = 0;
                foreach (var p in db.DebugBoundary) { sx += p.X; sy += p.Y; }
                return new Point2D(sx / db.DebugBoundary.Count, sy / db.DebugBoundary.Count);
            }
            return new Point2D((zone.Region.MinX + zone.Region.MaxX) / 2, (zone.Region.MinY + zone.Region.MaxY) / 2);
        }

        /// <summary>
        /// The returned order follows the convention's zone references, then the factory's output
        /// for each, and this order defines the 1-based ranks. A reference that throws contributes
        /// nothing, so later zones move up one rank.
        /// </summary>
        private static List<IZone> ExpandCandidateZones(PlacementCandidate cand, ZoneFactory factory)
        {
            var list = new List<IZone>();
            foreach (var zr in cand.Convention.Zones)
            {
                try { list.AddRange(factory.CreateMany(zr, cand)); }
                catch { }
            }
            return list;
        }

        /// <summary>
        /// Same type and anchors within 1.0 on each axis separately, which is a square tolerance
        /// and looser than the one-decimal key used to deduplicate drawn zones.
        /// </summary>
        private static bool ZonesMatch(IZone a, IZone b)
        {
            if (a.TypeName != b.TypeName) return false;
            if (System.Math.Abs(a.Anchor.X - b.Anchor.X) > 1.0) return false;
            if (System.Math.Abs(a.Anchor.Y - b.Anchor.Y) > 1.0) return false;
            return true;
        }

        /// <summary>
        /// Outside-center-span zones compare the 60 mm tag width with 80% of the T span: a span of
        /// 70 gives 56, so it reports the tag as too wide, while a span of 100 gives 80 and passes.
        /// Other zones test an axis-aligned 60 x 20 footprint built at the label anchor with
        /// ContainsTag.
        /// </summary>
        private static string GetZoneFitDebug(IZone zone, Point2D center)
        {
            if (zone is IOutsideCenterSpanZone)
            {
                double span = zone.T_max - zone.T_min;
                double tag = 60.0;
                if (tag > span * 0.8)
                    return $"debug: Outside CenterSpan 80% -> tag {tag} > span {span:F0}";
                return "debug: Outside center ok (overhang allowed, 80% span)";
            }

            var foot = TagFootprint2D.AxisAligned(Rect2D.Create(center, 60.0, 20.0));
            if (!zone.ContainsTag(foot))
                return "debug: FAIL ContainsTag (all 4 corners vs zone) — Inside needs full inside";
            return "debug: Inside ContainsTag ok";
        }

        /// <summary>
        /// Sweep and mitered zones share colours by role (inside, inner corner, outer), oblique
        /// zones have their own colours, and any other type is grey.
        /// </summary>
        private static Autodesk.Revit.DB.Color GetZoneColor(ZoneTypeName t) => t switch
        {
            ZoneTypeName.SweepElbowInsideZone => new Autodesk.Revit.DB.Color(0, 153, 255),
            ZoneTypeName.SweepElbowInnerCornerZone => new Autodesk.Revit.DB.Color(153, 51, 204),
            ZoneTypeName.SweepElbowOuterZone => new Autodesk.Revit.DB.Color(255, 102, 0),
            ZoneTypeName.MiteredElbowInsideZone => new Autodesk.Revit.DB.Color(0, 153, 255),
            ZoneTypeName.MiteredElbowInnerCornerZone => new Autodesk.Revit.DB.Color(153, 51, 204),
            ZoneTypeName.MiteredElbowOuterCornerZone => new Autodesk.Revit.DB.Color(255, 102, 0),
            ZoneTypeName.ObliqueElbowInsideZone => new Autodesk.Revit.DB.Color(255, 0, 128),
            ZoneTypeName.ObliqueElbowAboveZone => new Autodesk.Revit.DB.Color(0, 176, 255),
            ZoneTypeName.ObliqueElbowBelowZone => new Autodesk.Revit.DB.Color(144, 64, 255),
            _ => new Autodesk.Revit.DB.Color(136, 136, 136)
        };

        /// <summary>
        /// Intersects the two connector lines to find the plan corner of the elbow, then projects
        /// each connector position onto its own unit direction measured from that corner. The
        /// connector with the larger projection is TOP when the top extension is the larger one.
        /// With top 300, bottom 150, projA 500 and projB 400, both flags are true and connector 0
        /// is TOP; with projA 400, connector 1 is TOP.
        /// </summary>
        private static (int Top, int Bottom) ComputeTopBottomGuessPlan(
            IReadOnlyList<ConnectorInfo> connectors,
            double? topMm,
            double? botMm)
        {
            // Without both extensions, or when they differ by less than 0.5 mm, nothing tells the
            // connectors apart, so (-1, -1) is returned.
            if (connectors.Count != 2 || !topMm.HasValue || !botMm.HasValue || System.Math.Abs(topMm.Value - botMm.Value) < 0.5)
                return (-1, -1);

            var p0 = new Point2D(connectors[0].Position.X, connectors[0].Position.Y);
            var p1 = new Point2D(connectors[1].Position.X, connectors[1].Position.Y);
            var d0 = connectors[0].Direction;
            var d1 = connectors[1].Direction;
            var l0 = System.Math.Sqrt(d0.X * d0.X + d0.Y * d0.Y);
            var l1 = System.Math.Sqrt(d1.X * d1.X + d1.Y * d1.Y);
            var u0 = l0 > 1e-9 ? new Vector2D(d0.X / l0, d0.Y / l0) : new Vector2D(1, 0);
            // The fallbacks differ, +X and +Y, so two degenerate directions still give
            // non-parallel lines.
            var u1 = l1 > 1e-9 ? new Vector2D(d1.X / l1, d1.Y / l1) : new Vector2D(0, 1);

            if (!TryIntersectPlan(p0, u0, p1, u1, out var inter))
                return (-1, -1);

            var projA = new Vector2D(connectors[0].Position.X - inter.X, connectors[0].Position.Y - inter.Y).DotProduct(u0);
            var projB = new Vector2D(connectors[1].Position.X - inter.X, connectors[1].Position.Y - inter.Y).DotProduct(u1);

            bool wantAOutward = topMm.Value > botMm.Value;
            bool aOutward = projA > projB;
            int topIdx = wantAOutward == aOutward ? 0 : 1;
            return (topIdx, 1 - topIdx);
        }

        /// <summary>
        /// Solves p0 + t·d0 = p1 + s·d1 with the 2D cross product as determinant. For p0 (0,0), d0
        /// (1,0), p1 (5,5), d1 (0,1): det = 1, t = 5, and the intersection is (5,0). Near-parallel
        /// lines return false.
        /// </summary>
        private static bool TryIntersectPlan(Point2D p0, Vector2D d0, Point2D p1, Vector2D d1, out Point2D inter)
        {
            double det = d0.X * d1.Y - d0.Y * d1.X;
            if (System.Math.Abs(det) < 1e-9)
            {
                inter = default;
                return false;
            }

            double dx = p1.X - p0.X;
            double dy = p1.Y - p0.Y;
            double t = (dx * d1.Y - dy * d1.X) / det;
            inter = new Point2D(p0.X + t * d0.X, p0.Y + t * d0.Y);
            return true;
        }

        /// <summary>
        /// Tries the exact names "Top Extension" and "top extension", then scans for any parameter
        /// whose lower-cased name contains both the word and "extension". Only positive values
        /// count, converted from feet, for example 1 ft to 304.8 mm; otherwise the result is null.
        /// word must be lower-case for the scan to match.
        /// </summary>
        private static double? TryReadExtensionMm(Autodesk.Revit.DB.Element el, string word)
        {
            foreach (var name in new[] { Cap(word) + " Extension", word + " extension" })
            {
                var p = el.LookupParameter(name);
                if (p is not null)
                {
                    try { var v = p.AsDouble(); if (v > 0) return v * MmPerFoot; }
                    catch { }
                }
            }

            foreach (Autodesk.Revit.DB.Parameter p in el.Parameters)
            {
                var n = p.Definition?.Name;
                if (string.IsNullOrWhiteSpace(n)) continue;
                var low = n.Trim().ToLowerInvariant();
                if (!low.Contains(word) || !low.Contains("extension")) continue;
                try { var v = p.AsDouble(); if (v > 0) return v * MmPerFoot; }
                catch { }
                // The scan stops at the first name that matches, even when its value was not
                // positive or could not be read as a double.
                break;
            }

            return null;
        }

        /// <summary>
        /// Upper-cases the first character; s must be non-empty because s[0] is read.
        /// </summary>
        private static string Cap(string s) => char.ToUpperInvariant(s[0]) + s[1..];

        /// <summary>
        /// X and Y go from millimetres to feet while Z is already in feet, so 304.8 mm becomes 1
        /// ft.
        /// </summary>
        private static Autodesk.Revit.DB.XYZ ToRevitXYZ(double xMm, double yMm, double zFeet)
            => new Autodesk.Revit.DB.XYZ(xMm / MmPerFoot, yMm / MmPerFoot, zFeet);

        private static Autodesk.Revit.DB.XYZ ToRevitXYZ(Point2D p, double zFeet)
            => new Autodesk.Revit.DB.XYZ(p.X / MmPerFoot, p.Y / MmPerFoot, zFeet);

        /// <summary>
        /// Line.CreateBound throws for segments shorter than Revit's short-curve tolerance; that
        /// and any creation error return false, so a degenerate edge does not abort the
        /// transaction.
        /// </summary>
        private static bool TryCreateDetailLine(Document doc, View view, Autodesk.Revit.DB.XYZ a, Autodesk.Revit.DB.XYZ b, Autodesk.Revit.DB.Color color)
        {
            try
            {
                var line = Autodesk.Revit.DB.Line.CreateBound(a, b);
                var dl = doc.Create.NewDetailCurve(view, line) as DetailLine;
                if (dl is not null)
                {
                    _ = dl.LineStyle;
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Any exception from TextNote.Create returns false, so one failed label leaves the
        /// remaining drawing in place.
        /// </summary>
        private static bool TryCreateTextNote(Document doc, View view, Autodesk.Revit.DB.XYZ pos, string text, ElementId typeId, Autodesk.Revit.DB.Color color)
        {
            try
            {
                TextNote.Create(doc, view.Id, pos, text, typeId);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Draws a closed polygon; the modulo joins the last vertex back to the first.
        /// </summary>
        private static void DrawDebugBoundary(Document doc, View view, IReadOnlyList<Point2D> boundary, double zFeet, Autodesk.Revit.DB.Color color)
        {
            for (int i = 0; i < boundary.Count; i++)
            {
                var a = boundary[i];
                var b = boundary[(i + 1) % boundary.Count];
                TryCreateDetailLine(doc, view,
                    ToRevitXYZ(a.X, a.Y, zFeet),
                    ToRevitXYZ(b.X, b.Y, zFeet),
                    color);
            }
        }

        /// <summary>
        /// A plus sign 80 mm across, centred on p.
        /// </summary>
        private static void DrawMarker(Document doc, View view, Point2D p, double zFeet, Autodesk.Revit.DB.Color color)
        {
            double r = 40.0;
            TryCreateDetailLine(doc, view, ToRevitXYZ(p.X - r, p.Y, zFeet), ToRevitXYZ(p.X + r, p.Y, zFeet), color);
            TryCreateDetailLine(doc, view, ToRevitXYZ(p.X, p.Y - r, zFeet), ToRevitXYZ(p.X, p.Y + r, zFeet), color);
        }

        /// <summary>
        /// Sorts text types by TEXT_SIZE ascending, with types lacking that parameter last. If the
        /// document has no text types, FirstOrDefault yields null and InvalidElementId is returned.
        /// </summary>
        private static ElementId GetSmallestTextNoteTypeId(Document doc)
        {
            var types = new FilteredElementCollector(doc)
                .OfClass(typeof(TextNoteType))
                .Cast<TextNoteType>();
            return types
                .OrderBy(t => t.get_Parameter(BuiltInParameter.TEXT_SIZE)?.AsDouble() ?? double.MaxValue)
                .Select(t => t.Id)
                .FirstOrDefault() ?? ElementId.InvalidElementId;
        }
    }
}
