/*
 * Runs the Auto Dimension and EMZ session work end to end on the sample model from Open, then
 * reads what was written back out of the document. Each test builds the product's services with
 * PackBootstrapper over a PackTestBackend, makes the opened document the application's active one,
 * and runs the command's steps inside a Revit context scope. The plan test chains capture,
 * planning, layout and writing for ducts and then pipes. The section test replays the section
 * write through SectionDimensionWriter's private WriteOne. The EMZ test drives EmzLocalServer over
 * HTTP and hands the posted plan to EmzSessionRunner's private Write, with NoDimensionTypeSizes
 * and CaptureBehindTheGate supplying the state those steps expect.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Dimensioning;
using Galvoto.Revit.Commands;
using Galvoto.Revit.Adapters.Views;
using Galvoto.Revit.Dimensioning;
using Galvoto.Revit.Dimensioning.Sections;
using Galvoto.Revit.Pipeline;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Emz;
using Galvoto.Revit.Emz;
using Galvoto.Revit.Runtime;
using Galvoto.Revit.Configuration;
using Galvoto.Revit.Telemetry;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Galvoto.Revit.Tests;

/// <summary>Auto Dimension and the EMZ session: they build with the tagging pipeline.</summary>
public sealed partial class ProductCommandTests
{
    [Fact]
    public void Dimension_to_grids_places_and_writes_a_dimension_for_each_duct_run_and_pipe_leg()
    {
        using var backend = new PackTestBackend();
        var services = PackBootstrapper.Build(backend.NewHost(), "1.0.0-test");
        // Each test opens its own copy of the sample model, so elements created or dimensions
        // written here never reach another test.
        var (document, uiDocument) = Open();
        // A 91 mm duct, under the dialog's 150 mm minimum.
        Create(document, d => Autodesk.Revit.DB.Mechanical.Duct.Create(d, new ElementId(20L), new ElementId(11L), new ElementId(1L),
            new XYZ(45, 30, 9), new XYZ(45 + 91 / MmPerFoot, 30, 9)));
        var application = new UIApplication(document.Application);
        // UIApplication exposes ActiveUIDocument only through a public getter, so its non-public
        // setter is invoked by reflection; without it, code that reads the active document from
        // this application would not see uiDocument.
        typeof(UIApplication).GetProperty(nameof(UIApplication.ActiveUIDocument))!.GetSetMethod(nonPublic: true)!.Invoke(application, [uiDocument]);
        // The cast holds because Open leaves the mechanical plan active; any other active view
        // type would throw InvalidCastException here.
        var view = (ViewPlan)document.ActiveView;
        // Declared outside the scope so that its Skips can still be asserted once the scope has
        // been disposed.
        DimensionRequestPlan plan;

        // As DimensionToGridsCommand.Run after the gates, for a whole-view run with the dialog's defaults. Measuring the value
        // text needs WPF's GlyphTypeface, which Mono lacks: the sizes are given the state they have for a document with no
        // dimension type (the layout's own text estimate).
        using (services.GetRequiredService<IRevitContextScopeFactory>().BeginScope(new RevitCommandContext(application)))
        {
            // One coordinate frame is read and passed to the drawing, target capture, crop,
            // obstacles and writer, so every step measures in the same view coordinates.
            var frame = RevitViewContextReader.ReadCoordinateFrame(view);
            var drawing = DimensionViewDrawing.Read(document, view, frame);
            // With walls and columns set to Off, only the host's grids become targets, which is
            // why every expected dimension below ends on a grid.
            var targets = DimensionTargetCapture.Read(document, view, frame,
                new DimensionReferenceChoices(new DimensionGridSource.Host(), WallMeasureTo.Off, ColumnMeasureTo.Off), drawing.Drawn);
            // The record `with` gives each grid a frame carrying its own stations and leaves the
            // captured target's frame unchanged; grids are keyed by planner id, not by target key.
            var grids = targets.Targets.Select(t => new DimensionGrid(targets.PlannerIds[t.Key], t.Name, t.Frame with { Stations = t.Stations })).ToArray();
            // References are re-keyed by the same planner ids, so the writer can turn the grid the
            // planner chose back into a Revit reference.
            var references = targets.References.ToDictionary(p => targets.PlannerIds[p.Key], p => p.Value);
            var members = DimensionMemberSource.Of(document, null)!;
            var configService = services.GetRequiredService<IConfigService>();
            var capture = new DimensionCapture(services.GetRequiredService<IRevitContextAccessor>(), services.GetRequiredService<IRevitDataBuilder>(),
                services.GetRequiredService<ICustomDataBuilder>(), configService);
            // Ducts and pipes are captured separately against the same grids and targets, and then
            // follow separate planners and writers.
            var ducts = capture.Capture(null, null, grids, targets, 500);
            var pipes = capture.CapturePipes(null, null, grids, targets, 500);
            // Order matters: plan every request, drop pairs that already carry a dimension, then
            // drop runs under 150 mm. The 91 mm duct reaches this last filter and lands in
            // plan.Skips, which the final assertion checks.
            plan = DimensionRequestPlanner.ExcludeShorterThan(
                DimensionRequestPlanner.ExcludeAlreadyDimensioned(DimensionRequestPlanner.Plan(ducts.Emission), ducts.DimensionedPairs), 150);
            // The pipe planner takes the already-dimensioned pairs and the 150 mm minimum in a
            // single call instead of chained filters.
            var pipePlan = PipeDimensionPlanner.Plan(pipes.Emission, pipes.DimensionedPairs, 150);
            var sizes = NoDimensionTypeSizes();
            var placement = GlobalPlacementSettings.FromConfig(configService.Current.AutoTagMapping?.GlobalPlacementSettings, view.Scale, LeaderAttachmentSides.LeftRightOnly);
            // Two steps are needed because the second `with` reads settings.Profile from the
            // first; the profile's clearances are then taken from the tag placement padding read
            // at the view's scale.
            var settings = DimensionLayoutSettings.ForScale(view.Scale, DimensionWriter.TextStyle(document), sizes.LengthMm) with { MaximumExtensionMm = 500 };
            settings = settings with { Profile = settings.Profile with { ClearanceMm = placement.InterTagPaddingMm, ModelClearanceMm = placement.ModelGeometryPaddingMm } };
            var crop = DimensionCapture.ViewCrop(view, frame);
            // Only mechanical and plumbing elements are passed as trades to avoid, matching the
            // duct and pipe work done here.
            var obstacles = capture.CaptureObstacles(frame, null, settings.Profile.TextHeightMm, drawing, DimensionAvoid.Default,
                new System.Collections.Generic.HashSet<EmzTrade> { EmzTrade.Mechanical, EmzTrade.Plumbing }, null);
            var layout = DimensionLayoutPlanner.Plan(new DimensionLayoutInput(plan.Requests, obstacles, crop, settings));
            // Duct dimensions are written before the pipe layout is computed, and the pipe placer
            // receives attempts.Held from these duct attempts, so the duct steps must stay ahead
            // of the pipe steps.
            var attempts = new DimensionPlacementAttempts(layout, settings);
            DimensionWriter.Write(document, view, frame, attempts, true, false, references, members, sizes);
            var pipeLayout = PipeDimensionStackPlacer.Place(new PipeDimensionLayoutInput(pipePlan.Bundles, obstacles, attempts.Held, crop, settings));
            PipeDimensionWriter.Write(document, view, frame, pipeLayout, settings.Profile, true, references, members, sizes);
        }

        // Every duct run and pipe leg is dimensioned to its grid with the distance in the model: a rectangular duct or
        // fabrication part at its grid-facing face (duct 201 lies on grid B, so to grid A), a round duct and a pipe at its centreline.
        Assert.Equal(["200 -> 112: 2748", "201 -> 110: 8844", "202 -> 112: 6096", "220 -> 112: 1524", "221 -> 111: 3048", "260 -> 112: 7370"],
            new FilteredElementCollector(document, view.Id).OfClass(typeof(Dimension)).Cast<Dimension>()
                .Select(d => string.Join(" -> ", d.References.Cast<Reference>().Select(r => r.ElementId.Value)) + $": {d.Value!.Value * MmPerFoot:0}")
                .OrderBy(text => text, StringComparer.Ordinal));
        // The 91 mm duct is under the minimum.
        Assert.Contains(plan.Skips, skip => skip.Reason == DimensionRequestSkipReason.ShorterThanMinimum);
    }

    /// <summary>
    /// A round duct is added beside duct 200 inside the section's depth, so one rectangular and one
    /// round run can be compared at their undersides.
    /// </summary>
    [Fact]
    public void Dimension_in_a_section_writes_each_duct_run_to_the_level_below()
    {
        using var backend = new PackTestBackend();
        var services = PackBootstrapper.Build(backend.NewHost(), "1.0.0-test");
        var (document, uiDocument) = Open();
        // A round duct beside duct 200 in the section's depth.
        var round = Create(document, d => Autodesk.Revit.DB.Mechanical.Duct.Create(d, new ElementId(20L), new ElementId(11L), new ElementId(1L),
            new XYZ(35, 12, 9), new XYZ(50, 12, 9)));
        // Element 102 is taken as a section view; it is made the uiDocument's active view before
        // the application is pointed at uiDocument.
        var view = (ViewSection)document.GetElement(new ElementId(102L));
        uiDocument.ActiveView = view;
        var application = new UIApplication(document.Application);
        typeof(UIApplication).GetProperty(nameof(UIApplication.ActiveUIDocument))!.GetSetMethod(nonPublic: true)!.Invoke(application, [uiDocument]);

        // As SectionDimensionRunner.Run, which DimensionToGridsCommand.ExecuteSection calls after the gates, for the ducts with
        // the dialog's defaults; the write is SectionDimensionWriter.Write's own batch, given the sizes of NoDimensionTypeSizes.
        using (services.GetRequiredService<IRevitContextScopeFactory>().BeginScope(new RevitCommandContext(application)))
        {
            // Only ducts are captured, so the plan's runs and the expected dimensions cover duct
            // runs only.
            var capture = new SectionDimensionCapture(services.GetRequiredService<IRevitContextAccessor>(),
                new SectionRevitFanClassifier()).Capture(DimensionElementTypes.Ducts, null);
            var plan = SectionDimensionPlanner.Plan(capture.Emission, 50);
            var settings = SectionDimensionPlanner.LayoutSettings(capture.ViewScale, DimensionWriter.TextStyle(document), 500);
            var drawing = DimensionViewDrawing.Read(document, view, capture.ViewFrame);
            var obstacles = new DimensionCapture(services.GetRequiredService<IRevitContextAccessor>(), services.GetRequiredService<IRevitDataBuilder>(),
                    services.GetRequiredService<ICustomDataBuilder>(), services.GetRequiredService<IConfigService>())
                .CaptureObstacles(capture.ViewFrame, null, settings.Profile.TextHeightMm, drawing, DimensionAvoid.Default, new System.Collections.Generic.HashSet<EmzTrade>(), null);
            // The collection expression spreads each run's request into the layout input, keeping
            // the runs' order.
            var layout = DimensionLayoutPlanner.Plan(new DimensionLayoutInput([.. plan.Runs.Select(run => run.Request)], obstacles, capture.CropMm, settings));
            var attempts = new DimensionPlacementAttempts(layout, settings);
            // WriteOne is private and static, so it is fetched by reflection. The lambda below
            // must pass its arguments in WriteOne's parameter order and unbox its result as the
            // four-item tuple that WriteBatch expects.
            var writeOne = typeof(SectionDimensionWriter).GetMethod("WriteOne", BindingFlags.NonPublic | BindingFlags.Static)!;
            // For each request that WriteBatch places, Single finds the run with the same
            // RequestId; it throws if no run or more than one run carries that id.
            DimensionWriter.WriteBatch(document, view, SectionDimensionWriter.TransactionName, attempts, true, true,
                (type, font, request, candidate) => ((DimensionWriteStatus, long?, string?, bool))writeOne.Invoke(null,
                    [document, view, capture.ViewFrame, type, font, attempts.Profile, plan.Runs.Single(run => run.Request.RequestId == request.RequestId), candidate])!,
                NoDimensionTypeSizes());
        }

        // Each duct run is dimensioned from Level 1 (id 1) to its underside: the rectangular duct 200 at its bottom face, the
        // round duct at its centreline (duct 201 is skipped as hidden).
        Assert.Equal([$"1 -> {round.Id.Value}: 2743", "1 -> 200: 2543"],
            new FilteredElementCollector(document, view.Id).OfClass(typeof(Dimension)).Cast<Dimension>()
                .Select(d => string.Join(" -> ", d.References.Cast<Reference>().Select(r => r.ElementId.Value)) + $": {d.Value!.Value * MmPerFoot:0}")
                .OrderBy(text => text, StringComparer.Ordinal));
    }

    /// <summary>
    /// DimensionValueSizes as Read leaves it for a document with no dimension type (no type, font or text; nothing measured).
    /// Read itself reads the type's font through WPF's GlyphTypeface, which Mono lacks, so its constructor cannot run here.
    /// </summary>
    private static DimensionValueSizes NoDimensionTypeSizes()
    {
        // GetUninitializedObject creates the instance without running any constructor, so the font
        // reading never happens and every field keeps its default (null or zero).
        var sizes = (DimensionValueSizes)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(DimensionValueSizes));
        // Only _samples and _lengths are filled, each with a new instance of its declared type
        // made through its non-public constructor. If either field were renamed, GetField would
        // return null and the `!` would let the null surface as an exception on the next line.
        foreach (var field in new[] { "_samples", "_lengths" }.Select(name => typeof(DimensionValueSizes).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!))
            field.SetValue(sizes, Activator.CreateInstance(field.FieldType, nonPublic: true));
        return sizes;
    }

    [Fact]
    public async System.Threading.Tasks.Task Emz_server_serves_the_playground_and_a_commit_writes_the_moved_tag_into_the_model()
    {
        using var backend = new PackTestBackend();
        var services = PackBootstrapper.Build(backend.NewHost(), "1.0.0-test");
        // The mapping is written to the active user config path, with placementStyle EMZ inserted
        // right after its schemaVersion prefix. If the mapping text did not begin with that exact
        // prefix, Replace would return it unchanged and the EMZ style would be missing.
        var paths = services.GetRequiredService<IRevitTagMappingPathService>();
        Directory.CreateDirectory(Path.GetDirectoryName(paths.ActiveUserConfigPath)!);
        File.WriteAllText(paths.ActiveUserConfigPath, AutoTagPipelineTests.Mapping.Replace("{\"schemaVersion\":2,", "{\"schemaVersion\":2,\"placementStyle\":\"EMZ\","));
        var (document, uiDocument) = Open();
        var application = new UIApplication(document.Application);
        typeof(UIApplication).GetProperty(nameof(UIApplication.ActiveUIDocument))!.GetSetMethod(nonPublic: true)!.Invoke(application, [uiDocument]);
        var view = document.ActiveView;
        // Held open for the whole test by `using var`, because the write near the end needs the
        // same Revit context as the capture.
        using var scope = services.GetRequiredService<IRevitContextScopeFactory>().BeginScope(new RevitCommandContext(application));
        // Only host 200 is captured, and Assert.Single requires that it yields exactly one EMZ
        // site.
        var snapshot = CaptureBehindTheGate(services, document, view, 200L);
        var site = Assert.Single(snapshot.Payload.Sites);
        // These two completion sources link the server and the test. The server completes plan
        // when the page commits. The test completes response only after writing, so the POST's
        // reply waits for the model write.
        var plan = new System.Threading.Tasks.TaskCompletionSource<EmzCommitPlan>();
        var response = new System.Threading.Tasks.TaskCompletionSource<EmzCommitResponse>();
        // As EmzSessionWindow.AcceptCommit: the plan goes to the command, which answers the page once it has written.
        using var server = new EmzLocalServer(snapshot.Payload, EmzEmbeddedAssets.Load(), committed =>
        {
            plan.SetResult(committed);
            return response.Task;
        }, () => { }, snapshot.ViewLines);
        // The scene is sent gzip-encoded, as browsers accept it.
        using var http = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { AutomaticDecompression = System.Net.DecompressionMethods.GZip })
            { BaseAddress = server.BaseUri };
        var session = snapshot.Payload.SessionId;

        var page = await http.GetAsync("/");
        var script = await http.GetAsync("/assets/playground.js");
        var sceneJson = await http.GetStringAsync("/api/scene?session=" + session);
        // Headers-only completion returns while the event stream stays open; the loop then waits
        // until the server sees the connection that the commit names as tab-1.
        using var events = await http.GetAsync($"/api/events?session={session}&conn=tab-1", System.Net.Http.HttpCompletionOption.ResponseHeadersRead);
        while (!server.IsConnected) await System.Threading.Tasks.Task.Delay(10);
        // The user dragged the tag to 8 mm off the duct's default attach point (paper mm); the page posts the plan with it there.
        var attach = ((EmzSegmentAttachRegion)site.AttachRegion).DefaultPoint;
        var moved = new EmzPoint(attach.X, attach.Y - 8);
        // FormattableString.Invariant prints coordinates with a decimal point whatever the
        // thread's culture. Under a culture such as German, 12.5 would become 12,5 and split the
        // centre array.
        var commit = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, "/api/commit")
        {
            Content = new System.Net.Http.StringContent(FormattableString.Invariant(
                $"{{\"schemaVersion\":{snapshot.Payload.SchemaVersion},\"sessionId\":\"{session}\",\"placed\":[{{\"siteId\":\"{site.SiteId}\",\"center\":[{moved.X},{moved.Y}],\"angleRad\":0,") +
                "\"hasLeader\":false,\"leaderTouch\":null,\"leaderElbow\":null,\"leaderExitSide\":null,\"placedBy\":\"standard\"}]," +
                "\"autoHandleSiteIds\":[],\"suppressedSiteIds\":[],\"unreadySiteIds\":[],\"laneCount\":0}",
                System.Text.Encoding.UTF8, "application/json"),
        };
        // The session and connection headers must match the session id in the body and the events
        // connection opened above.
        commit.Headers.Add("X-Emz-Session", session);
        commit.Headers.Add("X-Emz-Conn", "tab-1");
        // The send is left running and not awaited: its reply waits on response.Task, which is
        // only completed after the write below, so awaiting here would never finish.
        var posted = http.SendAsync(commit);
        // EmzSessionRunner.Write, as the command runs it once the session window closes with the plan.
        var commandData = (ExternalCommandData)Activator.CreateInstance(typeof(ExternalCommandData), nonPublic: true);
        commandData.Application = application;
        // Write is private and static; its tuple result is read through ITuple, with item 0 the
        // run result and item 1 the site counts.
        var written = (System.Runtime.CompilerServices.ITuple)typeof(EmzSessionRunner).GetMethod("Write", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [snapshot, await plan.Task, commandData, services.GetRequiredService<RevitTelemetryReporter>()])!;
        var run = (AtomicRunResult)written[0]!;
        // The page's answer reports success when the run did not fail, along with the auto-tagged
        // count; the other counts are zero.
        response.SetResult(new EmzCommitResponse(!run.Outcome.IsFailure, ((EmzWriteBackSiteCounts)written[1]!).AutoTagged, 0, 0, 0));
        var answer = await posted;

        Assert.Equal(System.Net.HttpStatusCode.OK, page.StatusCode);
        Assert.Contains("assets/playground.js", await page.Content.ReadAsStringAsync());
        Assert.Equal(System.Net.HttpStatusCode.OK, script.StatusCode);
        Assert.Contains($"\"siteId\":\"{site.SiteId}\"", sceneJson);
        Assert.Contains("\"ok\":true", await answer.Content.ReadAsStringAsync());
        // Duct 200 now carries a tag whose box is centred where the page left it.
        var tag = Assert.Single(new FilteredElementCollector(document, view.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>(),
            tag => tag.GetTaggedLocalElementIds().Any(id => id.Value == 200L));
        var box = tag.get_BoundingBox(view);
        // The tag's bounding-box centre is converted from feet to model millimetres and then to
        // paper coordinates with the snapshot's frame, so that it can be compared with the point
        // the page posted, within 0.05 mm.
        var centre = snapshot.Frame.ToPaper(new Galvoto.Compute.Placement.Math.Point2D((box.Min.X + box.Max.X) / 2 * MmPerFoot, (box.Min.Y + box.Max.Y) / 2 * MmPerFoot));
        Assert.Equal(moved.X, centre.X, 0.05);
        Assert.Equal(moved.Y, centre.Y, 0.05);
    }

    /// <summary>
    /// EmzSessionCapture.Capture taking up after AutoTag.TriggerRules (rules and consolidation): the host's tags all route to
    /// EMZ, so no standard placement (and its gate) runs; the tags are measured in the probe group that is rolled back.
    /// </summary>
    private static EmzSessionSnapshot CaptureBehindTheGate(IServiceProvider services, Document document, View view, params long[] hosts)
    {
        // Reload is needed so the config written at the start of the test, with its EMZ placement
        // style, is the one used.
        var config = services.GetRequiredService<IConfigService>().Reload();
        var profile = AutoTagPipelineProfile.Emz;
        var selection = ElementSelection.FromHostIds([.. hosts.Select(id => new ElementId(id))]);
        var drawing = EmzViewDrawingCapture.Capture(document, view);
        var (raw, area) = AutoTagPipelineRunner.ExtractRawData(services, config, document, view, selection, profile, null);
        var model = AutoTagPipelineRunner.BuildPipelineModel(services, raw, config, profile);
        var context = new AtomicTaggingPipelineContext(profile, services, services.GetRequiredService<Galvoto.Revit.Auth.LicenseGate>(),
            config, document, view, raw, model, selection.HostElementIds, area, [], [], []);
        // Pre-existing tags are collected before candidates are built, because the duct space
        // scorer takes them into account.
        var existing = AtomicTaggingPipeline.CollectPreExistingTags(context);
        // Candidates go through the trigger rules, then tag consolidation, then pipe stretch
        // fan-out, in that order.
        var candidates = PipeCandidateStretchFanOut.Expand(services.GetRequiredService<IPhysicalTagConsolidator>().Consolidate(
            services.GetRequiredService<TriggerRuleEngine>().Execute(model, config.TriggerRules, config,
                new DuctHostSpaceScorer(model, raw.CollisionElements, raw.ViewObstacles, existing, config, viewScale: view.Scale)), config), model.PipeRunTags);
        var (emz, standard) = EmzCandidateRouting.Split(candidates, config.MappingIndex!, Galvoto.Compute.Configuration.PlacementStyle.Emz);
        // MeasureAndRollBack is private and static, so it is invoked by reflection. It is given
        // every candidate, not only the EMZ ones, and a non-null failure fails the test with its
        // user message.
        var (measured, failure) = ((TagMeasurementResult, TaggingPipelineOutcome?))typeof(EmzSessionCapture)
            .GetMethod("MeasureAndRollBack", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [context, candidates])!;
        Assert.True(failure is null, failure?.UserMessage);
        var (crop, visualFrame) = AtomicTaggingPipeline.ResolvePlacementFrame(context);
        var frame = EmzDrawingFrame.From(visualFrame, view.Scale);
        var pack = EmzViewDrawingWire.Pack(drawing);
        // An empty standard placement stands for the standard route, since no standard placement
        // runs in this path.
        var none = new PlacementOutput([], [], [], null);
        var mapping = config.AutoTagMapping!;
        var scene = EmzSceneBuilder.Build(new EmzSceneInput
        {
            SessionId = Guid.NewGuid().ToString("N"), DocumentTitle = document.Title, ViewName = view.Name, ViewId = view.Id.Value,
            SupportsFreeTagAngle = EmzSessionCapture.SupportsFreeTagAngle, Frame = frame, Model = model,
            CollisionElements = raw.CollisionElements, ViewObstacles = raw.ViewObstacles, PreExistingTags = existing,
            TagSizes = measured.TagSizes, StandardPlacement = none, EmzCandidates = emz,
            EmzConventions = new Galvoto.Compute.Placement.Conventions.ConventionResolver(
                Galvoto.Compute.Placement.Conventions.DefaultConventionBundle.Build(), mapping, config.MappingIndex!),
            SecondaryGroupLayout = config.SecondaryGroupLayout,
            IntraTagPaddingMm = GlobalPlacementSettings.FromConfig(mapping.GlobalPlacementSettings, view.Scale,
                config.GlobalSettings.LeaderAttachmentSides).IntraTagPaddingMm,
            CropBoundary = crop, HostCategoryLabels = new System.Collections.Generic.Dictionary<Galvoto.Compute.Elements.ElementKey, string>(),
            LinkNames = new System.Collections.Generic.Dictionary<long, string>(), ViewDrawing = pack.Info,
            TradeByElement = new System.Collections.Generic.Dictionary<Galvoto.Compute.Elements.ElementKey, EmzTrade>(),
        });
        // The snapshot collects capture, measurement and scene results in the form that
        // EmzLocalServer and EmzSessionRunner.Write consume.
        return new EmzSessionSnapshot
        {
            Context = context, Payload = scene.Payload, SiteBindings = scene.SiteBindings, ViewScale = view.Scale, Drawing = drawing,
            ViewLines = pack.Lines, Frame = frame, VisualFrame = visualFrame, CropBoundary = crop, PreExistingTags = existing,
            StandardCandidates = standard, EmzCandidates = emz, TagSizes = measured.TagSizes, StandardPlacement = none,
            MeasurementSkipped = measured.SkippedCandidates, UnmeasuredCandidates = scene.UnmeasuredCandidates,
            UnsupportedHostCandidates = scene.UnsupportedHostCandidates,
        };
    }
}
