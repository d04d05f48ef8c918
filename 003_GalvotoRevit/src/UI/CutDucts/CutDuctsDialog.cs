/*
 * Holds the Cut Ducts dialog's cut-length text, checks each edit as a positive whole number of
 * millimetres, and reports changes to the window through property notifications and two commands.
 * Each accepted value goes into a static session cache and is saved to a JSON file: a temp file is
 * written first, then moved or swapped into place. A new instance starts from the cache, then the
 * file, then 1000. Confirm raises RequestClose with true and cancel with false. CutLengthMm throws
 * while the text is invalid, so read it only when CanPickAndCut is true.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows.Input;
using Galvoto.Revit.Infrastructure;
using Wpf.Ui.Controls;

namespace Galvoto.Revit.UI.CutDucts;

/// <summary>
/// State and deliberately low-cost validation for the Cut Ducts dialog.
/// </summary>
public sealed class CutDuctsViewModel : System.ComponentModel.INotifyPropertyChanged
{
    private const int DefaultCutLengthMm = 1000;
    /// <summary>
    /// Static, so every instance in the session shares it; Revalidate sets it on any valid parse,
    /// even when the file is not written.
    /// </summary>
    private static int? s_lastValidCutLengthMm;

    private string _cutLengthText;
    /// <summary>
    /// Null whenever the current text fails to parse; CutLengthMm and CanPickAndCut both read it.
    /// </summary>
    private int? _parsedCutLengthMm;

    /// <summary>Raised when the user confirms or cancels. The window owns the actual dialog result.</summary>
    public event Action<bool> RequestClose;
    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

    public CutDuctsViewModel(string activeViewName)
    {
        ActiveViewName = activeViewName ?? throw new ArgumentNullException(nameof(activeViewName));
        // The constructor skips Revalidate, so the starting value is not written back to disk; the
        // loaded value is always at least 1, so it is already valid.
        var initialLength = LoadLastCutLengthMm();
        _cutLengthText = initialLength.ToString(CultureInfo.InvariantCulture);
        _parsedCutLengthMm = initialLength;

        PickDuctsAndCutCommand = new RelayCommand(
            execute: () => RequestClose?.Invoke(true),
            canExecute: () => CanPickAndCut);
        CancelCommand = new RelayCommand(
            execute: () => RequestClose?.Invoke(false));
    }

    public string ActiveViewName { get; }

    public string CutLengthText
    {
        get => _cutLengthText;
        set
        {
            // A null from the binding becomes empty text, which then fails with the "Enter a cut
            // length" message.
            var next = value ?? string.Empty;
            // Unchanged text returns early, so nothing is revalidated or saved.
            if (_cutLengthText == next)
            {
                return;
            }

            _cutLengthText = next;
            // Every valid edit is written to disk, so typing "250" saves 2, then 25, then 250.
            Revalidate(persistWhenValid: true);
            OnPropertyChanged();
        }
    }

    /// <summary>Whole millimetres requested by the user. Invalid input cannot be exposed as zero.</summary>
    public int CutLengthMm
    {
        get
        {
            return _parsedCutLengthMm
                ?? throw new InvalidOperationException(
                    "CutDuctsViewModel: cut length is not a valid whole number in millimetres.");
        }
    }

    public string ValidationError { get; private set; }

    public bool HasValidationError => ValidationError != null;

    /// <summary>
    /// The "is &gt; 0" pattern is false for null, so invalid text disables the confirm command.
    /// </summary>
    public bool CanPickAndCut => _parsedCutLengthMm is > 0;

    public ICommand PickDuctsAndCutCommand { get; }

    public ICommand CancelCommand { get; }

    private void Revalidate(bool persistWhenValid)
    {
        if (!TryParseWholeMillimetres(_cutLengthText, out var cutLengthMm, out var error))
        {
            _parsedCutLengthMm = null;
            ValidationError = error;
        }
        else
        {
            _parsedCutLengthMm = cutLengthMm;
            ValidationError = null;
            s_lastValidCutLengthMm = cutLengthMm;
            if (persistWhenValid)
            {
                PersistLastCutLengthMm(cutLengthMm);
            }
        }

        OnPropertyChanged(nameof(ValidationError));
        OnPropertyChanged(nameof(HasValidationError));
        OnPropertyChanged(nameof(CanPickAndCut));
        // RelayCommand's CanExecuteChanged is tied to RequerySuggested, so this makes WPF ask
        // CanPickAndCut again and enable or disable the button.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Parses a positive whole number of millimetres without any host lookup.
    /// </summary>
    internal static bool TryParseWholeMillimetres(string text, out int millimetres, out string error)
    {
        millimetres = 0;
        error = null;

        if (string.IsNullOrWhiteSpace(text))
        {
            error = "Enter a cut length in whole millimetres.";
            return false;
        }

        var trimmed = text.Trim();
        // Separators are checked first so that input like "12.5" gets the whole-number message
        // rather than a parse failure.
        if (ContainsDecimalSeparator(trimmed))
        {
            error = "Only whole numbers are accepted.";
            return false;
        }

        // No culture grouping stripping or decimal rounding, and no host query while typing.
        for (var index = 0; index < trimmed.Length; index++)
        {
            // A sign fails here, so "-5" gets "Only whole numbers". char.IsDigit also accepts
            // non-ASCII Unicode digits; NumberStyles.None parsing rejects those below.
            if (!char.IsDigit(trimmed[index]))
            {
                error = "Only whole numbers are accepted.";
                return false;
            }
        }

        // This branch catches "0", "000" and overflow such as "3000000000"; each gets the "1 mm or
        // more" message.
        if (!int.TryParse(
                trimmed,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var parsed) || parsed <= 0)
        {
            error = "Enter a cut length of 1 mm or more.";
            return false;
        }

        millimetres = parsed;
        return true;
    }

    private static bool ContainsDecimalSeparator(string text)
    {
        // This uses the current culture, so the de-DE entry "1.000" matches the group-separator
        // branch below.
        var numberFormat = CultureInfo.CurrentCulture.NumberFormat;
        if (text.Contains(numberFormat.NumberDecimalSeparator, StringComparison.Ordinal))
        {
            return true;
        }

        // In cultures whose group separator is '.' or ',', failed integer parsing can be exactly that separator.
        var groupSeparator = numberFormat.NumberGroupSeparator;
        if (text.Contains(groupSeparator, StringComparison.Ordinal)
            && (groupSeparator == "." || groupSeparator == ","))
        {
            return true;
        }

        // Invariant '.' and ',' are never valid grouped millimetre entries either.
        return text.Contains('.') || text.Contains(',');
    }

    private void OnPropertyChanged([CallerMemberName] string name = null)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Last valid cut length, cached for the session and stored in a small settings file.
    /// </summary>
    private static int LoadLastCutLengthMm()
    {
        // The session cache wins, so after the first dialog no file is read.
        if (s_lastValidCutLengthMm is > 0)
        {
            return s_lastValidCutLengthMm.Value;
        }

        try
        {
            var filePath = GetStateFilePath();
            if (!File.Exists(filePath))
            {
                s_lastValidCutLengthMm = DefaultCutLengthMm;
                return DefaultCutLengthMm;
            }

            // The value is read as a double, so fractional or out-of-range numbers in the file
            // reach the checks below instead of failing during deserialization.
            var state = JsonSerializer.Deserialize<CutDuctsDialogState>(File.ReadAllText(filePath));
            // These checks make the int cast exact: 250.0 is accepted as 250, while 250.5, 0 or
            // 1e12 fall through to the default.
            if (state is not null
                && !double.IsNaN(state.LastCutLengthMm)
                && !double.IsInfinity(state.LastCutLengthMm)
                && state.LastCutLengthMm is >= 1 and <= int.MaxValue
                && state.LastCutLengthMm == Math.Truncate(state.LastCutLengthMm))
            {
                var cached = (int)state.LastCutLengthMm;
                s_lastValidCutLengthMm = cached;
                return cached;
            }
        }
        catch
        {
            // Settings are a convenience cache; a corrupt/unavailable file must not block a cut.
        }

        // Reached on a missing value, an invalid value or any exception; the default is cached
        // too, so a bad file is not reread this session.
        s_lastValidCutLengthMm = DefaultCutLengthMm;
        return DefaultCutLengthMm;
    }

    private static void PersistLastCutLengthMm(int cutLengthMm)
    {
        try
        {
            var filePath = GetStateFilePath();
            var directory = Path.GetDirectoryName(filePath);
            if (directory == null)
            {
                throw new InvalidOperationException("CutDuctsViewModel: cut-ducts settings path has no directory.");
            }

            Directory.CreateDirectory(directory);
            // A GUID-named temp file in the same directory keeps each write separate and lets it
            // be swapped in without crossing volumes.
            var temporaryPath = Path.Combine(
                directory,
                $"{Path.GetFileName(filePath)}.{Guid.NewGuid():N}.tmp");
            var json = JsonSerializer.Serialize(
                new CutDuctsDialogState(cutLengthMm),
                new JsonSerializerOptions { WriteIndented = true });
            // The full JSON is written aside first, so a failed write leaves the previous settings
            // file untouched.
            File.WriteAllText(temporaryPath, json);
            if (File.Exists(filePath))
            {
                // File.Replace needs an existing destination, so a first save moves the temp file
                // instead.
                File.Replace(temporaryPath, filePath, destinationBackupFileName: null);
            }
            else
            {
                File.Move(temporaryPath, filePath);
            }
        }
        catch
        {
            // Persistence must never interfere with creating the duct cut.
        }
    }

    private static string GetStateFilePath()
    {
        return Path.Combine(
            Galvoto.Client.Storage.GalvotoAppData.GetDirectory(),
            "AutoTag",
            "cut-ducts-dialog.json");
    }
}

/// <summary>
/// The positional parameter becomes the JSON property name LastCutLengthMm that the load reads
/// back.
/// </summary>
internal sealed record CutDuctsDialogState(double LastCutLengthMm);

/// <summary>
/// A null canExecute means the command is always enabled. Its CanExecuteChanged forwards to
/// CommandManager.RequerySuggested, so handlers fire when WPF requeries or
/// InvalidateRequerySuggested is called.
/// </summary>
internal sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool> _canExecute;

    public RelayCommand(Action execute, Func<bool> canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object parameter) => _execute();
}
