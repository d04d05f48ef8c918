/*
 * Checks the tag-orientation and duct-tag-rules profile editors when opened on a shipped default.
 * They must track changes, keep plain Save disabled, and on Save As refuse the shipped name before
 * saving under the next name offered. Profiles go through ProfileFileStore in a per-test temp
 * folder. The Dialogs helper scripts the name prompts and captures the error messages.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Revit.Configuration;
using Galvoto.Revit.UI.ConfigEditor;
using Xunit;

namespace Galvoto.Revit.UI.Tests;

public sealed class ProfileEditorTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "galvoto-ui-tests", Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder))
            Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void A_changed_orientation_row_saves_as_a_new_profile_and_a_shipped_name_is_refused()
    {
        var store = new ProfileFileStore<TagOrientationProfile>(ProfileKinds.TagOrientation, _folder);
        var dialogs = new Dialogs(TagOrientationProfile.AllDefaultName, "Site standard");
        var closed = false;
        // The last argument records that the editor asked to close after saving.
        var editor = new TagOrientationTableViewModel(TagOrientationProfile.AllDefault, store, dialogs, () => closed = true);
        var row = editor.Rows[0];

        row.Selected = InstanceTagOrientation.AlwaysHorizontal;

        Assert.True(row.IsChanged);
        Assert.True(editor.IsDirty);
        // Save stays disabled on a shipped profile even when it is dirty, so Save As is the only
        // way to keep the change.
        Assert.False(editor.SaveCommand.CanExecute(null));
        // Save As prompts twice. The shipped default name is refused with an error, then "Site
        // standard" is accepted and written.
        editor.SaveAsCommand.Execute(null);

        Assert.Equal([$"\"{TagOrientationProfile.AllDefaultName}\" is a GalvoTo profile. Pick another name."], dialogs.Errors);
        Assert.True(closed);
        Assert.Equal("Site standard", editor.SavedName);
        var saved = store.Load("Site standard");
        Assert.Equal(InstanceTagOrientation.AlwaysHorizontal, saved.For(row.Group, row.InstanceName));
        // Only the edited row differs, and untouched rows save as Default.
        Assert.Equal(InstanceTagOrientation.Default, saved.For(editor.Rows[1].Group, editor.Rows[1].InstanceName));
    }

    [Fact]
    public void A_changed_duct_tag_row_saves_as_a_new_profile_and_a_shipped_name_is_refused()
    {
        var store = new ProfileFileStore<DuctTagRulesProfile>(ProfileKinds.DuctTagRules, _folder);
        var dialogs = new Dialogs(DuctTagRulesProfile.GalvotoDefaultName, "Site standard");
        var editor = new DuctTagRulesEditorViewModel(DuctTagRulesProfile.GalvotoDefault, store, dialogs, () => { });

        // Setting SlopedDuct to the opposite of the default's value guarantees a change whatever
        // the shipped setting is.
        editor.Elevation.ElevationEvents!.SlopedDuct = !DuctTagRulesProfile.GalvotoDefault.Elevation.SlopedDuct;
        editor.Size.DirectionChange = DuctChangeTags.BeforeAndAfter;

        Assert.True(editor.Elevation.IsChanged);
        // Untouched sections stay unchanged, and LiningThickness is later checked to carry over
        // from the default.
        Assert.False(editor.InsulationThickness.IsChanged);
        Assert.False(editor.SaveCommand.CanExecute(null));
        editor.SaveAsCommand.Execute(null);

        Assert.Single(dialogs.Errors);
        var saved = store.Load("Site standard");
        Assert.Equal(!DuctTagRulesProfile.GalvotoDefault.Elevation.SlopedDuct, saved.Elevation.SlopedDuct);
        Assert.Equal(DuctChangeTags.BeforeAndAfter, saved.Size.DirectionChange);
        Assert.Equal(DuctTagRulesProfile.GalvotoDefault.LiningThickness, saved.LiningThickness);
    }

    /// <summary>The window's prompts: answers the names in turn and records the errors shown.</summary>
    private sealed class Dialogs(params string[] names) : IProfileEditorDialogs
    {
        /// <summary>
        /// Names are answered in order, and once they run out PromptForName returns null.
        /// </summary>
        private readonly Queue<string> _names = new(names);

        public List<string> Errors { get; } = [];

        public string? PromptForName() => _names.Count > 0 ? _names.Dequeue() : null;

        /// <summary>
        /// Every confirmation is accepted.
        /// </summary>
        public bool Confirm(string title, string message) => true;

        public void ShowError(string message) => Errors.Add(message);
    }
}
