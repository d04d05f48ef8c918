/*
 * Represents one preset file that failed to load as a browse entry, with the failure's message,
 * recovery instruction and path. Deleting depends on CanDelete, which the owner sets, and the
 * command passes this instance back to the owner's callback.
 */
using System.Windows.Input;
using Galvoto.Compute.Configuration;
namespace Galvoto.Revit.UI.ConfigEditor;
/// <summary>Explicit browse state; unreadable files are never shown as empty presets.</summary>
public sealed class UnreadablePresetViewModel : ObservableObject
{
    private bool _canDelete;
    public UnreadablePresetViewModel(
        string presetId,
        ConfigurationFileFailure failure,
        Action<UnreadablePresetViewModel> deletePreset)
    {
        Guard.ThrowIfNull(failure, nameof(failure));
        Guard.ThrowIfNull(deletePreset, nameof(deletePreset));
        PresetId = presetId;
        var fileName = Path.GetFileName(failure.Source);
        // When GetFileName returns null or an empty string, as for a source ending in a separator,
        // the preset id is shown instead.
        FileName = fileName?.Length is > 0 ? fileName : presetId;
        Reason = failure.Message;
        Recovery = failure.RecoveryInstruction;
        FilePath = failure.Source;
        DeleteCommand = new DelegateCommand(() =>
        {
            // CanDelete is checked again because Execute can be called without CanExecute being
            // consulted first.
            if (CanDelete)
            {
                deletePreset(this);
            }
        },
        () => CanDelete);
    }
    public string PresetId { get; }
    public string FileName { get; }
    public string Reason { get; }
    public string Recovery { get; }
    public string FilePath { get; }
    public ICommand DeleteCommand { get; }
    public bool CanDelete
    {
        get => _canDelete;
        set
        {
            // The command is re-queried only when the value actually changes.
            if (SetProperty(ref _canDelete, value))
            {
                ((DelegateCommand)DeleteCommand).RaiseCanExecuteChanged();
            }
        }
    }
}
