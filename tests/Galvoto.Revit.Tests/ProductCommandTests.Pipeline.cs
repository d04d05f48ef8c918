using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Dimensioning;
using Galvoto.Revit.Commands;
using Galvoto.Revit.Adapters.Views;
using Galvoto.Revit.Dimensioning;
using Galvoto.Revit.Pipeline;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Emz;
using Galvoto.Revit.Emz;
using Galvoto.Revit.Runtime;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Galvoto.Revit.Tests;

/// <summary>Auto Dimension and the EMZ session: they build with the tagging pipeline.</summary>
public sealed partial class ProductCommandTests
{
    [Fact]
    public void Dimension_to_grids_plans_each_duct_run_against_its_parallel_grid_and_skips_short_runs()
    {
        using var backend = new PackTestBackend();
        var services = PackBootstrapper.Build(backend.NewHost(), "1.0.0-test");
        var (document, uiDocument) = Open();
        var application = new UIApplication(document.Application);
        typeof(UIApplication).GetProperty(nameof(UIApplication.ActiveUIDocument))!.GetSetMethod(nonPublic: true)!.Invoke(application, [uiDocument]);
        var view = (ViewPlan)document.ActiveView;
        DimensionRequestPlan plan;

        // As DimensionToGridsCommand.Run after the gates, for a whole-view duct run that skips runs under 5 m. (Writing the
        // chains measures the value text with WPF glyphs, which Mono lacks, so the test stops at the plan.)
        using (services.GetRequiredService<IRevitContextScopeFactory>().BeginScope(new RevitCommandContext(application)))
        {
            var frame = RevitViewContextReader.ReadCoordinateFrame(view);
            var drawing = DimensionViewDrawing.Read(document, view, frame);
            var targets = DimensionTargetCapture.Read(document, view, frame,
                new DimensionReferenceChoices(new DimensionGridSource.Host(), WallMeasureTo.Off, ColumnMeasureTo.Off), drawing.Drawn);
            var grids = targets.Targets.Select(t => new DimensionGrid(targets.PlannerIds[t.Key], t.Name, t.Frame with { Stations = t.Stations })).ToArray();
            var capture = new DimensionCapture(services.GetRequiredService<IRevitContextAccessor>(), services.GetRequiredService<IRevitDataBuilder>(),
                services.GetRequiredService<ICustomDataBuilder>(), services.GetRequiredService<IConfigService>())
                .Capture(null, null, grids, targets, 0);
            plan = DimensionRequestPlanner.ExcludeShorterThan(
                DimensionRequestPlanner.ExcludeAlreadyDimensioned(DimensionRequestPlanner.Plan(capture.Emission), capture.DimensionedPairs), 5000);
        }

        // Duct 200 runs along X and is chained to grid 1; duct 201 runs along Y on grid B, with grid A offered as the fallback.
        Assert.Equal(["200 -> grid 1 (then )", "201 -> grid B (then grid A)"], plan.Requests
            .Select(request => string.Join(",", request.MembersInOrder.Select(member => member.ElementId)) + " -> " + request.Grid.Name
                + " (then " + string.Join(",", request.Alternatives.Select(grid => grid.Name)) + ")")
            .OrderBy(text => text, StringComparer.Ordinal));
        // Duct 202 (4.6 m) is under the minimum.
        Assert.Contains(plan.Skips, skip => skip.DuctIds.Contains(202L) && skip.Reason == DimensionRequestSkipReason.ShorterThanMinimum);
    }

    [Fact]
    public async System.Threading.Tasks.Task Emz_server_serves_the_playground_and_takes_the_edited_layout_from_the_page()
    {
        var site = new EmzSite("s1", "200", EmzElementGroup.Duct, "Ducts", "Rectangular Duct", "Mitered Elbows / Taps",
            EmzSiteOrigin.StandardPresolved, new EmzPointAttachRegion(new EmzPoint(10, 5)), 12, 4,
            [new EmzTagMember("c1", "M_Duct Size Tag", "Size", ["600x400"], new EmzPoint(0, 0), 12, 4)], 0,
            new EmzLeaderJoinOffsets(new EmzPoint(-6, 0), new EmzPoint(6, 0), new EmzPoint(0, 2), new EmzPoint(0, -2)), [],
            InitialPlacement: new EmzInitialTagPlacement(new EmzPoint(10, 10), 0, false, null, null));
        var scene = new EmzScenePayload(6, "session-1", "Sample MEP", "Level 1 - Mechanical", 100, 100, true, new EmzRect(0, 0, 50, 50), [], [],
            new EmzStaticObstacles([], [], []), new EmzViewDrawingInfo(0, 0, 0, 32, new EmzRect(0, 0, 50, 50), [], [], [], [], 0, [], []), [site]);
        EmzCommitPlan? received = null;
        using var server = new EmzLocalServer(scene, EmzEmbeddedAssets.Load(), plan =>
        {
            received = plan;
            return System.Threading.Tasks.Task.FromResult(new EmzCommitResponse(true, 1, 0, 0, 0));
        }, () => { });
        // The scene is sent gzip-encoded, as browsers accept it.
        using var http = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { AutomaticDecompression = System.Net.DecompressionMethods.GZip })
            { BaseAddress = server.BaseUri };

        var page = await http.GetAsync("/");
        var script = await http.GetAsync("/assets/playground.js");
        var sceneJson = await http.GetStringAsync("/api/scene?session=session-1");
        using var events = await http.GetAsync("/api/events?session=session-1&conn=tab-1", System.Net.Http.HttpCompletionOption.ResponseHeadersRead);
        while (!server.IsConnected) await System.Threading.Tasks.Task.Delay(10);
        // The user dragged the suggested tag 2 mm to the right; the page posts the plan with the site moved.
        var commit = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, "/api/commit")
        {
            Content = new System.Net.Http.StringContent(
                "{\"schemaVersion\":6,\"sessionId\":\"session-1\",\"placed\":[{\"siteId\":\"s1\",\"center\":[12,10],\"angleRad\":0," +
                "\"hasLeader\":false,\"leaderTouch\":null,\"leaderElbow\":null,\"leaderExitSide\":null,\"placedBy\":\"standard\"}]," +
                "\"autoHandleSiteIds\":[],\"suppressedSiteIds\":[],\"unreadySiteIds\":[],\"laneCount\":0}",
                System.Text.Encoding.UTF8, "application/json"),
        };
        commit.Headers.Add("X-Emz-Session", "session-1");
        commit.Headers.Add("X-Emz-Conn", "tab-1");
        var answer = await http.SendAsync(commit);

        Assert.Equal(System.Net.HttpStatusCode.OK, page.StatusCode);
        Assert.Contains("assets/playground.js", await page.Content.ReadAsStringAsync());
        Assert.Equal(System.Net.HttpStatusCode.OK, script.StatusCode);
        Assert.Contains("\"siteId\":\"s1\"", sceneJson);
        Assert.Equal(System.Net.HttpStatusCode.OK, answer.StatusCode);
        Assert.Contains("\"ok\":true", await answer.Content.ReadAsStringAsync());
        var edits = EmzLayoutEdits.Count(scene.Sites, received!);
        Assert.Equal((1, 0), (edits.StandardMoved, edits.StandardAsSuggested));
    }
}
