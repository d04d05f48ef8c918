/*
 * Reads the active plan view's model data without changing it and writes a plain-text survey of
 * its pipes and annotation to a file under My Documents. Execute checks that the view is a plan,
 * and BuildReport then collects the view's pipes and tags once. It indexes the tags by tagged
 * element and hands both lists to section writers in a fixed order: view range, pipe groups, tag
 * groups, sloped-pipe detail, tagged risers, spot dimensions and route text notes. Shared helpers
 * measure pipe angle, place points along a pipe's plan projection, follow connectors to neighbours
 * and convert Revit's internal feet to millimetres.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

using Galvoto.Compute.Logging;

namespace Galvoto.Revit.Commands
{
    /// <summary>
    /// Read-only diagnostic for the pipeline drop annotation redesign. It changes
    /// nothing; it prints what the existing code cannot see - per-pipe slopes,
    /// which pipe each tag's leader anchor lands on, what a tag's fields say, and
    /// what other non-Galvoto annotation (spot dimensions, text notes) already gives
    /// this view away.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public sealed class DebugGravityPipeSurveyCommand : IExternalCommand
    {
        private const string Title = "Galvoto Gravity Pipe Survey";
        /// <summary>
        /// Revit stores lengths in feet internally, and one foot is exactly 304.8 mm; Mm uses this
        /// for every length in the report.
        /// </summary>
        private const double MmPerFoot = 304.8;

        /// <summary>A pipe counts as sloped from this many degrees above flat. Below it
        /// is flat as far as anyone can build or read.</summary>
        private const double SlopedMinDegrees = 0.05;

        /// <summary>Report cap on sloped pipes, so one riser block cannot push the whole
        /// report past the point where it is readable.</summary>
        private const int MaxSlopedPipes = 300;

        private const int MaxSamplesPerGroup = 4;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Any Revit or file exception is logged, shown to the user and returned as Failed, so
            // Revit gets the message text instead of an unhandled crash.
            try
            {
                UIDocument uiDocument = commandData.Application.ActiveUIDocument;
                // The cast yields null for sections, 3D views, sheets and the like, and the
                // null-conditional also covers having no open document; both end as Cancelled
                // rather than Failed.
                ViewPlan view = uiDocument?.ActiveView as ViewPlan;
                if (view == null)
                {
                    TaskDialog.Show(Title, "Open a floor or ceiling plan.");
                    return Result.Cancelled;
                }

                Document doc = uiDocument.Document;
                string report = BuildReport(commandData.Application, doc, view);

                // CreateDirectory does nothing if the folder already exists, so repeat runs reuse
                // it.
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GalvotoSurveys");
                Directory.CreateDirectory(folder);
                // Each character that is invalid in a file name becomes a split point rejoined
                // with "_", e.g. "Model - L1/Plumbing" becomes "Model - L1_Plumbing" on Windows.
                // The same document and view always map to the same file, which WriteAllText
                // overwrites.
                string safeTitle = string.Join("_", (doc.Title + " - " + view.Name).Split(Path.GetInvalidFileNameChars()));
                string path = Path.Combine(folder, safeTitle + ".txt");
                File.WriteAllText(path, report);

                TaskDialog.Show(Title, "Report written to " + path);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                Logger.Error($"Debug Gravity Pipe Survey: {ex}");
                message = "Debug Gravity Pipe Survey failed: " + ex.Message;
                TaskDialog.Show("Galvoto", message);
                return Result.Failed;
            }
        }

        private static string BuildReport(UIApplication app, Document doc, ViewPlan view)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Revit={app.Application.VersionNumber} document={doc.Title}");
            // With no generating level, the level name prints empty and the elevation falls back
            // to 0.
            sb.AppendLine($"view={view.Name} id={view.Id.GetIdValue()} type={view.ViewType} scale={view.Scale} level={view.GenLevel?.Name} levelElev={Mm(view.GenLevel?.Elevation ?? 0)}");
            AppendViewRange(sb, doc, view);

            // Collectors scoped to the view id return only elements visible in that view, so every
            // section describes this view and not the whole model.
            var pipes = new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(Pipe))
                .Cast<Pipe>()
                .ToList();

            var tags = new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(IndependentTag))
                .Cast<IndependentTag>()
                .ToList();

            // Maps each tagged element id to the tags on it. A tag with several hosts is listed
            // under each of them, so it can appear in more than one pipe's section.
            var tagsByHost = new Dictionary<ElementId, List<IndependentTag>>();
            foreach (IndependentTag tag in tags)
            {
                foreach (ElementId hostId in tag.GetTaggedLocalElementIds())
                {
                    if (!tagsByHost.TryGetValue(hostId, out List<IndependentTag> list))
                    {
                        tagsByHost[hostId] = list = new List<IndependentTag>();
                    }
                    list.Add(tag);
                }
            }

            AppendPipeTypeSummary(sb, doc, pipes, tagsByHost);
            AppendTagSummary(sb, doc, tags);

            // The header reports the full sloped count, but at most MaxSlopedPipes pipes get a
            // detail block. They are ordered by type name and then by id, so repeat runs list them
            // in the same order.
            List<Pipe> sloped = pipes.Where(pipe => IsSloped(pipe)).ToList();
            sb.AppendLine();
            sb.AppendLine($"=== SLOPED PIPES ({sloped.Count}, showing up to {MaxSlopedPipes}) ===");
            foreach (Pipe pipe in sloped.OrderBy(pipe => TypeName(doc, pipe)).ThenBy(pipe => pipe.Id.GetIdValue()).Take(MaxSlopedPipes))
            {
                AppendSlopedPipe(sb, doc, view, pipe, tagsByHost);
            }

            AppendRisers(sb, doc, pipes, tagsByHost);
            AppendSpotDimensions(sb, doc, view);
            AppendRouteTextNotes(sb, view, doc);

            return sb.ToString();
        }

        private static void AppendViewRange(StringBuilder sb, Document doc, ViewPlan view)
        {
            // Covers the four view-range planes in order from top clip down to view depth.
            PlanViewRange range = view.GetViewRange();
            foreach (PlanViewPlane plane in new[] { PlanViewPlane.TopClipPlane, PlanViewPlane.CutPlane, PlanViewPlane.BottomClipPlane, PlanViewPlane.ViewDepthPlane })
            {
                ElementId levelId = range.GetLevelId(plane);
                Level level = doc.GetElement(levelId) as Level;
                // The absolute height is the level elevation plus the plane offset, e.g. a level
                // at 3000 mm with offset 1200 mm gives 4200. An unlimited plane has no level, so
                // the raw level id is printed instead.
                string absolute = level == null ? "unlimited/none" : Mm(level.Elevation + range.GetOffset(plane));
                sb.AppendLine($"viewRange.{plane}: level={level?.Name ?? levelId.GetIdValue().ToString(CultureInfo.InvariantCulture)} offset={Mm(range.GetOffset(plane))} absolute={absolute}");
            }
        }

        private static void AppendPipeTypeSummary(StringBuilder sb, Document doc, List<Pipe> pipes, Dictionary<ElementId, List<IndependentTag>> tagsByHost)
        {
            sb.AppendLine();
            sb.AppendLine($"=== PIPES IN VIEW BY TYPE / SYSTEM ({pipes.Count}) ===");
            sb.AppendLine("pipeType | systemType (classification) | count | sloped | vertical(>80deg) | tagged | slopes seen");
            // Groups by the combined "type | system" key, largest group first; one pipe type used
            // in two systems gives two rows.
            foreach (var group in pipes.GroupBy(pipe => TypeName(doc, pipe) + " | " + SystemName(doc, pipe)).OrderByDescending(group => group.Count()))
            {
                int sloped = group.Count(pipe => IsSloped(pipe));
                int vertical = group.Count(pipe => AngleFromHorizontal(pipe) > 80);
                int tagged = group.Count(pipe => tagsByHost.ContainsKey(pipe.Id));
                // Takes the six most frequent displayed slope values among the group's sloped
                // pipes, e.g. "1.00% x12", with "?" standing in where the slope parameter is
                // absent.
                var slopes = group.Where(pipe => IsSloped(pipe))
                    .Select(pipe => pipe.get_Parameter(BuiltInParameter.RBS_PIPE_SLOPE)?.AsValueString() ?? "?")
                    .GroupBy(text => text).OrderByDescending(g => g.Count()).Take(6)
                    .Select(g => $"{g.Key} x{g.Count()}");
                sb.AppendLine($"{group.Key} | {group.Count()} | {sloped} | {vertical} | {tagged} | {string.Join(", ", slopes)}");
            }
        }

        private static void AppendTagSummary(StringBuilder sb, Document doc, List<IndependentTag> tags)
        {
            sb.AppendLine();
            sb.AppendLine($"=== ALL TAGS IN VIEW BY HOST CATEGORY / FAMILY / TYPE ({tags.Count}) ===");
            foreach (var group in tags.GroupBy(tag =>
            {
                // A tag with several hosts is grouped by its first local host only. With no local
                // host, the category shows as "(linked/none)".
                Element host = tag.GetTaggedLocalElementIds().Select(doc.GetElement).FirstOrDefault();
                FamilySymbol symbol = doc.GetElement(tag.GetTypeId()) as FamilySymbol;
                return $"{host?.Category?.Name ?? "(linked/none)"} | {symbol?.FamilyName} | {symbol?.Name}";
            }).OrderByDescending(group => group.Count()))
            {
                // Up to four distinct flattened tag texts serve as samples per group.
                var samples = group.Select(tag => Flatten(SafeTagText(tag))).Distinct().Take(4);
                int leaders = group.Count(tag => tag.HasLeader);
                sb.AppendLine($"{group.Key} | {group.Count()} (leader {leaders}) | e.g. {string.Join("  //  ", samples)}");
            }
        }

        private static void AppendSlopedPipe(StringBuilder sb, Document doc, View view, Pipe pipe, Dictionary<ElementId, List<IndependentTag>> tagsByHost)
        {
            // Pipes whose location is not a curve are left out of the detail blocks, though they
            // still count in the section header.
            Curve curve = (pipe.Location as LocationCurve)?.Curve;
            if (curve == null)
            {
                return;
            }

            XYZ p0 = curve.GetEndPoint(0);
            XYZ p1 = curve.GetEndPoint(1);
            // The higher end is "upper"; when both ends are at the same Z, start point 0 is used
            // as upper.
            XYZ upper = p0.Z >= p1.Z ? p0 : p1;
            XYZ lower = p0.Z >= p1.Z ? p1 : p0;
            // Z values below are printed relative to the pipe's reference level. Without one, the
            // elevation is 0 and the values are absolute.
            double refLevelElev = (doc.GetElement(pipe.ReferenceLevel?.Id ?? ElementId.InvalidElementId) as Level)?.Elevation ?? 0;

            sb.AppendLine();
            sb.AppendLine($"--- pipe {pipe.Id.GetIdValue()} | {TypeName(doc, pipe)} | {SystemName(doc, pipe)} | Ø{Mm(pipe.Diameter)} | slope={pipe.get_Parameter(BuiltInParameter.RBS_PIPE_SLOPE)?.AsValueString()} angle={AngleFromHorizontal(pipe):0.###}deg | length={Mm(curve.Length)} | refLevel={pipe.ReferenceLevel?.Name}");
            // DOWNHILL means the curve's start is at least as high as its end, i.e. the pipe was
            // drawn from its high end.
            sb.AppendLine($"    drawn start Z={Mm(p0.Z - refLevelElev)} end Z={Mm(p1.Z - refLevelElev)} (centerline, above ref level) -> drawn {(p0.Z >= p1.Z ? "DOWNHILL" : "UPHILL")}");
            sb.AppendLine($"    elevation params: {string.Join("; ", ElevationParameters(pipe))}");
            sb.AppendLine($"    upper end connects to: {Neighbours(doc, pipe, upper)}");
            sb.AppendLine($"    lower end connects to: {Neighbours(doc, pipe, lower)}");

            if (!tagsByHost.TryGetValue(pipe.Id, out List<IndependentTag> tags))
            {
                sb.AppendLine("    tags: none");
                return;
            }

            foreach (IndependentTag tag in tags)
            {
                FamilySymbol symbol = doc.GetElement(tag.GetTypeId()) as FamilySymbol;
                string text = SafeTagText(tag);
                sb.AppendLine($"    tag {tag.Id.GetIdValue()} | {symbol?.FamilyName} : {symbol?.Name} | hosts={tag.GetTaggedLocalElementIds().Count} | text=\"{Flatten(text)}\"");
                // Head, leader end and elbow positions are all given by Along as fractions
                // measured from the upper end, so they can be compared with each other.
                sb.AppendLine($"        head at {Along(tag.TagHeadPosition, p0, p1, upper)} | leader={tag.HasLeader} endCondition={(tag.HasLeader ? tag.LeaderEndCondition.ToString() : "-")}");
                if (tag.HasLeader)
                {
                    // A multi-host tag keeps one leader per reference, so only the reference to
                    // this pipe is reported here.
                    foreach (Reference reference in tag.GetTaggedReferences())
                    {
                        if (reference.ElementId != pipe.Id)
                        {
                            continue;
                        }
                        // The leader end point is read only for free leaders. An attached end sits
                        // on the host element itself.
                        if (tag.LeaderEndCondition == LeaderEndCondition.Free)
                        {
                            sb.AppendLine($"        leader end at {Along(tag.GetLeaderEnd(reference), p0, p1, upper)}");
                        }
                        if (tag.HasLeaderElbow(reference))
                        {
                            sb.AppendLine($"        leader elbow at {Along(tag.GetLeaderElbow(reference), p0, p1, upper)}");
                        }
                    }
                }
                sb.AppendLine($"        text matches pipe params: {string.Join("; ", MatchingParameters(pipe, text))}");
            }
        }

        private static void AppendRisers(StringBuilder sb, Document doc, List<Pipe> pipes, Dictionary<ElementId, List<IndependentTag>> tagsByHost)
        {
            // Risers use the same 80-degree threshold that IsSloped uses as its upper bound, so no
            // pipe is both sloped and a riser. Only tagged risers are listed, capped at 80.
            var risers = pipes.Where(pipe => AngleFromHorizontal(pipe) > 80).ToList();
            sb.AppendLine();
            sb.AppendLine($"=== VERTICAL PIPES (>80deg) WITH TAGS ({risers.Count(pipe => tagsByHost.ContainsKey(pipe.Id))} of {risers.Count}) ===");
            foreach (Pipe pipe in risers.Where(pipe => tagsByHost.ContainsKey(pipe.Id)).Take(80))
            {
                // The direct cast cannot fail here because AngleFromHorizontal returns 0 for
                // non-curve locations, which keeps such pipes out of the riser list.
                Curve curve = ((LocationCurve)pipe.Location).Curve;
                double z0 = curve.GetEndPoint(0).Z;
                double z1 = curve.GetEndPoint(1).Z;
                // Unlike the sloped-pipe section, these Z values are absolute, not relative to a
                // level.
                sb.AppendLine($"riser {pipe.Id.GetIdValue()} | {SystemName(doc, pipe)} | Ø{Mm(pipe.Diameter)} | Z {Mm(Math.Min(z0, z1))}..{Mm(Math.Max(z0, z1))} (absolute)");
                foreach (IndependentTag tag in tagsByHost[pipe.Id])
                {
                    FamilySymbol symbol = doc.GetElement(tag.GetTypeId()) as FamilySymbol;
                    sb.AppendLine($"    {symbol?.FamilyName} : {symbol?.Name} | \"{Flatten(SafeTagText(tag))}\"");
                }
            }
        }

        private static void AppendSpotDimensions(StringBuilder sb, Document doc, View view)
        {
            var spots = new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(SpotDimension))
                .Cast<SpotDimension>()
                .ToList();
            sb.AppendLine();
            sb.AppendLine($"=== SPOT DIMENSIONS IN VIEW ({spots.Count}) ===");
            foreach (var group in spots.GroupBy(spot =>
            {
                // The host is taken from the first reference only; "(linked/none)" appears when it
                // resolves to nothing or to an element without a category.
                Element host = spot.References.Cast<Reference>().Select(reference => doc.GetElement(reference.ElementId)).FirstOrDefault();
                return $"{spot.Category?.Name} | {doc.GetElement(spot.GetTypeId())?.Name} | host={host?.Category?.Name ?? "(linked/none)"}";
            }).OrderByDescending(group => group.Count()))
            {
                var samples = group.Select(spot => spot.ValueString).Distinct().Take(4);
                sb.AppendLine($"{group.Key} | {group.Count()} | e.g. {string.Join(", ", samples)}");
            }
        }

        /// <summary>
        /// Matching is by case-insensitive substring, so short words also hit inside longer ones,
        /// e.g. "TOP" matches "STOP" and "1:" matches any text containing "1:", such as "FALL
        /// 1:40".
        /// </summary>
        private static readonly string[] RouteWords = { "F/A", "F/B", "T/A", "T/B", "H/L", "L/L", "BOP", "BOU", "COP", "TOP", "1:" };

        private static void AppendRouteTextNotes(StringBuilder sb, View view, Document doc)
        {
            var notes = new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(TextNote))
                .Cast<TextNote>()
                .Where(note => RouteWords.Any(word => note.Text.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0))
                .ToList();
            sb.AppendLine();
            sb.AppendLine($"=== TEXT NOTES WITH ROUTE/ELEVATION WORDS ({notes.Count}) ===");
            // Identical flattened texts are merged and counted, and the 40 most frequent are
            // printed.
            foreach (var group in notes.Select(note => Flatten(note.Text)).GroupBy(text => text).OrderByDescending(group => group.Count()).Take(40))
            {
                sb.AppendLine($"{group.Count()}x \"{group.Key}\"");
            }
        }

        /// <summary>
        /// Lists double-valued parameters whose names contain "Elevation" or "Offset", using a
        /// case-sensitive Contains, sorted by name and shown with their display values.
        /// </summary>
        private static IEnumerable<string> ElevationParameters(Pipe pipe)
        {
            return pipe.Parameters.Cast<Parameter>()
                .Where(parameter => parameter.StorageType == StorageType.Double && (parameter.Definition.Name.Contains("Elevation") || parameter.Definition.Name.Contains("Offset")))
                .OrderBy(parameter => parameter.Definition.Name)
                .Select(parameter => parameter.Definition.Name + "=" + parameter.AsValueString());
        }

        /// <summary>
        /// Yields each parameter whose trimmed display text appears inside the tag text, ignoring
        /// case. For example, tag text "DN100 1.00%" matches a parameter showing "100". The
        /// two-character minimum drops single-character values such as "0" that would match almost
        /// any text. Evaluation is lazy and happens inside string.Join.
        /// </summary>
        private static IEnumerable<string> MatchingParameters(Element element, string tagText)
        {
            foreach (Parameter parameter in element.Parameters.Cast<Parameter>().OrderBy(parameter => parameter.Definition.Name))
            {
                string text = parameter.StorageType == StorageType.String ? parameter.AsString() : parameter.AsValueString();
                if (!string.IsNullOrWhiteSpace(text) && text.Trim().Length >= 2 && tagText.IndexOf(text.Trim(), StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    yield return parameter.Definition.Name + "=\"" + text.Trim() + "\"";
                }
            }
        }

        /// <summary>What the pipe's chosen end is actually wired to. An open end means
        /// the tag's up/down bar is unknowable from geometry.</summary>
        private static string Neighbours(Document doc, Pipe pipe, XYZ endPoint)
        {
            // The end connector nearest the given point decides which end is examined; an
            // unconnected end is reported as open.
            Connector end = pipe.ConnectorManager.Connectors.Cast<Connector>()
                .Where(candidate => candidate.ConnectorType == ConnectorType.End)
                .OrderBy(candidate => candidate.Origin.DistanceTo(endPoint))
                .FirstOrDefault();
            if (end == null || !end.IsConnected)
            {
                return "nothing (open end)";
            }

            var found = new List<string>();
            foreach (Connector other in end.AllRefs)
            {
                // Skips the pipe's own connector and logical (non-physical) ones. If nothing
                // remains, the result is "nothing", which is different from "nothing (open end)".
                if (other.Owner.Id == pipe.Id || !IsPhysical(other))
                {
                    continue;
                }
                Element owner = other.Owner;
                // Family instances show "family:type"; other owners, such as another pipe, show
                // their .NET class name.
                string family = (owner as FamilyInstance) is FamilyInstance fi ? fi.Symbol.FamilyName + ":" + fi.Symbol.Name : owner.GetType().Name;
                string detail = $"{owner.Category?.Name} {owner.Id.GetIdValue()} ({family}) at Z={Mm(other.Origin.Z)}";
                if (owner is FamilyInstance fitting)
                {
                    ConnectorManager manager = fitting.MEPModel?.ConnectorManager;
                    if (manager != null)
                    {
                        // For a fitting, lists its other end ports and what each of them connects
                        // to, looking one step past the fitting. The port at the joint itself is
                        // excluded by the tiny distance check, in feet.
                        IEnumerable<string> ports = manager.Connectors.Cast<Connector>()
                            .Where(candidate => candidate.ConnectorType == ConnectorType.End && candidate.Origin.DistanceTo(other.Origin) > 0.000001)
                            .Select(candidate => "Z=" + Mm(candidate.Origin.Z) + "->" + string.Join("/", candidate.AllRefs.Cast<Connector>().Where(next => next.Owner.Id != fitting.Id && IsPhysical(next)).Select(next => next.Owner.Category?.Name + " " + next.Owner.Id.GetIdValue())));
                        detail += " other ports: " + string.Join(", ", ports);
                    }
                }
                found.Add(detail);
            }
            return found.Count == 0 ? "nothing" : string.Join(" | ", found);
        }

        /// <summary>Where a point sits along the pipe, 0..1 from the upper end, plus how
        /// far it is off the centreline.</summary>
        private static string Along(XYZ point, XYZ start, XYZ end, XYZ upper)
        {
            // Works in plan only: Z is dropped, so the axis is the pipe's horizontal projection,
            // running from the upper end to the lower one.
            XYZ lower = upper.IsAlmostEqualTo(start) ? end : start;
            XYZ axis = new XYZ(lower.X - upper.X, lower.Y - upper.Y, 0);
            double length = axis.GetLength();
            // A pipe whose ends share X and Y has no plan length to measure along.
            if (length < 1e-9)
            {
                return "(vertical pipe)";
            }
            XYZ direction = axis / length;
            XYZ offset = new XYZ(point.X - upper.X, point.Y - upper.Y, 0);
            // along is the projection onto the axis, and off is the absolute 2D cross product,
            // i.e. the perpendicular distance. For upper (0,0), lower (10,0) and point (4,1) in
            // feet: t=0.4, fromUpper=1219.2, fromLower=1828.8, off-axis=304.8. A t below 0 or
            // above 1 lies beyond an end.
            double along = offset.DotProduct(direction);
            double off = Math.Abs(offset.X * direction.Y - offset.Y * direction.X);
            return $"t={along / length:0.###} (fromUpper={Mm(along)} fromLower={Mm(length - along)} off-axis={Mm(off)})";
        }

        private static bool IsPhysical(Connector connector)
        {
            // ConnectorType is a flag set, so any overlap with End, Curve or Physical counts as
            // physical.
            return (connector.ConnectorType & (ConnectorType.End | ConnectorType.Curve | ConnectorType.Physical)) != 0;
        }

        private static bool IsSloped(Pipe pipe)
        {
            double angle = AngleFromHorizontal(pipe);
            // Sloped means angles in (0.05, 80] degrees. A 1% fall gives atan(0.01) ≈ 0.573
            // degrees and counts as sloped, while a dead-flat pipe gives 0.
            return angle > SlopedMinDegrees && angle <= 80;
        }

        private static double AngleFromHorizontal(Pipe pipe)
        {
            Curve curve = (pipe.Location as LocationCurve)?.Curve;
            if (curve == null)
            {
                return 0;
            }
            XYZ delta = curve.GetEndPoint(1) - curve.GetEndPoint(0);
            double horizontal = Math.Sqrt(delta.X * delta.X + delta.Y * delta.Y);
            // Using the absolute rise with Atan2 keeps the result within 0..90 degrees whichever
            // way the pipe was drawn. Non-curve pipes return 0 and so count as flat.
            return Math.Atan2(Math.Abs(delta.Z), horizontal) * 180.0 / Math.PI;
        }

        private static string TypeName(Document doc, Element element)
        {
            return doc.GetElement(element.GetTypeId())?.Name ?? "?";
        }

        private static string SystemName(Document doc, Pipe pipe)
        {
            // A missing parameter, or an id that does not resolve to a piping system type, gives
            // "(no system)".
            ElementId typeId = pipe.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM)?.AsElementId();
            PipingSystemType type = typeId == null ? null : doc.GetElement(typeId) as PipingSystemType;
            return type == null ? "(no system)" : $"{type.Name} ({type.SystemClassification})";
        }

        private static string SafeTagText(IndependentTag tag)
        {
            // Reading TagText can throw. Catching it here keeps one bad tag from failing the whole
            // report and puts the error into its text instead.
            try
            {
                return tag.TagText ?? "";
            }
            catch (Exception ex)
            {
                return "<TagText failed: " + ex.Message + ">";
            }
        }

        private static string Flatten(string text)
        {
            // Carriage returns are dropped and line feeds become a visible ⏎ marker, so a
            // multi-line tag or note stays on one report line.
            return text.Replace("\r", "").Replace("\n", " ⏎ ");
        }

        private static string Mm(double feet)
        {
            // Rounds to one decimal with a dot separator whatever the culture, e.g. 0.5 ft gives
            // "152.4".
            return (feet * MmPerFoot).ToString("0.#", CultureInfo.InvariantCulture);
        }
    }
}
