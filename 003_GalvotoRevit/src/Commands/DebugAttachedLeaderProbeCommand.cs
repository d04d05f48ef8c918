/*
 * Probes where Revit puts the end of an attached tag leader and writes the results to a text
 * report without keeping any model change. Execute opens one transaction whose failure
 * preprocessor deletes warnings. Inside it, Execute detaches the view template, unhides the host
 * categories, picks up to two hosts per category and runs Sweep on each host inside its own
 * sub-transaction. Sweep projects the host geometry into paper millimetres along the view's right
 * and up axes, then creates a tag and moves its head and leader elbow. At each position it reads
 * the leader end through LeaderEnd and scores it with LeaderDist, and the 2D helpers below work
 * only on those paper-millimetre tuples. The outer transaction is rolled back in a finally block
 * before the report file is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;

namespace Galvoto.Revit.Commands;

/// <summary>
/// Diagnostic probe. Inside a transaction that is always rolled back, it tags up to two hosts per
/// category. It moves the tag head and the leader elbow through a set of positions and logs where
/// the leader end lands. Each landing point is compared with the host's curve, location point,
/// bounding box and connectors. The report is written to a file in the temp folder.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class DebugAttachedLeaderProbeCommand : IExternalCommand
{
    /// <summary>
    /// Millimetres per foot. Revit lengths are in feet, so feet * Mm / view.Scale gives millimetres
    /// on paper.
    /// </summary>
    private const double Mm = 304.8;

    /// <summary>
    /// Categories are probed in this order, and each gets its own search for at most two hosts.
    /// </summary>
    private static readonly BuiltInCategory[] HostCategories =
    [
        BuiltInCategory.OST_DuctFitting,
        BuiltInCategory.OST_PipeFitting,
        BuiltInCategory.OST_DuctTerminal,
        BuiltInCategory.OST_DuctCurves,
    ];

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        Document doc = commandData.Application.ActiveUIDocument.Document;
        View view = doc.ActiveView;
        StringBuilder log = new();
        // The header records the view's right and up directions, because every paper coordinate
        // later in the report is measured along them.
        log.AppendLine($"doc {doc.Title} view {view.Name} level {view.GenLevel?.Name} scale 1:{view.Scale} right {P(view.RightDirection)} up {P(view.UpDirection)}");

        // Loaded link instances that are not hidden in the active view are collected here and
        // counted for the report.
        List<RevitLinkInstance> links = new FilteredElementCollector(doc)
            .OfClass(typeof(RevitLinkInstance))
            .Cast<RevitLinkInstance>()
            .Where(l => l.GetLinkDocument() != null && !l.IsHidden(view))
            .ToList();
        log.AppendLine($"visible loaded links: {links.Count}");

        using Transaction tx = new(doc, "Attached leader probe");
        // Warnings raised during regeneration are deleted by SwallowWarnings so they do not stop
        // the probe, while other failures are left untouched.
        FailureHandlingOptions opts = tx.GetFailureHandlingOptions();
        opts.SetFailuresPreprocessor(new SwallowWarnings());
        tx.SetFailureHandlingOptions(opts);
        tx.Start();
        try
        {
            // A view template can control category visibility, so it is detached before any
            // category is unhidden; the rollback later restores it.
            if (view.ViewTemplateId != ElementId.InvalidElementId)
            {
                log.AppendLine("detaching view template (rolled back)");
                view.ViewTemplateId = ElementId.InvalidElementId;
            }
            foreach (BuiltInCategory cat in HostCategories)
            {
                ElementId catId = new(cat);
                if (view.GetCategoryHidden(catId))
                {
                    log.AppendLine($"unhiding {cat} in active view (rolled back)");
                    view.SetCategoryHidden(catId, false);
                }
            }
            // Regenerate so the visibility changes are in place before the view-scoped collectors
            // below run.
            doc.Regenerate();

            // The active view may show none of the category, so printable plans are searched
            // as well. Up to two hosts are taken from plans that show the category, each with
            // a footprint above 1 mm.
            foreach (BuiltInCategory cat in HostCategories)
            {
                List<Host> candidates = [];
                // The active view comes first, so its hosts are preferred; printable non-template
                // plans follow in collector order.
                List<View> plans = new View[] { view }
                    .Concat(new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<View>()
                        .Where(v => !v.IsTemplate && v.Id != view.Id && v.CanBePrinted))
                    .ToList();
                ElementId catId = new(cat);
                foreach (View plan in plans)
                {
                    if (candidates.Count >= 2) break;
                    if (plan.GetCategoryHidden(catId)) continue;
                    // A collector scoped to a view returns only the elements visible in that plan.
                    List<Element> raw = new FilteredElementCollector(doc, plan.Id).OfCategory(cat)
                        .WhereElementIsNotElementType().ToList();
                    // Hosts smaller than 1 mm on paper are skipped, an element already taken from
                    // an earlier plan is not taken twice, and Take keeps the total at two. For
                    // example, with one candidate already held, Take(1) is used.
                    List<Element> found = raw
                        .Where(e => Footprint(e, plan) > 1.0 && candidates.All(c => c.Element.Id != e.Id))
                        .Take(2 - candidates.Count).ToList();
                    if (raw.Count > 0)
                    {
                        log.AppendLine($"  [{cat}] {plan.Name}: raw {raw.Count} kept {found.Count} footprints {string.Join(",", raw.Take(4).Select(e => Footprint(e, plan).ToString("F1")))}");
                    }
                    // Each host keeps the plan it was found in, so its tag is created in a view
                    // that shows it; the identity transform means its coordinates are already
                    // document coordinates.
                    candidates.AddRange(found.Select(e => new Host(e, Transform.Identity, new Reference(e), plan)));
                }
                // Fallback when no plan shows the category: search the whole document, measure
                // footprints at the active view's scale, and use a plan on the element's level
                // that shows the category, or else the active view.
                if (candidates.Count == 0)
                {
                    List<Element> raw = new FilteredElementCollector(doc).OfCategory(cat).WhereElementIsNotElementType().ToList();
                    log.AppendLine($"  [{cat}] whole doc: {raw.Count}, levels {string.Join(",", raw.Select(e => doc.GetElement(e.LevelId)?.Name ?? "-").Distinct().Take(5))}");
                    foreach (Element e in raw.Where(e => Footprint(e, view) > 1.0).Take(2))
                    {
                        View plan = plans
                            .OfType<ViewPlan>()
                            .FirstOrDefault(v => v.GenLevel?.Id == e.LevelId && !v.GetCategoryHidden(catId))
                            ?? view;
                        candidates.Add(new Host(e, Transform.Identity, new Reference(e), plan));
                    }
                }
                if (candidates.Count == 0) { log.AppendLine($"\n[{cat}] none visible"); continue; }

                // Each host gets its own sub-transaction, so the tag and any unhiding done for one
                // host are gone before the next host starts.
                foreach (Host host in candidates)
                using (SubTransaction sub = new(doc))
                {
                    sub.Start();
                    try
                    {
                        // The element itself may be hidden in the view even when its category is
                        // shown.
                        if (host.Element.IsHidden(host.View))
                        {
                            log.AppendLine($"\n(unhiding {host.Element.Id} in {host.View.Name}, rolled back)");
                            host.View.UnhideElements(new List<ElementId> { host.Element.Id });
                            doc.Regenerate();
                        }
                        Sweep(doc, host.View, host, log);
                    }
                    catch (Exception e)
                    {
                        // A failure on one host is logged and the loop moves on to the next host.
                        log.AppendLine($"  ABORT {e.GetType().Name}: {e.Message}");
                    }
                    finally { sub.RollBack(); }
                }
            }
        }
        catch (Exception e)
        {
            // A failure outside the per-host loop ends the probe, but the report gathered so far
            // is still written.
            log.AppendLine($"ABORT {e}");
        }
        finally { tx.RollBack(); }

        // The file has a fixed name in the temp folder, so each run overwrites the previous
        // report.
        string outPath = Path.Combine(Path.GetTempPath(), "attached-leader-probe.txt");
        File.WriteAllText(outPath, log.ToString());
        TaskDialog.Show("Attached Leader Probe", outPath);
        // Succeeded is returned even when probes aborted, since the model keeps no change either
        // way.
        return Result.Succeeded;
    }

    /// <summary>
    /// Size of the host on paper, in millimetres at the view's scale.
    /// </summary>
    private static double Footprint(Element e, View view)
    {
        // For curve hosts, the endpoint chord is projected onto the view axes. For example, a 10
        // ft duct along the right axis at 1:100 gives 10 * 304.8 / 100 = 30.48 mm.
        if (e.Location is LocationCurve lc && lc.Curve is { } c)
        {
            XYZ d = c.GetEndPoint(1) - c.GetEndPoint(0);
            return Math.Sqrt(Math.Pow(d.DotProduct(view.RightDirection), 2) + Math.Pow(d.DotProduct(view.UpDirection), 2)) * Mm / view.Scale;
        }
        // Other hosts use the larger model X or Y extent of the bounding box, not projected onto
        // the view axes. A missing box gives 0, which fails the 1 mm test.
        BoundingBoxXYZ? bb = e.get_BoundingBox(null);
        return bb is null ? 0 : Math.Max(bb.Max.X - bb.Min.X, bb.Max.Y - bb.Min.Y) * Mm / view.Scale;
    }

    /// <summary>
    /// Whether the centre of the host's bounding box lies inside this view's crop box.
    /// </summary>
    private static bool InCrop(View view, Element e, Transform t)
    {
        BoundingBoxXYZ? bb = e.get_BoundingBox(null);
        if (bb is null) return false;
        if (!view.CropBoxActive) return true;
        BoundingBoxXYZ crop = view.CropBox;
        XYZ p = crop.Transform.Inverse.OfPoint(t.OfPoint((bb.Min + bb.Max) * 0.5));
        return p.X > crop.Min.X && p.X < crop.Max.X && p.Y > crop.Min.Y && p.Y < crop.Max.Y;
    }

    /// <summary>
    /// Transform maps host coordinates into document coordinates, Reference is what the tag is
    /// created on, and View is where the tag is placed.
    /// </summary>
    private sealed record Host(Element Element, Transform Transform, Reference Reference, View View);

    /// <summary>
    /// Runs the tag experiment for one host in the given view; the caller rolls back every change
    /// it makes.
    /// </summary>
    private static void Sweep(Document doc, View view, Host host, StringBuilder log)
    {
        Element e = host.Element;
        XYZ right = view.RightDirection;
        XYZ up = view.UpDirection;
        // Model feet per paper millimetre. At 1:100 this is 100 / 304.8 ≈ 0.328 ft, so ToPaper returns
        // paper millimetres along the view's right and up axes.
        double paper = view.Scale / Mm;

        (double u, double c) HostToPaper(XYZ p) => ToPaper(host.Transform.OfPoint(p));

        // The tessellated curve in paper millimetres, or null for hosts that have no location
        // curve.
        List<(double u, double c)>? poly = (e.Location as LocationCurve)?.Curve is { } curve
            ? curve.Tessellate().Select(p => HostToPaper(p)).ToList()
            : null;
        (double u, double c)? locPoint = (e.Location as LocationPoint) is { } lp ? ToPaper(host.Transform.OfPoint(lp.Point)) : null;
        // Four corners span the box's X and Y extents. Their projected minimum and maximum give
        // the paper box used for the centre, the span and the clamping in LeaderDist.
        BoundingBoxXYZ bb = e.get_BoundingBox(null);
        List<(double u, double c)> corners = new[] { bb.Min, bb.Max, new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z), new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z) }
            .Select(p => HostToPaper(p)).ToList();
        (double u, double c) bbMin = (corners.Min(c => c.u), corners.Min(c => c.c));
        (double u, double c) bbMax = (corners.Max(c => c.u), corners.Max(c => c.c));
        (double u, double c) bbCenter = ((bbMin.u + bbMax.u) / 2, (bbMin.c + bbMax.c) / 2);
        // Connector origins exist only for family instances that have an MEP model; other hosts
        // get an empty list.
        List<(double u, double c)> connectors = (e is FamilyInstance fi && fi.MEPModel?.ConnectorManager is { } cm)
            ? cm.Connectors.Cast<Connector>().Select(c => HostToPaper(c.Origin)).ToList()
            : [];

        string source = host.Transform.IsIdentity ? "local" : "linked";
        log.AppendLine($"\n== {e.Category?.Name} {e.Id} {source} {e.Name} loc={(poly is not null ? "curve" : locPoint is not null ? "point" : "none")}");
        if (poly is not null) log.AppendLine($"  curve paper: {FormatPaper(poly[0])} -> {FormatPaper(poly[^1])} pts={poly.Count}");
        if (locPoint is not null) log.AppendLine($"  locPoint {FormatPaper(locPoint.Value)}");
        log.AppendLine($"  bbox center {FormatPaper(bbCenter)} size {bbMax.u - bbMin.u:F1}x{bbMax.c - bbMin.c:F1} connectors {string.Join(" ", connectors.Select(FormatPaper))}");

        (double u, double c) center = poly is not null ? Mid(poly) : locPoint ?? bbCenter;
        (double u, double c) along = poly is not null
            ? Unit((poly[^1].u - poly[0].u, poly[^1].c - poly[0].c))
            : (1.0, 0.0);
        (double u, double c) across = (-along.c, along.u);
        // center is the curve's arc-length midpoint, the location point or the box centre. along
        // is the chord direction, or paper right when there is no curve, and across is along
        // turned a quarter turn counter-clockwise. span is half the curve length or half the
        // larger box side. The requested head sits across from the centre at 60% of span, but at
        // least 20 mm: span 50 gives 30 mm, and span 10 gives 20 mm.
        double span = poly is not null ? Length(poly) / 2 : Math.Max(bbMax.u - bbMin.u, bbMax.c - bbMin.c) / 2;
        // The depth of the view plane along the view direction. ToModel puts every point it builds on
        // this plane, whatever depth the host has.
        double z = view.Origin.DotProduct(view.ViewDirection);
        (double u, double c) AlongAcross(double a, double c) => (center.u + along.u * a + across.u * c, center.c + along.c * a + across.c * c);
        (double u, double c) requested = AlongAcross(0, span > 0 ? Math.Max(20, span * 0.6) : 20);

        // Try a category tag first, then a multi-category tag.
        IndependentTag? tag = null;
        // A category tag is tried first, then a multi-category tag; the loop stops at the first
        // tag that is created.
        foreach (TagMode mode in new[] { TagMode.TM_ADDBY_CATEGORY, TagMode.TM_ADDBY_MULTICATEGORY })
        {
            // The true argument asks for a leader, which the elbow and leader-end calls below
            // depend on.
            try { tag = IndependentTag.Create(doc, view.Id, host.Reference, true, mode, TagOrientation.Horizontal, ToModel(requested)); }
            catch (Exception ex) { log.AppendLine($"  create {mode} failed: {ex.Message}"); continue; }
            break;
        }
        // When neither kind of tag could be created, only the failure messages are left in the
        // report for this host.
        if (tag is null) return;
        doc.Regenerate();
        log.AppendLine($"  view {view.Name} 1:{view.Scale} requested head {FormatPaper(requested)} got {FormatPaper(ToPaper(tag.TagHeadPosition))}");
        // The reference read back from the tag is the one passed to every elbow and leader-end
        // call below.
        Reference reference = tag.GetTaggedReferences().First();
        log.AppendLine($"  tag {tag.Id} start condition {tag.LeaderEndCondition} canAttach {tag.CanLeaderEndConditionBeAssigned(LeaderEndCondition.Attached)} head {FormatPaper(ToPaper(tag.TagHeadPosition))}");

        // Start from an attached leader end, then regenerate.
        if (tag.LeaderEndCondition != LeaderEndCondition.Attached)
        {
            tag.LeaderEndCondition = LeaderEndCondition.Attached;
        }
        // Regenerate so the attached condition is in effect before the first leader end is read.
        doc.Regenerate();
        log.AppendLine($"  no elbow, head {FormatPaper(ToPaper(tag.TagHeadPosition))}: {LeaderDist(LeaderEnd(), ToPaper(tag.TagHeadPosition))}");
        // t scales the along offset by span, at least 10 mm, and u scales the across offset by 60%
        // of span, at least 20 mm. With span 50, (-0.6, 1.0) puts the head 30 mm back along the
        // host and 30 mm across.
        foreach ((double t, double u) in new[] { (-0.6, 1.0), (0.6, 1.0), (1.4, 1.0), (-1.4, 1.0), (1.0, 0.5) })
        {
            (double u, double c) head = AlongAcross(t * Math.Max(span, 10), u * Math.Max(span * 0.6, 20));
            tag.TagHeadPosition = ToModel(head);
            doc.Regenerate();
            log.AppendLine($"  no elbow, head rel ({t},{u}) {FormatPaper(ToPaper(tag.TagHeadPosition))}: {LeaderDist(LeaderEnd(), ToPaper(tag.TagHeadPosition))}");
        }
        // The head goes back to the requested point so that every elbow test shares the same head.
        tag.TagHeadPosition = ToModel(requested);
        doc.Regenerate();

        // Elbow positions: along the curve for curve hosts, around the box for the rest.
        (double u, double c)[] alts = poly is not null
            ? new[] { (-1.5, 10.0), (-1.02, 10.0), (-0.5, 10.0), (0.0, 10.0), (0.5, 10.0), (0.95, 10.0), (1.5, 10.0), (0.3, 3.0), (0.3, -8.0) }
            : new[] { (1.0, 0.0), (0.7, 0.7), (0.0, 1.0), (-0.7, 0.7), (-1.0, 0.0), (-0.7, -0.7), (0.0, -1.0), (0.7, -0.7), (0.2, 0.2) };
        foreach ((double t, double d) in alts)
        {
            (double u, double c) elbow = poly is not null ? AlongAcross(t * span, d) : AlongAcross(t * (span + 8), d * (span + 8));
            string verdict;
            // Regeneration happens only after the elbow is accepted; a rejected elbow records the
            // exception message as the verdict.
            try { tag.SetLeaderElbow(reference, ToModel(elbow)); doc.Regenerate(); verdict = "ok"; }
            catch (Exception ex) { verdict = "threw " + ex.Message; }
            (double u, double c) actual = tag.HasLeaderElbow(reference) ? ToPaper(tag.GetLeaderElbow(reference)) : elbow;
            log.AppendLine($"  elbow rel ({t},{d}) {FormatPaper(elbow)} {verdict} actual {FormatPaper(actual)}: {LeaderDist(LeaderEnd(), actual)}");
        }
        // Return explicitly, because the local functions below would otherwise follow the loop.
        return;

        (double u, double c) ToPaper(XYZ p) => (p.DotProduct(right) / paper, p.DotProduct(up) / paper);
        // Undoes ToPaper on the right and up components and puts the point on the view plane at
        // depth z.
        XYZ ToModel((double u, double c) p) => right * (p.u * paper) + up * (p.c * paper) + view.ViewDirection * z;

        // Sets the leader end to Free in a sub-transaction that is rolled back, and reads where
        // the end lands; null when it cannot be read.
        (double u, double c)? LeaderEnd()
        {
            using SubTransaction sub = new(doc);
            // The end condition is switched to Free and the position is read at that moment;
            // rolling back restores the previous condition, so later head and elbow moves start
            // from the same state.
            sub.Start();
            try
            {
                tag.LeaderEndCondition = LeaderEndCondition.Free;
                doc.Regenerate();
                return ToPaper(tag.GetLeaderEnd(reference));
            }
            catch { return null; }
            finally { sub.RollBack(); }
        }
        // Describes a leader end by its offset along and across from the centre, and by its
        // distance in mm to each candidate anchor. from, which is the head or the elbow, picks the
        // nearest curve point and the clamped box point.
        string LeaderDist((double u, double c)? end, (double u, double c) from)
        {
            if (end is null) return "end unreadable";
            (double u, double c) p = end.Value;
            List<string> parts = new() { $"end {FormatPaper(p)} rel along {Dot(p, center, along):F1} across {Dot(p, center, across):F1}" };
            if (poly is not null) { (double u, double c) n = Nearest(poly, from); parts.Add($"| nearestOnCurve(from) err {PaperDistance(p, n):F2}"); }
            if (locPoint is not null) parts.Add($"| locPt err {PaperDistance(p, locPoint.Value):F2}");
            parts.Add($"| bbCenter err {PaperDistance(p, bbCenter):F2}");
            (double u, double c) clamp = (Clamp(from.u, bbMin.u, bbMax.u), Clamp(from.c, bbMin.c, bbMax.c));
            // Clamping from into the paper box gives the nearest point of the box, or from itself
            // when it is inside the box.
            parts.Add($"| nearestBBox(from) err {PaperDistance(p, clamp):F2}");
            // Only the closest connector is reported.
            if (connectors.Count > 0) parts.Add($"| nearestConnector err {connectors.Min(c => PaperDistance(p, c)):F2}");
            return string.Join(" ", parts);
        }
    }

    // ---- 2D geometry --------------------------------------

    private static (double u, double c) Mid(List<(double u, double c)> poly)
    {
        // Walks the segments until the running length reaches half the total, then interpolates
        // inside that segment. For (0,0), (10,0), (10,30), the total is 40, the half is 20, and
        // the second segment gives f = 10/30, so the result is (10,10).
        double total = Length(poly), acc = 0;
        for (int i = 1; i < poly.Count; i++)
        {
            double step = Dist(poly[i - 1], poly[i]);
            if (acc + step >= total / 2)
            {
                double f = (total / 2 - acc) / step;
                return (poly[i - 1].u + (poly[i].u - poly[i - 1].u) * f, poly[i - 1].c + (poly[i].c - poly[i - 1].c) * f);
            }
            acc += step;
        }
        // Reached only when the loop never returns, as with a single point.
        return poly[0];
    }

    private static double Length(List<(double u, double c)> poly)
    {
        double n = 0;
        // Sum of segment lengths, which is 0 for fewer than two points.
        for (int i = 1; i < poly.Count; i++) n += Dist(poly[i - 1], poly[i]);
        return n;
    }

    private static double Dist((double u, double c) a, (double u, double c) b)
        => Math.Sqrt((a.u - b.u) * (a.u - b.u) + (a.c - b.c) * (a.c - b.c));

    /// <summary>
    /// Paper coordinates are printed to one decimal place, in millimetres.
    /// </summary>
    internal static string FormatPaper((double u, double c) p) => $"({p.u:F1},{p.c:F1})";

    private static (double u, double c) Unit((double u, double c) v)
    {
        double n = Math.Sqrt(v.u * v.u + v.c * v.c);
        // A near-zero vector gives paper right, so a closed curve with a zero chord still has an
        // along direction.
        return n < 1e-9 ? (1, 0) : (v.u / n, v.c / n);
    }

    /// <summary>
    /// The signed offset of p from o along d, which is in millimetres when d is a unit vector.
    /// </summary>
    private static double Dot((double u, double c) p, (double u, double c) o, (double u, double c) d) => (p.u - o.u) * d.u + (p.c - o.c) * d.c;

    /// <summary>
    /// Projects q onto each segment with the parameter clamped to the 0 to 1 range and keeps the
    /// closest result. A degenerate segment uses its start point, and a single-point list returns
    /// that point.
    /// </summary>
    private static (double u, double c) Nearest(List<(double u, double c)> poly, (double u, double c) q)
    {
        (double u, double c) best = poly[0];
        double bestD = double.MaxValue;
        for (int i = 1; i < poly.Count; i++)
        {
            (double u, double c) a = poly[i - 1], b = poly[i];
            (double u, double c) ab = (b.u - a.u, b.c - a.c);
            double len2 = ab.u * ab.u + ab.c * ab.c;
            double f = len2 < 1e-12 ? 0 : Clamp(((q.u - a.u) * ab.u + (q.c - a.c) * ab.c) / len2, 0, 1);
            (double u, double c) cand = (a.u + ab.u * f, a.c + ab.c * f);
            double d = PaperDistance(cand, q);
            if (d < bestD) { bestD = d; best = cand; }
        }
        return best;
    }

    /// <summary>
    /// Euclidean distance in paper millimetres.
    /// </summary>
    internal static double PaperDistance((double u, double c) a, (double u, double c) b) => Math.Sqrt((a.u - b.u) * (a.u - b.u) + (a.c - b.c) * (a.c - b.c));

    /// <summary>
    /// Returns lo below the range and hi above it, with no check that lo is not greater than hi.
    /// </summary>
    private static double Clamp(double v, double lo, double hi) => v < lo ? lo : v > hi ? hi : v;

    /// <summary>
    /// Model point in feet, to two decimal places.
    /// </summary>
    private static string P(XYZ p) => $"({p.X:F2},{p.Y:F2},{p.Z:F2})";

    /// <summary>
    /// Deletes every warning and returns Continue, so the transaction goes on with any other
    /// failures left in place.
    /// </summary>
    private sealed class SwallowWarnings : IFailuresPreprocessor
    {
        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            foreach (FailureMessageAccessor fma in accessor.GetFailureMessages())
            {
                if (fma.GetSeverity() == Autodesk.Revit.DB.FailureSeverity.Warning)
                    accessor.DeleteWarning(fma);
            }
            return FailureProcessingResult.Continue;
        }
    }
}
