using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Galvoto.Compute.Configuration;
using Galvoto.Revit.Infrastructure;

namespace Galvoto.Revit.UI.ConfigEditor;

/// <summary>Edits the one duct tag rules profile: one row per tag kind, one control per change.</summary>
public sealed class DuctTagRulesEditorViewModel : ObservableObject
{
	/// <summary>The paragraph under the window title.</summary>
	public const string Intro =
		"Required tags carry information the drawing needs, so Auto Tag places them even where " +
		"the preset's frequency would skip a duct. The frequency then fills the gaps between them.";

	/// <summary>The help tooltip next to the heading "When the value changes".</summary>
	public const string ValueChangeHelp =
		"When the value changes. \"Tag after\" tags the first duct with the new value. " +
		"\"Tag before and after\" also tags the last duct with the old value. " +
		"\"Don't tag\" leaves the content to the preset's frequency, including the first tag on the run.";

	/// <summary>The help tooltip next to the heading "When the direction changes".</summary>
	public const string DirectionChangeHelp =
		"When the run turns. A turn is a change of direction in plan, usually at an elbow. " +
		"Bends of 2° or less are ignored. Risers are skipped, so a run that rises and then turns still counts as turning.";

	/// <summary>The help tooltip next to the heading "To tag".</summary>
	public const string OrderHelp =
		"\"Before\" and \"after\" follow the order Auto Tag walks the run in the view, not the airflow.";

	/// <summary>Why length, number and system abbreviation are absent.</summary>
	public const string NotSetHere =
		"Length, Number and System abbreviation have no rules here. The preset's frequency places them. " +
		"Frequency, minimum duct length and length to skip are set for each tag in the preset.";

	/// <summary>
	/// Names longer than this are cut for the title. For example, a 40-character name shows its
	/// first 32 characters followed by "…".
	/// </summary>
	private const int TitleNameLength = 32;

	private readonly IProfileStore<DuctTagRulesProfile> _store;
	private readonly IProfileEditorDialogs _dialogs;
	private readonly Action _close;

	private string _statusText = string.Empty;

	public DuctTagRulesEditorViewModel(
		DuctTagRulesProfile profile,
		IProfileStore<DuctTagRulesProfile> store,
		IProfileEditorDialogs dialogs,
		Action close)
	{
		// The profile is not kept. Its values are copied into the rows, which hold them as the
		// baseline for IsChanged.
		if (profile is null) throw new ArgumentNullException(nameof(profile));
		_store = store ?? throw new ArgumentNullException(nameof(store));
		_dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
		_close = close ?? throw new ArgumentNullException(nameof(close));

		ProfileName = profile.Name;
		// Decides CanSaveInPlace, and so whether Save can ever be enabled.
		IsShipped = profile.IsShipped;

		Size = new DuctContentTagRuleRow(
			"Size",
			"Width and height, or diameter.",
			profile.Size);
		Elevation = new DuctContentTagRuleRow(
			"Elevation",
			"The elevation the tag reports for the duct.",
			profile.Elevation.Change,
			new DuctElevationEventsRow(
				profile.Elevation.SlopedDuct,
				profile.Elevation.CutPlaneCrossing));
		InsulationThickness = new DuctContentTagRuleRow(
			"Insulation thickness",
			"Ducts without insulation never get an insulation tag.",
			profile.InsulationThickness);
		LiningThickness = new DuctContentTagRuleRow(
			"Lining thickness",
			"Ducts without lining never get a lining tag.",
			profile.LiningThickness);

		// IsDirty and the change subscription below only cover rows in this list. A row left out
		// would never mark the profile dirty.
		Rows =
		[
			Size,
			Elevation,
			InsulationThickness,
			LiningThickness
		];
		// Each row change re-raises IsDirty and re-evaluates Save. The handlers stay attached for
		// the life of the rows.
		foreach (var row in Rows)
			row.PropertyChanged += OnRowChanged;

		// Save needs a non-shipped profile that has changes. Save As is always enabled, even on a
		// shipped profile or with nothing changed.
		SaveCommand = new DelegateCommand(Save, () => CanSaveInPlace && IsDirty);
		SaveAsCommand = new DelegateCommand(SaveAs);
		CancelCommand = new DelegateCommand(_close);
	}

	public string ProfileName { get; }

	/// <summary>Elided for a long profile name.</summary>
	public string Title => ProfileName.Length > TitleNameLength
		? "Duct tag rules: " + ProfileName[..TitleNameLength] + "…"
		: "Duct tag rules: " + ProfileName;

	public bool IsShipped { get; }

	/// <summary>Only a profile that is not shipped with the product can be saved in place.</summary>
	public bool CanSaveInPlace => !IsShipped;

	public DuctContentTagRuleRow Size { get; }
	public DuctContentTagRuleRow Elevation { get; }
	public DuctContentTagRuleRow InsulationThickness { get; }
	public DuctContentTagRuleRow LiningThickness { get; }

	public IReadOnlyList<DuctContentTagRuleRow> Rows { get; }

	public DelegateCommand SaveCommand { get; }
	public DelegateCommand SaveAsCommand { get; }
	public DelegateCommand CancelCommand { get; }

	/// <summary>
	/// Saving does not reset this, because the rows keep the baseline they were built with.
	/// ConfirmClose therefore checks SavedName as well.
	/// </summary>
	public bool IsDirty => Rows.Any(row => row.IsChanged);

	/// <summary>The name the profile was saved under, so the caller can select it again. Null while nothing was saved.</summary>
	public string? SavedName { get; private set; }

	public string StatusText
	{
		get => _statusText;
		private set => SetProperty(ref _statusText, value);
	}

	/// <summary>True when changes may be thrown away. Saving sets <see cref="SavedName"/> and clears them.</summary>
	public bool ConfirmClose() => SavedName is not null || !IsDirty
		|| _dialogs.Confirm("Unsaved Changes", "Discard unsaved changes to this profile?");

	/// <summary>Writes the profile under its own name and closes the window when that succeeds.</summary>
	private void Save()
	{
		// When the write fails, the window stays open and StatusText carries the message.
		if (TryWrite(ProfileName))
			_close();
	}

	/// <summary>
	/// Prompts for another name and writes there. The prompt loops on a shipped-name clash or a
	/// declined overwrite, so cancelling either one leaves this window open for another name.
	/// </summary>
	private void SaveAs()
	{
		while (true)
		{
			// A cancelled prompt (null) or a name that is blank after trimming ends Save As
			// without writing.
			var name = _dialogs.PromptForName()?.Trim();
			if (string.IsNullOrEmpty(name))
				return;

			// Shipped names are checked before user profiles, so a shipped name is refused even if
			// a user profile matches it.
			if (ProfileKinds.DuctTagRules.IsShippedName(name))
			{
				_dialogs.ShowError($"\"{name}\" is a GalvoTo profile. Pick another name.");
				continue;
			}

			// The match ignores case, and the write uses the stored spelling. For example, typing
			// "main" over "Main" saves as "Main".
			var existing = ExistingUserProfile(name);
			if (existing is not null && !_dialogs.Confirm($"Replace \"{existing}\"?", "Your saved profile will be overwritten."))
				continue;

			if (TryWrite(existing ?? name))
				_close();
			// Returns after one write attempt, even a failed one. The failure stays in StatusText
			// and the prompt is not shown again.
			return;
		}
	}

	private string? ExistingUserProfile(string name)
		=> _store.ListNames().FirstOrDefault(
			existing => string.Equals(existing, name, StringComparison.OrdinalIgnoreCase));

	/// <summary>
	/// Writes the profile through the store. A write that fails is reported in the status text
	/// and returns false.
	/// </summary>
	private bool TryWrite(string name)
	{
		try
		{
			// The constructor always gives the Elevation row its events row, so this is never null
			// here.
			var elevationEvents = Elevation.ElevationEvents!;
			var profile = DuctTagRulesProfile.Create(
				name,
				Size.Rule,
				new DuctElevationTagRule(
					Elevation.Rule,
					elevationEvents.SlopedDuct,
					elevationEvents.CutPlaneCrossing),
				InsulationThickness.Rule,
				LiningThickness.Rule);

			_store.Save(profile);
			// Set only after the store accepted the profile, so SavedName never names a profile
			// that failed to write.
			SavedName = name;
			return true;
		}
		catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
		{
			StatusText = ex.Message;
			return false;
		}
	}

	private void OnRowChanged(object? sender, PropertyChangedEventArgs e)
		=> SafeCallback.Run("DuctTagRulesEditor.RowChanged", () =>
		{
			OnPropertyChanged(nameof(IsDirty));
			SaveCommand.RaiseCanExecuteChanged();
		});
}

/// <summary>One tag kind's row in the editor: when the value changes, and when the run turns.</summary>
public sealed class DuctContentTagRuleRow : ObservableObject
{
	private readonly DuctContentTagRule _saved;
	private DuctChangeTags _valueChange;
	private DuctChangeTags _directionChange;

	public DuctContentTagRuleRow(
		string label,
		string description,
		DuctContentTagRule saved,
		DuctElevationEventsRow? elevationEvents = null)
	{
		Label = label;
		Description = description;
		_saved = saved;

		_valueChange = saved.ValueChange;
		_directionChange = saved.DirectionChange;
		ElevationEvents = elevationEvents;
		// Changes to the check boxes are raised as this row's IsChanged, so the view model sees
		// them through its row subscription.
		if (elevationEvents is not null)
			elevationEvents.PropertyChanged += OnElevationEventsChanged;
	}

	public string Label { get; }
	public string Description { get; }

	/// <summary>The elevation row's extra tag events; null on every other row.</summary>
	public DuctElevationEventsRow? ElevationEvents { get; }

	public DuctChangeTags ValueChange
	{
		get => _valueChange;
		set
		{
			// SetProperty returns false when the value is unchanged, so setting the same value
			// raises nothing.
			if (!SetProperty(ref _valueChange, value))
				return;
			OnPropertyChanged(nameof(IsChanged));
		}
	}

	public DuctChangeTags DirectionChange
	{
		get => _directionChange;
		set
		{
			if (!SetProperty(ref _directionChange, value))
				return;
			OnPropertyChanged(nameof(IsChanged));
		}
	}

	public DuctContentTagRule Rule => new(ValueChange, DirectionChange);

	/// <summary>True when this row differs from the profile it was built from.</summary>
	public bool IsChanged => Rule != _saved || (ElevationEvents?.IsChanged ?? false);

	private void OnElevationEventsChanged(object? sender, PropertyChangedEventArgs e)
		=> SafeCallback.Run("DuctTagRulesEditor.ElevationEventsChanged", () => OnPropertyChanged(nameof(IsChanged)));
}

/// <summary>
/// Elevation's two extra tag events, shown as check boxes under its value and direction rows.
/// </summary>
public sealed class DuctElevationEventsRow : ObservableObject
{
	/// <summary>Labels for the two check boxes under Elevation's rows.</summary>
	public const string SlopedDuctLabel = "Tag every sloped duct. Its elevation changes along its length.";
	public const string CutPlaneCrossingLabel = "Tag every duct that crosses the view's cut plane.";

	private readonly bool _savedSlopedDuct;
	private readonly bool _savedCutPlaneCrossing;
	private bool _slopedDuct;
	private bool _cutPlaneCrossing;

	public DuctElevationEventsRow(bool slopedDuct, bool cutPlaneCrossing)
	{
		// The saved values are fixed here. Ticking a box and unticking it again clears IsChanged.
		_savedSlopedDuct = _slopedDuct = slopedDuct;
		_savedCutPlaneCrossing = _cutPlaneCrossing = cutPlaneCrossing;
	}

	/// <summary>The elevation a sloped duct carries changes along its length.</summary>
	public bool SlopedDuct
	{
		get => _slopedDuct;
		set
		{
			if (!SetProperty(ref _slopedDuct, value))
				return;
			OnPropertyChanged(nameof(IsChanged));
		}
	}

	/// <summary>A duct that the view's cut plane passes over.</summary>
	public bool CutPlaneCrossing
	{
		get => _cutPlaneCrossing;
		set
		{
			if (!SetProperty(ref _cutPlaneCrossing, value))
				return;
			OnPropertyChanged(nameof(IsChanged));
		}
	}

	/// <summary>True when either check box differs from the profile it was built from.</summary>
	public bool IsChanged => _slopedDuct != _savedSlopedDuct || _cutPlaneCrossing != _savedCutPlaneCrossing;
}

/// <summary>One choice in a change-name list: what it does, and how it reads in the dialog.</summary>
public sealed record DuctChangeTagsOption(DuctChangeTags Value, string Label)
{
	/// <summary>Every choice, in the order the dialog shows them.</summary>
	public static IReadOnlyList<DuctChangeTagsOption> All { get; } =
	[
		new(DuctChangeTags.Off, "Don't tag"),
		new(DuctChangeTags.After, "Tag after"),
		new(DuctChangeTags.BeforeAndAfter, "Tag before and after")
	];
}
