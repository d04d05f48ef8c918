/*
 * Exercises the config editor's issue reporting and content repair on an in-memory draft. It also
 * tests the Presets page's apply flow and preset deletion against real files in a per-test temp
 * folder. The repair test builds a DraftSession, turns its report into page-addressed issues,
 * removes the flagged content and re-reads the report after UpdateDraft. The preset tests go
 * through TagMappingPresetRepository, with TempPaths sending every location under the folder, and
 * Dispose removes it afterwards.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Revit.Configuration;
using Galvoto.Revit.UI.ConfigEditor;
using Galvoto.Revit.UI.ConfigEditor.Validation;
using Galvoto.Revit.Validation;
using Xunit;

namespace Galvoto.Revit.UI.Tests;

// The Configure Auto-Tag editor: validation of an Element Setup row and its "Click Fix" repair, as
// ConfigEditorViewModel drives them (DraftSession -> ConfigEditorIssueAdapter -> ConfigEditorContentRepair),
// and the Presets page's "Use preset" over the preset files (activation itself is Revit's and is given here).
public sealed class ConfigEditorTests : IDisposable
{
    /// <summary>
    /// A fresh GUID per test instance keeps tests from sharing preset files. Dispose checks that
    /// the folder exists because a test that writes nothing leaves none behind.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "galvoto-ui-tests", Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder))
            Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// Builds one group, one instance and one selector with Id s1 over Rect Duct with type "*". The
    /// given bindings are the only part that varies, and they land at
    /// Groups[0].Instances[0].ElementFamilySelectors[0].
    /// </summary>
    private static TagMappingConfiguration Draft(params PhysicalTagBindingJson[] bindings) =>
        new([
            new GroupMapping("Duct", [
                new InstanceMapping("StraightRectangular", [
                    new ElementFamilySelector([new ElementFamilyTypes("Rect Duct", ["*"])], bindings, Id: "s1"),
                ]),
            ]),
        ]);

    [Fact]
    public void A_row_binding_an_unsupported_content_is_reported_and_fixed_in_place()
    {
        // Binding b1 adds AirTerminalType to Size on a duct tag, which the HVAC domain is expected
        // to flag. Binding b2 has an empty last argument and should raise an issue with no
        // repairable field.
        var session = new DraftSession(
            Draft(
                new PhysicalTagBindingJson("b1", ["Size", "AirTerminalType"], "Duct Tag", "Standard"),
                new PhysicalTagBindingJson("b2", ["Elevation"], "Duct Tag", "")),
            ProjectSnapshot.Unknown);

        var issues = ConfigEditorIssueAdapter.ToConfigEditorIssues(session.Report, TagMappingPresetDomain.HVAC);

        // Only the unsupported-content issue carries RemovableContentField as its field name, and
        // that is what makes it repairable. Its target holds page, group, instance, content,
        // selector id and binding id.
        var unsupported = Assert.Single(issues, issue => issue.Target.FieldName == ConfigEditorContentRepair.RemovableContentField);
        Assert.Equal(ConfigIssueSeverity.Error, unsupported.Severity);
        Assert.Equal(new ConfigEditorIssueTarget("Element Setup", "Duct", "StraightRectangular", "AirTerminalType",
            ConfigEditorContentRepair.RemovableContentField, "s1", "b1"), unsupported.Target);
        var incomplete = Assert.Single(issues, issue => issue.Target.BindingId == "b2");
        Assert.Equal("Element Setup", incomplete.TargetPage);
        Assert.Null(incomplete.Target.FieldName);

        // RemoveContent returns a new configuration, not an edit of the old one. UpdateDraft swaps
        // it in so the next Report reflects the removal.
        var repaired = ConfigEditorContentRepair.RemoveContent(session.Draft, unsupported.Target);
        Assert.NotNull(repaired);
        session.UpdateDraft(_ => repaired!);

        var after = ConfigEditorIssueAdapter.ToConfigEditorIssues(session.Report, TagMappingPresetDomain.HVAC);
        Assert.DoesNotContain(after, issue => issue.Target.BindingId == "b1");
        Assert.Single(after, issue => issue.Target.BindingId == "b2");
        var binding = session.Draft.Groups[0].Instances[0].ElementFamilySelectors[0].PhysicalTagBindings[0];
        Assert.Equal(["Size"], binding.CoveredContentTypes);
        // A repair that no longer applies leaves the draft alone.
        Assert.Null(ConfigEditorContentRepair.RemoveContent(session.Draft, unsupported.Target));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Use_preset_activates_the_row_or_stops_when_not_confirmed(bool confirmed)
    {
        // CreatePreset writes <Id>.preset.json into the presets directory under the test folder.
        var repository = new TagMappingPresetRepository(new TempPaths(_folder), new TagMappingConfigurationFileStore());
        var preset = repository.CreatePreset("tester");
        var activated = new List<(string Id, PresetProjectIssuePolicy Policy)>();
        var results = new List<PresetApplyResult>();
        // PresetsViewModel takes its environment as delegates. Only the confirmation answer, the
        // activation callback and the results sink matter here; the rest do nothing or return
        // fixed values.
        var presets = new PresetsViewModel(
            repository,
            new TagMappingConfigurationFileStore(),
            _ => [],
            () => repository.LoadPresetConfig(preset.Id),
            () => null!,
            () => confirmed,
            (id, policy) =>
            {
                // Records the call, marks the preset active in the repository and reports it
                // applied with one non-blocking project issue. That issue is expected to turn the
                // result into a Warning.
                activated.Add((id, policy));
                repository.SetActivePreset(id);
                return Task.FromResult<PresetActivationOutcome>(new PresetActivationOutcome.Applied(
                    id, preset.Name, [new PresetProjectIssue("Tag family missing", "Load it.", IsBlocking: false)], true));
            },
            results.Add,
            (_, _, _) => { },
            (_, _, _) => { },
            (_, _) => { },
            (_, _) => { },
            () => "tester",
            () => { });

        var row = Assert.Single(presets.Presets, candidate => candidate.Id == preset.Id);
        Assert.False(row.IsActive);
        row.ApplyCommand.Execute(null);

        var result = Assert.Single(results);
        // A declined confirmation never reaches activation, and the page reports an Info result
        // with the row still inactive.
        if (!confirmed)
        {
            Assert.Empty(activated);
            Assert.Equal(PresetApplyStatus.Info, result.Status);
            Assert.False(row.IsActive);
            return;
        }

        // A confirmed apply passes ApplyDespiteIssues as the policy.
        Assert.Equal([(preset.Id, PresetProjectIssuePolicy.ApplyDespiteIssues)], activated);
        Assert.Equal(PresetApplyStatus.Warning, result.Status);
        Assert.Equal("Tag family missing", Assert.Single(result.Issues).Title);
        Assert.True(row.IsActive);
        // After activation the row reports the active config as readable with no blocking issues.
        Assert.Equal(new ActiveConfigHealth(CannotRead: false, BlockingIssueCount: 0), row.ActiveHealth);
        Assert.Equal(preset.Id, repository.GetActivePresetId());
    }

    [Fact]
    public void Deleting_a_preset_whose_file_name_has_a_dot_deletes_that_file_only()
    {
        var repository = new TagMappingPresetRepository(new TempPaths(_folder), new TagMappingConfigurationFileStore());
        var preset = repository.CreatePreset("tester");
        var presets = Path.Combine(_folder, "presets");
        // Copies the preset to a file whose Id would be <id>.v2. A deletion that cut the name at
        // the first dot would remove the original preset instead.
        File.Copy(Path.Combine(presets, preset.Id + ".preset.json"), Path.Combine(presets, preset.Id + ".v2.preset.json"));

        repository.DeletePreset(preset.Id + ".v2");

        Assert.True(File.Exists(Path.Combine(presets, preset.Id + ".preset.json")));
        Assert.False(File.Exists(Path.Combine(presets, preset.Id + ".v2.preset.json")));
    }

    /// <summary>
    /// Points every path the repository may request into the test folder.
    /// EnsureActiveUserConfigExists only returns the path and creates no file.
    /// </summary>
    private sealed class TempPaths(string root) : IRevitTagMappingPathService
    {
        public string MappingFileName => "galvoto-tag-mapping.json";
        public string ActiveUserConfigPath => Path.Combine(root, MappingFileName);
        public string GlobalSettingsPath => Path.Combine(root, "global-settings.json");
        public string BackupDirectoryPath => Path.Combine(root, "backups");
        public string PresetDirectoryPath => Path.Combine(root, "presets");
        public string ProjectPresetAssignmentsPath => Path.Combine(root, "project-preset-assignments.json");
        public string TagOrientationProfileDirectoryPath => Path.Combine(root, "tag-orientation");
        public string DuctInsideLayoutProfileDirectoryPath => Path.Combine(root, "duct-inside-layout");
        public string DuctTagRulesProfileDirectoryPath => Path.Combine(root, "duct-tag-rules");
        public string SecondaryGroupLayoutProfileDirectoryPath => Path.Combine(root, "duct-outside-layout");
        public string EnsureActiveUserConfigExists() => ActiveUserConfigPath;
    }
}
