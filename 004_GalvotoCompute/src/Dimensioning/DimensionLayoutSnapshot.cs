/*
 * Captures one dimension-layout call as a snapshot record and rebuilds an equivalent layout input
 * from it. From copies the settings, requests, obstacles and crop, and turns each request's duct
 * or peno members into one flat Member record. ToInput reverses this: members that carry a
 * PenoAxis become peno members, and all others become ducts rebuilt from placeholder facts. The
 * profile's value-length function is not kept. An optional table of distance-to-length pairs is
 * stored instead, and ToInput turns that table back into a lookup function.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Pipeline;

namespace Galvoto.Compute.Dimensioning;

/// <summary>
/// A self-contained capture of one dimension-layout call.
/// <c>From</c> extracts primitive data from the domain model; <c>ToInput</c>
/// rebuilds an equivalent <see cref="DimensionLayoutInput"/>.
/// </summary>
public sealed record DimensionLayoutSnapshot(
    double ViewScale,
    DimensionSearchProfile Profile,
    DimensionRankingPreferences Preferences,
    double AlignmentReward,
    int StatesPerGroup,
    Rect2D? CropMm,
    IReadOnlyList<DimensionLayoutSnapshot.Request> Requests,
    IReadOnlyList<DimensionAvoidanceObstacle> Obstacles,
    double MaximumExtensionMm = 0,
    IReadOnlyList<DimensionLayoutSnapshot.ValueLength>? ValueLengths = null)
{
    /// <summary>
    /// Mirrors a DimensionRequest, with its members flattened into Member records.
    /// </summary>
    public sealed record Request(
        string RequestId,
        string ParentSegmentId,
        string RunId,
        DimensionGrid Grid,
        long GridRankingDuctId,
        IReadOnlyList<DimensionLayoutSnapshot.Member> Members,
        DimensionOffsetSplitReason SplitReason,
        double? OffsetChangeMm,
        Point2D MidpointMm)
    {
        /// <summary>
        /// Defaults to an empty array, so a request built without alternatives still gives a
        /// non-null list.
        /// </summary>
        public IReadOnlyList<DimensionGrid> Alternatives { get; init; } = Array.Empty<DimensionGrid>();
    }

    /// <summary>Tag length for a dimension of this raw length (mm).</summary>
    public sealed record ValueLength(double DistanceMm, double LengthMm);

    /// <param name="PenoAxis">
    /// Written only for <see cref="PenoMember"/>: its measured axis direction.
    /// </param>
    public sealed record Member(
        long Id,
        ShapeClassification Shape,
        double? WidthMm,
        DimensionGridPoint Start,
        DimensionGridPoint End,
        Vector2D? PenoAxis = null,
        DimensionStationRange? KeepOutMm = null);

    /// <summary>
    /// The optional valueLengths map has raw dimension distances as keys and tag lengths as values.
    /// When it is null, ToInput later rebuilds the profile with no value-length function.
    /// </summary>
    public static DimensionLayoutSnapshot From(
        DimensionLayoutInput input,
        IReadOnlyDictionary<double, double>? valueLengths = null)
    {
        ArgumentNullException.ThrowIfNull(input);
        var settings = input.Settings;

        // The profile's ValueLengthMm is cleared because a function cannot be stored as data. A
        // face-referencing peno is stored as Rectangular and any other peno as Round. Only pennos
        // get PenoAxis and KeepOutMm. Any member that is neither a duct nor a peno throws
        // ArgumentOutOfRangeException.
        return new DimensionLayoutSnapshot(
            ViewScale: settings.ViewScale,
            Profile: settings.Profile with { ValueLengthMm = null },
            Preferences: settings.Preferences,
            AlignmentReward: settings.AlignmentReward,
            StatesPerGroup: settings.StatesPerGroup,
            CropMm: input.CropMm,
            Requests: input.Requests.Select(request => new Request(
                request.RequestId,
                request.ParentSegmentId,
                request.RunId,
                request.Grid,
                request.GridRankingDuctId,
                request.MembersInOrder.Select(member => member switch
                {
                    DimensionOffsetMember duct => new Member(
                        duct.ElementId,
                        duct.Duct.Geometry.ShapeClassification,
                        duct.Duct.Width,
                        duct.Start,
                        duct.End),
                    PenoMember peno => new Member(
                        peno.ElementId,
                        peno.ReferencesFace
                            ? ShapeClassification.Rectangular
                            : ShapeClassification.Round,
                        peno.FaceWidthMm,
                        peno.Start,
                        peno.End,
                        peno.MeasuredAxis,
                        peno.KeepOutMm),
                    _ => throw new ArgumentOutOfRangeException(
                        nameof(input), member.GetType().Name, "Snapshots cover duct and peno members.")
                }).ToArray(),
                request.SplitReason,
                request.OffsetChangeMm,
                request.MidpointMm)
            {
                // The request's alternatives list is assigned directly to the snapshot request.
                Alternatives = request.Alternatives
            }).ToArray(),
            Obstacles: input.Obstacles,
            MaximumExtensionMm: settings.MaximumExtensionMm,
            ValueLengths: valueLengths is null
                ? null
                : valueLengths.Select(pair => new ValueLength(pair.Key, pair.Value)).ToArray());
    }

    /// <summary>
    /// When the caller passes settings, they are used as given, and the snapshot's own settings
    /// values, including the value-length table, are ignored. Otherwise the settings are rebuilt
    /// from the snapshot with PlacesPastGrid set to true.
    /// </summary>
    public DimensionLayoutInput ToInput(DimensionLayoutSettings? settings = null)
    {
        // The member kind depends only on whether PenoAxis is present. A Rectangular shape sets
        // ReferencesFace, and a missing width becomes a face width of 0.
        var requests = Requests.Select(request => new DimensionRequest(
            request.RequestId,
            request.ParentSegmentId,
            request.RunId,
            request.Grid,
            request.GridRankingDuctId,
            request.Members.Select(member => member.PenoAxis is { } axis
                ? (IDimensionMember)new PenoMember(
                    ElementKey.Host(member.Id), member.Start, member.End,
                    ReferencesFace: member.Shape == ShapeClassification.Rectangular,
                    FaceWidthMm: member.WidthMm ?? 0,
                    MeasuredAxis: axis,
                    KeepOutMm: member.KeepOutMm)
                : new DimensionOffsetMember(Duct(member), member.Start, member.End)).ToArray(),
            request.SplitReason,
            request.OffsetChangeMm,
            request.MidpointMm)
        {
            // The alternatives list is handed back to the rebuilt request.
            Alternatives = request.Alternatives
        }).ToArray();

        return new DimensionLayoutInput(
            requests,
            Obstacles,
            CropMm,
            settings ?? new DimensionLayoutSettings(
                ViewScale,
                Profile with { ValueLengthMm = Lengths() },
                Preferences,
                AlignmentReward,
                StatesPerGroup,
                MaximumExtensionMm,
                PlacesPastGrid: true));
    }

    /// <summary>
    /// Returns null when there is no table or the table is empty, so the profile then has no
    /// value-length function.
    /// </summary>
    private Func<double, double?>? Lengths()
    {
        if (ValueLengths is not { Count: > 0 })
        {
            return null;
        }

        // If the same distance appears more than once, the first entry wins. For example, the
        // pairs (100, 12) and (100, 15) give 100 → 12.
        var lengths = ValueLengths
            .GroupBy(value => value.DistanceMm)
            .ToDictionary(group => group.Key, group => group.First().LengthMm);
        // The lookup needs an exact match on the double key. A distance of 100 finds 12, but
        // 100.0001 returns null.
        return distanceMm => lengths.TryGetValue(distanceMm, out var lengthMm)
            ? lengthMm
            : null;
    }

    private static NormalizedDuct Duct(Member member) => new()
    {
        ElementId = ElementKey.Host(member.Id),
        Group = ElementGroup.Duct,
        InstanceName = string.Empty,
        FamilyName = string.Empty,
        TypeName = string.Empty,
        Mark = string.Empty,
        SourceKind = DuctSourceKind.Standard,
        Run = new DuctRunFacts { RunId = string.Empty, PositionInRun = 0, RunSegmentCount = 1 },
        ViewGeometry = new DuctViewGeometryFacts
        {
            CrossesViewCutPlane = false,
            ContinuationDirection = null
        },
        Geometry = new GeometryFacts
        {
            AxisVector2D = new Vector2D(1, 0),
            IsSloped = false,
            Slope = 0,
            Midpoint = new Point3D(0, 0, 0),
            CanFitInsideTag = true,
            ShapeClassification = member.Shape
        },
        Width = member.WidthMm,
        Length = 0,
        CenterElevation = 0,
        BottomElevation = 0,
        TopElevation = 0,
        SystemAbbreviation = string.Empty
    };
}
