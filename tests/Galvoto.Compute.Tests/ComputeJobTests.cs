/*
 * Tests the compute stages that come before placement: trigger rules and consolidation, pipe run
 * discovery and grouping, stacked-copy removal, pipe dimension planning and stacking, and duct
 * fitting classification. The file also holds the shared builders for this partial class. Services
 * writes a mapping JSON to a uniquely named temp file and builds an isolated container over it.
 * Raw wraps any mix of equipment, pipes, ducts and fittings in one view context whose cut plane
 * lies at 1200. Equipment, Pipe, Duct and Fitting create raw elements with connectors at elevation
 * 3000, and End wires each connector to the neighbour id it is given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.DependencyInjection;
using Galvoto.Compute.Dimensioning;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Topology;
using Galvoto.Compute.Topology.PipeRuns;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Galvoto.Compute.Tests;

public sealed partial class ComputeJobTests
{
    // Equipment family "AHU": type "Type A" is mapped to a tag showing the Identifier.
    private const string Mapping = """
        {"schemaVersion":2,"groups":[{"elementGroup":"MechanicalEquipment","instances":[{"instanceName":"General",
          "elementFamilySelectors":[{"id":"s1","elementFamilies":[{"elementFamilyName":"AHU","elementFamilyTypeNames":["Type A"]}],
          "physicalTagBindings":[{"id":"b1","coveredContentTypes":["Identifier"],"tagFamilyName":"Equipment Tag","tagFamilyTypeName":"Mark"}]}]}]}]}
        """;

    /// <summary>
    /// Equipment of type "Type B" is not listed in Mapping, so only element 1 may produce
    /// requirements and candidates.
    /// </summary>
    [Fact]
    public void TriggerRules_TagTheMappedElementsOfAGroupOnly()
    {
        using var provider = Services(Mapping);
        var (requirements, candidates) = Evaluate(provider, Equipment(1, "General", "Type A"), Equipment(2, "General", "Type B"));

        // Type A gets the one content its tag shows; Type B has no mapping and gets nothing.
        var requirement = Assert.Single(requirements);
        // The host key and content type are compared as one tuple so a single assertion covers
        // both.
        Assert.Equal((ElementKey.Host(1), ContentType.Identifier), (requirement.ElementId, requirement.ContentType));
        var candidate = Assert.Single(candidates);
        Assert.Equal("Equipment Tag", candidate.TagBinding.TagFamilyName);
    }

    [Fact]
    public void ElementOutsideEveryRule_GetsNoTag()
    {
        // Mapping only names the instance "General", so "Unclassified" matches no selector even
        // though the type matches.
        using var provider = Services(Mapping);
        // Element 3 has a mapped type, but its instance is one no equipment rule targets.
        var (requirements, candidates) = Evaluate(provider, Equipment(1, "General", "Type A"), Equipment(3, "Unclassified", "Type A"));

        // All is used rather than Single, so host 1 may have any number of requirements; the check
        // is only that element 3 has none.
        Assert.All(requirements, requirement => Assert.Equal(ElementKey.Host(1), requirement.ElementId));
        Assert.Equal(ElementKey.Host(1), Assert.Single(candidates).ElementId);
    }

    [Fact]
    public void ConnectedPipes_FormOneRun_AndParallelPipesOneGroup()
    {
        // Pipes 1 and 2 are joined end to end; pipe 3 runs alongside, 100 mm away, unconnected.
        var raw = Raw(pipes:
        [
            Pipe(1, (0, 0), (2000, 0), connectedEnd: 2),
            Pipe(2, (2000, 0), (4000, 0), connectedStart: 1),
            Pipe(3, (0, 100), (4000, 100)),
        ]);

        // Run discovery uses the raw data and default angle limits directly, without a container.
        var runs = PipeRunEngine.Discover(PipeRunInputBuilder.Build(raw, PipeAngleLimits.Default)).Runs;
        var joined = Assert.Single(runs, run => run.Members.Any(member => member.ElementId == ElementKey.Host(1)));
        // Sorting the member ids makes the check independent of run order and proves that pipe 3
        // stayed out of the joined run.
        Assert.Equal(new[] { 1L, 2L }, joined.Members.Select(member => member.ElementId.ElementId).OrderBy(id => id));

        using var provider = Services(Mapping);
        var model = provider.GetRequiredService<ICustomDataBuilder>().Build(raw, provider.GetRequiredService<IConfigService>().Current);
        // Grouping is a separate step from runs: all three pipes form one group although only two
        // of them form one run.
        var group = Assert.Single(model.PipeGrouping.Groups);
        Assert.Equal(3, group.AllMembers.Count);
    }

    [Fact]
    public void StackedCopies_KeepOnlyTheCopyNearestTheCutPlane()
    {
        // Three identical pipes stacked at one plan spot; the cut plane lies at 1200.
        var raw = Raw(pipes: [.. new[] { 1300d, 2000d, 2700d }.Select((z, i) => Pipe(i + 1, (0, 0), (2000, 0)) with { CenterElevation = z })]);

        // Find returns the copies and Remove deletes them from raw in place. Pipe 1, at 1300, is
        // 100 above the 1200 cut plane, while 2000 and 2700 are farther away.
        StackedCopies.Remove(raw, StackedCopies.Find(raw));

        // Ids follow the elevations in order (i + 1), so id 1 is the 1300 copy.
        Assert.Equal(1, Assert.Single(raw.PipeSegments).ElementId.ElementId);
    }

    [Fact]
    public void PipeDimension_IsPlannedFromTheNearestParallelGridAndPlaced()
    {
        var raw = Raw(pipes: [Pipe(1, (0, 1000), (3000, 1000))]);
        // This frame uses the identity axes, so view coordinates equal model coordinates.
        var frame = new ViewCoordinateFrame(new Point3D(0, 0, 0), new Vector3D(1, 0, 0), new Vector3D(0, 1, 0), new Vector3D(0, 0, 1));
        // Both grids run along +X, parallel to the pipe at y 1000. Grid A (at y 0) is 1000 mm away
        // and grid B (at y 5000) is 4000 mm away, so A with id 10 should be chosen.
        DimensionGrid[] grids =
        [
            new(10, "A", new DimensionGridFrame(new Point2D(0, 0), new Vector2D(1, 0))),
            new(11, "B", new DimensionGridFrame(new Point2D(0, 5000), new Vector2D(1, 0))),
        ];
        var input = new PipeDimensionEmissionInput(raw, ReadOnlySetHelper.Create(new HashSet<ElementKey> { ElementKey.Host(1) }),
            grids, frame, PipeAngleLimits.Default);

        // The plan is made with an empty set of id pairs.
        var plan = PipeDimensionPlanner.Plan(input, ReadOnlySetHelper.Create(new HashSet<(long, long)>()), 0);

        var bundle = Assert.Single(plan.Bundles);
        Assert.Equal(10, bundle.Grid.ElementId);
        // One bundle, one leg and one piece mean the dimension measures pipe 1 alone.
        Assert.Equal(1, Assert.Single(Assert.Single(bundle.Legs).PiecesInOrder).PipeId);

        // The stacker gets the planned bundles with no obstacles and layout settings for scale 50
        // with the fallback text style.
        var layout = PipeDimensionStackPlacer.Place(new PipeDimensionLayoutInput(plan.Bundles, [], [], null,
            DimensionLayoutSettings.ForScale(50, DimensionTextStyle.Fallback)));
        Assert.Empty(layout.Unplaced);
        // The single stack must belong to the bundle planned above.
        Assert.Equal(bundle.BundleId, Assert.Single(layout.Stacks).BundleId);
    }

    [Fact]
    public void PipeDimension_KeepsItsTextOffABackgroundObstacle()
    {
        var raw = Raw(pipes: [Pipe(1, (0, 1000), (3000, 1000))]);
        var frame = new ViewCoordinateFrame(new Point3D(0, 0, 0), new Vector3D(1, 0, 0), new Vector3D(0, 1, 0), new Vector3D(0, 0, 1));
        // This is the same single-pipe setup as the previous test, but grid A is the only grid.
        var plan = PipeDimensionPlanner.Plan(new PipeDimensionEmissionInput(raw, ReadOnlySetHelper.Create(new HashSet<ElementKey> { ElementKey.Host(1) }),
            [new(10, "A", new DimensionGridFrame(new Point2D(0, 0), new Vector2D(1, 0)))], frame, PipeAngleLimits.Default),
            ReadOnlySetHelper.Create(new HashSet<(long, long)>()), 0);
        // This local function runs the stacker with the given obstacles and returns the text
        // centre of the single placement in the single stack.
        Point2D TextWith(params DimensionAvoidanceObstacle[] obstacles) => Assert.Single(Assert.Single(PipeDimensionStackPlacer.Place(
            new PipeDimensionLayoutInput(plan.Bundles, obstacles, [], null, DimensionLayoutSettings.ForScale(50, DimensionTextStyle.Fallback))).Stacks).Placements).Footprint.TextCenterMm;

        // A Background obstacle laid over the text's free spot must push the text elsewhere.
        var text = TextWith();
        // The obstacle is a 200 x 200 mm square centred on the text's unobstructed position.
        Assert.NotEqual(text, TextWith(new DimensionAvoidanceObstacle("Background 1", DimensionObstacleKind.Background,
            new Rect2D(text.X - 100, text.Y - 100, text.X + 100, text.Y + 100))));
    }

    /// <summary>
    /// Transition must bridge the run so both ducts form one run, while Cap must act as a barrier
    /// that splits it.
    /// </summary>
    [Theory]
    [InlineData("Transition", DuctTopologyRole.InlineBridge, true)]
    [InlineData("Cap", DuctTopologyRole.Barrier, false)]
    public void DuctFitting_IsClassifiedAndDecidesWhetherTheRunGoesOn(string partType, DuctTopologyRole role, bool oneRun)
    {
        // The fitting fills the 100 mm gap between duct 1 (ending at x 2000) and duct 2 (starting
        // at x 2100) and connects to both ducts.
        var raw = Raw(ducts: [Duct(1, (0, 0), (2000, 0), 10), Duct(2, (2100, 0), (4000, 0), 10)],
            fittings: [Fitting(10, partType, (2000, 0), (2100, 0), 1, 2)]);
        using var provider = Services(Mapping);
        var model = provider.GetRequiredService<ICustomDataBuilder>().Build(raw, provider.GetRequiredService<IConfigService>().Current);

        // The topology input is built from the pipeline model, not from raw data, so the fitting
        // is classified after model building.
        var result = new DuctTopologyEngine().Build(new DuctTopologyInputBuilder().Build(model));

        Assert.Equal(role, result.Graph.NodesByElementId[ElementKey.Host(10)].Classification.Role);
        var runOf1 = result.OrderedRuns.Single(run => run.Members.Any(member => member.ElementId == ElementKey.Host(1)));
        // Duct 1's run contains duct 2 only if the fitting let the run continue.
        Assert.Equal(oneRun, runOf1.Members.Any(member => member.ElementId == ElementKey.Host(2)));
    }

    /// <summary>
    /// This helper builds a model containing only the given equipment. It runs the config's trigger
    /// rules with no host-space scorer and returns both the per-content requirements and the
    /// consolidated tag candidates.
    /// </summary>
    private static (IReadOnlyList<AtomicContentRequirement>, IReadOnlyList<PhysicalTagCandidate>) Evaluate(
        IServiceProvider provider, params RawMechanicalEquipment[] equipment)
    {
        var config = provider.GetRequiredService<IConfigService>().Current;
        var model = provider.GetRequiredService<ICustomDataBuilder>().Build(Raw(equipment: equipment), config);
        var requirements = provider.GetRequiredService<TriggerRuleEngine>().Execute(model, config.TriggerRules, config, null);
        return (requirements, provider.GetRequiredService<IPhysicalTagConsolidator>().Consolidate(requirements, config));
    }

    private static ServiceProvider Services(string mappingJson)
    {
        // A GUID in the name gives each container its own mapping file, so tests running in
        // parallel never read each other's JSON.
        var path = Path.Combine(Path.GetTempPath(), $"galvoto-compute-tests-{Guid.NewGuid():N}.json");
        File.WriteAllText(path, mappingJson);
        var services = new ServiceCollection();
        // These registrations come after the compute registration.
        // Microsoft.Extensions.DependencyInjection resolves a single service to its last
        // registration, so these versions win. The caller owns and must dispose the provider.
        services.AddGalvotoCompute();
        services.AddSingleton<ITagMappingLocator>(new FileLocator(path));
        services.AddSingleton<ITagMappingConfigurationReader, JsonTagMappingConfigurationReader>();
        services.AddSingleton<IGlobalGalvotoSettingsStore, InMemoryGlobalGalvotoSettingsStore>();
        services.AddSingleton<IProfileStore<TagOrientationProfile>>(new InMemoryProfileStore<TagOrientationProfile>(ProfileKinds.TagOrientation));
        services.AddSingleton<IProfileStore<DuctInsideLayoutProfile>>(new InMemoryProfileStore<DuctInsideLayoutProfile>(ProfileKinds.DuctInsideLayout));
        services.AddSingleton<IProfileStore<DuctTagRulesProfile>>(new InMemoryProfileStore<DuctTagRulesProfile>(ProfileKinds.DuctTagRules));
        services.AddSingleton<IProfileStore<SecondaryGroupLayoutProfile>>(new InMemoryProfileStore<SecondaryGroupLayoutProfile>(ProfileKinds.SecondaryGroupLayout));
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// This locator always returns the fixed path it was built with.
    /// </summary>
    private sealed class FileLocator(string path) : ITagMappingLocator
    {
        public string ResolveMappingFilePath() => path;
    }

    /// <summary>
    /// A null argument becomes an empty array, and every category not passed in is set empty.
    /// </summary>
    private static RawPipelineData Raw(
        RawPipeSegment[]? pipes = null,
        RawDuctSegment[]? ducts = null,
        RawDuctFitting[]? fittings = null,
        RawMechanicalEquipment[]? equipment = null) => new()
    {
        ViewContext = new RawViewContext(100, "FloorPlan", 50, false,
            new RawBoundingBox(new RawPoint(-1e6, -1e6, -1e6), new RawPoint(1e6, 1e6, 1e6)), 1200,
            new RawPoint(0, 0, -1), new RawPoint(1, 0, 0), new RawPoint(0, 1, 0)),
        DuctSegments = ducts ?? [],
        AirTerminals = [],
        MechanicalEquipment = equipment ?? [],
        DuctFittings = fittings ?? [],
        DuctAccessories = [],
        PipeSegments = pipes ?? [],
        PipeFittings = [],
        PipeAccessories = [],
        FlexDucts = [],
        PipeTopologyBridgeEquipment = [],
    };

    /// <summary>
    /// The location X is id × 1000. The bounding box is always -200..200 in plan and 0..400 in
    /// height, whatever the id.
    /// </summary>
    private static RawMechanicalEquipment Equipment(long id, string instance, string type) =>
        new(ElementKey.Host(id), instance, "AHU", type, "", [], new RawPoint(id * 1000, 0, 0),
            new RawBoundingBox(new RawPoint(-200, -200, 0), new RawPoint(200, 200, 400)), [], []);

    /// <summary>
    /// The connector counts as connected only when a neighbour id is given, and then lists exactly
    /// that host. It sits at elevation 3000 and faces the outward direction with Z 0.
    /// </summary>
    private static RawConnector End(int id, (double X, double Y) at, (double X, double Y) outward, long? connectedTo, double diameter) =>
        new(id, connectedTo is not null, connectedTo is { } other ? [ElementKey.Host(other)] : [], "Bidirectional",
            new RawPoint(at.X, at.Y, 3000), null, null, diameter, new RawPoint(outward.X, outward.Y, 0));

    private static RawPipeSegment Pipe(long id, (double X, double Y) start, (double X, double Y) end, long? connectedStart = null, long? connectedEnd = null)
    {
        // The difference sums equal the true length only for a pipe running along +X or +Y. For
        // example, (0, 100) to (4000, 100) gives 4000 and a direction of (1, 0).
        var length = end.X - start.X + end.Y - start.Y;
        var along = ((end.X - start.X) / length, (end.Y - start.Y) / length);
        // The pipe is 50 mm in diameter. Its start connector faces against the run and its end
        // connector faces along it, and the bounding box pads the endpoints by the 25 mm radius.
        return new RawPipeSegment(ElementKey.Host(id), "Pipe", "Pipe Types", "Standard", 50, length, 3000, "HW",
            [End(1, start, (-along.Item1, -along.Item2), connectedStart, 50), End(2, end, along, connectedEnd, 50)],
            new RawPoint(start.X, start.Y, 3000), new RawPoint(end.X, end.Y, 3000),
            new RawBoundingBox(new RawPoint(Math.Min(start.X, end.X) - 25, Math.Min(start.Y, end.Y) - 25, 2975),
                new RawPoint(Math.Max(start.X, end.X) + 25, Math.Max(start.Y, end.Y) + 25, 3025)), []);
    }

    /// <summary>
    /// The duct is 400 × 300 mm at centre elevation 3000 (2850 to 3150), and its length assumes it
    /// runs along +X. A duct starting at x &gt; 0 links its start connector to the fitting;
    /// otherwise the end connector is linked. So duct 1 (start 0) uses its end and duct 2 (start
    /// 2100) uses its start.
    /// </summary>
    private static RawDuctSegment Duct(long id, (double X, double Y) start, (double X, double Y) end, long fittingId) =>
        new(ElementKey.Host(id), "Rectangular", "Rectangular Duct", "Standard", 400, 300, null, end.X - start.X, 3000, 2850, 3150,
            "SA", null, null, null, null,
            [
                End(1, start, (-1, 0), start.X > 0 ? fittingId : null, 0) with { Diameter = null, Width = 400, Height = 300 },
                End(2, end, (1, 0), start.X > 0 ? null : fittingId, 0) with { Diameter = null, Width = 400, Height = 300 },
            ],
            new RawPoint(start.X, start.Y, 3000), new RawPoint(end.X, end.Y, 3000),
            new RawBoundingBox(new RawPoint(start.X, start.Y - 200, 2850), new RawPoint(end.X, end.Y + 200, 3150)), []);

    /// <summary>
    /// The part type doubles as family name, type name and RevitPartType. Connector 1 at a faces -X
    /// toward ductA, and connector 2 at b faces +X toward ductB.
    /// </summary>
    private static RawDuctFitting Fitting(long id, string partType, (double X, double Y) a, (double X, double Y) b, long ductA, long ductB) =>
        new(ElementKey.Host(id), partType, "Fitting", partType, "SA",
            [
                End(1, a, (-1, 0), ductA, 0) with { Diameter = null, Width = 400, Height = 300 },
                End(2, b, (1, 0), ductB, 0) with { Diameter = null, Width = 400, Height = 300 },
            ],
            new RawPoint((a.X + b.X) / 2, a.Y, 3000),
            new RawBoundingBox(new RawPoint(a.X, a.Y - 200, 2850), new RawPoint(b.X, b.Y + 200, 3150)), null, [], [],
            RevitPartType: partType);
}
