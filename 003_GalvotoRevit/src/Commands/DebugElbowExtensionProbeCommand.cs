/*
 * Runs as a Revit external command that lets the user pick duct fittings. For each one it reads
 * the top/bottom extension parameters, the radius and the physical connectors, and writes text
 * notes describing them into the active view. Execute opens a service scope and prompts for the
 * selection. Inside one transaction it sends each family instance to BuildFamilyNote and each
 * fabrication part to BuildFabNote; both gather connectors and append geometry through
 * AppendConnectorDetails. For fittings with exactly two connectors, ComputeGuess intersects their
 * plan flow lines to decide which connector gets TOP and BOTTOM, and a label is placed beside each
 * connector.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Logging;
using Galvoto.Revit.Runtime;
using DbFamilyInstance = Autodesk.Revit.DB.FamilyInstance;
using DbFabricationPart = Autodesk.Revit.DB.FabricationPart;
using DbMechanicalFitting = Autodesk.Revit.DB.Mechanical.MechanicalFitting;
using ElementGroup = Galvoto.Compute.Configuration.ElementGroup;

namespace Galvoto.Revit.Commands;

/// <summary>
/// Diagnostic: sinh TextNote (TextNoteType nhỏ nhất) cho bằng được fitting (Family Instance / Fabrication) — family/type,
/// đầu ống đang kết nối, family shared parameters top/bottom extension + radius + connector geometry.
/// Chọn nhiều fitting, mỗi cái một TextNote cạnh phần tử. Xóa thủ công sau khi xem.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class DebugElbowExtensionProbeCommand : IExternalCommand
{
    /// <summary>World-space label distance from each fitting bounds center (ft).</summary>
    private const double LabelOffsetFeet = 1.0;
    /// <summary>
    /// Revit stores lengths in feet, so multiplying by this gives millimetres; for example 0.5 ft
    /// becomes 152.4 mm.
    /// </summary>
    private const double MmPerFoot = 304.8;

    /// <summary>
    /// Returns Cancelled when the pick is aborted or empty. Returns Failed when no text note type
    /// exists or an exception escapes. Otherwise returns Succeeded after committing; failed note
    /// creations only lower the reported count.
    /// </summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            var sp = GalvotoApplication.EnsureServices();
            sp.GetRequiredService<IConfigService>().Reload();
            var scopeFactory = sp.GetRequiredService<IRevitContextScopeFactory>();
            var contextAccessor = sp.GetRequiredService<IRevitContextAccessor>();
            // The context read below comes from this scope, which is disposed when Execute
            // returns.
            using var _ = scopeFactory.BeginScope(new RevitCommandContext(commandData.Application));

            var ctx = contextAccessor.GetRequiredContext();
            // A missing document, view or UI document throws here and ends up in the general catch
            // as Failed.
            var doc = ctx.Document ?? throw new InvalidOperationException("ElbowExtensionProbe: no active document.");
            var view = ctx.UiDocument?.ActiveView ?? throw new InvalidOperationException("ElbowExtensionProbe: no active view.");
            var uiDoc = ctx.UiDocument ?? throw new InvalidOperationException("ElbowExtensionProbe: no active UI document.");

            ICollection<ElementId> ids;
            try
            {
                // The filter admits only duct fitting and fabrication ductwork categories;
                // pressing Escape raises OperationCanceledException, which maps to Cancelled.
                ids = uiDoc.Selection.PickObjects(
                        ObjectType.Element,
                        new DuctFittingSelectionFilter(),
                        "Select elbow fittings (sweep + mitered, try different directions/families) then Finish.")
                    .Select(r => r.ElementId)
                    .ToList();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }

            if (ids.Count == 0)
            {
                TaskDialog.Show("Elbow Extension Probe", "No fittings selected.");
                return Result.Cancelled;
            }

            // Picks the type with the lowest TEXT_SIZE; without any note type nothing can be
            // placed, so the command fails.
            var noteTypeId = GetSmallestTextNoteTypeId(doc);
            if (noteTypeId == ElementId.InvalidElementId)
            {
                TaskDialog.Show("Elbow Extension Probe", "No TextNoteType found.");
                return Result.Failed;
            }

            // Notes sit at the plan view's associated level elevation; other views, or plans
            // without a level, use Z = 0.
            double z = view is ViewPlan vp && vp.GenLevel != null ? vp.GenLevel.Elevation : 0;
            var sb = new System.Text.StringBuilder();
            int noteCount = 0, placed = 0;

            // Every note for every selected fitting is created in this single transaction, so one
            // Commit makes them all appear together.
            using var tx = new Transaction(doc, "Galvoto - Elbow Extension Probe");
            tx.Start();

            foreach (var id in ids)
            {
                var el = doc.GetElement(id);
                string note;
                List<ProbeConnector> conns;
                ParameterProbeResult top, bot;
                double? radius;
                Element near;
                // Family instances and fabrication parts take different builders; any other
                // element is skipped and uses no position slot.
                if (el is DbFamilyInstance fi)
                {
                    note = BuildFamilyNote(doc, fi, out conns, out top, out bot, out radius);
                    near = fi;
                    sb.AppendLine(note);
                    sb.AppendLine("---");
                }
                else if (el is DbFabricationPart fp)
                {
                    note = BuildFabNote(fp, out conns, out top, out bot, out radius);
                    near = fp;
                    sb.AppendLine(note);
                    sb.AppendLine("---");
                }
                else
                    continue;

                // placed only advances for fittings that get a note, so successive notes are
                // staggered by this index.
                var pos = ResolveNotePosition(near, view, z, placed++);
                if (TryCreateTextNote(doc, view, pos, note, noteTypeId)) noteCount++;

                // Connector labels need exactly two connectors. When both extension values were
                // read, ComputeGuess assigns TOP and BOTTOM; otherwise only the found parameter
                // names are shown.
                if (conns.Count == 2
                    && top.ValueMm.HasValue
                    && bot.ValueMm.HasValue)
                {
                    var guess = ComputeGuess(conns, top.ValueMm.Value, bot.ValueMm.Value, radius);

                    for (int ci = 0; ci < 2; ci++)
                    {
                        var c = conns[ci];
                        // When no guess was made both indices are -1, so neither flag is set and
                        // the label falls back to C0/C1 with value 0.
                        bool isTop = guess.TopIdx == ci;
                        bool isBot = guess.BottomIdx == ci;
                        string label = isTop ? "TOP" : isBot ? "BOTTOM" : $"C{ci}";
                        double val = isTop ? top.ValueMm.Value : isBot ? bot.ValueMm.Value : 0;
                        double leg = guess.LegsMm[ci];
                        // A check mark means the guess is confident; a question mark means the leg
                        // or extension difference is 5 mm or less.
                        var labelText = $"{label}\n{val:F0}mm leg={leg:F0}mm\nC{ci} {(guess.Confident ? "✓" : "?")}";
                        // When the extensions are within 0.5 mm or the connector lines do not meet
                        // in plan, HasValue is false and the label shows both raw values instead.
                        if (!guess.HasValue)
                            labelText = $"C{ci}\nambiguous\ntop={top.ValueMm:F0} bot={bot.ValueMm:F0}";

                        var cpos = ResolveConnectorLabelPosition(c, z);
                        if (TryCreateTextNote(doc, view, cpos, labelText, noteTypeId)) noteCount++;
                    }
                }
                else if (conns.Count == 2)
                {
                    for (int ci = 0; ci < 2; ci++)
                    {
                        var c = conns[ci];
                        // Shows the placeholders top? and bot? when a parameter name was not
                        // found.
                        var labelText = $"C{ci}\n{top.ParameterName ?? "top?"} / {bot.ParameterName ?? "bot?"}";
                        var cpos = ResolveConnectorLabelPosition(c, z);
                        if (TryCreateTextNote(doc, view, cpos, labelText, noteTypeId)) noteCount++;
                    }
                }
            }

            // Commits even if some TextNote.Create calls failed, since those failures are
            // swallowed and only counted.
            tx.Commit();
            var full = sb.ToString();
            Logger.Info("ElbowExtensionProbe:\n" + full);
            // The dialog shows at most 800 characters of the combined report; the full text goes
            // only to the log.
            TaskDialog.Show("Elbow Extension Probe", $"Created {noteCount} note(s).\n\n{Truncate(full, 800)}");
            return Result.Succeeded;
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
        catch (Exception ex)
        {
            // Any other failure is logged, copied into the out message Revit displays, and shown
            // to the user.
            Logger.Error("ElbowExtensionProbe: " + ex.Message);
            message = ex.Message;
            TaskDialog.Show("Galvoto", message);
            return Result.Failed;
        }
    }

    /// <summary>
    /// Gathers the same probe data as BuildFabNote, plus the family/type name, element group, bend
    /// angle and a third radius name. Connectors come from the instance's mechanical fitting model;
    /// an instance without one yields an empty connector list.
    /// </summary>
    private static string BuildFamilyNote(Document doc, DbFamilyInstance fi, out List<ProbeConnector> connectors,
        out ParameterProbeResult top, out ParameterProbeResult bottom, out double? radius)
    {
        var fitting = fi.MEPModel as DbMechanicalFitting;
        var group = ResolveGroup(fi);
        var (fam, typeName) = GetFamilyAndTypeName(fi, doc);

        top = TryReadExtensionParameter(fi, "top");
        bottom = TryReadExtensionParameter(fi, "bottom");
        // Names are tried in order and the first positive value wins, converted to millimetres.
        radius = ReadLengthByNames(fi, ["Centerline Radius", "Radius", "Bend Radius"]);
        double? angleDeg = ReadAngle(fi);
        connectors = CollectConnectors(fitting?.ConnectorManager, fi);

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"fit {fi.Id.GetIdValue()}  {fam} / {typeName}  group={group}");
        sb.AppendLine($"top={FormatProbe(top)}  bottom={FormatProbe(bottom)}  radius={FmtMm(radius)}  angle={FmtDeg(angleDeg)}");
        AppendConnectorDetails(sb, connectors, fi, radius, top, bottom);
        return sb.ToString();
    }

    /// <summary>
    /// Fabrication parts are read through their own ConnectorManager; only two radius names are
    /// tried and no angle is read.
    /// </summary>
    private static string BuildFabNote(DbFabricationPart fp, out List<ProbeConnector> connectors,
        out ParameterProbeResult top, out ParameterProbeResult bottom, out double? radius)
    {
        top = TryReadExtensionParameter(fp, "top");
        bottom = TryReadExtensionParameter(fp, "bottom");
        radius = ReadLengthByNames(fp, ["Centerline Radius", "Radius"]);
        connectors = CollectConnectors(fp.ConnectorManager, fp);

        var sb = new System.Text.StringBuilder();
        // ItemCustomId is read through Safe, so a throwing property prints an empty value instead
        // of aborting the note.
        sb.AppendLine($"fab {fp.Id.GetIdValue()}  cid={Safe(() => fp.ItemCustomId.ToString())}  service={fp.ServiceName}");
        sb.AppendLine($"top={FormatProbe(top)}  bottom={FormatProbe(bottom)}  radius={FmtMm(radius)}");
        AppendConnectorDetails(sb, connectors, fp, radius, top, bottom);
        return sb.ToString();
    }

    /// <summary>
    /// TopIdx and BottomIdx are connector indices 0 or 1, or -1 when there is no guess. LegsMm
    /// holds signed leg lengths in mm. HasValue false means no assignment was made.
    /// </summary>
    private sealed record GuessResult(int TopIdx, int BottomIdx, double[] LegsMm, bool Confident, bool HasValue);

    /// <summary>
    /// Works only in plan. Each connector's origin and BasisZ are flattened to Z = 0 and the two
    /// flow lines are intersected. Each leg is the signed distance from that intersection to the
    /// connector, measured along its own direction. Example: top 150 mm, bottom 50 mm and legs of
    /// 300 and 200 mm give TopIdx 0 and BottomIdx 1, and the result is confident.
    /// </summary>
    private static GuessResult ComputeGuess(List<ProbeConnector> connectors, double topMm, double botMm, double? radiusMm)
    {
        if (connectors.Count != 2)
            return new GuessResult(-1, -1, [0, 0], false, false);
        // Equal extensions give no way to tell top from bottom, so no assignment is produced.
        if (Math.Abs(topMm - botMm) < 0.5)
            return new GuessResult(-1, -1, [0, 0], false, false);

        var p0 = new XYZ(connectors[0].Origin.X, connectors[0].Origin.Y, 0);
        var p1 = new XYZ(connectors[1].Origin.X, connectors[1].Origin.Y, 0);

        var basisZ0 = new XYZ(connectors[0].BasisZ.X, connectors[0].BasisZ.Y, 0);
        var basisZ1 = new XYZ(connectors[1].BasisZ.X, connectors[1].BasisZ.Y, 0);

        double d0Len = Math.Sqrt(basisZ0.X * basisZ0.X + basisZ0.Y * basisZ0.Y);
        double d1Len = Math.Sqrt(basisZ1.X * basisZ1.X + basisZ1.Y * basisZ1.Y);
        // A vertical connector has no plan direction; it becomes a zero vector, which makes the
        // cross product zero so the intersection below fails.
        var d0 = d0Len > 1e-9 ? basisZ0 / d0Len : XYZ.Zero;
        var d1 = d1Len > 1e-9 ? basisZ1 / d1Len : XYZ.Zero;

        if (!TryIntersect2D(p0, d0, p1, d1, out var inter))
            return new GuessResult(-1, -1, [0, 0], false, false);

        var legs = new double[2];
        for (int i = 0; i < 2; i++)
        {
            var dir = i == 0 ? d0 : d1;
            var c = connectors[i];
            var toInter = new XYZ(c.Origin.X - inter.X, c.Origin.Y - inter.Y, 0);
            // Positive when the connector lies ahead of the intersection along its BasisZ,
            // negative when it lies behind.
            legs[i] = toInter.DotProduct(dir) * MmPerFoot;
        }

        bool hypTop = topMm > botMm;
        bool legsConsistent = legs[0] > legs[1];
        // C0 takes the top index when both flags agree, so the larger extension value always goes
        // to the connector with the longer leg; equal legs count as C1 being longer.
        int topIdx = hypTop == legsConsistent ? 0 : 1;
        int botIdx = 1 - topIdx;

        double topDiff = Math.Abs(topMm - botMm);
        double legDiff = Math.Abs(legs[0] - legs[1]);
        // Both differences must exceed 5 mm; otherwise the assignment is still returned but
        // flagged as not confident.
        bool confident = legDiff > 5.0 && topDiff > 5.0;

        return new GuessResult(topIdx, botIdx, legs, confident, true);
    }

    /// <summary>
    /// Labels offset from connector exterior side (world XY): half-width rotation of BasisZ +
    /// small stub along flow — reduces endpoint overlap with elbow mass.
    /// </summary>
    private static XYZ ResolveConnectorLabelPosition(ProbeConnector c, double zFt)
    {
        // A connector with no plan direction falls back to the X axis. Example: origin (10, 5)
        // then gives dir (1, 0), perp (0, 1) and label point (10.35, 5.7).
        var basisZ = new XYZ(c.BasisZ.X, c.BasisZ.Y, 0);
        double blen = Math.Sqrt(basisZ.X * basisZ.X + basisZ.Y * basisZ.Y);
        var dir = blen > 1e-9 ? basisZ / blen : XYZ.BasisX;
        var perp = new XYZ(-dir.Y, dir.X, 0);

        const double lateralFt = 0.7;
        const double stubFt = 0.35;

        var p = new XYZ(c.Origin.X, c.Origin.Y, 0) + perp * lateralFt + dir * stubFt;

        // Preserve connector Z from origin when it is above zero; otherwise use the view level.
        return new XYZ(p.X, p.Y, c.Origin.Z > 1e-6 ? c.Origin.Z : zFt);
    }

    /// <summary>
    /// Keeps only End, Curve and Physical connectors; if reading the type throws, the connector is
    /// kept anyway. Connectors whose Origin cannot be read are dropped. Missing bases default to
    /// the world axes, and an unreadable connection state counts as not connected.
    /// </summary>
    private static List<ProbeConnector> CollectConnectors(ConnectorManager? mgr, Element owner)
    {
        var list = new List<ProbeConnector>();
        if (mgr?.Connectors == null) return list;
        foreach (Connector c in mgr.Connectors)
        {
            // Kept as text for the report; '?' when the type cannot be read.
            var type = Safe(() => c.ConnectorType.ToString()) ?? "?";
            bool isPhysical;
            try
            {
                isPhysical = c.ConnectorType is ConnectorType.End
                    or ConnectorType.Curve or ConnectorType.Physical;
            }
            catch { isPhysical = true; }
            if (!isPhysical) continue;

            XYZ origin, basisZ, basisX, basisY;
            try { origin = c.Origin; } catch { continue; }
            try { basisZ = c.CoordinateSystem?.BasisZ ?? XYZ.BasisZ; } catch { basisZ = XYZ.BasisZ; }
            basisX = SafeXyz(() => c.CoordinateSystem?.BasisX) ?? XYZ.BasisX;
            basisY = SafeXyz(() => c.CoordinateSystem?.BasisY) ?? XYZ.BasisY;
            bool connected = SafeBool(() => c.IsConnected);

            list.Add(new ProbeConnector(origin, basisZ, basisX, basisY, connected, type));
        }
        return list;
    }

    /// <summary>
    /// Writes the insertion point and then, for each connector, its origin, plan direction and
    /// offset from the insertion. For two connectors it adds the plan intersection, the legs, an
    /// arc-centre estimate and a top/bottom guess, and it ends with the raw X/Y bases. The guess
    /// repeats ComputeGuess's rule as text, so the note agrees with the connector labels.
    /// </summary>
    private static void AppendConnectorDetails(System.Text.StringBuilder sb, List<ProbeConnector> connectors,
        Element owner, double? radiusMm, ParameterProbeResult top, ParameterProbeResult bottom)
    {
        XYZ insertion = XYZ.Zero;
        bool hasLoc = false;
        if (owner.Location is LocationPoint lp)
        {
            insertion = lp.Point;
            hasLoc = true;
        }
        else if (owner.Location is LocationCurve lc)
        {
            // Curve-based owners use the curve midpoint (normalized parameter 0.5) as the
            // insertion point.
            insertion = lc.Curve.Evaluate(0.5, true);
            hasLoc = true;
        }
        sb.AppendLine($"insertion {(hasLoc ? FormatXyz(insertion) : "<none>")}  connectors={connectors.Count}");

        for (int i = 0; i < connectors.Count; i++)
        {
            var c = connectors[i];
            var bz = new XYZ(c.BasisZ.X, c.BasisZ.Y, 0);
            double bzLen = Math.Sqrt(bz.X * bz.X + bz.Y * bz.Y);
            // BasisZ for a typed connector is the insertion/flow axis — normalize for leg math.
            var dirPlan = bzLen > 1e-9 ? bz / bzLen : XYZ.Zero;

            sb.AppendLine($"  C{i}: origin={FormatXyz(c.Origin)} mm=({c.Origin.X * MmPerFoot:F1},{c.Origin.Y * MmPerFoot:F1})");
            sb.AppendLine($"      BasisZ={FormatXyz(c.BasisZ)} planarDir=({dirPlan.X:F3},{dirPlan.Y:F3}) len2d={bzLen:F3} type={c.ConnectorType} conn={c.IsConnected}");
            if (hasLoc)
            {
                var relOrigin = c.Origin - insertion;
                var relXY = new XYZ(relOrigin.X, relOrigin.Y, 0);
                // dotPlanDir is the component of the insertion-to-connector vector along the
                // connector's plan flow direction, in mm.
                sb.AppendLine($"      vecFromInsertion={FormatXyz(relOrigin)} planarLen={Math.Sqrt(relXY.X * relXY.X + relXY.Y * relXY.Y) * MmPerFoot:F1}mm dotPlanDir={((relXY).DotProduct(dirPlan)) * MmPerFoot:F1}mm");
            }
        }

        if (connectors.Count == 2)
        {
            var org0 = connectors[0];
            var org1 = connectors[1];
            var p0 = new XYZ(org0.Origin.X, org0.Origin.Y, 0);
            var p1 = new XYZ(org1.Origin.X, org1.Origin.Y, 0);

            var basisZ0 = new XYZ(org0.BasisZ.X, org0.BasisZ.Y, 0);
            var basisZ1 = new XYZ(org1.BasisZ.X, org1.BasisZ.Y, 0);

            double bz0Len = Math.Sqrt(basisZ0.X * basisZ0.X + basisZ0.Y * basisZ0.Y);
            double bz1Len = Math.Sqrt(basisZ1.X * basisZ1.X + basisZ1.Y * basisZ1.Y);
            var d0 = bz0Len > 1e-9 ? basisZ0 / bz0Len : XYZ.Zero;
            var d1 = bz1Len > 1e-9 ? basisZ1 / bz1Len : XYZ.Zero;

            bool hasIntersect = TryIntersect2D(p0, d0, p1, d1, out var inter);
            if (hasIntersect)
            {
                sb.AppendLine($"  intersection plan {FormatXyz(inter)} world ft");

                for (int i = 0; i < 2; i++)
                {
                    var c = connectors[i];
                    var d = i == 0 ? d0 : d1;
                    var toInter = new XYZ(c.Origin.X - inter.X, c.Origin.Y - inter.Y, 0);
                    double legMm = toInter.DotProduct(d) * MmPerFoot;
                    sb.AppendLine($"    leg{i} projToIntersection={legMm:F1}mm (rawDist={toInter.GetLength() * MmPerFoot:F1}mm)");
                }

                if (radiusMm.HasValue && radiusMm.Value > 1.0)
                {
                    double r = radiusMm.Value / MmPerFoot;

                    // A bend of radius r has its arc centre r away from each connector along that
                    // connector's plan normal. All four sign combinations are tried and the offset
                    // lines intersected. The candidate nearest the insertion point, or the world
                    // origin when there is none, is kept.
                    var n0 = new XYZ(-d0.Y, d0.X, 0);
                    var n1 = new XYZ(-d1.Y, d1.X, 0);
                    XYZ bestCenter = XYZ.Zero;
                    double bestDist = double.MaxValue;

                    foreach (int s0 in new[] { 1, -1 })
                    {
                        foreach (int s1 in new[] { 1, -1 })
                        {
                            var arc1 = p0 + n0 * (s0 * r);
                            var arc2 = p1 + n1 * (s1 * r);

                            if (TryIntersect2D(arc1, d0, arc2, d1, out var interCenter))
                            {
                                double dist = hasLoc
                                    ? (interCenter - new XYZ(insertion.X, insertion.Y, 0)).GetLength()
                                    : interCenter.GetLength();
                                if (dist < bestDist)
                                {
                                    bestDist = dist;
                                    bestCenter = interCenter;
                                }
                            }
                        }
                    }

                    // bestDist stays at MaxValue only when every offset pair was parallel; then no
                    // sweep lines are written.
                    if (bestDist < double.MaxValue)
                    {
                        sb.AppendLine($"  sweepCenter guess {FormatXyz(bestCenter)} r={radiusMm.Value:F1}mm");

                        for (int i = 0; i < 2; i++)
                        {
                            var cPlan = i == 0 ? p0 : p1;
                            var d = i == 0 ? d0 : d1;

                            // tangentInArc is the point on the radius-r circle toward the
                            // connector, and distToTangent is how far the connector lies past it
                            // along its flow direction. If the connector coincides with the
                            // centre, the flow direction is used instead.
                            var toCenter = cPlan - bestCenter;
                            double toCenterLen = toCenter.GetLength();
                            var dirToCenter = toCenterLen > 1e-9 ? toCenter / toCenterLen : d;
                            var tangentInArc = bestCenter + dirToCenter * r;
                            double distToTangent = (cPlan - tangentInArc).DotProduct(d) * MmPerFoot;

                            sb.AppendLine($"    sweepLeg{i} toTangent={distToTangent:F1}mm vecLen={toCenterLen * MmPerFoot:F1}mm");
                        }
                    }
                }

                double? tv = top.ValueMm, bv = bottom.ValueMm;
                // Uses the same 0.5 mm and 5 mm thresholds as ComputeGuess, so the text report and
                // the connector labels agree.
                if (tv.HasValue && bv.HasValue && Math.Abs(tv.Value - bv.Value) > 0.5)
                {
                    var legs = new double[2];
                    for (int i = 0; i < 2; i++)
                    {
                        var c = connectors[i];
                        var d = i == 0 ? d0 : d1;
                        var toInter = new XYZ(c.Origin.X - inter.X, c.Origin.Y - inter.Y, 0);
                        legs[i] = toInter.DotProduct(d) * MmPerFoot;
                    }

                    bool hypTopIsC0 = tv.Value > bv.Value;
                    bool intersectIsC0 = legs[0] > legs[1];
                    string guess;
                    if (hypTopIsC0 == intersectIsC0)
                        guess = $"Top→C0 ({legs[0]:F0}mm) Bottom→C1 ({legs[1]:F0}mm)";
                    else
                        guess = $"Top→C1 ({legs[1]:F0}mm) Bottom→C0 ({legs[0]:F0}mm)";
                    double topDiff = Math.Abs(tv.Value - bv.Value);
                    double legDiff = Math.Abs(legs[0] - legs[1]);
                    string confidence = legDiff > 5.0 && topDiff > 5.0 ? "confident" : "weak (values close)";
                    sb.AppendLine($"  GUESS (intersection legs): {guess}  [{confidence}]  diffLeg={legDiff:F1}mm diffExt={topDiff:F1}mm");
                }
                else if (tv.HasValue || bv.HasValue)
                {
                    sb.AppendLine($"  GUESS: ambiguous — extensions equal/missing top={FmtMm(tv)} bottom={FmtMm(bv)}");
                }
            }
            else
            {
                // Parallel or vertical connector directions give no plan intersection, so no legs
                // or guess are written.
                sb.AppendLine($"  intersection: parallel (no intersect) — directions {FormatXyz(d0)}/{FormatXyz(d1)}");
            }
        }
        else if (connectors.Count != 2)
        {
            sb.AppendLine($"  skip leg guess: need exactly 2 connectors, have {connectors.Count}");
        }

        sb.AppendLine("  raw BasisX/BasisY check:");
        for (int i = 0; i < connectors.Count; i++)
        {
            var c = connectors[i];
            sb.AppendLine($"    C{i} BasisX={FormatXyz(c.BasisX)} BasisY={FormatXyz(c.BasisY)}");
        }
    }

    /// <summary>
    /// Intersects the plan lines p0 + t·d0 and p1 + s·d1 through 2D cross products; a near-zero
    /// cross means parallel or zero directions. Example: p0 (0,0), d0 (1,0), p1 (3,2), d1 (0,-1)
    /// give cross -1 and numerator -3. So t = 3 and the intersection is (3, 0). The result's Z is
    /// always 0.
    /// </summary>
    private static bool TryIntersect2D(XYZ p0, XYZ d0, XYZ p1, XYZ d1, out XYZ intersection)
    {
        double cross = d0.X * d1.Y - d0.Y * d1.X;

        if (Math.Abs(cross) < 1e-9)
        {
            intersection = XYZ.Zero;
            return false;
        }

        var diff = p1 - p0;
        double t = (diff.X * d1.Y - diff.Y * d1.X) / cross;
        intersection = new XYZ(p0.X + t * d0.X, p0.Y + t * d0.Y, 0);
        return true;
    }

    /// <summary>
    /// Tries five exact spellings first; for 'top' these are 'Top Extension', 'Top extension',
    /// 'TopExtension', 'top extension' and 'topExtension'. It then scans all parameters for a
    /// trimmed, lower-cased name containing both the word and 'extension'. The first match is
    /// returned under its actual name. No match leaves both fields null.
    /// </summary>
    private static ParameterProbeResult TryReadExtensionParameter(Element el, string word)
    {
        var names = new[]
        {
            Cap(word) + " Extension",
            Cap(word) + " extension",
            Cap(word) + "Extension",
            word + " extension",
            word + "Extension",
        };

        foreach (var name in names)
        {
            var p = el.LookupParameter(name);
            if (p != null)
                return new ParameterProbeResult(p.Definition?.Name ?? name, ReadLen(p));
        }

        foreach (Parameter p in el.Parameters)
        {
            var dn = p.Definition?.Name;
            if (string.IsNullOrWhiteSpace(dn)) continue;
            var lower = dn!.Trim().ToLowerInvariant();
            if (lower.Contains(word) && lower.Contains("extension"))
                return new ParameterProbeResult(dn, ReadLen(p));
        }

        return new ParameterProbeResult(null, null);
    }

    /// <summary>
    /// Unlike ReadLen, AsDouble is not guarded here; a name whose value is zero or negative is
    /// passed over for the next name.
    /// </summary>
    private static double? ReadLengthByNames(Element el, IReadOnlyList<string> names)
    {
        foreach (var name in names)
        {
            var p = el.LookupParameter(name);
            if (p == null) continue;
            double v = p.AsDouble();
            if (v > 0) return v * MmPerFoot;
        }
        return null;
    }

    /// <summary>
    /// Converts the value from radians to degrees, so π/2 gives 90; zero or negative yields null.
    /// </summary>
    private static double? ReadAngle(Element el)
    {
        var p = el.LookupParameter("Angle");
        if (p == null) return null;
        double v = p.AsDouble();
        return v > 0 ? v * 180.0 / Math.PI : null;
    }

    /// <summary>
    /// Non-positive values count as absent, and a parameter that cannot be read as a double yields
    /// null instead of throwing.
    /// </summary>
    private static double? ReadLen(Parameter p)
    {
        try
        {
            double v = p.AsDouble();
            return v > 0 ? v * MmPerFoot : null;
        }
        catch { return null; }
    }

    private static string FormatProbe(ParameterProbeResult r) =>
        r.ParameterName != null ? $"{r.ParameterName}={FmtMm(r.ValueMm)}" : "<not found>";

    private static string FmtMm(double? v) => v.HasValue ? $"{v.Value:F1}mm" : "<null>";
    private static string FmtDeg(double? v) => v.HasValue ? $"{v.Value:F1}deg" : "<null>";

    /// <summary>
    /// Holds the connector data read in CollectConnectors; the report, guess and label code work
    /// only from these records.
    /// </summary>
    private sealed record ProbeConnector(XYZ Origin, XYZ BasisZ, XYZ BasisX, XYZ BasisY, bool IsConnected, string ConnectorType);

    /// <summary>
    /// AllowReference returning false limits picking to whole elements.
    /// </summary>
    private sealed class DuctFittingSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element el)
        {
            var catId = el.Category?.Id?.GetIdValue();
            return catId == (long)BuiltInCategory.OST_DuctFitting
                || catId == (long)BuiltInCategory.OST_FabricationDuctwork;
        }

        public bool AllowReference(Reference r, XYZ p) => false;
    }

    private sealed record ParameterProbeResult(string? ParameterName, double? ValueMm);

    /// <summary>
    /// Upper-cases only the first character, so 'top' becomes 'Top'.
    /// </summary>
    private static string Cap(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s[1..];

    private static string FormatXyz(XYZ p) => $"({p.X:F4},{p.Y:F4},{p.Z:F4})ft";

    /// <summary>
    /// Cuts to n characters and appends '...', so the result can be n + 3 characters long.
    /// </summary>
    private static string Truncate(string s, int n) => s.Length <= n ? s : s[..n] + "...";

    /// <summary>
    /// These wrappers turn any exception from a Revit read into null or false, so one bad property
    /// does not stop the report.
    /// </summary>
    private static string? Safe(Func<string?> f) { try { return f(); } catch { return null; } }
    private static XYZ? SafeXyz(Func<XYZ?> f) { try { return f(); } catch { return null; } }
    private static bool SafeBool(Func<bool> f) { try { return f(); } catch { return false; } }

    /// <summary>
    /// Compares the category id with a fixed numeric id; only that id maps to
    /// FabricationDuctFitting, and every other category, including none, maps to DuctFitting.
    /// </summary>
    private static ElementGroup ResolveGroup(Element e) =>
        e.Category?.Id?.GetIdValue() == -2008193L
            ? ElementGroup.FabricationDuctFitting
            : ElementGroup.DuctFitting;

    /// <summary>
    /// Falls back to the category name, then 'Unknown', when the type is missing or has no family
    /// name; the type name then stays empty.
    /// </summary>
    private static (string family, string typeName) GetFamilyAndTypeName(Element el, Document doc)
    {
        string fam = "";
        string typeName = "";
        var typeId = el.GetTypeId();
        if (typeId != null && typeId.GetIdValue() != -1L)
        {
            if (doc.GetElement(typeId) is ElementType type)
            {
                fam = type.FamilyName ?? "";
                typeName = type.Name ?? "";
            }
        }
        if (string.IsNullOrEmpty(fam)) fam = el.Category?.Name ?? "Unknown";
        return (fam, typeName);
    }

    /// <summary>World offset from fitting AABB so the note sits beside geometry (not on exact origin).</summary>
    private static XYZ ResolveNotePosition(Element el, View view, double zFt, int idx)
    {
        // The view-specific box is tried before the model box; with neither, notes are spread
        // along X by index. Otherwise X shifts 1 ft and Y cycles through offsets of 1 to 4 ft by
        // idx % 4. For example, idx 5 gives a Y offset of 2 ft.
        var bb = el.get_BoundingBox(view) ?? el.get_BoundingBox(null);
        if (bb == null) return new XYZ(LabelOffsetFeet * (idx + 1), LabelOffsetFeet, zFt);

        var c = (bb.Min + bb.Max) * 0.5;
        return new XYZ(c.X + LabelOffsetFeet, c.Y + LabelOffsetFeet * ((idx % 4) + 1), zFt);
    }

    /// <summary>
    /// Any exception from TextNote.Create is swallowed and reported as false, so one failed note
    /// does not abort the transaction.
    /// </summary>
    private static bool TryCreateTextNote(Document doc, View view, XYZ pos, string text, ElementId typeId)
    {
        try
        {
            TextNote.Create(doc, view.Id, pos, text, typeId);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Types without a TEXT_SIZE parameter sort last. With no types at all, FirstOrDefault yields
    /// null and InvalidElementId is returned.
    /// </summary>
    private static ElementId GetSmallestTextNoteTypeId(Document doc) =>
        new FilteredElementCollector(doc)
            .OfClass(typeof(TextNoteType)).Cast<TextNoteType>()
            .OrderBy(t => t.get_Parameter(BuiltInParameter.TEXT_SIZE)?.AsDouble() ?? double.MaxValue)
            .Select(t => t.Id)
            .FirstOrDefault() ?? ElementId.InvalidElementId;
}
