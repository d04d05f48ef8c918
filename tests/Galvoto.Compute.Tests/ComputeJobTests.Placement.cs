/*
 * Runs the placement stage of the compute pipeline on small synthetic models and checks where tags
 * end up. The cases are: an equipment tag steered around text notes, pushed into the secondary
 * leader pass, or reported as failed under a tight crop; pipe tags laid out beside two parallel
 * runs; and three lower-level pieces (the secondary spatial index, the lazy legal-area search with
 * a time limit, and depth clipping of a mesh). The equipment cases go through Place. It builds a
 * fresh container from the equipment mapping, turns equipment 1 into its single candidate, gives
 * that candidate a 600 x 200 mm size and runs PlacementEngine with the given crop and obstacles.
 */
using System.Collections.Generic;
using System.Linq;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Secondary;
using Galvoto.Compute.Placement.Zones;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Galvoto.Compute.Tests;

public sealed partial class ComputeJobTests
{
    // The equipment's box spans -200..200 mm; its 600 x 200 mm tag does not fit inside it.
    private static readonly Rect2D Box = new(-200, -200, 200, 200);

    /// <summary>
    /// Only the area above the box is blocked, so the tag must go to another zone. The last check
    /// uses an 800 mm square: the 200 mm box plus one 600 mm tag length on each side.
    /// </summary>
    [Fact]
    public void Placement_PutsTheTagInAFreeZoneBesideTheHost_ClearOfAnObstacle()
    {
        // A text note covers everything above the box.
        var note = new RawViewObstacle(ElementKey.Host(50), RawViewObstacleKind.TextNote,
            new RawBoundingBox(new RawPoint(-3000, 250, 0), new RawPoint(3000, 3000, 0)));

        // The 40 m crop is far wider than the test geometry, so the note alone limits where the
        // tag can go.
        var output = Place(new Rect2D(-20000, -20000, 20000, 20000), note);

        // Single also proves that exactly one tag was placed, and the empty failure list shows
        // nothing else was left over.
        var tag = Assert.Single(output.PlacedTags);
        Assert.Empty(output.FailedCandidates);
        Assert.NotEqual(ZoneTypeName.WorldAboveZone, tag.PlacedInZone);
        var envelope = tag.Footprint.Envelope;
        // This is the note's raw bounding box in plan X and Y, with Z dropped.
        Assert.False(envelope.Intersects(new Rect2D(-3000, 250, 3000, 3000)));
        Assert.False(envelope.Intersects(Box));
        // Beside the host: within a tag length of the box.
        Assert.True(envelope.Intersects(new Rect2D(-800, -800, 800, 800)));
    }

    /// <summary>
    /// The rings start at 250 mm, leaving a 50 mm gap around the 200 mm box, and reach out to 1500
    /// mm. The side notes span y -250..250 and the top and bottom notes begin at y ±250, so the
    /// ring has no opening.
    /// </summary>
    [Fact]
    public void Placement_WithEveryZoneBesideTheHostBlocked_PlacesTheTagBeyondTheObstacles()
    {
        // Four text notes ring the box out to 1500 mm.
        Rect2D[] ring = [new(-1500, 250, 1500, 1500), new(-1500, -1500, 1500, -250), new(250, -250, 1500, 250), new(-1500, -250, -250, 250)];

        // Each ring rectangle becomes a text note with its own host id (60 to 63), whose box
        // repeats the rectangle at Z 0.
        var output = Place(new Rect2D(-20000, -20000, 20000, 20000), [.. ring.Select((rect, index) =>
            new RawViewObstacle(ElementKey.Host(60 + index), RawViewObstacleKind.TextNote,
                new RawBoundingBox(new RawPoint(rect.MinX, rect.MinY, 0), new RawPoint(rect.MaxX, rect.MaxY, 0))))]);

        // No primary zone is free, so the secondary pass places the tag with a leader.
        Assert.Empty(output.PlacedTags);
        // The inner Single picks the one successful secondary group. The outer Single asserts that
        // this group placed exactly one member.
        var member = Assert.Single(Assert.Single(output.SecondaryResults!, group => group.IsSuccess).PlacedMembers);
        Assert.All(ring, rect => Assert.False(member.Footprint.Envelope.Intersects(rect)));
    }

    /// <summary>
    /// A crop at 250 mm leaves a 50 mm margin around the 200 mm box, which is less than the tag's
    /// 200 mm height on any side.
    /// </summary>
    [Fact]
    public void Placement_WithNoFreeZoneLeft_ReportsTheCandidateAsFailed()
    {
        // The crop leaves no room outside the box.
        var output = Place(new Rect2D(-250, -250, 250, 250));

        // Besides the empty placed list, the failure must name host 1, and no secondary group may
        // succeed, so the candidate is left untagged.
        Assert.Empty(output.PlacedTags);
        var failed = Assert.Single(output.FailedCandidates);
        Assert.Equal(ElementKey.Host(1), failed.ElementId);
        Assert.DoesNotContain(output.SecondaryResults!, group => group.IsSuccess);
    }

    /// <summary>
    /// Checks that two parallel pipes get non-overlapping tags, each with a leader and clear of
    /// both pipe bodies.
    /// </summary>
    [Fact]
    public void PipeTags_AreLaidOutAsLeaderedCombsBesideTheirRuns()
    {
        // The family "Pipe Types" and type "Standard" match what the Pipe builder writes on every
        // segment.
        const string pipeMapping = """
            {"schemaVersion":2,"groups":[{"elementGroup":"Pipe","instances":[{"instanceName":"Pipe",
              "elementFamilySelectors":[{"id":"s1","elementFamilies":[{"elementFamilyName":"Pipe Types","elementFamilyTypeNames":["Standard"]}],
              "physicalTagBindings":[{"id":"b1","coveredContentTypes":["Size"],"tagFamilyName":"Pipe Tag","tagFamilyTypeName":"Size"}]}]}]}]}
            """;
        using var provider = Services(pipeMapping);
        var config = provider.GetRequiredService<IConfigService>().Current;
        // Two parallel pipes, 100 mm apart.
        var model = provider.GetRequiredService<ICustomDataBuilder>().Build(
            Raw(pipes: [Pipe(1, (0, 0), (4000, 0)), Pipe(2, (0, 100), (4000, 100))]), config);
        // No host-space scorer is passed here. The consolidated candidates are then fanned out
        // over the model's pipe run tags, as the placement engine expects for pipes.
        var requirements = provider.GetRequiredService<TriggerRuleEngine>().Execute(model, config.TriggerRules, config, null);
        var candidates = PipeCandidateStretchFanOut.Expand(
            provider.GetRequiredService<IPhysicalTagConsolidator>().Consolidate(requirements, config), model.PipeRunTags);
        // Sizes are keyed by every candidate id after fan-out, so each one gets a 400 x 150 mm tag
        // however many the fan-out produces.
        var sizes = new TagSizeMap(candidates.ToDictionary(candidate => candidate.Id,
            _ => new MeasuredTagProfile(new TagSize(400, 150), 0, new Vector2D(0, 0))));

        // The three empty collections are the collision elements, view obstacles and pre-existing
        // tags; only the pipes themselves constrain the layout.
        var output = provider.GetRequiredService<PlacementEngine>().RunPlacement(candidates, model, [], [], [], sizes, config, 50,
            PlacementCropBoundary.FromRect(new Rect2D(-20000, -20000, 20000, 20000)));

        Assert.Empty(output.FailedCandidates);
        Assert.Equal(2, output.PlacedTags.Count);
        Assert.All(output.PlacedTags, tag =>
        {
            Assert.True(tag.HasLeader);
            // The rectangle covers both pipe bodies: pipes centred on y 0 and y 100, each 50 mm in
            // diameter, give y -25..125 along x 0..4000.
            Assert.False(tag.Footprint.Envelope.Intersects(new Rect2D(0, -25, 4000, 125)));
        });
        // The two tags must also clear each other, not just the pipes.
        Assert.False(output.PlacedTags[0].Footprint.Envelope.Intersects(output.PlacedTags[1].Footprint.Envelope));
    }

    [Fact]
    public void SecondaryIndex_WrapsAnInsulatedDuctsPolygonFootprintInItsInsulation()
    {
        // A 1000 x 400 mm duct body given as a polygon, with 50 mm insulation.
        Point2D[] body = [new(0, 0), new(1000, 0), new(1000, 400), new(0, 400)];
        var duct = new ElementPlacementGeometry(ElementKey.Host(1), ElementGroup.Duct, "Rectangular", "Duct",
            new Point2D(500, 200), 0, new Rect2D(0, 0, 1000, 400), null, new Vector2D(1, 0), 500, 200,
            null!, [body], [], [], default, null, null, InsulationThicknessMm: 50);

        // The body's top edge is at y 400, and 50 mm of insulation extends the footprint to y 450.
        // The query band y 420..440 lies only in that extension, so a hit shows the indexed
        // footprint includes the insulation.
        var index = SecondarySpatialIndexBuilder.Build([duct]);

        // The band 420..440 mm lies within the insulation above the body.
        Assert.NotEmpty(index.Query(new Rect2D(400, 420, 600, 440)));
    }

    [Fact]
    public void LazySecondarySearch_StopsItsStreamedSweepAtTheTimeLimit()
    {
        var host = new OBB(new Point2D(0, 0), new Vector2D(1, 0), new Vector2D(0, 1), 100, 100);
        // The layout has an empty member group and a 100 x 40 mm footprint centred on its origin.
        var layout = new SecondaryRigidLayout(new SecondaryCandidateGroup(ElementKey.Host(1), []), [], TagFootprint2D.AxisAligned(new Rect2D(-50, -20, 50, 20)));
        // Only the left search region has a polygon (x -1000..-100, y -100..100); the right, top
        // and bottom regions are empty.
        var model = new SecondaryCenterSpaceModel(layout, host, host, PlacementCropBoundary.Uncropped, null, new Rect2D(-1000, -1000, 1000, 1000),
            new SecondaryHostFrameCenterLimits(-1000, 1000, -1000, 1000),
            [new(SecondarySearchRegionSide.Left, [new(-1000, -100), new(-100, -100), new(-100, 100), new(-1000, 100)]),
             new(SecondarySearchRegionSide.Right, []), new(SecondarySearchRegionSide.Top, []), new(SecondarySearchRegionSide.Bottom, [])], [], []);

        // A zero limit is spent before the sweep starts.
        var search = SecondaryLegalAreaFinder.FindForPlacementLazy(model, [], 1, null, LeaderAttachmentSides.All, streamedSearchTimeLimitMs: 0);
        // The assertion only checks that a zero limit makes the streamed run report TimedOut.
        Assert.True(search.AreaStream!.Run(_ => true, _ => false, () => false).TimedOut);
    }

    [Fact]
    public void MeshCrossingTheDepthLimit_WithAVertexOnIt_GetsAClosedCap()
    {
        // A tetrahedron cut by the near depth limit at 0; its corner (0, 100) lies on that limit.
        ViewPointMm a = new(0, 0, -10), b = new(100, 0, 10), c = new(0, 100, 0), d = new(0, 0, 10);
        // The depth range 0..100 puts the near limit at depth 0.
        var limits = new ViewModelDisplayLimits(PlacementCropBoundary.Uncropped, new ViewDepthRange(0, 100));

        // Vertex a (depth -10) lies before the limit, b and d (depth 10) lie past it, and c sits
        // exactly on it. Edges a-b and a-d cross depth 0 at (50, 0, 0) and (0, 0, 0), so the cut
        // ring is those two points plus c itself.
        var faces = ViewGeometryBuilder.ClipTriangleMeshToModelDisplayLimits([[a, b, c], [a, c, d], [a, d, b], [b, d, c]], limits);

        // The cap must be a face made only of depth-0 points that includes c itself.
        Assert.Contains(faces, face => face.All(point => point.DepthMm == 0) && face.Any(point => point == c));
    }

    /// <summary>
    /// Every call builds and disposes its own container, so tests share no state. The crop and
    /// obstacles are the only inputs that vary.
    /// </summary>
    private static PlacementOutput Place(Rect2D crop, params RawViewObstacle[] obstacles)
    {
        using var provider = Services(Mapping);
        var config = provider.GetRequiredService<IConfigService>().Current;
        var raw = Raw(equipment: [Equipment(1, "General", "Type A")]);
        var model = provider.GetRequiredService<ICustomDataBuilder>().Build(raw, config);
        // Evaluate builds its own model from an equal equipment record. Only its candidates are
        // used here, together with the model built just above.
        var (_, candidates) = Evaluate(provider, Equipment(1, "General", "Type A"));
        var sizes = new TagSizeMap(new Dictionary<string, MeasuredTagProfile>
        {
            [Assert.Single(candidates).Id] = new(new TagSize(600, 200), 0, new Vector2D(0, 0)),
        });

        // The value 50 sits where the Revit tests pass the view's scale.
        return provider.GetRequiredService<PlacementEngine>().RunPlacement(
            candidates, model, [], obstacles, [], sizes, config, 50, PlacementCropBoundary.FromRect(crop));
    }
}
