/*
 * Tests the preset services through the container that PackBootstrapper.Build returns over a test
 * backend. The first two tests open the sample model, install it as the active UI document by
 * reflection, and call the services inside a Revit context scope. The third test works on files
 * alone. It writes the active configuration, half-overwrites it under an open journal, and lets a
 * fresh journal restore it.
 */
using System;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Galvoto.Revit.Configuration;
using Galvoto.Revit.Runtime;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Galvoto.Revit.Tests;

/// <summary>
/// The Auto-Tag configuration the commands rest on: a preset applied to a project (Apply Project Preset, the preflight's
/// mismatch prompt) and the journal that makes an activation recoverable. No gate stands in front of these services.
/// </summary>
public sealed class AutoTagConfigurationTests
{
    [Fact]
    public void Preset_applied_to_a_project_is_active_and_remembered_for_that_project_after_a_restart()
    {
        using var backend = new PackTestBackend();
        // A later Build over a new host from the same backend plays a restarted session, which is
        // why the first test rebuilds the container instead of reusing this one.
        var services = PackBootstrapper.Build(backend.NewHost(), "1.0.0-test");
        var document = Document.Open(SampleModelPath(), new Autodesk.Revit.ApplicationServices.Application());
        var application = new UIApplication(document.Application);
        // ActiveUIDocument has only a non-public setter, so reflection installs the opened model
        // as the application's active document.
        typeof(UIApplication).GetProperty(nameof(UIApplication.ActiveUIDocument))!.GetSetMethod(nonPublic: true)!
            .Invoke(application, [new UIDocument(document)]);
        ActiveProjectPresetContext project;
        TagMappingPresetSummary preset;
        PresetActivationOutcome outcome;

        // As ApplyProjectPresetCommand: the project's key (written to the model on first read), then the activation.
        using (services.GetRequiredService<IRevitContextScopeFactory>().BeginScope(new RevitCommandContext(application)))
        {
            project = services.GetRequiredService<IActiveProjectPresetContextReader>().ReadCurrent();
            preset = services.GetRequiredService<ITagMappingPresetRepository>().CreatePreset("tester");
            // ApplyDespiteIssues lets the activation go through even if the project raises issues,
            // so this test looks only at the saved assignment.
            outcome = services.GetRequiredService<IPresetApplicationService>().ActivatePreset(new PresetApplicationRequest(
                preset.Id,
                PresetProjectIssuePolicy.ApplyDespiteIssues,
                new ProjectPresetAssignmentContext(project.ProjectKey, project.ProjectName)));
        }

        // IsType both checks that the outcome is the Applied case and casts it, which gives access
        // to SavedProjectAssignment.
        var applied = Assert.IsType<PresetActivationOutcome.Applied>(outcome);
        Assert.True(applied.SavedProjectAssignment);
        // A new session reads the assignment and the active preset back from disk.
        var restarted = PackBootstrapper.Build(backend.NewHost(), "1.0.0-test");
        // The rebuilt container reads state by the same project key and name; assigned and active
        // both resolve to the created preset, so no mismatch is flagged.
        var state = restarted.GetRequiredService<IPresetApplicationService>()
            .ReadProjectPresetState(new ProjectPresetAssignmentContext(project.ProjectKey, project.ProjectName));
        Assert.Equal(preset.Id, state.Assigned?.Id);
        Assert.Equal(preset.Id, state.Active?.Id);
        Assert.False(state.ActiveDiffersFromAssigned);
    }

    [Fact]
    public void Apply_project_preset_refuses_a_preset_naming_a_tag_family_the_project_lacks_and_names_the_issue()
    {
        using var backend = new PackTestBackend();
        var services = PackBootstrapper.Build(backend.NewHost(), "1.0.0-test");
        var document = Document.Open(SampleModelPath(), new Autodesk.Revit.ApplicationServices.Application());
        var application = new UIApplication(document.Application);
        typeof(UIApplication).GetProperty(nameof(UIApplication.ActiveUIDocument))!.GetSetMethod(nonPublic: true)!
            .Invoke(application, [new UIDocument(document)]);
        PresetActivationOutcome outcome;

        // As ApplyProjectPresetCommand, with the project's assigned preset mapping the damper to a missing tag family.
        using (services.GetRequiredService<IRevitContextScopeFactory>().BeginScope(new RevitCommandContext(application)))
        {
            var project = services.GetRequiredService<IActiveProjectPresetContextReader>().ReadCurrent();
            var preset = services.GetRequiredService<ITagMappingPresetRepository>().ImportPreset(
                services.GetRequiredService<ITagMappingConfigurationFileStore>().LoadPresetFromJson(
                    "{\"name\":\"Bad\",\"createdBy\":\"tester\",\"createdAtUtc\":\"2026-01-01T00:00:00Z\",\"config\":"
                    + AutoTagPipelineTests.Mapping + "}", "test"));
            // FailOnBlockingIssues makes a blocking issue end in NotApplied, unlike the policy
            // used in the first test.
            outcome = services.GetRequiredService<IPresetApplicationService>().ActivatePreset(new PresetApplicationRequest(
                preset.Id,
                PresetProjectIssuePolicy.FailOnBlockingIssues,
                new ProjectPresetAssignmentContext(project.ProjectKey, project.ProjectName)));
        }

        var refused = Assert.IsType<PresetActivationOutcome.NotApplied>(outcome);
        // Single requires exactly one issue, so any extra check that fires on this model fails the
        // test.
        var issue = Assert.Single(refused.Issues);
        Assert.True(issue.IsBlocking);
        Assert.Equal("Missing tag family", issue.Title);
        Assert.Contains("'M_Duct Accessory Tag'", issue.Description);
    }

    [Fact]
    public void Activation_journal_restores_the_previous_configuration_after_an_interrupted_activation()
    {
        using var backend = new PackTestBackend();
        var services = PackBootstrapper.Build(backend.NewHost(), "1.0.0-test");
        var paths = services.GetRequiredService<IRevitTagMappingPathService>();
        // The active configuration is written straight to its path, so its folder may have to be
        // created first.
        var activePath = paths.ActiveUserConfigPath;
        Directory.CreateDirectory(Path.GetDirectoryName(activePath)!);
        byte[] previous = System.Text.Encoding.UTF8.GetBytes("{\"groupMappings\":[]}");
        File.WriteAllBytes(activePath, previous);
        var journal = services.GetRequiredService<PresetActivationJournal>();

        // Begin must return null for an activation starting over the previous file.
        Assert.Null(journal.Begin(activePath, "ducts"));
        // The activation wrote half of the new configuration, then Revit ended before Commit.
        File.WriteAllText(activePath, "{\"groupMappings\":[{\"elementGroup\":");
        // Dispose runs with no Commit, which leaves the activation unfinished for the next journal
        // to find.
        journal.Dispose();

        // A new journal over the same path service, file store and repository plays the next
        // session; its first ReadinessFailure call restores the previous bytes and reports no
        // failure.
        var nextSession = new PresetActivationJournal(
            paths,
            services.GetRequiredService<ITagMappingConfigurationFileStore>(),
            services.GetRequiredService<ITagMappingPresetRepository>());
        Assert.Null(nextSession.ReadinessFailure());
        Assert.Equal(previous, File.ReadAllBytes(activePath));
        // Recovered once: the journal is finished, so a further check finds nothing pending.
        Assert.Null(nextSession.ReadinessFailure());
    }

    internal static string SampleModelPath()
    {
        // Walks up from the test output folder until the sample model is found, so the tests run
        // from any output depth.
        for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var path = Path.Combine(dir.FullName, "stubs", "Revit", "models", "sample.json");
            if (File.Exists(path))
                return path;
        }

        throw new FileNotFoundException("stubs/Revit/models/sample.json not found above the test folder.");
    }
}
