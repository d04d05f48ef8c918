/*
 * Measures which kinds of references Revit accepts when dimensioning between host elements and
 * elements in linked models. Execute runs Probe on the active view, writes the returned report as
 * indented JSON to a fixed file in the application data directory, and shows one status line per
 * attempt. Probe turns host and linked elements into Candidate records, each holding a point, a
 * plan direction and a reference already wrapped for its link. For each entry in Cases it picks
 * the nearest parallel member/target pair and tries every combination of reference strategies,
 * each in its own transaction. All attempts run inside one transaction group, which is rolled back
 * unless keepForReopen is set.
 */
using System.Text;
using System.Text.Json;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Galvoto.Revit.Adapters.Families;

namespace Galvoto.Revit.Commands;

/// <summary>Debug-only probe of dimension references to linked elements.</summary>
[Transaction(TransactionMode.Manual)]
public sealed class DebugLinkDimensionProbeCommand : IExternalCommand
{
    /// <summary>
    /// The name is fixed, so each run overwrites the previous report.
    /// </summary>
    private const string ReportFileName = "link-dimension-probe-latest.json";
    /// <summary>
    /// Revit stores lengths in feet; reported distances are multiplied by this to give millimetres.
    /// </summary>
    private const double MmPerFoot = 304.8;

    /// <summary>
    /// One dimensionable item in host coordinates. Point and Along are already moved out of the
    /// link, Along is a unit plan vector from Unit, and Reference is already a link reference when
    /// Link is set. HalfWidthFt is non-zero only for ducts that report a width.
    /// </summary>
    private sealed record Candidate(
        string Kind,
        string Owner,
        Element Element,
        RevitLinkInstance? Link,
        Reference Reference,
        XYZ Point,
        XYZ Along,
        double HalfWidthFt = 0)
    {
        /// <summary>
        /// Identity for host elements, so callers can transform points without checking for a link.
        /// </summary>
        public Transform ToHost => Link?.GetTotalTransform() ?? Transform.Identity;
        public bool IsLinked => Link is not null;
    }

    /// <summary>
    /// Filter for one experiment: members and targets are matched on Kind and linked flag. Face
    /// asks to dimension from the member's side face rather than its own reference, which needs a
    /// member with a half width.
    /// </summary>
    private sealed record Case(
        string Name,
        string MemberKind,
        bool MemberLinked,
        bool Face,
        string TargetKind,
        bool TargetLinked);

    /// <summary>
    /// The order here is the order of attempts in the report and dialog. A case yields one attempt
    /// per strategy combination, or a single no-candidate or no-face entry.
    /// </summary>
    private static readonly Case[] Cases =
    [
        new("host duct -> linked grid", "Duct", false, false, "Grid", true),
        new("linked duct -> host grid", "Duct", true, false, "Grid", false),
        new("linked duct -> linked grid", "Duct", true, false, "Grid", true),
        new("linked duct face -> linked grid", "Duct", true, true, "Grid", true),
        new("linked pipe -> linked grid", "Pipe", true, false, "Grid", true),
        new("host duct -> host grid", "Duct", false, false, "Grid", false),
        new("host duct -> host wall face", "Duct", false, false, "Wall", false),
        new("host duct -> linked wall face", "Duct", false, false, "Wall", true),
        new("host duct -> host column centre", "Duct", false, false, "Column", false),
        new("host duct -> linked column centre", "Duct", false, false, "Column", true),
        new("linked duct -> linked wall face", "Duct", true, false, "Wall", true),
        new("linked duct -> linked column centre", "Duct", true, false, "Column", true),
        new("host duct -> linked wall center", "Duct", false, false, "WallCenter", true),
        new("linked duct -> linked wall center", "Duct", true, false, "WallCenter", true),
        new("host duct -> linked column face", "Duct", false, false, "ColumnFace", true),
        new("linked duct -> linked column face", "Duct", true, false, "ColumnFace", true),
        new("host pipe -> linked wall face", "Pipe", false, false, "Wall", true),
    ];

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uiDoc = commandData.Application.ActiveUIDocument;
        var document = uiDoc.Document;
        var view = uiDoc.ActiveView;
        try
        {
            // With keepForReopen false, every dimension the probe creates is rolled back with the
            // group, and only the report file remains.
            var report = Probe(document, view, keepForReopen: false);
            var path = Path.Combine(Galvoto.Compute.Logging.TrailPaths.AppDataDirectory, ReportFileName);
            Directory.CreateDirectory(Galvoto.Compute.Logging.TrailPaths.AppDataDirectory);
            File.WriteAllText(path, JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
            var summary = new StringBuilder();
            foreach (var attempt in report.Attempts)
                summary.AppendLine($"{attempt.Case}: {attempt.Status}");
            // The report path is appended after the status lines.
            TaskDialog.Show("Galvoto Link Dimension Probe", summary.Append(path).ToString());
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // The full exception text, not just its message, goes into both the returned message
            // and the dialog.
            message = $"Link dimension probe failed: {ex}";
            TaskDialog.Show("Galvoto Link Dimension Probe", message);
            return Result.Failed;
        }
    }

    internal static ProbeReport Probe(Document document, View view, bool keepForReopen)
    {
        var candidates = new List<Candidate>();
        // Host candidates come only from elements in the active view, because the collector is
        // scoped to view.Id.
        var hostElements = new FilteredElementCollector(document, view.Id).WhereElementIsNotElementType().ToElements();
        candidates.AddRange(hostElements.SelectMany(element => Read(element, null)));
        var linkReports = new List<LinkReport>();
        foreach (var link in new FilteredElementCollector(document).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
        {
            // A link that cannot be read for this view is still listed, marked unsupported with
            // empty counts, and contributes no candidates.
            if (!LinkedDuctPlan.TryRead(link, view, out var plan))
            {
                linkReports.Add(new LinkReport(link.Name, false, null, []));
                continue;
            }
            var candidateList = plan.Collect().WhereElementIsNotElementType().ToElements()
                .SelectMany(element => Read(element, link)).ToList();
            candidates.AddRange(candidateList);
            linkReports.Add(new LinkReport(link.Name, true, plan.VisibilityType.ToString(), Counts(candidateList)));
        }

        var attempts = new List<AttemptReport>();
        // Each attempt commits its own transaction inside this group. Dimensions from earlier
        // attempts therefore stay in the document until the group is rolled back or assimilated.
        using var group = new TransactionGroup(document, "Galvoto link dimension probe");
        group.Start();
        // ToList makes the lazy Attempt enumerator run while the group is still open.
        foreach (var probeCase in Cases) attempts.AddRange(Attempt(document, view, probeCase, candidates).ToList());
        if (keepForReopen)
            group.Assimilate();
        else
            group.RollBack();
        return new ProbeReport(
            document.Title,
            view.Name,
            view.ViewType.ToString(),
            Counts(candidates.Where(c => !c.IsLinked).ToList()),
            linkReports,
            attempts);
    }

    private static Dictionary<string, int> Counts(IReadOnlyList<Candidate> candidates) =>
        candidates.GroupBy(c => c.Kind).ToDictionary(g => g.Key, g => g.Count());

    /// <summary>
    /// Turns one element into zero or more candidates. Elements that match no branch, and grids,
    /// ducts, pipes or walls whose curve is not a line, yield nothing. Each branch reads its point
    /// and direction in the element's own document and maps them to host coordinates with the link
    /// transform.
    /// </summary>
    private static IEnumerable<Candidate> Read(Element element, RevitLinkInstance? link)
    {
        var toHost = link?.GetTotalTransform() ?? Transform.Identity;
        var owner = link is null ? "host" : $"link {link.Id.GetIdValue()}";
        // The first end point is enough here, because Distance only needs some point on the grid
        // line.
        if (element is Grid grid && grid.Curve is Line gridLine)
            yield return new Candidate("Grid", owner, grid, link, Ref(new Reference(grid), link),
                toHost.OfPoint(gridLine.GetEndPoint(0)), Unit(toHost.OfVector(gridLine.Direction)));
        else if (element is Autodesk.Revit.DB.Mechanical.Duct duct && element.Location is LocationCurve ductCurve && ductCurve.Curve is Line ductLine)
        {
            // A missing width parameter leaves HalfWidthFt at 0, which keeps this duct out of face
            // cases.
            var width = duct.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM)?.AsDouble() ?? 0;
            // Evaluate(0.5, true) takes the normalized midpoint of the duct line.
            yield return new Candidate("Duct", owner, duct, link, Ref(new Reference(duct), link),
                toHost.OfPoint(ductLine.Evaluate(0.5, true)), Unit(toHost.OfVector(ductLine.Direction)), width / 2);
        }
        else if (element is Autodesk.Revit.DB.Plumbing.Pipe pipe && element.Location is LocationCurve pipeCurve && pipeCurve.Curve is Line pipeLine)
        {
            var line = pipeLine;
            yield return new Candidate("Pipe", owner, pipe, link, Ref(new Reference(pipe), link),
                toHost.OfPoint(line.Evaluate(0.5, true)), Unit(toHost.OfVector(line.Direction)));
        }
        else if (element is Wall wall && element.Location is LocationCurve wc && wc.Curve is Line wallLine)
        {
            // Remembers the last vertical face found for each layer, so a centre candidate can be
            // built from the two sides.
            var sideFaces = new Dictionary<ShellLayerType, PlanarFace>();
            foreach (var layer in new[] { ShellLayerType.Exterior, ShellLayerType.Interior })
            {
                IList<Reference> sides;
                try { sides = HostObjectUtils.GetSideFaces(wall, layer); }
                catch (Autodesk.Revit.Exceptions.ApplicationException) { continue; }
                foreach (var sr in sides)
                {
                    if (wall.GetGeometryObjectFromReference(sr) is not PlanarFace face) continue;
                    // Only faces with a horizontal normal qualify for the centre, but every side
                    // face is still yielded below.
                    if (Math.Abs(face.FaceNormal.Z) < 1e-6) sideFaces[layer] = face;
                    var normal = toHost.OfVector(face.FaceNormal);
                    // Crossing Z with the plan normal gives a direction that runs along the wall
                    // face.
                    yield return new Candidate("Wall", owner, wall, link, Ref(sr, link),
                        toHost.OfPoint(face.Origin), Unit(XYZ.BasisZ.CrossProduct(normal)));
                }
            }
            // The centre is built only when both layers gave a vertical face and the two normals
            // are opposite, with a dot product below -0.99999.
            if (sideFaces.Count == 2 && sideFaces[ShellLayerType.Exterior].FaceNormal.DotProduct(sideFaces[ShellLayerType.Interior].FaceNormal) < -0.99999)
            {
                var ext = sideFaces[ShellLayerType.Exterior];
                var inner = sideFaces[ShellLayerType.Interior];
                // This is the midpoint of the two face origins, in the wall's own document before
                // the host transform is applied.
                var center = (ext.Origin + inner.Origin) / 2;
                yield return new Candidate("WallCenter", owner, wall, link, Ref(new Reference(wall), link),
                    toHost.OfPoint(center), Unit(XYZ.BasisZ.CrossProduct(toHost.OfVector(ext.FaceNormal))));
            }
        }
        else if (element is FamilyInstance column && column.Category is { } category
                 && new[] { -2001330L, -2000100L }.Contains(category.Id.GetIdValue())
                 && element.Location is LocationPoint centre)
        {
            // ComputeReferences makes the faces carry references that a dimension can use.
            if (element.get_Geometry(new Options { ComputeReferences = true }) is { } geometry)
                foreach (var (face, transform) in ColumnFaces(geometry, toHost))
                {
                    yield return new Candidate("ColumnFace", owner, column, link, Ref(face.Reference, link),
                        transform.OfPoint(face.Origin),
                        Unit(XYZ.BasisZ.CrossProduct(transform.OfVector(face.FaceNormal))));
                }
            var host = toHost.OfPoint(centre.Point);
            // Each centre reference type is paired with a direction. A type with no references is
            // skipped, so a column yields zero to two Column candidates that share its location
            // point.
            foreach (var (type, direction) in new[]
                     {
                         (FamilyInstanceReferenceType.CenterLeftRight, column.FacingOrientation),
                         (FamilyInstanceReferenceType.CenterFrontBack, column.HandOrientation),
                     })
            {
                if (column.GetReferences(type).FirstOrDefault() is not { } canon) continue;
                yield return new Candidate("Column", owner, column, link, Ref(canon, link), host, Unit(toHost.OfVector(direction)));
            }
        }
    }

    /// <summary>
    /// Walks the geometry tree recursively, composing each instance transform with the incoming
    /// one. It yields planar solid faces that have a reference and whose transformed normal is
    /// horizontal, each with the transform that maps it to host coordinates.
    /// </summary>
    private static IEnumerable<(PlanarFace Face, Transform Transform)> ColumnFaces(GeometryElement geometry, Transform transform)
    {
        foreach (var item in geometry)
        {
            if (item is GeometryInstance instance)
            {
                var inner = instance.GetSymbolGeometry();
                if (inner is not null)
                    foreach (var pair in ColumnFaces(inner, transform.Multiply(instance.Transform)))
                        yield return pair;
            }
            if (item is Solid solid)
                foreach (var face in solid.Faces.OfType<PlanarFace>())
                    if (face.Reference is not null && Math.Abs(transform.OfVector(face.FaceNormal).Z) < 1e-6)
                        yield return (face, transform);
        }
    }

    /// <summary>
    /// Host references pass through unchanged; linked ones are wrapped so the host document can
    /// dimension to them.
    /// </summary>
    private static Reference Ref(Reference reference, RevitLinkInstance? link) =>
        link is null ? reference : reference.CreateLinkReference(link);

    /// <summary>
    /// Picks one member/target pair for the case. Kinds and linked flags must match, the plan
    /// directions must be parallel in either sense (absolute dot above 0.9998), and the
    /// perpendicular distance must lie strictly between 200 mm and 30000 mm. The closest such pair
    /// wins: a duct 3 ft (914.4 mm) from a parallel grid qualifies, while one 0.5 ft (152.4 mm)
    /// away does not.
    /// </summary>
    private static IEnumerable<AttemptReport> Attempt(Document document, View view, Case probeCase, IReadOnlyList<Candidate> candidates)
    {
        var pair = candidates
            .Where(m => m.Kind == probeCase.MemberKind && m.IsLinked == probeCase.MemberLinked)
            .Where(m => !probeCase.Face || m.HalfWidthFt > 0)
            .SelectMany(m => candidates.Where(t => t.Kind == probeCase.TargetKind && t.IsLinked == probeCase.TargetLinked)
                .Where(t => Math.Abs(m.Along.DotProduct(t.Along)) > 0.9998)
                .Select(t => (Member: m, Target: t, Distance: Distance(m, t))))
            .Where(p => p.Distance * MmPerFoot > 200 && p.Distance * MmPerFoot < 30000)
            .OrderBy(p => p.Distance)
            .FirstOrDefault();
        // FirstOrDefault on an empty sequence returns the default tuple, whose Member is null.
        if (pair.Member is null)
        {
            yield return new AttemptReport(probeCase.Name, "no-candidate");
            yield break;
        }
        var (member, target, distance) = pair;
        // Projects the member point onto the target line to get the foot of the perpendicular;
        // toward then points from the member to the target in plan.
        var foot = target.Point + target.Along * (member.Point - target.Point).DotProduct(target.Along);
        var toward = Unit(foot - member.Point);
        var expected = distance;
        var memberReferences = Strategies(document, member);
        if (probeCase.Face)
        {
            var face = LinkedFace(member, toward);
            if (face is null)
            {
                yield return new AttemptReport(probeCase.Name, "no-face", Describe(member), Describe(target));
                yield break;
            }
            // Face cases replace all member strategies with this single face reference.
            memberReferences = [("face", face)];
            // Dimensioning from the near face shortens the expected value by half the width. With
            // 3 ft to the grid and a 1 ft wide duct, 2.5 ft (762 mm) is expected.
            expected -= member.HalfWidthFt;
        }
        // Every member strategy is tried against every target strategy, each as a separate
        // attempt.
        foreach (var memberStrategy in memberReferences)
            foreach (var targetStrategy in Strategies(document, target))
                yield return TryDimension(
                    document,
                    view,
                    $"{probeCase.Name} [{memberStrategy.Strategy} / {targetStrategy.Strategy}]",
                    member,
                    target,
                    memberStrategy.Reference,
                    targetStrategy.Reference,
                    foot,
                    expected);
    }

    /// <summary>
    /// Builds alternative references for one candidate, always starting with the stored element
    /// reference. WallCenter candidates add a reference parsed from a stable-representation string
    /// in the wall's own document, wrapped for the link when there is one. Linked grids, ducts and
    /// pipes also add the first referenced curve in their geometry and a reference parsed against
    /// the host document.
    /// </summary>
    private static List<(string Strategy, Reference Reference)> Strategies(Document host, Candidate c)
    {
        var strategies = new List<(string, Reference)> { ("element", c.Reference) };
        if (c.Kind == "WallCenter")
        {
            var center = Reference.ParseFromStableRepresentation(c.Element.Document, $"{c.Element.UniqueId}:-9999:1");
            strategies.Add(("center-plane", c.Link is { } wallLink ? center.CreateLinkReference(wallLink) : center));
        }
        // Host candidates and all other kinds stop at the basic strategies.
        if (c.Link is null || c.Kind is not ("Grid" or "Duct" or "Pipe")) return strategies;
        var geometry = c.Element.get_Geometry(new Options { ComputeReferences = true, IncludeNonVisibleObjects = true });
        // IncludeNonVisibleObjects also exposes geometry that the element does not display.
        if (geometry?.OfType<Curve>().FirstOrDefault(x => x.Reference is not null) is { } curve)
            strategies.Add(("geometry-curve", curve.Reference.CreateLinkReference(c.Link)));
        try
        {
            var stable = Reference.ParseFromStableRepresentation(host, $"{c.Link.UniqueId}:0:RVTLINK:{c.Element.Id.GetIdValue()}:0:LINEAR");
            strategies.Add(("stable-linear", stable));
        }
        catch (Exception ex) { strategies.Add(($"stable-linear-unparsed: {ex.Message}", c.Reference)); }
        return strategies;
    }

    /// <summary>
    /// Creates one dimension in its own transaction and reports how it ended: null, threw,
    /// commit-status or created. Failures raised at commit are captured by FailureRecorder. A
    /// created dimension is read back for its measured value and for the references Revit kept.
    /// </summary>
    private static AttemptReport TryDimension(
        Document document,
        View view,
        string name,
        Candidate member,
        Candidate target,
        Reference memberReference,
        Reference targetReference,
        XYZ foot,
        double expected)
    {
        var failures = new List<string>();
        using var transaction = new Transaction(document, "Galvoto link dimension probe");
        var options = transaction.GetFailureHandlingOptions();
        options.SetFailuresPreprocessor(new FailureRecorder(failures));
        // Clears failure messages after a rollback.
        options.SetClearAfterRollback(true);
        transaction.SetFailureHandlingOptions(options);
        transaction.Start();
        ElementId id;
        try
        {
            var references = new ReferenceArray();
            references.Append(memberReference);
            references.Append(targetReference);
            // The dimension line runs from the member point to the foot, held at the member's
            // elevation so it stays level.
            var line = Line.CreateBound(member.Point, new XYZ(foot.X, foot.Y, member.Point.Z));
            var created = document.Create.NewDimension(view, line, references);
            if (created is null)
            {
                transaction.RollBack();
                return new AttemptReport(
                    name,
                    "null",
                    Describe(member),
                    Describe(target),
                    expected * MmPerFoot);
            }
            id = created.Id;
        }
        catch (Exception ex)
        {
            transaction.RollBack();
            return new AttemptReport(
                name,
                "threw",
                Describe(member),
                Describe(target),
                expected * MmPerFoot,
                Error: ex.Message);
        }
        var status = transaction.Commit();
        // A rollback requested by the preprocessor shows up here as a non-committed status. The
        // element lookup covers the case where the id no longer resolves to a dimension.
        if (status != TransactionStatus.Committed || document.GetElement(id) is not Dimension dimension)
            return new AttemptReport(
                name,
                $"commit-{status}",
                Describe(member),
                Describe(target),
                expected * MmPerFoot,
                Failures: failures);
        // Records each reference as Revit kept it, with its host and linked ids and its stable
        // form, so it can be compared with the requested ones.
        var refs = dimension.References.Cast<Reference>().Select(r => new RefReport(
            r.ElementId.GetIdValue(),
            r.LinkedElementId.GetIdValue(),
            r.ElementReferenceType.ToString(),
            r.ConvertToStableRepresentation(document))).ToList();
        // ValueMm is the dimension's own measurement, to be compared with ExpectedMm.
        return new AttemptReport(
            name,
            "created",
            Describe(member),
            Describe(target),
            expected * MmPerFoot,
            dimension.Value * MmPerFoot,
            Failures: failures,
            References: refs,
            DimensionUniqueId: dimension.UniqueId);
    }

    /// <summary>
    /// Finds the member face on the side toward the target. It considers planar faces of top-level
    /// solids whose host-space normal has a dot product above 0.99 with toward, ranked by how far
    /// their offset along toward differs from the half width. For a 1 ft wide duct, a face 0.5 ft
    /// from the centre scores a gap of 0 and wins.
    /// </summary>
    private static Reference? LinkedFace(Candidate member, XYZ toward)
    {
        if (member.Element.get_Geometry(new Options { ComputeReferences = true }) is not { } geometry) return null;
        var toHost = member.ToHost;
        var best = geometry.OfType<Solid>().SelectMany(solid => solid.Faces.Cast<Face>()).OfType<PlanarFace>()
            .Where(face => face.Reference is not null && toHost.OfVector(face.FaceNormal).DotProduct(toward) > 0.99)
            .Select(face => (Face: face, Gap: Math.Abs((toHost.OfPoint(face.Origin) - member.Point).DotProduct(toward) - member.HalfWidthFt)))
            .OrderBy(x => x.Gap)
            .FirstOrDefault().Face;
        // An empty ranking yields the default tuple, so best is null here.
        if (best?.Reference is null) return null;
        return member.Link is { } link ? best.Reference.CreateLinkReference(link) : best.Reference;
    }

    /// <summary>
    /// Plan distance from the member point to the target line, computed as the 2D cross product of
    /// the offset with the target's unit direction. With the target along X and the member 3 ft off
    /// in Y, this gives |0·0 − 3·1| = 3 ft.
    /// </summary>
    private static double Distance(Candidate member, Candidate target)
    {
        var delta = Flat(member.Point - target.Point);
        return Math.Abs(delta.X * target.Along.Y - delta.Y * target.Along.X);
    }

    private static string Describe(Candidate c) => $"{c.Kind} {c.Element.Id.GetIdValue()} ({c.Owner})";

    /// <summary>
    /// Drops Z, so directions and distances are compared in plan.
    /// </summary>
    private static XYZ Flat(XYZ value) => new(value.X, value.Y, 0);

    private static XYZ Unit(XYZ value) => Flat(value).Normalize();

    /// <summary>
    /// Logs every failure as severity and text into the shared list, and deletes warnings so they
    /// do not block the commit. It asks for a rollback if any non-warning failure was seen.
    /// </summary>
    private sealed class FailureRecorder(List<string> failures) : IFailuresPreprocessor
    {
        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            var error = false;
            foreach (var failure in accessor.GetFailureMessages())
            {
                failures.Add($"{failure.GetSeverity()}: {failure.GetDescriptionText()}");
                if (failure.GetSeverity() == FailureSeverity.Warning) accessor.DeleteWarning(failure);
                else error = true;
            }
            return error ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
        }
    }

    /// <summary>
    /// The top-level JSON object: host counts by kind, one entry per link, and all attempts in case
    /// order.
    /// </summary>
    public sealed record ProbeReport(
        string Document,
        string View,
        string ViewType,
        Dictionary<string, int> HostCounts,
        IReadOnlyList<LinkReport> Links,
        IReadOnlyList<AttemptReport> Attempts);

    /// <summary>
    /// Supported is false and Visibility is null when the link could not be read for the view.
    /// </summary>
    public sealed record LinkReport(string Name, bool Supported, string? Visibility, Dictionary<string, int> Counts);

    /// <summary>
    /// Optional fields stay null for outcomes that never reach them; lengths are in millimetres.
    /// </summary>
    public sealed record AttemptReport(
        string Case,
        string Status,
        string? Member = null,
        string? Target = null,
        double? ExpectedMm = null,
        double? ValueMm = null,
        string? Error = null,
        IReadOnlyList<string>? Failures = null,
        IReadOnlyList<RefReport>? References = null,
        string? DimensionUniqueId = null);

    /// <summary>
    /// ElementId and LinkedElementId are numeric id values, Type is the reference type name, and
    /// Stable is the stable representation in the host document.
    /// </summary>
    public sealed record RefReport(long ElementId, long LinkedElementId, string Type, string Stable);
}
