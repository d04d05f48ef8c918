/*
 * Edits one tag-orientation profile as a list of rows, each comparing its picked orientation with
 * the value read from the profile. Any row change re-raises IsDirty and re-checks Save, which is
 * enabled only for a non-shipped profile with edits. Save writes under the open name. Save As
 * keeps prompting until it gets a usable name, refusing shipped names and asking before it
 * replaces a user profile that already exists. A successful write sets SavedName and closes
 * through the injected callback. A failed write puts the exception message in StatusText and
 * leaves the window open.
 */
using System.ComponentModel;

using Galvoto.Compute.Configuration;
using Galvoto.Revit.Infrastructure;

namespace Galvoto.Revit.UI.ConfigEditor;

/// <summary>
/// Owns the orientation-table editor: one row per configurable instance, carrying its selected
/// value against the last saved one. Shipped profiles cannot be saved in place; Save As writes
/// a user profile under a new name.
/// </summary>
public sealed class TagOrientationTableViewModel : ObservableObject
{
    private readonly IProfileStore<TagOrientationProfile> _store;
    private readonly IProfileEditorDialogs _dialogs;
    private readonly Action _close;
    private string _statusText = string.Empty;

    public TagOrientationTableViewModel(
        TagOrientationProfile profile,
        IProfileStore<TagOrientationProfile> store,
        IProfileEditorDialogs dialogs,
        Action close)
    {
        ArgumentNullException.ThrowIfNull(profile);
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
        _close = close ?? throw new ArgumentNullException(nameof(close));
        ProfileName = profile.Name;
        IsShipped = profile.IsShipped;
        // The lambda captures previousGroup and updates it for each instance, so a row gets a
        // header only when its group differs from the row before it; groups A, A, B give true,
        // false, true. This relies on ConfigurableInstances listing each group's instances
        // together, and ToList runs the Select exactly once.
        ElementGroup? previousGroup = null;
        Rows = TagOrientationProfile.ConfigurableInstances.Select(instance =>
        {
            var row = new TagOrientationTableRow(
                instance.Item1,
                instance.Item2,
                instance.Item1 != previousGroup,
                profile.For(instance.Item1, instance.Item2));
            previousGroup = instance.Item1;
            // Every row reports to this view model, so any edit re-raises IsDirty and re-queries
            // SaveCommand.
            row.PropertyChanged += OnRowChanged;
            return row;
        }).ToList();
        // Save needs both a non-shipped profile and at least one changed row; Save As and Cancel
        // are always enabled.
        SaveCommand = new DelegateCommand(Save, () => CanSaveInPlace && IsDirty);
        SaveAsCommand = new DelegateCommand(SaveAs);
        CancelCommand = new DelegateCommand(_close);
    }

    /// <summary>Longest part of the profile name shown in the title before it is cut off.</summary>
    private const int TitleNameLength = 32;

    public string ProfileName { get; }

    /// <summary>
    /// Window title naming the open profile; long names are truncated with an ellipsis.
    /// </summary>
    public string Title => ProfileName.Length <= TitleNameLength
        ? "Tag orientation: " + ProfileName
        : "Tag orientation: " + ProfileName[..TitleNameLength] + "…";

    public bool IsShipped { get; }

    /// <summary>Whether Save can overwrite the open profile; shipped profiles cannot be written in place.</summary>
    public bool CanSaveInPlace => !IsShipped;

    public IReadOnlyList<TagOrientationTableRow> Rows { get; }

    public static IReadOnlyList<TagOrientationOption> Options => TagOrientationOption.All;

    public DelegateCommand SaveCommand { get; }

    public DelegateCommand SaveAsCommand { get; }

    public DelegateCommand CancelCommand { get; }

    /// <summary>
    /// Recomputed on each read from the rows, with no stored flag to keep in sync.
    /// </summary>
    public bool IsDirty => Rows.Any(row => row.IsChanged);

    /// <summary>
    /// Stays null until a write succeeds; ConfirmClose then skips the discard prompt.
    /// </summary>
    public string? SavedName { get; private set; }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    /// <summary>Whether the window may close: a saved profile never asks again, and a clean
    /// form closes without a prompt.</summary>
    public bool ConfirmClose() =>
        SavedName is not null || !IsDirty || _dialogs.Confirm("Unsaved Changes", "Discard unsaved changes to this profile?");

    /// <summary>
    /// Writes with no shipped check of its own and relies on SaveCommand's CanExecute to keep
    /// shipped profiles out.
    /// </summary>
    private void Save()
    {
        if (TryWrite(ProfileName))
        {
            _close();
        }
    }

    private void SaveAs()
    {
        while (true)
        {
            // A cancelled prompt (null) and a blank or whitespace-only name both end Save As
            // without writing.
            var name = _dialogs.PromptForName()?.Trim();
            if (string.IsNullOrEmpty(name))
            {
                return;
            }

            // A shipped name is rejected and the loop prompts again rather than leaving Save As.
            if (ProfileKinds.TagOrientation.IsShippedName(name))
            {
                _dialogs.ShowError($"\"{name}\" is a GalvoTo profile. Pick another name.");
                continue;
            }

            // The match ignores case, and the write then uses the stored spelling, so typing "my
            // profile" when "My Profile" exists saves as "My Profile".
            var existing = ExistingUserProfile(name);
            // Declining the overwrite returns to the name prompt instead of ending Save As.
            if (existing is not null
                && _dialogs.Confirm(
                    $"Replace \"{existing}\"?",
                    "Your saved profile will be overwritten.") is false)
            {
                continue;
            }

            if (TryWrite(existing ?? name))
            {
                _close();
            }

            // Any write attempt ends the loop; after a failure the window stays open with the
            // error in StatusText.
            return;
        }
    }

    private string? ExistingUserProfile(string name) =>
        _store.ListNames().FirstOrDefault(existing => string.Equals(existing, name, StringComparison.OrdinalIgnoreCase));

    private bool TryWrite(string name)
    {
        try
        {
            // Default rows are left out, so the created profile holds only non-default assignments
            // keyed by group and instance name.
            var assignments = Rows
                .Where(row => row.Selected is not InstanceTagOrientation.Default)
                .Select(row => new KeyValuePair<(ElementGroup, string), InstanceTagOrientation>((row.Group, row.InstanceName), row.Selected));
            _store.Save(TagOrientationProfile.Create(name, assignments));
            SavedName = name;
            return true;
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            StatusText = exception.Message;
            return false;
        }
    }

    private void OnRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        // This runs for every row property change, not only Selected, and re-raises IsDirty and
        // SaveCommand's CanExecute each time.
        SafeCallback.Run("TagOrientationTable.RowChanged", () =>
        {
            OnPropertyChanged(nameof(IsDirty));
            SaveCommand.RaiseCanExecuteChanged();
        });
    }
}
