using Galvoto.Compute.Configuration;

namespace Galvoto.Revit.UI.ConfigEditor;

/// <summary>The prompts a profile editor window gives its view model.</summary>
public interface IProfileEditorDialogs
{
    string? PromptForName();

    bool Confirm(string title, string message);

    void ShowError(string message);
}

/// <summary>The file and name prompts behind a profile picker's Import and Export.</summary>
public interface IProfileTransferDialogs
{
    string? PickImportFile(string profileNoun);

    string? PickExportFile(string profileNoun, string suggestedFileName);

    string? PromptForName(string message);

    bool Confirm(string title, string message);

    void ShowError(string message);
}

/// <summary>The settings page that hosts a profile picker.</summary>
public interface IProfilePickerHost
{
    bool CanEdit { get; }

    void ShowStatus(string text, bool isError);

    void SaveSettingsNow(Action<GlobalGalvotoSettings> change);

    void ApplySavedSettings();

    void OnPickerChanged();
}
