using System;
using System.Collections.Generic;
using System.Linq;
using Galvoto.Compute.Dimensioning;
using Galvoto.Compute.Logging;

namespace Galvoto.Revit.UI.Progress;

// The numbers a run's window is made of: the stages it walks through, what each stage is
// called, how much of the bar it fills, and how a stage's own steps spread over it.
internal sealed class ProgressWindowProfile
{
    // Tagging's bar sections: reading the elements, preparing the data, measuring the tags,
    // calculating their positions, then finishing them. Tag work that draws the view first
    // shows that as a section too.
    private static (PhaseKind First, PhaseKind Last)[] TaggingSpans => new[]
    {
        (PhaseKind.CollectTagInputs, PhaseKind.CollectTagInputs),
        (PhaseKind.PrepareTagData, PhaseKind.CollectConnectors),
        (PhaseKind.MeasureTags, PhaseKind.MeasureTags),
        (PhaseKind.CalculateTagPositions, PhaseKind.CalculateTagPositions),
        (PhaseKind.PlaceTags, PhaseKind.Skip),
    };

    public static ProgressWindowProfile AutoTag { get; } = ForTagging(
        "Galvoto Auto-Tag", "Auto-Tag is running...", drawsViewFirst: false);

    public static ProgressWindowProfile Emz { get; } = ForTagging(
        "Galvoto EMZ", "EMZ is running...", drawsViewFirst: true);

    private ProgressWindowProfile(string title, string runningText, string discardText,
        Dictionary<PhaseKind, string> stageNames, Dictionary<PhaseKind, double> stageWeights,
        Dictionary<PhaseKind, double[]> stageStepShares, PhaseKind[] executionOrder,
        (PhaseKind First, PhaseKind Last)[] spans)
    {
        Title = title;
        RunningText = runningText;
        DiscardText = discardText;
        StageNames = stageNames;
        StageWeights = stageWeights;
        StageStepShares = stageStepShares;
        // The dictionaries are kept as passed, not copied, and every factory builds fresh ones, so
        // no two profiles share them.
        ExecutionOrderIndex = BuildExecutionOrderIndex(executionOrder);
        BarSegments = BuildBarSegments(spans, stageWeights);
    }

    private static ProgressWindowProfile ForTagging(string title, string runningText, bool drawsViewFirst)
    {
        var stageNames = new Dictionary<PhaseKind, string>
        {
            [PhaseKind.DrawView] = "Drawing the view",
            [PhaseKind.Initialize] = "Preparing...",
            [PhaseKind.LoadSettings] = "Preparing...",
            [PhaseKind.ResolveView] = "Preparing...",
            [PhaseKind.CollectTagInputs] = "Reading elements",
            [PhaseKind.PrepareTagData] = "Preparing data",
            [PhaseKind.ReadExisting] = "Removing existing tags",
            [PhaseKind.PrepareTags] = "Applying tag rules",
            [PhaseKind.CollectConnectors] = "Reading drawing annotations",
            [PhaseKind.MeasureTags] = "Measuring tags",
            [PhaseKind.CalculateTagPositions] = "Calculating tag positions",
            [PhaseKind.PlaceTags] = "Finishing tags",
            [PhaseKind.Skip] = "Finishing tags",
        };
        // Without the view drawing, these weights add up to 1.00, and EMZ adds 0.10 for DrawView
        // on top. Initialize, LoadSettings and ResolveView have names but no weights, so they fill
        // no part of any section.
        var stageWeights = new Dictionary<PhaseKind, double>
        {
            [PhaseKind.DrawView] = drawsViewFirst ? 0.10 : 0,
            [PhaseKind.CollectTagInputs] = 0.16,
            [PhaseKind.PrepareTagData] = 0.01,
            [PhaseKind.ReadExisting] = 0.02,
            [PhaseKind.PrepareTags] = 0.02,
            [PhaseKind.CollectConnectors] = 0.04,
            [PhaseKind.MeasureTags] = 0.19,
            [PhaseKind.CalculateTagPositions] = 0.49,
            [PhaseKind.PlaceTags] = 0.06,
            [PhaseKind.Skip] = 0.01,
        };
        // Each stage's shares add up to 1.00, and the array length is its step count. For example,
        // MeasureTags' first step takes 0.55 of its 0.19, which is 0.1045.
        var stageStepShares = new Dictionary<PhaseKind, double[]>
        {
            [PhaseKind.CollectConnectors] = new[] { 0.35, 0.15, 0.25, 0.15, 0.10 },
            [PhaseKind.MeasureTags] = new[] { 0.55, 0.05, 0.25, 0.10, 0.05 },
            [PhaseKind.CalculateTagPositions] = new[] { 0.55, 0.25, 0.14, 0.06 },
            [PhaseKind.PlaceTags] = new[] { 0.65, 0.10, 0.05, 0.15, 0.05 },
            [PhaseKind.Skip] = new[] { 0.40, 0.40, 0.20 },
        };
        // CollectConnectors runs before PrepareTags, though the names list them the other way
        // round. DrawView stays in the order even when it weighs 0.
        var executionOrder = new[]
        {
            PhaseKind.DrawView, PhaseKind.CollectTagInputs, PhaseKind.PrepareTagData,
            PhaseKind.ReadExisting, PhaseKind.CollectConnectors, PhaseKind.PrepareTags,
            PhaseKind.MeasureTags, PhaseKind.CalculateTagPositions,
            PhaseKind.PlaceTags, PhaseKind.Skip,
        };

        // TaggingSpans builds a new array on every read, so putting DrawView in front never alters
        // AutoTag's spans.
        var spans = drawsViewFirst
            ? new[] { (PhaseKind.DrawView, PhaseKind.DrawView) }.Concat(TaggingSpans).ToArray()
            : TaggingSpans;
        // Both tagging profiles show the same discard text.
        return new ProgressWindowProfile(title, runningText, "No tags will be kept.",
            stageNames, stageWeights, stageStepShares, executionOrder, spans);
    }

    // What the window draws on: the title above the bar, the sentence beside it, what
    // Discard says it throws away, and the stages a run is reported in.
    public string Title { get; }
    public string RunningText { get; }
    public string DiscardText { get; }
    public IReadOnlyDictionary<PhaseKind, string> StageNames { get; }
    public IReadOnlyDictionary<PhaseKind, double> StageWeights { get; }

    // How each stage's steps are weighted, where a stage has steps of unequal weight.
    public IReadOnlyDictionary<PhaseKind, double[]> StageStepShares { get; }

    // Where each stage falls in the order the engine runs them, whatever the order the
    // enum lists them in: -1 for a stage this run does not have.
    public int[] ExecutionOrderIndex { get; }

    // One segment per section the bar is drawn in; a section covers one stage or several.
    public StageSegment[] BarSegments { get; }

    // One section of the bar: the first and last stage it covers, and how much of the bar
    // they fill.
    public sealed record StageSegment(PhaseKind First, PhaseKind Last, double Weight);

    private static int[] BuildExecutionOrderIndex(PhaseKind[] executionOrder)
    {
        // Sized for enum values 0 to 15. A stage in the execution order whose value is 16 or more
        // throws IndexOutOfRangeException here.
        var index = new int[16];
        for (var I = 0; I < index.Length; I++)
        {
            index[I] = -1;
        }

        for (var I = 0; I < executionOrder.Length; I++)
        {
            // If a stage is listed twice, its later position wins. A stage left out keeps -1, as
            // Initialize does in the tagging runs.
            index[(int)executionOrder[I]] = I;
        }

        return index;
    }

    private static StageSegment[] BuildBarSegments((PhaseKind First, PhaseKind Last)[] spans,
        IReadOnlyDictionary<PhaseKind, double> weights)
    {
        var segments = new StageSegment[spans.Length];
        for (var I = 0; I < spans.Length; I++)
        {
            var weight = 0d;
            // A stage with no weight entry adds nothing. A weighted stage that falls inside no
            // span adds its weight to no section.
            foreach (var (stage, stageWeight) in weights)
            {
                // This compares enum values, not execution order. A section therefore takes in
                // every weighted stage the enum lists between First and Last, even stages its span
                // does not name.
                if (stage >= spans[I].First && stage <= spans[I].Last)
                {
                    weight += stageWeight;
                }
            }

            segments[I] = new StageSegment(spans[I].First, spans[I].Last, weight);
        }

        return segments;
    }

    // Auto Dimension's window names what a run reads; ducts and pipes each have a profile
    // of their own.
    public static ProgressWindowProfile AutoDimension { get; } = Dimension("Reading ducts and grids");
    /// <summary>
    /// The ducts, pipes and ducts-and-pipes profiles are built once and shared. Every other mix
    /// builds a new profile on each call.
    /// </summary>
    private static ProgressWindowProfile AutoDimensionPipes { get; } = Dimension("Reading pipes and grids");

    // A run that dimensions the ducts and then the pipes.
    private static ProgressWindowProfile AutoDimensionDuctsAndPipes { get; } = ThenPipes("ducts", "duct");

    // Picks the profile for the element types a run reads.
    public static ProgressWindowProfile ForAutoDimension(DimensionElementTypes types) => types switch
    {
        DimensionElementTypes.Ducts => AutoDimension,
        DimensionElementTypes.Pipes => AutoDimensionPipes,
        DimensionElementTypes.DuctsAndPipes => AutoDimensionDuctsAndPipes,
        DimensionElementTypes.Penetrations => Dimension("Reading penetrations and grids"),
        DimensionElementTypes.DuctsAndPenetrations => Dimension("Reading ducts, penetrations and grids"),
        DimensionElementTypes.PenetrationsAndPipes => ThenPipes("penetrations", "penetration"),
        DimensionElementTypes.DuctsPipesAndPenetrations => ThenPipes("ducts, penetrations", "duct and penetration"),
        _ => throw new ArgumentOutOfRangeException(nameof(types), types, "A run reads ducts, pipes, penetrations or a mix."),
    };

    // The stages the pipes' dimensioning is reported in: a stage of its own when ducts or
    // penetrations are dimensioned first, otherwise the positioning and placing stages.
    public static (PhaseKind First, PhaseKind Last) AutoDimensionPipePhases(DimensionElementTypes types)
        => types.HasFlag(DimensionElementTypes.Ducts) || types.HasFlag(DimensionElementTypes.Penetrations)
            ? (PhaseKind.Skip, PhaseKind.Skip)
            : (PhaseKind.CalculateTagPositions, PhaseKind.PlaceTags);

    private static ProgressWindowProfile Dimension(string readingStage)
    {
        var stageNames = new Dictionary<PhaseKind, string>
        {
            [PhaseKind.CollectTagInputs] = readingStage,
            [PhaseKind.CollectConnectors] = "Finding tags and linework in the way",
            [PhaseKind.CalculateTagPositions] = "Choosing dimension positions",
            [PhaseKind.PlaceTags] = "Placing dimensions",
        };
        // These add up to 1.00. With one stage per section, each section weighs what its stage
        // does: 0.12, 0.70, 0.08 and 0.10.
        var stageWeights = new Dictionary<PhaseKind, double>
        {
            [PhaseKind.CollectTagInputs] = 0.12,
            [PhaseKind.CollectConnectors] = 0.70,
            [PhaseKind.CalculateTagPositions] = 0.08,
            [PhaseKind.PlaceTags] = 0.10,
        };
        // Only the connector stage has unequal steps; its first takes 0.30 of 0.70, which is 0.21.
        var stageStepShares = new Dictionary<PhaseKind, double[]>
        {
            [PhaseKind.CollectConnectors] = new[] { 0.30, 0.65, 0.05 },
        };
        var executionOrder = new[]
        {
            PhaseKind.CollectTagInputs, PhaseKind.CollectConnectors,
            PhaseKind.CalculateTagPositions, PhaseKind.PlaceTags,
        };
        return new ProgressWindowProfile("Galvoto Auto Dimension", "Auto Dimension is running...",
            "No dimensions will be added.", stageNames, stageWeights,
            stageStepShares, executionOrder,
            new[]
            {
                (PhaseKind.CollectTagInputs, PhaseKind.CollectTagInputs),
                (PhaseKind.CollectConnectors, PhaseKind.CollectConnectors),
                (PhaseKind.CalculateTagPositions, PhaseKind.CalculateTagPositions),
                (PhaseKind.PlaceTags, PhaseKind.PlaceTags),
            });
    }

    // A run that dimensions the pipes after other elements gets a stage of its own for the pipes.
    private static ProgressWindowProfile ThenPipes(string reading, string first)
    {
        // `first` goes into the positioning and placing names, so "duct" gives "Placing duct
        // dimensions". The pipes are reported under Skip.
        var stageNames = new Dictionary<PhaseKind, string>
        {
            [PhaseKind.CollectTagInputs] = $"Reading {reading}, pipes and grids",
            [PhaseKind.CollectConnectors] = "Finding tags and linework in the way",
            [PhaseKind.CalculateTagPositions] = $"Choosing {first} dimension positions",
            [PhaseKind.PlaceTags] = $"Placing {first} dimensions",
            [PhaseKind.Skip] = "Dimensioning pipes",
        };
        // These also add up to 1.00. Skip's 0.11 is the pipes' own stage, split evenly over its
        // two steps.
        var stageWeights = new Dictionary<PhaseKind, double>
        {
            [PhaseKind.CollectTagInputs] = 0.12,
            [PhaseKind.CollectConnectors] = 0.62,
            [PhaseKind.CalculateTagPositions] = 0.07,
            [PhaseKind.PlaceTags] = 0.08,
            [PhaseKind.Skip] = 0.11,
        };
        var stageStepShares = new Dictionary<PhaseKind, double[]>
        {
            [PhaseKind.CollectConnectors] = new[] { 0.30, 0.65, 0.05 },
            [PhaseKind.Skip] = new[] { 0.50, 0.50 },
        };
        var executionOrder = new[]
        {
            PhaseKind.CollectTagInputs, PhaseKind.CollectConnectors, PhaseKind.CalculateTagPositions,
            PhaseKind.PlaceTags, PhaseKind.Skip,
        };
        return new ProgressWindowProfile("Galvoto Auto Dimension", "Auto Dimension is running...",
            "No dimensions will be added.", stageNames, stageWeights,
            stageStepShares, executionOrder,
            new[]
            {
                (PhaseKind.CollectTagInputs, PhaseKind.CollectTagInputs),
                (PhaseKind.CollectConnectors, PhaseKind.CollectConnectors),
                (PhaseKind.CalculateTagPositions, PhaseKind.CalculateTagPositions),
                (PhaseKind.PlaceTags, PhaseKind.PlaceTags),
                (PhaseKind.Skip, PhaseKind.Skip),
            });
    }

    // A section run reads ducts, equipment or both; the window names what it reads.
    public static ProgressWindowProfile ForAutoDimensionSection(DimensionElementTypes types) => types switch
    {
        DimensionElementTypes.Ducts => Dimension("Reading ducts and levels"),
        DimensionElementTypes.Equipment => Dimension("Reading equipment and levels"),
        DimensionElementTypes.DuctsAndEquipment => Dimension("Reading ducts, equipment and levels"),
        _ => throw new ArgumentOutOfRangeException(nameof(types), types, "A section run reads ducts, equipment or both."),
    };
}
