/*
 * Holds the data a conduit survey reads and reports. ConduitNetwork carries what was read from the
 * model: graph nodes, elements keyed by id, a NonLineConduits count and whether the whole model
 * was read. SurveyJson nests the report shapes under ConduitSurveyReport. Most members are
 * init-only and default to "" or an empty collection, so a section that was never filled stays
 * empty rather than null. RunRow.From is the only member that runs logic: it passes a run, the
 * network and a comments map to ConduitSurveyReader to collect the run's comments and open ends.
 */
using Autodesk.Revit.DB;
using Galvoto.Compute.Conduit.DebugSurvey;

namespace Galvoto.Revit.DebugConduitSurvey;

/// <summary>The conduits and fittings read for a survey: graph nodes, their elements, and the scope read.</summary>
internal sealed class ConduitNetwork
{
    public List<NetworkNode> Nodes { get; init; } = [];
    /// <summary>
    /// Keyed by the numeric id value, so lookups need the long rather than a Revit ElementId.
    /// </summary>
    public Dictionary<long, Element> Elements { get; init; } = [];
    public int NonLineConduits { get; init; }
    public bool WholeModel { get; init; }
}

/// <summary>The JSON shapes the conduit survey writes.</summary>
internal static class SurveyJson
{
    /// <summary>
    /// Summary is the only nullable section, so a reader must check it; every other section is at
    /// worst empty.
    /// </summary>
    internal sealed class ConduitSurveyReport
    {
        public string CapturedAtLocal { get; init; } = "";
        public string Revit { get; init; } = "";
        public string Document { get; init; } = "";
        public string View { get; init; } = "";
        public string Scope { get; init; } = "";
        public Dictionary<string, int> Counts { get; init; } = [];
        public Dictionary<string, int> CategoryCensus { get; init; } = [];
        public List<string> Links { get; init; } = [];
        public List<ConduitTypeBrief> ConduitTypes { get; init; } = [];
        public List<SizeTableBrief> SizeTables { get; init; } = [];
        public List<FittingTypeBrief> FittingTypes { get; init; } = [];
        public List<ParameterBendBrief> ParameterBends { get; init; } = [];
        /// <summary>
        /// Keyed by the diameter written as text, since JSON object keys are strings.
        /// </summary>
        public Dictionary<string, RadiusBandBrief> RadiusByDiameter { get; init; } = [];
        public List<ParameterBrief> ConduitParameters { get; init; } = [];
        public List<ParameterBrief> FittingParameters { get; init; } = [];
        public List<FilterBrief> ViewFilters { get; init; } = [];
        public Dictionary<string, int> ColorUse { get; init; } = [];
        /// <summary>
        /// A map of maps: each outer key carries its own name-to-count dictionary.
        /// </summary>
        public Dictionary<string, Dictionary<string, int>> ColorByComments { get; init; } = [];
        public ConduitSurveySummary? Summary { get; init; }
        public Dictionary<string, ConduitSurveySummary> SystemsByComments { get; init; } = [];
    }

    internal sealed class ConduitTypeBrief
    {
        public long Id { get; init; }
        public string Name { get; init; } = "";
        public bool IsWithFitting { get; init; }
        public int InstanceCount { get; init; }
        /// <summary>
        /// Diameter text mapped to how many instances carry it.
        /// </summary>
        public Dictionary<string, int> DiametersMm { get; init; } = [];
        /// <summary>
        /// Null when no elbow was recorded for the type.
        /// </summary>
        public string? Elbow { get; init; }
        public List<string> RoutingPreferences { get; init; } = [];
    }

    internal sealed class SizeTableBrief
    {
        public string Name { get; init; } = "";
        /// <summary>
        /// Rows has a getter only, so callers add to the existing list after construction instead
        /// of assigning a new one.
        /// </summary>
        public List<SizeRowBrief> Rows { get; } = [];
    }

    internal sealed class SizeRowBrief
    {
        public double NominalMm { get; init; }
        public double InnerMm { get; init; }
        public double OuterMm { get; init; }
        public double BendRadiusMm { get; init; }
    }

    internal sealed class FittingTypeBrief
    {
        public long SymbolId { get; init; }
        public string Label { get; init; } = "";
        public string? PartType { get; init; }
        public int InstanceCount { get; init; }
        /// <summary>
        /// Also get-only. Ordinal keys keep parameter names that differ only in case as separate
        /// entries.
        /// </summary>
        public Dictionary<string, string> TypeParameters { get; } = new(StringComparer.Ordinal);
    }

    internal sealed class ParameterBendBrief
    {
        public string Label { get; init; } = "";
        public int Count { get; init; }
        public double RadiusMinMm { get; init; }
        public double RadiusMaxMm { get; init; }
        public Dictionary<string, int> RadiiMm { get; init; } = [];
        /// <summary>
        /// ByAngleBand and Samples are get-only and filled after the brief is created; band names
        /// compare ordinally.
        /// </summary>
        public Dictionary<string, RadiusBandBrief> ByAngleBand { get; } = new(StringComparer.Ordinal);
        public List<BendSample> Samples { get; } = [];
    }

    internal sealed class BendSample
    {
        public long Id { get; init; }
        public double AngleDegrees { get; init; }
        public double RadiusMm { get; init; }
        /// <summary>
        /// The measured and derived values are nullable, so a sample whose measurement could not be
        /// taken still records its id, angle and radius.
        /// </summary>
        public double? MeasuredAngleDegrees { get; init; }
        public double? ImpliedRadiusMm { get; init; }
        public double? ConnectorChordMm { get; init; }
        public double? CentreToEndMm { get; init; }
        public double? ConduitLengthMm { get; init; }
    }

    internal sealed class RadiusBandBrief
    {
        public int Count { get; init; }
        public double MinMm { get; init; }
        public double MaxMm { get; init; }
        public Dictionary<string, int> TopRadiiMm { get; init; } = [];
    }

    internal sealed class ParameterBrief
    {
        public string Name { get; init; } = "";
        public string Storage { get; init; } = "";
        public bool IsShared { get; init; }
        public int FilledCount { get; init; }
        public int DistinctCount { get; init; }
        public bool DistinctCapped { get; init; }
        /// <summary>
        /// Value text mapped to the number of elements that hold it.
        /// </summary>
        public Dictionary<string, int> TopValues { get; init; } = [];
    }

    internal sealed class FilterBrief
    {
        public string Name { get; init; } = "";
        public bool Enabled { get; init; }
        public bool Visible { get; init; }
        public List<string> Categories { get; init; } = [];
        public string Rule { get; init; } = "";
        public string? ProjectionLineColor { get; init; }
        public string? SurfaceColor { get; init; }
        public string? CutLineColor { get; init; }
        /// <summary>
        /// The only settable property here, so the in-view match count can be set after the rest of
        /// the filter is built.
        /// </summary>
        public int MatchedInView { get; set; }
    }

    internal sealed class FreeEndBrief
    {
        public long ConduitId { get; init; }
        public string Type { get; init; } = "";
        public double? DiameterMm { get; init; }
        /// <summary>
        /// Both arrays default to empty, so an end without a known point or direction serialises as
        /// [] rather than null.
        /// </summary>
        public double[] PointMm { get; init; } = [];
        public double[] Outward { get; init; } = [];
    }

    /// <summary>One run: the analysed run, its circuit comments and its open ends.</summary>
    internal sealed class RunRow
    {
        /// <summary>
        /// Declared non-null with null!; From always sets it, and any other construction must set
        /// it too.
        /// </summary>
        public ConduitRun Run { get; init; } = null!;
        public IReadOnlyList<string> Comments { get; init; } = [];
        public List<FreeEndBrief> FreeEnds { get; init; } = [];

        /// <summary>
        /// All derived data comes from ConduitSurveyReader; the row itself only pairs it with the
        /// run.
        /// </summary>
        public static RunRow From(ConduitRun run, ConduitNetwork network, Dictionary<long, string> comments) => new()
        {
            Run = run,
            Comments = ConduitSurveyReader.RunComments(run, network, comments),
            FreeEnds = ConduitSurveyReader.FreeEnds(run, network),
        };
    }
}
