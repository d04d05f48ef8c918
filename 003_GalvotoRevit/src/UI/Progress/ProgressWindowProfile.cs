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
        (PhaseKind.ElementExtraction, PhaseKind.ElementExtraction),
        (PhaseKind.PipelineTransform, PhaseKind.PreExistingTagScan),
        (PhaseKind.Measurement, PhaseKind.Measurement),
        (PhaseKind.Placement, PhaseKind.Placement),
        (PhaseKind.WriteBack, PhaseKind.ReviewBuild),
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
            [PhaseKind.ViewDrawing] = "Drawing the view",
            [PhaseKind.ConfigLoad] = "Preparing...",
            [PhaseKind.HealthCheck] = "Preparing...",
            [PhaseKind.TagFamilyRepair] = "Preparing...",
            [PhaseKind.ElementExtraction] = "Reading elements",
            [PhaseKind.PipelineTransform] = "Preparing data",
            [PhaseKind.RetagDeleteTags] = "Removing existing tags",
            [PhaseKind.RuleEvaluation] = "Applying tag rules",
            [PhaseKind.PreExistingTagScan] = "Reading drawing annotations",
            [PhaseKind.Measurement] = "Measuring tags",
            [PhaseKind.Placement] = "Calculating tag positions",
            [PhaseKind.WriteBack] = "Finishing tags",
            [PhaseKind.ReviewBuild] = "Finishing tags",
        };
        // Without the view drawing, these weights add up to 1.00, and EMZ adds 0.10 for ViewDrawing
        // on top. ConfigLoad, HealthCheck and TagFamilyRepair have names but no weights, so they fill
        // no part of any section.
        var stageWeights = new Dictionary<PhaseKind, double>
        {
            [PhaseKind.ViewDrawing] = drawsViewFirst ? 0.10 : 0,
            [PhaseKind.ElementExtraction] = 0.16,
            [PhaseKind.PipelineTransform] = 0.01,
            [PhaseKind.RetagDeleteTags] = 0.02,
            [PhaseKind.RuleEvaluation] = 0.02,
            [PhaseKind.PreExistingTagScan] = 0.04,
            [PhaseKind.Measurement] = 0.19,
            [PhaseKind.Placement] = 0.49,
            [PhaseKind.WriteBack] = 0.06,
            [PhaseKind.ReviewBuild] = 0.01,
        };
        // Each stage's shares add up to 1.00, and the array length is its step count. For example,
        // Measurement's first step takes 0.55 of its 0.19, which is 0.1045.
        var stageStepShares = new Dictionary<PhaseKind, double[]>
        {
            [PhaseKind.PreExistingTagScan] = new[] { 0.35, 0.15, 0.25, 0.15, 0.10 },
            [PhaseKind.Measurement] = new[] { 0.55, 0.05, 0.25, 0.10, 0.05 },
            [PhaseKind.Placement] = new[] { 0.55, 0.25, 0.14, 0.06 },
            [PhaseKind.WriteBack] = new[] { 0.65, 0.10, 0.05, 0.15, 0.05 },
            [PhaseKind.ReviewBuild] = new[] { 0.40, 0.40, 0.20 },
        };
        // PreExistingTagScan runs before RuleEvaluation, though the names list them the other way
        // round. ViewDrawing stays in the order even when it weighs 0.
        var executionOrder = new[]
        {
            PhaseKind.ViewDrawing, PhaseKind.ElementExtraction, PhaseKind.PipelineTransform,
            PhaseKind.RetagDeleteTags, PhaseKind.PreExistingTagScan, PhaseKind.RuleEvaluation,
            PhaseKind.Measurement, PhaseKind.Placement,
            PhaseKind.WriteBack, PhaseKind.ReviewBuild,
        };

        // TaggingSpans builds a new array on every read, so putting ViewDrawing in front never alters
        // AutoTag's spans.
        var spans = drawsViewFirst
            ? new[] { (PhaseKind.ViewDrawing, PhaseKind.ViewDrawing) }.Concat(TaggingSpans).ToArray()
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
        for (var i = 0; i < index.Length; i++)
        {
            index[i] = -1;
        }

        for (var i = 0; i < executionOrder.Length; i++)
        {
            // If a stage is listed twice, its later position wins. A stage left out keeps -1, as
            // ConfigLoad does in the tagging runs.
            index[(int)executionOrder[i]] = i;
        }

        return index;
    }

    private static StageSegment[] BuildBarSegments((PhaseKind First, PhaseKind Last)[] spans,
        IReadOnlyDictionary<PhaseKind, double> weights)
    {
        var segments = new StageSegment[spans.Length];
        for (var i = 0; i < spans.Length; i++)
        {
            var weight = 0d;
            // A stage with no weight entry adds nothing. A weighted stage that falls inside no
            // span adds its weight to no section.
            foreach (var (stage, stageWeight) in weights)
            {
                // This compares enum values, not execution order. A section therefore takes in
                // every weighted stage the enum lists between First and Last, even stages its span
                // does not name.
                if (stage >= spans[i].First && stage <= spans[i].Last)
                {
                    weight += stageWeight;
                }
            }

            segments[i] = new StageSegment(spans[i].First, spans[i].Last, weight);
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
        DimensionElementTypes.Ducts | DimensionElementTypes.Pipes => AutoDimensionDuctsAndPipes,
        DimensionElementTypes.Penetrations => Dimension("Reading penetrations and grids"),
        DimensionElementTypes.Ducts | DimensionElementTypes.Penetrations => Dimension("Reading ducts, penetrations and grids"),
        DimensionElementTypes.Penetrations | DimensionElementTypes.Pipes => ThenPipes("penetrations", "penetration"),
        DimensionElementTypes.Ducts | DimensionElementTypes.Pipes | DimensionElementTypes.Penetrations => ThenPipes("ducts, penetrations", "duct and penetration"),
        _ => throw new ArgumentOutOfRangeException(nameof(types), types, "A run reads ducts, pipes, penetrations or a mix."),
    };

    // The stages the pipes' dimensioning is reported in: a stage of its own when ducts or
    // penetrations are dimensioned first, otherwise the positioning and placing stages.
    public static (PhaseKind First, PhaseKind Last) AutoDimensionPipePhases(DimensionElementTypes types)
        => types.HasFlag(DimensionElementTypes.Ducts) || types.HasFlag(DimensionElementTypes.Penetrations)
            ? (PhaseKind.ReviewBuild, PhaseKind.ReviewBuild)
            : (PhaseKind.Placement, PhaseKind.WriteBack);

    private static ProgressWindowProfile Dimension(string readingStage)
    {
        var stageNames = new Dictionary<PhaseKind, string>
        {
            [PhaseKind.ElementExtraction] = readingStage,
            [PhaseKind.ViewDrawing] = "Finding tags and linework in the way",
            [PhaseKind.Placement] = "Choosing dimension positions",
            [PhaseKind.WriteBack] = "Placing dimensions",
        };
        // These add up to 1.00. With one stage per section, each section weighs what its stage
        // does: 0.12, 0.70, 0.08 and 0.10.
        var stageWeights = new Dictionary<PhaseKind, double>
        {
            [PhaseKind.ElementExtraction] = 0.12,
            [PhaseKind.ViewDrawing] = 0.70,
            [PhaseKind.Placement] = 0.08,
            [PhaseKind.WriteBack] = 0.10,
        };
        // Only the connector stage has unequal steps; its first takes 0.30 of 0.70, which is 0.21.
        var stageStepShares = new Dictionary<PhaseKind, double[]>
        {
            [PhaseKind.ViewDrawing] = new[] { 0.30, 0.65, 0.05 },
        };
        var executionOrder = new[]
        {
            PhaseKind.ElementExtraction, PhaseKind.ViewDrawing,
            PhaseKind.Placement, PhaseKind.WriteBack,
        };
        return new ProgressWindowProfile("Galvoto Auto Dimension", "Auto Dimension is running...",
            "No dimensions will be added.", stageNames, stageWeights,
            stageStepShares, executionOrder,
            new[]
            {
                (PhaseKind.ElementExtraction, PhaseKind.ElementExtraction),
                (PhaseKind.ViewDrawing, PhaseKind.ViewDrawing),
                (PhaseKind.Placement, PhaseKind.Placement),
                (PhaseKind.WriteBack, PhaseKind.WriteBack),
            });
    }

    // A run that dimensions the pipes after other elements gets a stage of its own for the pipes.
    private static ProgressWindowProfile ThenPipes(string reading, string first)
    {
        // `first` goes into the positioning and placing names, so "duct" gives "Placing duct
        // dimensions". The pipes are reported under ReviewBuild.
        var stageNames = new Dictionary<PhaseKind, string>
        {
            [PhaseKind.ElementExtraction] = $"Reading {reading}, pipes and grids",
            [PhaseKind.ViewDrawing] = "Finding tags and linework in the way",
            [PhaseKind.Placement] = $"Choosing {first} dimension positions",
            [PhaseKind.WriteBack] = $"Placing {first} dimensions",
            [PhaseKind.ReviewBuild] = "Dimensioning pipes",
        };
        // These also add up to 1.00. ReviewBuild's 0.11 is the pipes' own stage, split evenly over its
        // two steps.
        var stageWeights = new Dictionary<PhaseKind, double>
        {
            [PhaseKind.ElementExtraction] = 0.12,
            [PhaseKind.ViewDrawing] = 0.62,
            [PhaseKind.Placement] = 0.07,
            [PhaseKind.WriteBack] = 0.08,
            [PhaseKind.ReviewBuild] = 0.11,
        };
        var stageStepShares = new Dictionary<PhaseKind, double[]>
        {
            [PhaseKind.ViewDrawing] = new[] { 0.30, 0.65, 0.05 },
            [PhaseKind.ReviewBuild] = new[] { 0.50, 0.50 },
        };
        var executionOrder = new[]
        {
            PhaseKind.ElementExtraction, PhaseKind.ViewDrawing, PhaseKind.Placement,
            PhaseKind.WriteBack, PhaseKind.ReviewBuild,
        };
        return new ProgressWindowProfile("Galvoto Auto Dimension", "Auto Dimension is running...",
            "No dimensions will be added.", stageNames, stageWeights,
            stageStepShares, executionOrder,
            new[]
            {
                (PhaseKind.ElementExtraction, PhaseKind.ElementExtraction),
                (PhaseKind.ViewDrawing, PhaseKind.ViewDrawing),
                (PhaseKind.Placement, PhaseKind.Placement),
                (PhaseKind.WriteBack, PhaseKind.WriteBack),
                (PhaseKind.ReviewBuild, PhaseKind.ReviewBuild),
            });
    }

    // A section run reads ducts, equipment or both; the window names what it reads.
    public static ProgressWindowProfile ForAutoDimensionSection(DimensionElementTypes types) => types switch
    {
        DimensionElementTypes.Ducts => Dimension("Reading ducts and levels"),
        DimensionElementTypes.Equipment => Dimension("Reading equipment and levels"),
        DimensionElementTypes.Ducts | DimensionElementTypes.Equipment => Dimension("Reading ducts, equipment and levels"),
        _ => throw new ArgumentOutOfRangeException(nameof(types), types, "A section run reads ducts, equipment or both."),
    };
}
