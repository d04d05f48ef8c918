using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows.Input;
using Galvoto.Compute.Dimensioning;
using Galvoto.Client.Storage;
using Galvoto.Revit.Dimensioning;

namespace Galvoto.Revit.UI.AutoDimension
{
    /// <summary>The auto-dimension dialog's state, bound two-way to the dialog.
    /// Every piece of text entry is a <see cref="LengthInput"/>.
    /// </summary>
    public sealed class AutoDimensionViewModel : INotifyPropertyChanged
    {
        public AutoDimensionViewModel(
            string activeViewName,
            DimensionTypeChoices choices,
            bool isSection = false)
        {
            // Throws on a null name. The remaining arguments are used as given.
            ActiveViewName = activeViewName ?? throw new ArgumentNullException(nameof(activeViewName));
            IsSection = isSection;

            var remembered = Load();

            // A section decides its own element types; only a floor plan reuses the last run's.
            if (!isSection)
            {
                // The last run's tick-boxes.
                choices = DimensionTypeDefaults.Remembered(choices, remembered.Types);
            }

            // Enabled says which types the dialog offers and Ticked which are on. A section masks
            // out pipes and penetrations, a floor plan masks out equipment, so a stale flag from
            // the other view kind never shows or runs.
            DuctsEnabled = choices.Enabled.HasFlag(DimensionElementTypes.Ducts);
            PipesEnabled = !isSection && choices.Enabled.HasFlag(DimensionElementTypes.Pipes);
            EquipmentEnabled = isSection && choices.Enabled.HasFlag(DimensionElementTypes.Equipment);
            PenetrationsEnabled = !isSection && choices.Enabled.HasFlag(DimensionElementTypes.Penetrations);
            _dimensionDucts = choices.Ticked.HasFlag(DimensionElementTypes.Ducts);
            _dimensionPipes = !isSection && choices.Ticked.HasFlag(DimensionElementTypes.Pipes);
            _dimensionEquipment = isSection && choices.Ticked.HasFlag(DimensionElementTypes.Equipment);
            _dimensionPenetrations = !isSection && choices.Ticked.HasFlag(DimensionElementTypes.Penetrations);

            MinimumLength = Input(remembered.MinimumLengthMm, "Enter a length in whole millimetres. Use 0 to dimension every run.");
            // Null means no valid saved value, so the constant default applies. The minimum length
            // needs no fallback here because Load always supplies one.
            MaximumExtension = Input(remembered.MaximumExtensionMm ?? DefaultMaximumExtensionMm, "Enter a length in whole millimetres. Use 0 to turn this off.");
            MinimumDuctLength = Input(remembered.SectionMinimumDuctLengthMm ?? DefaultMinimumDuctLengthMm, "Enter a length in whole millimetres. Use 0 to dimension every duct.");

            // Set in the constructor because an object initializer's init accessors run after the
            // constructor body. GridSources then finds this name already in place when it picks
            // the remembered link.
            _savedGridSource = remembered.GridSource;
            // With no saved references, the field defaults stand: grids on, walls and columns off,
            // measuring to wall face and column centre line.
            if (remembered.References is { } references)
            {
                _useGrids = references.Grids;
                _useWalls = references.Walls;
                _useColumns = references.Columns;
                WallCenter = references.WallCenter;
                ColumnFace = references.ColumnFace;
            }

            var avoid = remembered.Avoid ?? DimensionAvoid.Default;
            AvoidMechanical = avoid.Mechanical;
            AvoidPlumbing = avoid.Plumbing;
            AvoidElectrical = avoid.Electrical;
            AvoidArchitecture = avoid.Architecture;
            AvoidStructure = avoid.Structure;

            SelectElementsCommand = new RelayCommand(
                () => Close(AutoDimensionScope.PickedElements), () => CanRun);

            WholeViewCommand = new RelayCommand(
                () => Close(AutoDimensionScope.WholeView), () => CanRun);

            CancelCommand = new RelayCommand(
                () => RequestClose?.Invoke(null), null);
        }

        private const int DefaultMinimumLengthMm = 150;
        private const int DefaultMaximumExtensionMm = 500;
        private const int DefaultMinimumDuctLengthMm = 50;

        /// <summary>Raised with the chosen scope, or <c>null</c> when the dialog is cancelled.</summary>
        public event Action<AutoDimensionScope?>? RequestClose;
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>The grid sources the dialog offers; by default only the host document.
        /// Setting them picks the source remembered from the last run.</summary>
        public IReadOnlyList<GridOption> GridSources
        {
            get => _gridSources;
            init
            {
                _gridSources = value;
                // Matches by shown name, taking the first match. With no match, or when
                // GridSources is never set, the id stays zero, which means the host document.
                GridLinkInstanceId = value
                    .FirstOrDefault(o => o.Name == _savedGridSource)?.LinkInstanceId ?? default;
            }
        }
        /// <summary>
        /// By default, a single host option with link id zero, matching what GridLinkInstanceId
        /// means by zero.
        /// </summary>
        private readonly IReadOnlyList<GridOption> _gridSources = [new(default, "Host")];
        private readonly string? _savedGridSource;

        /// <summary>The ticked grid link, or zero for the host document.</summary>
        public long GridLinkInstanceId { get; set; }

        public bool UseGrids
        {
            get => _useGrids;
            set => SetTicked(ref _useGrids, value);
        }
        private bool _useGrids = true;

        public bool UseWalls
        {
            get => _useWalls;
            set => SetTicked(ref _useWalls, value);
        }
        private bool _useWalls;

        public bool UseColumns
        {
            get => _useColumns;
            set => SetTicked(ref _useColumns, value);
        }
        private bool _useColumns;

        public bool WallCenter { get; set; }

        public bool ColumnFace { get; set; }

        /// <summary>The wall reference's index in its combo box.</summary>
        public int WallReferenceIndex
        {
            // Index 1 is the centre line; any other index, including -1 for no selection, sets
            // wall face.
            get => WallCenter ? 1 : 0;
            set => WallCenter = value == 1;
        }

        /// <summary>The column reference's index in its combo box.</summary>
        public int ColumnReferenceIndex
        {
            // Index 1 is the column face; any other index sets the centre line.
            get => ColumnFace ? 1 : 0;
            set => ColumnFace = value == 1;
        }

        /// <summary>
        /// Grids off gives a null grid source. A zero link id means the host rather than a link.
        /// </summary>
        internal DimensionReferenceChoices ReferenceChoices =>
            new(
                UseGrids
                    ? (GridLinkInstanceId == default
                        ? new DimensionGridSource.Host()
                        : new DimensionGridSource.Link(GridLinkInstanceId))
                    : null,
                !UseWalls ? WallMeasureTo.Off : WallCenter ? WallMeasureTo.Centerline : WallMeasureTo.NearestFace,
                !UseColumns ? ColumnMeasureTo.Off : ColumnFace ? ColumnMeasureTo.NearestFace : ColumnMeasureTo.Center);

        /// <summary>The categories the dimensions avoid, kept across runs.</summary>
        public bool AvoidMechanical { get; set; }

        public bool AvoidPlumbing { get; set; }

        public bool AvoidElectrical { get; set; }

        public bool AvoidArchitecture { get; set; }

        public bool AvoidStructure { get; set; }

        internal DimensionAvoid Avoid => new(
            AvoidMechanical, AvoidPlumbing, AvoidElectrical, AvoidArchitecture, AvoidStructure);

        /// <summary>The name of the view being dimensioned.</summary>
        public string ActiveViewName { get; }

        /// <summary>Whether the run is for a section rather than a floor plan.</summary>
        public bool IsSection { get; }

        /// <summary>Whether this is the floor-plan dialog.</summary>
        public bool IsFloorPlan => !IsSection;

        /// <summary>Whether the duct-length field shows: only for a section with ducts ticked.</summary>
        public bool ShowSectionMinimumDuctLength => IsSection && DimensionDucts;

        /// <summary>Whether the view holds any ducts to dimension.</summary>
        public bool DuctsEnabled { get; }

        /// <summary>Whether the view holds any pipes, which a section never dimensions.</summary>
        public bool PipesEnabled { get; }

        /// <summary>Whether the view holds any equipment, which only a section dimensions.</summary>
        public bool EquipmentEnabled { get; }

        /// <summary>Whether the view holds any penetrations, which a section never dimensions.</summary>
        public bool PenetrationsEnabled { get; }

        public bool DimensionDucts
        {
            get => _dimensionDucts;
            set => SetTicked(ref _dimensionDucts, value);
        }
        public bool DimensionPipes
        {
            get => _dimensionPipes;
            set => SetTicked(ref _dimensionPipes, value);
        }
        public bool DimensionEquipment
        {
            get => _dimensionEquipment;
            set => SetTicked(ref _dimensionEquipment, value);
        }

        /// <summary>Whether penetrations are dimensioned, a floor plan's counterpart to equipment.</summary>
        public bool DimensionPenetrations
        {
            get => _dimensionPenetrations;
            set => SetTicked(ref _dimensionPenetrations, value);
        }
        private bool _dimensionDucts;
        private bool _dimensionPipes;
        private bool _dimensionEquipment;
        private bool _dimensionPenetrations;

        public DimensionElementTypes Types =>
            (DimensionDucts ? DimensionElementTypes.Ducts : DimensionElementTypes.None)
            | (DimensionPipes ? DimensionElementTypes.Pipes : DimensionElementTypes.None)
            | (DimensionEquipment ? DimensionElementTypes.Equipment : DimensionElementTypes.None)
            | (DimensionPenetrations ? DimensionElementTypes.Penetrations : DimensionElementTypes.None);

        /// <summary>Whether no element type is ticked, holding the run buttons back.</summary>
        public bool HasNoType => Types == DimensionElementTypes.None;

        /// <summary>The text of the error shown when no element type is ticked.</summary>
        public string NoTypeErrorText =>
            IsSection ? "Turn on Ducts, Equipment or both." : "Turn on Ducts, Pipes or Penetrations.";

        public string SelectButtonText => "Select Elements";
        /// <summary>The shortest run to dimension, in millimetres. Zero dimensions every run.</summary>
        public LengthInput MinimumLength { get; }

        /// <summary>The maximum extension, in millimetres. Zero turns this off.</summary>
        public LengthInput MaximumExtension { get; }

        /// <summary>The section-only shortest duct to dimension, in millimetres.
        /// Zero dimensions every duct.</summary>
        public LengthInput MinimumDuctLength { get; }

        public System.Windows.Input.ICommand SelectElementsCommand { get; }
        public System.Windows.Input.ICommand WholeViewCommand { get; }
        public System.Windows.Input.ICommand CancelCommand { get; }

        /// <summary>
        /// A section checks the duct length only while ducts are ticked and ignores the reference
        /// toggles. A floor plan needs at least one of grids, walls or columns plus a valid minimum
        /// length. Both need a valid maximum extension.
        /// </summary>
        public bool CanRun => !HasNoType
            && (IsSection
                ? !DimensionDucts || MinimumDuctLength.IsValid
                : (UseGrids || UseWalls || UseColumns) && MinimumLength.IsValid)
            && MaximumExtension.IsValid;

        /// <summary>
        /// Returns early on an unchanged value so bindings see no extra change events. Otherwise it
        /// raises every property derived from the tick-boxes, and the requery makes the run buttons
        /// re-evaluate CanRun.
        /// </summary>
        private void SetTicked(ref bool field, bool value, [CallerMemberName] string? name = null)
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnPropertyChanged(name);
            OnPropertyChanged(nameof(Types));
            OnPropertyChanged(nameof(HasNoType));
            OnPropertyChanged(nameof(ShowSectionMinimumDuctLength));
            OnPropertyChanged(nameof(SelectButtonText));
            OnPropertyChanged(nameof(CanRun));
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Each length box pushes its edits into CanRun, so the run buttons follow the typed text
        /// without the dialog asking.
        /// </summary>
        private LengthInput Input(int millimetres, string emptyError)
        {
            var value = new LengthInput(millimetres, emptyError);
            value.PropertyChanged += (_, _) =>
            {
                OnPropertyChanged(nameof(CanRun));
                CommandManager.InvalidateRequerySuggested();
            };
            return value;
        }

        private void Close(AutoDimensionScope scope)
        {
            // Checked again in case the command runs without its CanExecute having been
            // re-queried.
            if (!CanRun)
            {
                return;
            }

            // Reads the file again rather than reusing the constructor's copy, so a section run
            // rewrites only its own fields and leaves the floor-plan settings as they were, and
            // the other way round.
            var remembered = Load();
            // A section saves the duct length only when it is valid, so unticking Ducts and
            // leaving bad text keeps the previous value. For example, a saved 50 stays 50.
            var saved = IsSection
                ? remembered with
                {
                    MaximumExtensionMm = MaximumExtension.Millimetres,
                    SectionMinimumDuctLengthMm = MinimumDuctLength.IsValid
                        ? MinimumDuctLength.Millimetres
                        : remembered.SectionMinimumDuctLengthMm,
                }
                : remembered with
                {
                    MinimumLengthMm = MinimumLength.Millimetres,
                    MaximumExtensionMm = MaximumExtension.Millimetres,
                    Avoid = Avoid,
                    References = new SavedReferences(UseGrids, UseWalls, UseColumns, WallCenter, ColumnFace),
                    GridSource = GridSources.FirstOrDefault(o => o.LinkInstanceId == GridLinkInstanceId)?.Name,
                    // The floor-plan element types, which a section decides for itself.
                    Types = Types
                };

            // Saves before closing. A save failure is swallowed, so the run still goes ahead.
            Save(saved);
            RequestClose?.Invoke(scope);
        }

        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        #region Remembered between runs

        private static string StatePath => Path.Combine(
            GalvotoAppData.GetDirectory(), "AutoDimension", "auto-dimension-dialog.json");

    /// <summary>
    /// A missing file, an unreadable file or a JSON null all fall through to the default state.
    /// Types, Avoid and References are passed on unchecked.
    /// </summary>
    private static DialogState Load()
    {
        try
            {
                if (File.Exists(StatePath) && JsonSerializer.Deserialize<DialogState>(File.ReadAllText(StatePath)) is { } saved)
                {
                    // A hand-typed settings file can hold values the dialog's own box would have
                    // refused, so anything out of its range falls back to this run's default rather
                    // than reaching the fields.
                    return new DialogState(
                        LengthInput.IsAccepted(saved.MinimumLengthMm) ? saved.MinimumLengthMm : DefaultMinimumLengthMm,
                        saved.MaximumExtensionMm is { } extension && LengthInput.IsAccepted(extension) ? extension : null,
                        saved.Avoid,
                        saved.References,
                        saved.GridSource,
                        saved.Types,
                        saved.SectionMinimumDuctLengthMm is { } ductLimit && LengthInput.IsAccepted(ductLimit) ? ductLimit : null);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                // A broken settings file just means this run starts from the defaults.
            }

            // Only the minimum length has a value; every other setting is null, so the
            // constructor's own defaults apply.
            return new DialogState(DefaultMinimumLengthMm);
        }

        private sealed record DialogState(
            int MinimumLengthMm,
            int? MaximumExtensionMm = null,
            DimensionAvoid? Avoid = null,
            SavedReferences? References = null,
            string? GridSource = null,
            DimensionElementTypes? Types = null,
            // The section setting added later, so a settings file written without it still reads.
            int? SectionMinimumDuctLengthMm = null);

        /// <summary>The reference toggles saved between runs, kept apart from the lengths.</summary>
        private sealed record SavedReferences(
            bool Grids,
            bool Walls,
            bool Columns,
            bool WallCenter,
            bool ColumnFace);

        private static void Save(DialogState state)
        {
            try
            {
                // Creates the AutoDimension folder on first save; it does nothing if the folder
                // already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
                // Overwrites the whole file, so every field of the state is written each time.
                File.WriteAllText(StatePath, JsonSerializer.Serialize(state));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Remembering the settings is not worth failing the run for.
            }
        }

        /// <summary>A grid source the dialog can tick.</summary>
        /// <param name="LinkInstanceId">The link to read from, or zero for the host document.</param>
        /// <param name="Name">What the dialog shows for it.</param>
        public sealed record GridOption(long LinkInstanceId, string Name);


        #endregion
    }
}
