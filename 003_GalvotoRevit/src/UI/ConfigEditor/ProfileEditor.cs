using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using Microsoft.Win32;
using Galvoto.Compute.Configuration;

namespace Galvoto.Revit.UI.ConfigEditor;

/// <summary>
/// The optional Edit button of a profile picker: its label, and the editor that opens a
/// profile and returns the name it was saved under, or null when nothing was saved.
/// </summary>
public sealed record ProfileEditor<TProfile>(string ButtonLabel, Func<TProfile, string?> Edit)
    where TProfile : class, INamedProfile;

/// <summary>
/// Drives one profile dropdown and its Edit, Import, Export, Delete buttons. An annotation
/// profile and the computation profile both use it; what differs comes in with the
/// <see cref="ProfileKind{TProfile}"/> and the <see cref="IProfilePickerHost"/>. Deliberately
/// not WPF, to keep the window readable and to let the logic be tested without a dispatcher.
/// </summary>
public sealed class ProfilePickerViewModel<TProfile> : ObservableObject
    where TProfile : class, INamedProfile
{
    private readonly ProfileKind<TProfile> _kind;
    private readonly IProfileStore<TProfile> _store;
    private readonly IProfileTransferDialogs _transferDialogs;
    private readonly IProfilePickerHost _host;
    private readonly ProfileEditor<TProfile>? _editor;
    private string _savedName;
    private string _selectedName;
    private IReadOnlyList<ProfileOption> _options = Array.Empty<ProfileOption>();

    public ProfilePickerViewModel(
        ProfileKind<TProfile> kind,
        IProfileStore<TProfile> store,
        IProfileTransferDialogs transferDialogs,
        IProfilePickerHost host,
        ProfileEditor<TProfile>? editor = null)
    {
        _kind = kind ?? throw new ArgumentNullException(nameof(kind));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _transferDialogs = transferDialogs ?? throw new ArgumentNullException(nameof(transferDialogs));
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _editor = editor;
        _savedName = kind.Default.Name;
        _selectedName = kind.Default.Name;

        // Edit needs an editor, an editable host and a readable row. A selection with no row in
        // Options counts as unreadable, and so does a profile that failed to load.
        EditCommand = new DelegateCommand(EditProfile, () => _editor is not null && _host.CanEdit && SelectedOption?.IsReadable == true);
        // Import gates on `_host.CanEdit` alone because the transfer never touches the
        // selected profile — a broken or read-only selection must not lock the menu.
        ImportCommand = new DelegateCommand(ImportProfile, () => _host.CanEdit);
        ExportCommand = new DelegateCommand(ExportProfile, () => _host.CanEdit && SelectedOption?.IsReadable == true);
        // Delete needs a listed, non-shipped row but not a readable one, so a broken profile file
        // can still be removed.
        DeleteCommand = new DelegateCommand(DeleteProfile, () => _host.CanEdit && SelectedOption is { IsShipped: false });
    }

    public DelegateCommand EditCommand { get; }
    public DelegateCommand ImportCommand { get; }
    public DelegateCommand ExportCommand { get; }
    public DelegateCommand DeleteCommand { get; }

    public bool HasEditor => _editor is not null;
    public string EditButtonLabel => _editor?.ButtonLabel ?? string.Empty;

    public IReadOnlyList<ProfileOption> Options
    {
        get => _options;
        private set
        {
            if (!SetProperty(ref _options, value))
            {
                return;
            }

            // `SelectedOption` is computed from the list, so a fresh list must announce it.
            OnPropertyChanged(nameof(SelectedOption));
        }
    }

    public string SelectedName
    {
        get => _selectedName;
        set
        {
            // Guard against null as well as no-change: a vacated SelectedValue (the ComboBox
            // clears to null when its ItemsSource is reassigned) must not win the picker
            // back to its default before the caller restores a remembered selection.
            if (value is null || !SetProperty(ref _selectedName, value))
            {
                return;
            }

            OnPropertyChanged(nameof(SelectedOption));
            RaiseCommandStates();
            _host.OnPickerChanged();
        }
    }

    public ProfileOption? SelectedOption =>
        Options.FirstOrDefault(option => option.Name == SelectedName);

    /// <summary>
    /// Compares names only, ordinally. Changing the contents of the selected profile does not make
    /// the page dirty.
    /// </summary>
    public bool IsDirty => SelectedName != _savedName;

    /// <summary>Move the pickers onto <paramref name="settings"/> as they were saved.</summary>
    public void Load(GlobalGalvotoSettings? settings)
    {
        // No settings, or settings with no active name, fall back to the default profile.
        string activeName = settings is null
            ? _kind.Default.Name
            : _kind.GetActiveName(settings) ?? _kind.Default.Name;

        // When the name matches a preset, the preset's own Name becomes the baseline, so it equals
        // that row's Name exactly. This must come before BuildOptions, which adds a row for the
        // baseline if nothing else lists it.
        _savedName = _kind.FindShipped(activeName)?.Name ?? activeName;
        Options = BuildOptions();
        // Options are set first so SelectedOption can find the row for the new name.
        SelectedName = _savedName;
    }

    /// <summary>Write the picker into <paramref name="settings"/> for saving.</summary>
    public void WriteTo(GlobalGalvotoSettings settings) => _kind.SetActiveName(settings, SelectedName);

    /// <summary>The current pick was saved; it becomes the baseline for further edits.</summary>
    public void MarkSaved() => _savedName = SelectedName;

    /// <summary>
    /// Drop the pick made since the last save. It was never written to disk, so the pick
    /// returns to what is actually stored.
    /// </summary>
    public void DiscardChanges()
    {
        SelectedName = _savedName;
    }

    public void RaiseCommandStates()
    {
        EditCommand.RaiseCanExecuteChanged();
        ImportCommand.RaiseCanExecuteChanged();
        ExportCommand.RaiseCanExecuteChanged();
        DeleteCommand.RaiseCanExecuteChanged();
    }

    private void EditProfile()
    {
        TProfile profile;
        try
        {
            // Presets are looked up before the store. A load failure only shows a status, and the
            // editor never opens.
            profile = LoadProfile(SelectedName);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            _host.ShowStatus(ex.Message, isError: true);
            return;
        }

        // EditCommand can only run with an editor, so _editor is set here.
        string? saved = _editor!.Edit(profile);
        if (saved is null)
        {
            return;
        }

        // The editor saves before it closes, so the list already holds the saved profile.
        Options = BuildOptions();
        SelectedName = saved;

        // Ordinal match against the saved baseline. Only a profile that is already in use is
        // reapplied at once; any other saved profile just becomes the pick.
        bool applied = string.Equals(saved, _savedName, StringComparison.Ordinal);
        if (applied)
        {
            _host.ApplySavedSettings();
        }

        _host.ShowStatus(
            applied ? $"\"{saved}\" saved and is now in use." : $"\"{saved}\" saved. Save this page to use it.",
            isError: false);
    }

    // Import copies a file *into* the profiles folder and selects it; it is not in use
    // until this page is saved.
    private void ImportProfile()
    {
        string? path = _transferDialogs.PickImportFile(_kind.Noun);
        if (path is null)
        {
            return;
        }

        try
        {
            string json = System.IO.File.ReadAllText(path);
            // The file name is the first candidate, e.g. "  Site A .json" gives "Site A".
            string name = System.IO.Path.GetFileNameWithoutExtension(path).Trim();
            // Listed once, so the names stay fixed while the user retries.
            IReadOnlyList<string> existing = _store.ListNames();

            // Each pass either accepts the name or says why not and asks for another. An empty
            // name, such as from a file named ".json", goes straight to the prompt with no error.
            // The rules are: not a preset name, at most 60 characters, and not an existing name in
            // any casing, so "site a" clashes with "Site A".
            while (true)
            {
                if (_kind.IsShippedName(name))
                {
                    _transferDialogs.ShowError($"\"{name}\" is a GalvoTo profile.");
                }
                else if (name.Length > 60)
                {
                    _transferDialogs.ShowError($"A profile name can have at most {60} characters.");
                }
                else if (name.Length > 0 && existing.Any(existingName => string.Equals(existingName, name, StringComparison.OrdinalIgnoreCase)))
                {
                    _transferDialogs.ShowError($"You already have a profile called \"{name}\".");
                }
                else if (name.Length > 0)
                {
                    break;
                }

                // Cancel or a blank entry ends the import before anything is written.
                string? entered = _transferDialogs.PromptForName("Pick a name for the imported profile.")?.Trim();
                if (string.IsNullOrEmpty(entered))
                {
                    return;
                }

                name = entered;
            }

            // Saved before the list is rebuilt, so the new name has a row and can be selected.
            _store.Save(_kind.Parse(name, json));
            Options = BuildOptions();
            SelectedName = name;
            _host.ShowStatus($"Imported \"{name}\". Save this page to use it.", isError: false);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // The chosen file may be any JSON at all. Say what was done, not what failed.
            _host.ShowStatus("Nothing was imported. " + ex.Message, isError: true);
        }
    }

    private void ExportProfile()
    {
        try
        {
            TProfile profile = LoadProfile(SelectedName);
            // The suggested file name follows the profile name, e.g. "Site A" gives "Site A.json".
            string? path = _transferDialogs.PickExportFile(_kind.Noun, profile.Name + ".json");
            if (path is null)
            {
                return;
            }

            // Serializing as object writes the runtime type of the document, so every property of
            // the concrete type reaches the file, not only those of the declared type.
            System.IO.File.WriteAllText(path, JsonSerializer.Serialize<object>(_kind.ToDocument(profile), ExportJsonOptions));
            _host.ShowStatus($"Exported \"{profile.Name}\".", isError: false);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            _host.ShowStatus(ex.Message, isError: true);
        }
    }

    private void DeleteProfile()
    {
        // Captured first, because the selection moves to the baseline once the delete succeeds.
        string name = SelectedName;
        if (!_transferDialogs.Confirm($"Delete \"{name}\"?", "This can't be undone. Export it first if you might want it back."))
        {
            return;
        }

        try
        {
            // A profile in use is switched away from and the settings are saved before the file is
            // removed. If that save throws, nothing is deleted.
            bool wasInUse = string.Equals(name, _savedName, StringComparison.Ordinal);
            if (wasInUse)
            {
                // The host steps aside: keep what the user has typed on the rest of the page,
                // put the default profile back, and save — all in one write.
                _host.SaveSettingsNow(settings => _kind.SetActiveName(settings, _kind.Default.Name));
                // The default becomes the baseline, so the rebuilt list and the selection land on
                // it.
                _savedName = _kind.Default.Name;
            }

            _store.Delete(name);
            Options = BuildOptions();
            SelectedName = _savedName;
            _host.ShowStatus(
                wasInUse
                    ? $"\"{name}\" deleted. Tags now use \"{_kind.Default.Name}\"."
                    : $"\"{name}\" deleted.",
                isError: false);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // Rebuild the list so it shows what is actually stored.
            Options = BuildOptions();
            _host.ShowStatus(ex.Message, isError: true);
        }
    }

    /// <summary>
    /// A preset name wins over a stored file with the same name.
    /// </summary>
    private TProfile LoadProfile(string name) =>
        _kind.Shipped.FirstOrDefault(profile => profile.Name == name) ?? _store.Load(name);

    private IReadOnlyList<ProfileOption> BuildOptions()
    {
        // Presets come first, then the user's profiles. Stored names that match a preset are left
        // out.
        List<ProfileOption> options = _kind.Shipped
            .Select(profile => new ProfileOption(profile.Name, IsShipped: true, ErrorText: null))
            .ToList();

        IReadOnlyList<string> storedNames;
        try
        {
            storedNames = _store.ListNames();
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // When listing fails, the list still offers the presets and the baseline row.
            storedNames = Array.Empty<string>();
            _host.ShowStatus($"Galvoto could not list your {_kind.Noun}s. Details: {ex.Message}", isError: true);
        }

        options.AddRange(storedNames
            .Where(name => !_kind.IsShippedName(name))
            .Select(name => new ProfileOption(name, IsShipped: false, ReadError(name))));

        // The profile in use is always listed, even after its file is gone, so the selection keeps
        // a row. Its error text keeps Edit and Export off while Delete stays on.
        if (options.All(option => option.Name != _savedName))
        {
            options.Add(new ProfileOption(_savedName, IsShipped: false, ErrorText: "This profile no longer exists."));
        }

        return options;
    }

    private string? ReadError(string name)
    {
        try
        {
            // The loaded profile is discarded; only whether loading throws matters.
            _store.Load(name);
            return null;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            return ex.Message;
        }
    }

    private static readonly JsonSerializerOptions ExportJsonOptions = new()
    {
        WriteIndented = true,
    };
}

/// <summary>One row in a profile dropdown. Shipped profiles cannot be deleted.</summary>
public sealed record ProfileOption(string Name, bool IsShipped, string? ErrorText)
{
    /// <summary>The dropdown group for the profiles the user made.</summary>
    public const string YourProfilesGroupLabel = "Yours";

    public bool IsReadable => ErrorText is null;
    // GalvoTo's own profiles share one group.
    public string GroupLabel => IsShipped ? "GalvoTo Presets" : YourProfilesGroupLabel;
    // A profile that cannot be read is listed anyway, so it can be deleted.
    public string Label => IsReadable ? Name : Name + " (can't be read)";
}

internal sealed class ProfileTransferDialogs : IProfileTransferDialogs
{
    public string? PickImportFile(string profileNoun)
    {
        OpenFileDialog dialog = new()
        {
            Title = $"Select {profileNoun}",
            Filter = Filter(profileNoun),
            Multiselect = false,
            CheckFileExists = true,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };

        // ShowDialog returns a nullable bool. Cancelling or closing the dialog gives null here.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? PickExportFile(string profileNoun, string suggestedFileName)
    {
        SaveFileDialog dialog = new()
        {
            Title = $"Export {profileNoun}",
            Filter = Filter(profileNoun),
            AddExtension = true,
            DefaultExt = ".json",
            OverwritePrompt = true,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            FileName = suggestedFileName,
        };

        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? PromptForName(string message)
    {
        ProfileNameWindow window = new(message);
        // ProfileName is read only when the dialog reports true.
        return RevitDialogHelper.ShowDialogWithOwner(window, DialogOwner.Current, RevitWindowChrome.BlockingDialog) == true ? window.ProfileName : null;
    }

    public bool Confirm(string title, string message) =>
        MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;

    /// <summary>
    /// The noun must be non-empty. Its first letter is capitalized, e.g. "profile" becomes "Profile
    /// (*.json)|*.json".
    /// </summary>
    private static string Filter(string profileNoun) =>
        $"{char.ToUpperInvariant(profileNoun[0])}{profileNoun[1..]} (*.json)|*.json";

    public void ShowError(string message) =>
        MessageBox.Show(message, "Galvoto", MessageBoxButton.OK, MessageBoxImage.Warning);
}
