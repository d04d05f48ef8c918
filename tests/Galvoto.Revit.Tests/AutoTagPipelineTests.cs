/*
 * Drives the Revit-side auto-tag stages on the sample document and checks their effects in the
 * model. It covers tags added by a Place run, tags replaced by a Retag run, a preflight that fails
 * on a missing tag family, view-template normalization, and keeping the review session file when a
 * save fails. Start builds the container, writes Mapping as the active user configuration and
 * opens the sample model. It then sets the application's active UI document through a non-public
 * setter and opens a command scope that each test disposes. RunBehindTheGates calls the pipeline
 * stages in their run order: extract, model, Retag deletion, pre-existing tag collection, rules,
 * fan-out, measure, place, write, review.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Placement;
using Galvoto.Revit.Commands;
using Galvoto.Revit.Configuration;
using Galvoto.Revit.Pipeline;
using Galvoto.Revit.Runtime;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Galvoto.Revit.Tests;

/// <summary>
/// Auto Tag on the stand-in's sample plan, started behind its licence gates: the code the pipeline runs once
/// AutoTag.Startup, AutoTag.TriggerRules and AutoTag.PlacementComputation have let it through.
/// </summary>
public sealed class AutoTagPipelineTests
{
    // Rectangular ducts, pipes and the air handling unit are mapped to the sample's duct, pipe and equipment tags; the damper
    // to a tag family the project does not have.
    internal const string Mapping = """
        {"schemaVersion":2,"groups":[
          {"elementGroup":"Duct","instances":[{"instanceName":"StraightRectangular","elementFamilySelectors":[{"id":"d1",
            "elementFamilies":[{"elementFamilyName":"Rectangular Duct","elementFamilyTypeNames":["*"]}],
            "physicalTagBindings":[{"id":"db","coveredContentTypes":["Size"],"tagFamilyName":"M_Duct Size Tag","tagFamilyTypeName":"Size"}]}]}]},
          {"elementGroup":"Pipe","instances":[{"instanceName":"Pipe","elementFamilySelectors":[{"id":"p1",
            "elementFamilies":[{"elementFamilyName":"Pipe Types","elementFamilyTypeNames":["Standard"]}],
            "physicalTagBindings":[{"id":"pb","coveredContentTypes":["Size"],"tagFamilyName":"M_Pipe Size Tag","tagFamilyTypeName":"Size"}]}]}]},
          {"elementGroup":"DuctAccessory","instances":[{"instanceName":"Damper","elementFamilySelectors":[{"id":"a1",
            "elementFamilies":[{"elementFamilyName":"M_Damper","elementFamilyTypeNames":["Standard"]}],
            "physicalTagBindings":[{"id":"ab","coveredContentTypes":["Identifier"],"tagFamilyName":"M_Duct Accessory Tag","tagFamilyTypeName":"Standard"}]}]}]},
          {"elementGroup":"MechanicalEquipment","instances":[{"instanceName":"General","elementFamilySelectors":[{"id":"m1",
            "elementFamilies":[{"elementFamilyName":"M_Air Handling Unit","elementFamilyTypeNames":["AHU-1"]}],
            "physicalTagBindings":[{"id":"mb","coveredContentTypes":["Identifier"],"tagFamilyName":"M_Mechanical Equipment Tag","tagFamilyTypeName":"Type Mark"}]}]}]}]}
        """;

    [Fact]
    public void Auto_tag_places_the_mapped_tags_on_free_spots_and_reports_the_element_it_cannot_tag()
    {
        using var backend = new PackTestBackend();
        var (services, document, view, scope) = Start(backend);
        // Tag ids from before the run are recorded so that added tags can be told apart from tags
        // already in the sample.
        var before = Tags(document, view).Select(tag => tag.Id).ToHashSet();

        using (scope)
        {
            var review = RunBehindTheGates(services, document, view);
            var added = Tags(document, view).Where(tag => !before.Contains(tag.Id)).ToList();

            // Duct 200, pipe 220 and the air handling unit get their tags (duct 201 keeps the one it has, pipe 221 shares 220's run);
            // the damper's tag family is not in the project.
            Assert.Equal([200L, 220L, 250L], added.SelectMany(tag => tag.GetTaggedLocalElementIds()).Select(id => id.Value).OrderBy(id => id));
            var boxes = Tags(document, view).Select(tag => tag.get_BoundingBox(view)).ToList();
            // The box list includes every tag's own box, so Single means each new tag overlaps
            // only itself. Overlap uses strict inequalities, so boxes that only touch do not
            // count.
            Assert.All(added, tag => Assert.Single(boxes, box => Overlap(box, tag.get_BoundingBox(view))));
            // The damper is the only element that fails; its review entry names host 240 and the
            // tag family missing from the project.
            var entry = Assert.Single(review.ReviewEntries);
            Assert.Equal((240L, "M_Duct Accessory Tag"), (entry.HostElementId.ElementId, entry.TagFamilyName));
            Assert.False(string.IsNullOrWhiteSpace(entry.Reason));
        }
    }

    [Fact]
    public void Retag_after_auto_tag_removes_the_tags_on_the_configured_hosts_and_places_them_again_one_per_host()
    {
        using var backend = new PackTestBackend();
        var (services, document, view, scope) = Start(backend);
        using (scope)
        {
            RunBehindTheGates(services, document, view);
            // The ids of the tags left after the Place run are recorded; Retag must replace all of
            // them.
            var tagged = Tags(document, view).Select(tag => tag.Id).ToList();

            RunBehindTheGates(services, document, view, AutoTagPipelineProfile.Retag);
            // These are the hosts of tags that were not there after the first run.
            var hosts = Tags(document, view).Where(tag => !tagged.Contains(tag.Id))
                .SelectMany(tag => tag.GetTaggedLocalElementIds()).Select(id => id.Value).OrderBy(id => id);
            // Every tag left is a new one, one per host the rules tag; duct 201's own tag went too (its run is tagged on 200).
            Assert.Equal(Tags(document, view).Count, hosts.Count());
            // The new hosts must be exactly the three that Place tagged.
            Assert.Equal([200L, 220L, 250L], hosts);
        }
    }

    /// <summary>The pack's container with the mapping as the active configuration, the sample model and a command scope on it.</summary>
    private static (IServiceProvider, Document, View, IDisposable) Start(PackTestBackend backend)
    {
        // The host comes from the backend and is given a fixed test version string.
        var services = PackBootstrapper.Build(backend.NewHost(), "1.0.0-test");
        var paths = services.GetRequiredService<IRevitTagMappingPathService>();
        // The config directory may not exist yet on a fresh run, so it is created before Mapping
        // is written as the active user configuration.
        Directory.CreateDirectory(Path.GetDirectoryName(paths.ActiveUserConfigPath)!);
        File.WriteAllText(paths.ActiveUserConfigPath, Mapping);
        var document = Document.Open(AutoTagConfigurationTests.SampleModelPath(), new Autodesk.Revit.ApplicationServices.Application());
        var application = new UIApplication(document.Application);
        // ActiveUIDocument only has a non-public setter, so reflection attaches a UIDocument for
        // the opened document.
        typeof(UIApplication).GetProperty(nameof(UIApplication.ActiveUIDocument))!.GetSetMethod(nonPublic: true)!
            .Invoke(application, [new UIDocument(document)]);
        // The scope is bound to a command context over this application. The caller disposes it,
        // and tests run their work inside it.
        return (services, document, document.ActiveView,
            services.GetRequiredService<IRevitContextScopeFactory>().BeginScope(new RevitCommandContext(application)));
    }

    [Fact]
    public void Preflight_stops_on_a_configuration_the_project_cannot_satisfy_with_the_reason()
    {
        using var backend = new PackTestBackend();
        var (services, _, _, scope) = Start(backend);

        // AutoTagPreflightRunner.Run past AutoTag.Startup: the configuration load and the preset validation.
        using (scope)
        {
            // Reload reads the Mapping that Start just wrote.
            var config = services.GetRequiredService<IConfigService>().Reload();
            // The mapping counts as usable, so the failure below comes from validation against the
            // project and not from an empty configuration.
            Assert.True(AutoTagCommand.HasUsableTagMapping(config));
            var valid = AutoTagCommand.TryValidateActiveConfigurationForCurrentDocument(config,
                services.GetRequiredService<ITagMappingPresetRepository>(),
                services.GetRequiredService<Galvoto.Revit.Validation.ProjectFactsReader>(), out _, out var issues);

            // Only the damper binding's family is missing, so exactly one issue is expected, and
            // it names that family.
            Assert.False(valid);
            var issue = Assert.Single(issues);
            Assert.Equal("Missing tag family", issue.Title);
            Assert.Contains("Load tag family 'M_Duct Accessory Tag' into this project", issue.Description);
        }
    }

    [Fact]
    public void Preflight_view_setup_copies_the_views_template_instead_of_taking_the_copy_of_a_numbered_namesake()
    {
        using var backend = new PackTestBackend();
        var (services, document, view, scope) = Start(backend);
        using (scope)
        {
            // Element 101 of the sample is read as the view template to copy.
            var source = (View)document.GetElement(new ElementId(101));
            using (var transaction = new Transaction(document, "Templates"))
            {
                transaction.Start();
                // A second source template, "<name>_2", and its Galvoto copy.
                foreach (var name in new[] { source.Name + "_2", "galvoto_" + source.Name + "_2" })
                    document.GetElement(source.Duplicate(ViewDuplicateOption.Duplicate)).Name = name;
                // The view is given the original template inside the same transaction.
                view.ViewTemplateId = source.Id;
                transaction.Commit();
            }

            // HealthcheckRunner's view normalization in AutoTag's preflight.
            services.GetRequiredService<Galvoto.Revit.ViewNormalization.ViewNormalizationService>().Normalize(document, view, []);

            // After normalization, the view must use the prefixed copy of the original template
            // name, without the _2 suffix.
            Assert.Equal("galvoto_" + source.Name, document.GetElement(view.ViewTemplateId).Name);
        }
    }

    [Fact]
    public void A_new_review_run_whose_save_fails_keeps_the_previous_runs_session_file()
    {
        // A directory with a unique name isolates the session file and is deleted at the end.
        var path = Path.Combine(Path.GetTempPath(), "galvoto-review-" + Guid.NewGuid().ToString("N"), "session.json");
        // This save writes the previous run's content, which the failed save below must leave
        // untouched.
        Galvoto.Revit.UI.TaggingReview.ReviewSessionFile.Save(path, () => "previous run");

        // TaggingReviewSessionStore.Store's save of a new run, whose serialization throws.
        Assert.Throws<InvalidOperationException>(() =>
            Galvoto.Revit.UI.TaggingReview.ReviewSessionFile.SaveNewRun(path, () => throw new InvalidOperationException()));

        // The serializer threw, yet the file still holds the earlier content.
        Assert.Equal("previous run", File.ReadAllText(path));
        Directory.Delete(Path.GetDirectoryName(path)!, recursive: true);
    }

    /// <summary>
    /// AtomicTaggingPipeline.Execute's stages on a run of the selection (Place unless given), taking up after AutoTag.TriggerRules
    /// (rules and consolidation) and AutoTag.PlacementComputation (placement and write); returns the run's review.
    /// </summary>
    private static Galvoto.Compute.Review.TaggingReviewModel RunBehindTheGates(
        IServiceProvider services, Document document, View view, AutoTagPipelineProfile? rerun = null)
    {
        var config = services.GetRequiredService<IConfigService>().Reload();
        // The selection is the six sample hosts: two ducts, two pipes, the damper and the air
        // handling unit.
        var selection = ElementSelection.FromHostIds([.. new long[] { 200, 201, 220, 221, 240, 250 }.Select(id => new ElementId(id))]);
        // When no rerun profile is given, the run uses Place.
        var profile = rerun ?? AutoTagPipelineProfile.Place;
        // Extraction returns the raw data together with the area used later to build the context.
        var (raw, area) = AutoTagPipelineRunner.ExtractRawData(services, config, document, view, selection, profile, null);
        var model = AutoTagPipelineRunner.BuildPipelineModel(services, raw, config, profile);
        // Retag's plan as AutoTagPipelineRunner makes it (the sample has no stacked copies or owned curves).
        var hosts = profile.RemovesExistingTagsOnConfiguredHosts ? RetagTagDeletionPlanner.ResolveEligibleHostIds(raw.TaggingData) : [];
        // The tags to delete are chosen from the view's current tag memberships, limited to the
        // eligible hosts. Under Place the host list is empty, so nothing is selected.
        var context = new AtomicTaggingPipelineContext(profile, services, services.GetRequiredService<Galvoto.Revit.Auth.LicenseGate>(),
            config, document, view, raw, model, selection.HostElementIds, area,
            RetagTagDeletionPlanner.SelectTagElementIdsToDelete(hosts, RetagTagDeletionService.CollectViewTagMemberships(document, view)), [], hosts);
        // The pipeline's Retag delete stage, which runs before its gate (a Place run deletes nothing).
        typeof(AtomicTaggingPipeline).GetMethod("DeleteExistingTagsIfRequired", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
            .Invoke(null, [context]);
        // Pre-existing tags are collected after the deletion stage, so tags Retag just removed are
        // not treated as obstacles.
        var obstacles = AtomicTaggingPipeline.CollectPreExistingTags(context);
        // Unlike the compute tests, the rules get a duct host-space scorer built from the
        // collision elements, view obstacles, existing tags and the view scale.
        var requirements = services.GetRequiredService<TriggerRuleEngine>().Execute(model, config.TriggerRules, config,
            new DuctHostSpaceScorer(model, raw.CollisionElements, raw.ViewObstacles, obstacles, config, viewScale: view.Scale));
        var candidates = PipeCandidateStretchFanOut.Expand(
            services.GetRequiredService<IPhysicalTagConsolidator>().Consolidate(requirements, config), model.PipeRunTags);
        // A failed measurement stops the test with the pipeline's user message.
        var (measured, failure) = AtomicTaggingPipeline.Measure(context, candidates, 0, false);
        Assert.True(failure is null, failure?.UserMessage);
        // The crop limits placement, and the frame is passed on as the overflow visual frame.
        var (crop, frame) = AtomicTaggingPipeline.ResolvePlacementFrame(context);
        var placement = services.GetRequiredService<PlacementEngine>().RunPlacement(
            candidates, model, raw.CollisionElements, raw.ViewObstacles, obstacles, measured!.TagSizes, config, view.Scale, crop,
            overflowVisualFrame: frame);
        // Writing uses the measured raw tag records, the ids of candidates missing a footprint,
        // the pipe comb drawings and the reading notes.
        var written = new TagPositionWriter().UpdatePositions(placement.PlacedTags, measured.RawTagRecords,
            measured.MissingFootprintCandidateIds, document, view, null, placement.PipeCombDrawings, measured.ReadingNotes);
        // The secondary write batch is empty, so the review covers primary placement only.
        return new TaggingReviewModelBuilder().Build(model, measured, placement, written,
            new Galvoto.Revit.Pipeline.Secondary.SecondaryWriteBatchResult([]));
    }

    /// <summary>
    /// The collector is limited to this view, so tags in other views are not counted.
    /// </summary>
    private static System.Collections.Generic.List<IndependentTag> Tags(Document document, View view) =>
        new FilteredElementCollector(document, view.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>().ToList();

    /// <summary>
    /// Only X and Y are compared, and strictly, so boxes that only touch do not overlap.
    /// </summary>
    private static bool Overlap(BoundingBoxXYZ a, BoundingBoxXYZ b) =>
        a.Min.X < b.Max.X && b.Min.X < a.Max.X && a.Min.Y < b.Max.Y && b.Min.Y < a.Max.Y;
}
