using System.Text.Json;
using Galvoto.Compute.Topology.PipeGrouping;
using Galvoto.Compute.Topology.PipeRuns;

namespace Galvoto.Compute.Playground;

/// <summary>The JSON schema for the pipe-leader playground.</summary>
public sealed class PipeScene
{
    public string Name { get; set; } = string.Empty;
    public string CapturedAt { get; set; } = string.Empty;

    /// <summary>Elevation feet facing, in model-space mm. A Revit sheet elevation is
    /// horizontal along its own right edge and vertical along its own up edge, so
    /// the playground's (x, y) sheet coordinates need this basis to become 3D model
    /// points again.</summary>
    public double[] ViewRight { get; set; } = [1.0, 0.0];

    /// <summary>Unit toward the reader along the view depth axis, in model-space
    /// mm — which is exactly the per-element drop-link segment's own direction.</summary>
    public double[] ViewDirection { get; set; } = [0.0, 0.0, 1.0];

    /// <summary>
    /// When read with System.Text.Json, properties missing from the JSON keep these initializers,
    /// so such a scene loads at scale 50 with a 900 × 200 mm tag.
    /// </summary>
    public double ViewScale { get; set; } = 50.0;
    public double TagWidthMm { get; set; } = 900.0;
    public double TagHeightMm { get; set; } = 200.0;
    public List<PipeScenePipe> Pipes { get; set; } = new();
    public List<PipeSceneObstacle> Obstacles { get; set; } = new();
}

public sealed class PipeScenePipe
{
    public long ElementId { get; set; }
    /// <summary>
    /// Start and End each hold three model-space coordinates. Both default to the origin, so an
    /// unset pipe has zero length.
    /// </summary>
    public double[] Start { get; set; } = new double[3];
    public double[] End { get; set; } = new double[3];
    /// <summary>
    /// A null insulation thickness is a distinct state from a zero thickness, and readers must tell
    /// the two apart.
    /// </summary>
    public double DiameterMm { get; set; }
    /// <summary>The insulation's own thickness, reported by Revit separately from
    /// the pipe's diameter.</summary>
    public double? InsulationThicknessMm { get; set; }
    public string? System { get; set; }
    public double CenterElevationMm { get; set; }
}

/// <summary>
/// Points hold x, y pairs, so a footprint needs an even count of values. A rectangle takes eight.
/// </summary>
public sealed class PipeSceneObstacle
{
    public long ElementId { get; set; }
    public string Kind { get; set; } = "element";

    /// <summary>A flat 2D footprint, <c>[x1, y1, x2, y2, ...]</c>.</summary>
    public double[] Points { get; set; } = Array.Empty<double>();
}

/// <summary>
/// A saved copy of the whole pipe-run problem extracted in top view: every
/// modeled pipe grouped, measured from its run's actual slope and surface. A
/// finished tagging pass is reducible into this diagram's own picture but not
/// backwards — too many families of plan can produce it — so scenario authoring
/// can only start here and only from a fresh extraction, where its outcome
/// really does come from this one file.
/// </summary>
public sealed class PipeRunScene
{
    public string Name { get; set; } = string.Empty;
    public string CapturedAt { get; set; } = string.Empty;
    /// <summary>
    /// Where this diagram's elements actually came from, distinguishing a
    /// selection the user explicitly handed over from the whole-model extraction
    /// of the same context.
    /// </summary>
    public bool FromSelection { get; set; }
    public double ViewScale { get; set; } = 50.0;
    /// <summary>
    /// Pipes defaults to an empty array rather than null, so a scene saved without pipes still
    /// enumerates.
    /// </summary>
    public IReadOnlyList<PipeGroupingInput> Pipes { get; set; } =
        Array.Empty<PipeGroupingInput>();

    /// <summary>
    /// The full extraction input. Null when the source scene predates the
    /// diagram's having one, in which case gathering elements cannot really have
    /// happened at extraction and the diagram must not claim that it did.
    /// </summary>
    public PipeRunInput? Input { get; set; }
}

public sealed class PipeSceneResult
{
    public string Name { get; set; } = string.Empty;
    public Dictionary<string, double> Weights { get; set; } = new();
    public List<PipeSceneComb> Combs { get; set; } = new();
    public List<PipeSceneFailure> Failures { get; set; } = new();
    /// <summary>
    /// Score starts as an all-zero score rather than null.
    /// </summary>
    public PipeSceneScore Score { get; set; } = new();
}

public sealed class PipeSceneComb
{
    public int Key { get; set; }
    public int GroupId { get; set; }
    public string Shape { get; set; } = string.Empty;
    public double Cost { get; set; }
    public double AloneCost { get; set; }
    public double AngledReachMm { get; set; }

    /// <summary>The tag-box's centre, how far up the vertical leader it was
    /// extended past its own floor-length center — the component by which its
    /// perpendicular clear half-height alone already clears the top of every
    /// shadow. Zero when the object's shadow was the only constraint (see
    /// <see cref="TagRect.ExtraBlockOffset"/>).</summary>
    public double ExtraBlockOffsetMm { get; set; }

    /// <summary>How far the vertical leader's bend was pushed along its own
    /// horizontal segment to clear the object's single-sided shadow band —
    /// zero when no slide was needed, or always zero when the options this
    /// comb was placed under disallowed sliding.</summary>
    public double AlongShiftMm { get; set; }

    /// <summary>The angle of the leader's initial bend, in degrees.</summary>
    public double DepartureAngleDegrees { get; set; } = 90.0;

    public List<long> Crossings { get; set; } = new();
    public List<PipeSceneLeader> Leaders { get; set; } = new();
}

/// <summary>
/// TagBox lists both x bounds before both y bounds, unlike the interleaved x, y pairs of Path.
/// </summary>
public sealed class PipeSceneLeader
{
    public long ElementId { get; set; }

    /// <summary>A flat 2D polyline, <c>[x1, y1, x2, y2, ...]</c>.</summary>
    public double[] Path { get; set; } = Array.Empty<double>();

    /// <summary>One leader's tag footprint, <c>[xmin, xmax, ymin, ymax]</c>.</summary>
    public double[] TagBox { get; set; } = Array.Empty<double>();
}

public sealed class PipeSceneFailure
{
    public int Key { get; set; }
    public int GroupId { get; set; }
    public string Reason { get; set; } = string.Empty;
}

public sealed class PipeSceneScore
{
    public int Placed { get; set; }
    public int Failed { get; set; }
    public int Unplaceable { get; set; }
    public double TotalOutwardMm { get; set; }
    public double TotalAlongShiftMm { get; set; }
    public double TotalAngledReachMm { get; set; }
    public int TotalCrossings { get; set; }
    public double TotalRegret { get; set; }
    public double WorstRegret { get; set; }
}
