/*
 * Gathers raw facts about the conduits and conduit fittings in a Revit document and packs them
 * into one survey report, returned together with per-run rows and the network it was built from.
 * Read builds the network, splits it into runs, and then makes one pass over every element. That
 * pass records the element's instance comment and the colour the active view gives it, and tallies
 * colours and comments per colour. The static helpers then fill in the report: the category
 * census, conduit types with their routing rules, size tables, fitting types, parameter-driven
 * bend radii and parameter value counts. ViewGraphics reads the view's filters once in its
 * constructor, and every ColorKey call adds to the filters' match counts, so its Filters list is
 * read only after the colouring loop has finished.
 */
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Galvoto.Compute.Conduit.DebugSurvey;
using static Galvoto.Revit.DebugConduitSurvey.SurveyJson;

namespace Galvoto.Revit.DebugConduitSurvey;

/// <summary>Reads the raw facts the conduit specification is decided from.</summary>
internal static class ConduitSurveyReader
{
    /// <summary>
    /// Revit stores lengths internally in feet; one foot is 304.8 mm, so every length here is
    /// multiplied by this to report millimetres.
    /// </summary>
    private const double FeetToMm = 304.8;
    /// <summary>
    /// Most distinct values a ParameterTally keeps for one parameter name before it marks itself
    /// capped.
    /// </summary>
    private const int MaxDistinctValues = 60;
    /// <summary>
    /// How many of the most frequent values are kept in parameter census lists and in each family's
    /// radius list.
    /// </summary>
    private const int TopValueCount = 15;
    /// <summary>
    /// The category census keeps only this many categories, the most populous first.
    /// </summary>
    private const int CategoryLimit = 60;
    /// <summary>
    /// Limit passed to Summarize for each comment group, against the 40 used for the whole-network
    /// summary.
    /// </summary>
    private const int SystemSignatureLimit = 8;
    /// <summary>
    /// Key used when an element or run has no comment, so blanks still appear as a counted group.
    /// </summary>
    private const string NoComment = "(no comment)";
    private const string NoOverride = "(no override)";

    /// <summary>
    /// Order matters: runs come from the network's nodes, and ViewGraphics must exist before the
    /// loop because ColorKey relies on the filter states its constructor builds.
    /// </summary>
    public static (ConduitSurveyReport Report, IReadOnlyList<RunRow> Rows, ConduitNetwork Network) Read(Document document, View view)
    {
        var network = ConduitNetworkReader.Read(document, view);
        var runs = ConduitRunAnalyzer.Analyze(network.Nodes);
        var graphics = new ViewGraphics(document, view);

        // Comment and colour key per element id; colorByComments maps each colour key to a count
        // of the comments carried by elements of that colour.
        var comments = new Dictionary<long, string>();
        var colors = new Dictionary<long, string>();
        var colorUse = new Dictionary<string, int>(StringComparer.Ordinal);
        var colorByComments = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
        foreach (var pair in network.Elements)
        {
            var comment = CommentOf(pair.Value);
            comments[pair.Key] = comment;
            // Besides returning the key, ColorKey bumps the match counter on every filter that
            // catches this element, which later shows up in ViewFilters.
            var color = graphics.ColorKey(pair.Value);
            colors[pair.Key] = color;
            Bump(colorUse, color);
            if (!colorByComments.TryGetValue(color, out var signatures))
            {
                colorByComments[color] = signatures = new Dictionary<string, int>(StringComparer.Ordinal);
            }

            // An empty comment is counted under the placeholder rather than under an empty-string
            // key.
            Bump(signatures, comment.Length == 0 ? NoComment : comment);
        }

        // Every id in network.Elements has an entry in comments, so lookups by element id from
        // these rows find a value.
        var rows = runs.Select(run => RunRow.From(run, network, comments)).ToList();
        var systems = new Dictionary<string, ConduitSurveySummary>(StringComparer.Ordinal);
        // Runs are grouped by a comment signature: comments upper-cased, duplicates removed,
        // sorted ordinally and joined, so comments "b", "A" and "a" give the key "A | B"; groups
        // are inserted largest first.
        foreach (var group in rows
                     .GroupBy(row => row.Comments.Count == 0
                         ? NoComment
                         : string.Join(" | ", row.Comments.Select(text => text.ToUpperInvariant()).Distinct().OrderBy(text => text, StringComparer.Ordinal)))
                     .OrderByDescending(group => group.Count()))
        {
            systems[group.Key] = ConduitRunAnalyzer.Summarize(group.Select(row => row.Run).ToList(), SystemSignatureLimit);
        }

        // Fittings are every FamilyInstance in the network, so any family instance the network
        // reader kept is treated as a fitting here.
        var conduits = network.Elements.Values.OfType<Conduit>().ToList();
        var fittings = network.Elements.Values.OfType<FamilyInstance>().ToList();

        // Captured time is local clock time in an invariant format, so the text does not change
        // with the machine's culture.
        var report = new ConduitSurveyReport
        {
            CapturedAtLocal = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            Revit = document.Application.VersionNumber,
            Document = document.Title,
            View = $"{view.Name} ({view.ViewType}, {view.DetailLevel}). Colours are what this view's filters give each element.",
            Scope = network.WholeModel
                ? "every conduit and conduit fitting in the model"
                : "only the conduits and fittings the active view shows (model is over the size cap)",
            Counts = new Dictionary<string, int>
            {
                ["conduits"] = conduits.Count,
                ["conduitsNotStraightLines"] = network.NonLineConduits,
                ["conduitFittings"] = fittings.Count,
                ["runs"] = runs.Count,
                ["conduitsInModel"] = new FilteredElementCollector(document).OfClass(typeof(Conduit)).GetElementCount(),
                ["conduitFittingsInModel"] = new FilteredElementCollector(document)
                    .OfCategory(BuiltInCategory.OST_ConduitFitting).WhereElementIsNotElementType().GetElementCount(),
            },
            CategoryCensus = CategoryCensus(document, view),
            Links = new FilteredElementCollector(document)
                .OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>()
                .Select(link => link.Name + " (" + (link.GetLinkDocument() == null ? "unloaded" : "loaded") + ")").ToList(),
            ConduitTypes = ConduitTypes(document, conduits),
            SizeTables = SizeTables(document),
            FittingTypes = FittingTypes(fittings),
            ParameterBends = ParameterBends(fittings, runs),
            RadiusByDiameter = RadiusByDiameter(fittings),
            ConduitParameters = Census(conduits),
            FittingParameters = Census(fittings),
            ViewFilters = graphics.Filters,
            ColorUse = Ordered(colorUse),
            ColorByComments = colorByComments
                .OrderByDescending(pair => pair.Value.Values.Sum())
                .ToDictionary(pair => pair.Key, pair => Ordered(pair.Value), StringComparer.Ordinal),
            Summary = ConduitRunAnalyzer.Summarize(runs, 40),
            SystemsByComments = systems,
        };
        return (report, rows, network);
    }

    /// <summary>The run's terminal nodes that have nothing else attached there - the open ends, with their segment and heading.</summary>
    internal static List<FreeEndBrief> FreeEnds(ConduitRun run, ConduitNetwork network)
    {
        // One brief per open port, with the outward direction rounded to four decimals; the point
        // is copied from the port origin unrounded.
        var result = new List<FreeEndBrief>();
        // Only this run's conduit nodes are read. Only ports with
        // neither a neighbour nor an external category count as open, and one node can yield more
        // than one end.
        foreach (var node in network.Nodes.Where(node =>
                     node.Kind == NetworkNodeKind.Conduit && run.NodeIds.Contains(node.Id)))
        {
            foreach (var port in node.Ports.Where(port => port.NeighborId == null && port.ExternalCategory == null))
            {
                result.Add(new FreeEndBrief
                {
                    ConduitId = node.Id,
                    Type = node.Label,
                    DiameterMm = node.DiameterMm,
                    PointMm = new[] { port.Origin.X, port.Origin.Y, port.Origin.Z },
                    Outward = new[] { Math.Round(port.Outward.X, 4), Math.Round(port.Outward.Y, 4), Math.Round(port.Outward.Z, 4) },
                });
            }
        }
        return result;
    }

    /// <summary>
    /// Returns an empty string when the parameter is missing or holds no string, and trims
    /// surrounding whitespace from any text found.
    /// </summary>
    private static string CommentOf(Element element) =>
        element.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString()?.Trim() ?? "";

    /// <summary>Circuit comments on a run, conduit first: a circuit can be drawn on a single fitting.</summary>
    internal static IReadOnlyList<string> RunComments(
        ConduitRun run,
        ConduitNetwork network,
        IReadOnlyDictionary<long, string> comments)
    {
        // Keeps the run's ids that resolve to network elements, either conduits only or
        // non-conduits only. Because every network element has a comment entry, comments[id]
        // cannot miss; blanks are dropped, and the result is deduplicated and sorted ordinally.
        List<string> From(bool conduitsOnly) => run.NodeIds
            .Where(id => network.Elements.TryGetValue(id, out var element) && (element is Conduit) == conduitsOnly)
            .Select(id => comments[id])
            .Where(text => text.Length > 0)
            .Distinct()
            .OrderBy(text => text, StringComparer.Ordinal)
            .ToList();

        var own = From(true);
        // A run's fitting comments are used only when none of its conduits carries a comment.
        return own.Count > 0 ? own : From(false);
    }

    /// <summary>
    /// Counts instance elements the view shows, by model-category name; annotation and other
    /// non-model categories and elements without a category are ignored.
    /// </summary>
    private static Dictionary<string, int> CategoryCensus(Document document, View view)
    {
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var element in new FilteredElementCollector(document, view.Id).WhereElementIsNotElementType())
        {
            var category = element.Category;
            if (category != null && category.CategoryType == CategoryType.Model)
            {
                Bump(counts, category.Name);
            }
        }

        // Ties in count keep the order in which the categories were first met, because
        // OrderByDescending is a stable sort.
        return counts.OrderByDescending(pair => pair.Value).Take(CategoryLimit).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
    }

    /// <summary>
    /// Lists every conduit type in the document, including types with no placed instances, which
    /// report a count of zero and an empty diameter map.
    /// </summary>
    private static List<ConduitTypeBrief> ConduitTypes(Document document, IReadOnlyList<Conduit> conduits)
    {
        var result = new List<ConduitTypeBrief>();
        foreach (var type in new FilteredElementCollector(document).OfClass(typeof(ConduitType)).Cast<ConduitType>())
        {
            var id = type.Id.GetIdValue();
            var ofType = conduits.Where(item => item.GetTypeId().GetIdValue() == id).ToList();
            var brief = new ConduitTypeBrief
            {
                Id = id,
                Name = type.FamilyName + ": " + type.Name,
                IsWithFitting = type.IsWithFitting,
                InstanceCount = ofType.Count,
                DiametersMm = Ordered(Counts(ofType.Select(item => Number(item.Diameter * FeetToMm)))),
                Elbow = Symbol(type.Elbow),
                RoutingPreferences = RoutingPreferences(document, type),
            };
            result.Add(brief);
        }

        // Most-used types first; types with equal counts are ordered by their family-and-type
        // label.
        return result.OrderByDescending(item => item.InstanceCount).ThenBy(item => item.Name, StringComparer.Ordinal).ToList();
    }

    /// <summary>Every routing rule group and the part each rule resolves to - this is how "which fitting does a 90 elbow use" is answered.</summary>
    private static List<string> RoutingPreferences(Document document, ConduitType type)
    {
        var lines = new List<string>();
        var manager = type.RoutingPreferenceManager;
        // A type without a routing preference manager yields an empty list.
        if (manager == null)
        {
            return lines;
        }

        // Walks every rule group the enum defines; a group the manager rejects with
        // ArgumentException is skipped instead of stopping the survey.
        foreach (RoutingPreferenceRuleGroupType group in Enum.GetValues(typeof(RoutingPreferenceRuleGroupType)))
        {
            int count;
            try
            {
                count = manager.GetNumberOfRules(group);
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
                continue;
            }

            for (var index = 0; index < count; index++)
            {
                var rule = manager.GetRule(group, index);
                var part = document.GetElement(rule.MEPPartId);
                // Falls back to the raw part id when the rule's part no longer resolves to an
                // element.
                lines.Add($"{group}: {part?.Name ?? rule.MEPPartId.GetIdValue().ToString(CultureInfo.InvariantCulture)} ({rule.Description})");
            }
        }

        return lines;
    }

    /// <summary>
    /// One brief per named conduit size table, with nominal, inner, outer and bend-radius sizes
    /// converted from feet to millimetres and rounded to two decimals.
    /// </summary>
    private static List<SizeTableBrief> SizeTables(Document document)
    {
        var result = new List<SizeTableBrief>();
        foreach (var pair in ConduitSizeSettings.GetConduitSizeSettings(document))
        {
            var table = new SizeTableBrief { Name = pair.Key };
            foreach (var size in pair.Value)
            {
                table.Rows.Add(new SizeRowBrief
                {
                    NominalMm = Math.Round(size.NominalDiameter * FeetToMm, 2),
                    InnerMm = Math.Round(size.InnerDiameter * FeetToMm, 2),
                    OuterMm = Math.Round(size.OuterDiameter * FeetToMm, 2),
                    BendRadiusMm = Math.Round(size.BendRadius * FeetToMm, 2),
                });
            }

            result.Add(table);
        }

        return result;
    }

    private static List<FittingTypeBrief> FittingTypes(IReadOnlyList<FamilyInstance> fittings)
    {
        var result = new List<FittingTypeBrief>();
        // Fittings are grouped by symbol id, and those without a symbol are left out; the first
        // instance of each group stands in for the whole group.
        foreach (var group in fittings.Where(item => item.Symbol != null).GroupBy(item => item.Symbol.Id.GetIdValue()))
        {
            var symbol = group.First().Symbol;
            var brief = new FittingTypeBrief
            {
                SymbolId = group.Key,
                Label = symbol.FamilyName + ": " + symbol.Name,
                PartType = (group.First().MEPModel as MechanicalFitting)?.PartType.ToString(),
                InstanceCount = group.Count(),
            };
            foreach (Parameter parameter in symbol.Parameters)
            {
                // Type parameters without a definition or with blank text are skipped; if two
                // share a name, the later one overwrites the earlier.
                var text = parameter.Definition == null ? null : Text(parameter);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    brief.TypeParameters[parameter.Definition!.Name] = text!;
                }
            }

            result.Add(brief);
        }

        return result.OrderByDescending(item => item.InstanceCount).ToList();
    }

    private static List<ParameterBendBrief> ParameterBends(IReadOnlyList<FamilyInstance> fittings, IReadOnlyList<ConduitRun> runs)
    {
        // Bends measured from geometry, keyed by fitting node id; if several runs report a bend
        // for the same node, the first one is kept.
        var measured = runs.SelectMany(run => run.Bends)
            .GroupBy(bend => bend.NodeId)
            .ToDictionary(group => group.Key, group => group.First());
        var rows = new List<ParameterBendBrief>();
        // Unlike FittingTypes, grouping here is by the "Family: Type" label, so two symbols with
        // identical names merge into one row.
        foreach (var group in fittings.Where(item => item.Symbol != null).GroupBy(item => item.Symbol.FamilyName + ": " + item.Symbol.Name))
        {
            var sample = new List<(FamilyInstance Item, double AngleDegrees, double RadiusMm)>();
            foreach (var item in group)
            {
                var radius = item.LookupParameter("Bend Radius");
                var angle = item.LookupParameter("Angle");
                // A fitting is sampled only when both "Bend Radius" and "Angle" exist as double
                // parameters with values.
                if (radius is { StorageType: StorageType.Double, HasValue: true } && angle is { StorageType: StorageType.Double, HasValue: true })
                {
                    // Angle is converted from radians to degrees, so π/2 becomes 90, and the
                    // radius to millimetres rounded to one decimal.
                    sample.Add((item, Math.Round(angle.AsDouble() * 180.0 / Math.PI, 2), Math.Round(radius.AsDouble() * FeetToMm, 1)));
                }
            }

            // Families whose fittings carry no such parameters produce no row.
            if (sample.Count == 0)
            {
                continue;
            }

            var brief = new ParameterBendBrief
            {
                Label = group.Key,
                Count = sample.Count,
                RadiusMinMm = sample.Min(row => row.RadiusMm),
                RadiusMaxMm = sample.Max(row => row.RadiusMm),
                RadiiMm = Ordered(Counts(sample.Select(row => Number(row.RadiusMm))), TopValueCount),
            };
            // Bands sort in angle order because every band name starts with a letter prefix and
            // the sort is ordinal.
            foreach (var band in sample.GroupBy(row => AngleBand(row.AngleDegrees)).OrderBy(band => band.Key, StringComparer.Ordinal))
            {
                brief.ByAngleBand[band.Key] = new RadiusBandBrief
                {
                    Count = band.Count(),
                    MinMm = band.Min(row => row.RadiusMm),
                    MaxMm = band.Max(row => row.RadiusMm),
                    TopRadiiMm = Ordered(Counts(band.Select(row => Number(row.RadiusMm))), 6),
                };
            }

            // Up to six bends of at least 10° are sampled, in the group's own order. A fitting
            // with no measured bend leaves the measured angle, implied radius and chord null.
            foreach (var row in sample.Where(item => item.AngleDegrees >= 10).Take(6))
            {
                measured.TryGetValue(row.Item.Id.GetIdValue(), out var geometry);
                brief.Samples.Add(new BendSample
                {
                    Id = row.Item.Id.GetIdValue(),
                    AngleDegrees = row.AngleDegrees,
                    RadiusMm = row.RadiusMm,
                    MeasuredAngleDegrees = geometry?.AngleDegrees,
                    ImpliedRadiusMm = geometry?.ImpliedRadiusMm,
                    ConnectorChordMm = geometry?.ChordMm,
                    CentreToEndMm = LengthParameter(row.Item, "Centre to End"),
                    ConduitLengthMm = LengthParameter(row.Item, "Conduit Length"),
                });
            }

            rows.Add(brief);
        }

        return rows.OrderByDescending(item => item.Count).ToList();
    }

    /// <summary>
    /// Each qualifying fitting is added twice, once under "&lt;diameter&gt; mm | all" and once
    /// under its angle band, so a diameter's "all" count equals the sum of its band counts.
    /// </summary>
    private static Dictionary<string, RadiusBandBrief> RadiusByDiameter(IReadOnlyList<FamilyInstance> fittings)
    {
        var rows = new List<(string Key, double Radius)>();
        foreach (var item in fittings)
        {
            var radius = LengthParameter(item, "Bend Radius");
            var angle = item.LookupParameter("Angle");
            var diameter = LengthParameter(item, "Nominal Diameter");
            // A fitting needs a bend radius, a nominal diameter and a double-valued angle; a
            // fitting that lacks any of them is skipped.
            if (!radius.HasValue || !diameter.HasValue || angle is not { StorageType: StorageType.Double, HasValue: true })
            {
                continue;
            }

            var band = AngleBand(angle.AsDouble() * 180.0 / Math.PI);
            // The diameter is already in mm rounded to one decimal, and Number drops trailing
            // zeros, so 21.0 gives the key "21 mm | all".
            rows.Add((Number(diameter.Value) + " mm | all", radius.Value));
            rows.Add((Number(diameter.Value) + " mm | " + band, radius.Value));
        }

        return rows.GroupBy(row => row.Key).OrderBy(group => group.Key, StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => new RadiusBandBrief
                {
                    Count = group.Count(),
                    MinMm = group.Min(row => row.Radius),
                    MaxMm = group.Max(row => row.Radius),
                    TopRadiiMm = Ordered(Counts(group.Select(row => Number(row.Radius))), 8),
                },
                StringComparer.Ordinal);
    }

    /// <summary>
    /// Anything at or above 89.5° falls in "d) 90", including angles over 90, so 89.6 counts as a
    /// right angle while 89.4 stays in "c) 45 to 89".
    /// </summary>
    private static string AngleBand(double degrees) =>
        degrees < 10 ? "a) under 10" : degrees < 45 ? "b) 10 to 45" : degrees < 89.5 ? "c) 45 to 89" : "d) 90";

    /// <summary>
    /// Null when the parameter is missing, is not a double, or has no value; otherwise feet are
    /// converted to millimetres and rounded to one decimal.
    /// </summary>
    private static double? LengthParameter(Element element, string name)
    {
        var parameter = element.LookupParameter(name);
        return parameter is { StorageType: StorageType.Double, HasValue: true }
            ? Math.Round(parameter.AsDouble() * FeetToMm, 1)
            : null;
    }

    /// <summary>
    /// Tallies parameters across all the given elements by definition name, so same-named
    /// parameters from different sources merge. Storage type and shared flag are taken from the
    /// first parameter met with that name.
    /// </summary>
    private static List<ParameterBrief> Census(IEnumerable<Element> elements)
    {
        var tallies = new Dictionary<string, ParameterTally>(StringComparer.Ordinal);
        foreach (var element in elements)
        {
            foreach (Parameter parameter in element.Parameters)
            {
                if (parameter.Definition == null || !parameter.HasValue)
                {
                    continue;
                }

                // Parameters whose text is null or blank are not counted as filled.
                var text = Text(parameter);
                if (string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }

                var name = parameter.Definition.Name;
                if (!tallies.TryGetValue(name, out var tally))
                {
                    tallies[name] = tally = new ParameterTally(parameter.StorageType.ToString(), parameter.IsShared);
                }

                tally.Add(text);
            }
        }

        // Most-filled parameters first, ties broken by name; DistinctCount is the number of values
        // stored, which stays at the cap once Capped is set.
        return tallies.OrderByDescending(pair => pair.Value.Filled).ThenBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => new ParameterBrief
            {
                Name = pair.Key,
                Storage = pair.Value.Storage,
                IsShared = pair.Value.Shared,
                FilledCount = pair.Value.Filled,
                DistinctCount = pair.Value.Values.Count,
                DistinctCapped = pair.Value.Capped,
                TopValues = Ordered(pair.Value.Values, TopValueCount),
            })
            .ToList();
    }

    /// <summary>
    /// Integers and doubles prefer Revit's display string with units. Without one, a double falls
    /// back to its raw internal value rounded to four places. An invalid element id returns null,
    /// so it is treated as empty.
    /// </summary>
    private static string? Text(Parameter parameter) => parameter.StorageType switch
    {
        StorageType.String => parameter.AsString(),
        StorageType.Integer => parameter.AsValueString() ?? parameter.AsInteger().ToString(CultureInfo.InvariantCulture),
        StorageType.Double => parameter.AsValueString() ?? Math.Round(parameter.AsDouble(), 4).ToString(CultureInfo.InvariantCulture),
        StorageType.ElementId => parameter.AsElementId() == ElementId.InvalidElementId
            ? null
            : parameter.AsValueString() ?? parameter.AsElementId().GetIdValue().ToString(CultureInfo.InvariantCulture),
        _ => null,
    };

    private static string? Symbol(FamilySymbol? symbol) =>
        symbol == null ? null : symbol.FamilyName + ": " + symbol.Name;

    /// <summary>
    /// Rounds to two decimals and drops trailing zeros, so 21.0 gives "21" and 15.80 gives "15.8".
    /// </summary>
    private static string Number(double value) =>
        Math.Round(value, 2).ToString("0.##", CultureInfo.InvariantCulture);

    private static Dictionary<string, int> Counts(IEnumerable<string> keys)
    {
        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var key in keys)
        {
            Bump(result, key);
        }

        return result;
    }

    /// <summary>
    /// Increments the count for the key, starting at 1 for a key not seen before.
    /// </summary>
    private static void Bump(Dictionary<string, int> counts, string key) =>
        counts[key] = counts.TryGetValue(key, out var count) ? count + 1 : 1;

    /// <summary>
    /// Highest counts first, ties by ordinal key, then cut to the limit; the default keeps
    /// everything.
    /// </summary>
    private static Dictionary<string, int> Ordered(Dictionary<string, int> counts, int limit = int.MaxValue) =>
        counts.OrderByDescending(pair => pair.Value).ThenBy(pair => pair.Key, StringComparer.Ordinal).Take(limit)
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);

    /// <summary>Distinct-value accumulator: capped, because Assembly Code and similar codes are unbounded.</summary>
    private sealed class ParameterTally
    {
        public ParameterTally(string storage, bool shared)
        {
            Storage = storage;
            Shared = shared;
            Values = new Dictionary<string, int>(StringComparer.Ordinal);
        }

        public string Storage { get; }
        public bool Shared { get; }
        public int Filled { get; private set; }
        public bool Capped { get; private set; }
        public Dictionary<string, int> Values { get; }

        /// <summary>
        /// Filled counts every call. Once 60 distinct values are stored, new values are dropped and
        /// Capped is set, while values already stored keep counting, so Filled can exceed the sum
        /// of the stored counts.
        /// </summary>
        public void Add(string text)
        {
            Filled++;
            if (Values.ContainsKey(text) || Values.Count < MaxDistinctValues)
            {
                Bump(Values, text);
            }
            else
            {
                Capped = true;
            }
        }
    }

    /// <summary>What the active view's filters do to an element: which filter if any gives it a colour.</summary>
    private sealed class ViewGraphics
    {
        private readonly Document _document;
        private readonly View _view;
        /// <summary>
        /// One state per parameter filter on the view, in the view's filter order, which decides
        /// which filter's colour wins in ColorKey.
        /// </summary>
        private readonly List<FilterState> _states = new();

        public ViewGraphics(Document document, View view)
        {
            _document = document;
            _view = view;
            // Only ParameterFilterElement filters are kept; any other filter kind on the view is
            // ignored.
            foreach (var id in view.GetFilters())
            {
                if (document.GetElement(id) is not ParameterFilterElement filter)
                {
                    continue;
                }

                var overrides = view.GetFilterOverrides(id);
                var brief = new FilterBrief
                {
                    Name = filter.Name,
                    Enabled = view.GetIsFilterEnabled(id),
                    Visible = view.GetFilterVisibility(id),
                    Categories = filter.GetCategories().Select(category => Autodesk.Revit.DB.Category.GetCategory(document, category)?.Name
                        ?? category.GetIdValue().ToString(CultureInfo.InvariantCulture)).ToList(),
                    Rule = Describe(document, filter.GetElementFilter()),
                    ProjectionLineColor = Hex(overrides.ProjectionLineColor),
                    SurfaceColor = Hex(overrides.SurfaceForegroundPatternColor),
                    CutLineColor = Hex(overrides.CutLineColor),
                };
                // The filter's colour is its projection line colour, else its surface pattern
                // colour, else its cut line colour, or null when it sets none.
                _states.Add(new FilterState(brief, filter, new HashSet<long>(filter.GetCategories().Select(category => category.GetIdValue())), brief.ProjectionLineColor ?? brief.SurfaceColor ?? brief.CutLineColor));
            }
        }

        /// <summary>
        /// Returns the same brief objects the states hold, so MatchedInView reflects every ColorKey
        /// call made before this is read.
        /// </summary>
        public List<FilterBrief> Filters => _states.Select(state => state.Brief).ToList();

        /// <summary>Element overrides first, then the first enabled, visible filter that catches it and sets a colour.</summary>
        public string ColorKey(Element element)
        {
            // Any colour set directly on the element wins over all filters.
            var own = Pick(_view.GetElementOverrides(element.Id));
            if (own != null)
            {
                return own + " (element override)";
            }

            var category = element.Category?.Id.GetIdValue();
            string? filterColor = null;
            foreach (var state in _states)
            {
                // A filter counts only when it is enabled and visible, covers the element's
                // category, and its rule passes; elements without a category never match.
                if (!state.Brief.Enabled || !state.Brief.Visible || category == null || !state.Categories.Contains(category.Value) || !Passes(state.Filter, element))
                {
                    continue;
                }

                // Every matching filter is counted, even after a colour has been chosen and even
                // if the filter sets no colour.
                state.Brief.MatchedInView++;
                // The first matching filter that has a colour wins; a matching filter without a
                // colour leaves the slot open for a later one.
                filterColor ??= state.Color == null ? null : state.Color + " (filter: " + state.Brief.Name + ")";
            }

            return filterColor ?? NoOverride;
        }

        private bool Passes(ParameterFilterElement filter, Element element)
        {
            try
            {
                var contents = filter.GetElementFilter();
                // A filter with no element filter matches everything in its categories; an
                // InvalidOperationException while testing counts as no match.
                return contents == null || contents.PassesFilter(_document, element.Id);
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                return false;
            }
        }

        private static string? Pick(OverrideGraphicSettings settings) =>
            Hex(settings.ProjectionLineColor) ?? Hex(settings.SurfaceForegroundPatternColor) ?? Hex(settings.CutLineColor);

        /// <summary>
        /// Invalid or missing colours give null; red 255, green 0, blue 0 becomes "#FF0000".
        /// </summary>
        private static string? Hex(Color? color) =>
            color is { IsValid: true } ? $"#{color.Red:X2}{color.Green:X2}{color.Blue:X2}" : null;

        /// <summary>
        /// Describes the filter recursively, joining parameter rules with AND and bracketing
        /// logical groups. Other filter kinds show only their class name.
        /// </summary>
        private static string Describe(Document document, ElementFilter? filter) => filter switch
        {
            null => "(none)",
            ElementParameterFilter parameters => string.Join(" AND ", parameters.GetRules().Select(rule => DescribeRule(document, rule))),
            LogicalAndFilter and => "(" + string.Join(" AND ", and.GetFilters().Select(item => Describe(document, item))) + ")",
            LogicalOrFilter or => "(" + string.Join(" OR ", or.GetFilters().Select(item => Describe(document, item))) + ")",
            _ => filter.GetType().Name,
        };

        private static string DescribeRule(Document document, FilterRule rule)
        {
            if (rule is FilterInverseRule inverse)
            {
                // Inverse rules are unwrapped recursively, so a doubly inverted rule reads "NOT
                // NOT ...".
                return "NOT " + DescribeRule(document, inverse.GetInnerRule());
            }

            var parameterId = rule.GetRuleParameter();
            var parameterNumber = parameterId.GetIdValue();
            // Non-negative ids are parameter elements and are named from the element, or from the
            // number if none is found; negative ids are cast to the BuiltInParameter enum for its
            // name.
            var parameter = parameterNumber >= 0
                ? document.GetElement(parameterId)?.Name ?? parameterNumber.ToString(CultureInfo.InvariantCulture)
                : ((BuiltInParameter)(int)parameterNumber).ToString();
            return rule switch
            {
                FilterStringRule text => $"{parameter} {text.GetEvaluator().GetType().Name} '{text.RuleString}'",
                FilterIntegerRule number => $"{parameter} {number.GetEvaluator().GetType().Name} {number.RuleValue}",
                FilterDoubleRule number => $"{parameter} {number.GetEvaluator().GetType().Name} {number.RuleValue.ToString(CultureInfo.InvariantCulture)}",
                FilterElementIdRule element => $"{parameter} {element.GetEvaluator().GetType().Name} {element.RuleValue.GetIdValue()}",
                _ => $"{parameter} {rule.GetType().Name}",
            };
        }

        /// <summary>
        /// Holds each filter's brief, the filter itself, its category ids as numbers for quick
        /// lookup, and the colour it applies.
        /// </summary>
        private sealed record FilterState(FilterBrief Brief, ParameterFilterElement Filter, HashSet<long> Categories, string? Color);
    }
}
