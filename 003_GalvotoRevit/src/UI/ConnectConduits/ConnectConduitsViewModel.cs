/*
 * Backs the page that joins two detected conduits: it shows the detected case, the adjustable
 * options for that case, and a summary of the resulting join plan. Each slider or choice reads its
 * value out of the current JoinOptions record and, when the user edits it, builds a new record and
 * assigns it to Options. That assignment replans through JoinPlanner.Plan, then Refresh pushes the
 * new options back into every control and rebuilds the result rows and problem text. The controls
 * are built once, in the constructor, from the case and the initial options type. Connect stores
 * the current plan in ChosenPlan before raising Connected.
 */
using Galvoto.Compute.Conduit.Join;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Galvoto.Revit.UI.ConnectConduits;

/// <summary>A row of results.</summary>
public sealed record ResultRow(string Label, string Value);

/// <summary>One adjustable value.</summary>
public abstract class OptionControl : ObservableObject
{
    /// <summary>
    /// Starts true, so a control is shown until a Refresh with a visibility predicate hides it.
    /// </summary>
    private bool _isVisible = true;

    protected OptionControl(string label)
    {
        Label = label;
    }

    public string Label { get; }

    public bool IsVisible
    {
        get => _isVisible;
        protected set => SetProperty(ref _isVisible, value);
    }

    /// <summary>Read the value back from the options.</summary>
    public abstract void Refresh(JoinOptions options);
}

/// <summary>A number.</summary>
public sealed class SliderControl : OptionControl
{
    /// <summary>
    /// _read takes this slider's number out of an options record; _write receives each accepted
    /// value, already clamped.
    /// </summary>
    private readonly Func<JoinOptions, double> _read;
    private readonly Action<double> _write;
    private readonly Func<JoinOptions, bool>? _visible;
    private double _value;

    public SliderControl(
        string label, double min, double max, double step, string unit,
        Func<JoinOptions, double> read, Action<double> write,
        Func<JoinOptions, bool>? visible)
        : base(label)
    {
        Minimum = min;
        Maximum = max;
        Step = step;
        // FineStep depends only on the unit, not on Step: degree sliders nudge by 0.1 and all
        // others by 5, so a mm slider with Step 25 still moves 5 mm per click.
        FineStep = unit == "°" ? 0.1 : 5.0;
        Unit = unit;
        _read = read;
        _write = write;
        _visible = visible;

        // These commands call Set directly and skip the Value setter's snapping to Step, so 100 mm
        // goes to 95 mm. CanExecute turns each button off once the value reaches its bound.
        DecreaseCommand = new DelegateCommand(() => Set(_value - FineStep), () => _value > Minimum);
        IncreaseCommand = new DelegateCommand(() => Set(_value + FineStep), () => _value < Maximum);
    }

    public double Minimum { get; }
    public double Maximum { get; }
    public double Step { get; }
    public string Unit { get; }

    /// <summary>The small step, used by the decrease and increase commands.</summary>
    public double FineStep { get; }

    public string DecreaseToolTip => "Decrease by " + FineStepText;
    public string IncreaseToolTip => "Increase by " + FineStepText;

    /// <summary>
    /// For example, this gives "0.1°" for degrees and "5 mm" for millimetres.
    /// </summary>
    private string FineStepText =>
        FineStep.ToString("0.#", CultureInfo.InvariantCulture) + (Unit == "°" ? "°" : " " + Unit);

    /// <summary>Decreases the value by one fine step.</summary>
    public DelegateCommand DecreaseCommand { get; }

    /// <summary>Increases the value by one fine step.</summary>
    public DelegateCommand IncreaseCommand { get; }

    public double Value
    {
        get => _value;
        // Snaps to the nearest multiple of Step. With Step 0.5, 12.3 gives round(24.6) = 25, so
        // 12.5. Math.Round rounds halves to even, so 12.25 gives 24 and lands on 12.
        set => Set(Math.Round(value / Step) * Step);
    }

    /// <summary>Text in the box, in the units shown.</summary>
    public string EntryText
    {
        // Degrees show one optional decimal; every other unit shows whole numbers only.
        get => _value.ToString(Unit == "°" ? "0.#" : "0", CultureInfo.InvariantCulture);
        set
        {
            // Accepts a trailing degree sign, an "mm" suffix and a comma as the decimal mark, so "
            // 12,5° " parses as 12.5. Typed values are not snapped to Step; they are only rounded
            // to two decimals in Set.
            string text = value.Trim().TrimEnd('°').Replace("mm", "").Trim().Replace(',', '.');
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
            {
                Set(number);
            }

            // Raised even when parsing fails or nothing changes, so the box reverts to the current
            // value in its usual format.
            OnPropertyChanged(nameof(EntryText));  // put the text back in canonical form
        }
    }

    public override void Refresh(JoinOptions options)
    {
        double value = _read(options);
        // Updates the shown value without calling _write. This keeps a replan-triggered Refresh
        // from writing back into Options and starting a loop.
        if (Math.Abs(value - _value) > 1e-9)
        {
            _value = value;
            Changed();
        }

        // A slider without a visibility predicate is always visible.
        IsVisible = _visible?.Invoke(options) ?? true;
    }

    private void Set(double value)
    {
        // Non-finite input is dropped silently, and the value stays as it was.
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return;
        }

        // Rounds to two decimals, then clamps. With a range of 0 to 4000, 4010.456 becomes 4010.46
        // and then 4000.
        double clamped = Math.Max(Minimum, Math.Min(Maximum, Math.Round(value, 2)));
        // An unchanged value stops here, so no new options record is written and no replan
        // happens.
        if (Math.Abs(clamped - _value) < 1e-9)
        {
            return;
        }

        _value = clamped;
        // _value is already updated when _write runs. When _write triggers Options and then
        // Refresh, this slider's own Refresh sees an equal value and does nothing.
        Changed();
        _write(clamped);
    }

    /// <summary>
    /// Both Value and EntryText derive from _value. The bounds checks of both commands must also be
    /// re-evaluated.
    /// </summary>
    private void Changed()
    {
        OnPropertyChanged(nameof(Value));
        OnPropertyChanged(nameof(EntryText));
        DecreaseCommand.RaiseCanExecuteChanged();
        IncreaseCommand.RaiseCanExecuteChanged();
    }
}

/// <summary>Choose one of several.</summary>
public sealed class ChoiceControl : OptionControl
{
    public ChoiceControl(string label, IReadOnlyList<ChoiceItem> choices)
        : base(label)
    {
        Choices = choices;
    }

    public IReadOnlyList<ChoiceItem> Choices { get; }

    /// <summary>The shared name for the group. Without one of these, all the radios are in one group.</summary>
    public string GroupName { get; } = "choice-" + Guid.NewGuid().ToString("N");

    public override void Refresh(JoinOptions options)
    {
        // Only the items are refreshed. The ChoiceControl never changes its own IsVisible, so it
        // stays shown.
        foreach (ChoiceItem choice in Choices)
        {
            choice.Refresh(options);
        }
    }
}

/// <summary>The page that connects two conduits and shows what the join will be.</summary>
public sealed class ConnectConduitsViewModel : ObservableObject
{
    private readonly JoinDetection _detection;
    private readonly ElbowSizing _sizing;
    private readonly JoinOptions _defaults;

    private JoinOptions _options;
    private JoinPlan _plan;
    private IReadOnlyList<ResultRow> _results = Array.Empty<ResultRow>();

    public ConnectConduitsViewModel(
        JoinDetection detection, PreviewScene scene, ElbowSizing sizing,
        JoinOptions initialOptions, JoinOptions defaults)
    {
        _detection = detection;
        _sizing = sizing;
        _defaults = defaults;
        Scene = scene;

        _options = initialOptions;
        // The first plan comes from the initial options, so the page has results before any edit.
        _plan = JoinPlanner.Plan(detection, initialOptions, sizing);
        Controls = new ObservableCollection<OptionControl>(BuildControls());

        ConnectCommand = new DelegateCommand(Connect, () => CanConnect);
        // Reset goes through the Options setter, so it replans and refreshes exactly like a user
        // edit.
        ResetCommand = new DelegateCommand(() => Options = _defaults);

        // Loads the initial values and visibility into the controls and builds the first result
        // rows and problem state.
        Refresh();
    }

    /// <summary>What the two conduits will be connected by.</summary>
    public string CaseTitle => _detection.Case switch
    {
        JoinCase.InLine => "In line",
        JoinCase.LinesMeet => "Lines meet",
        JoinCase.ParallelOffset => "Parallel offset",
        JoinCase.UTurn => "U-turn",
        JoinCase.Riser => "Riser",
        JoinCase.Kink => "Kink",
        _ => "Sloped skew"
    };

    /// <summary>What was measured.</summary>
    public string CaseDescription => _detection.Description;

    /// <summary>Why this shape.</summary>
    public string CaseDetail => _detection.Case switch
    {
        JoinCase.InLine => "Both conduits lie on one axis. They are extended to meet and joined with a coupling.",
        JoinCase.LinesMeet => "The axes cross. One elbow sits on the crossing.",
        JoinCase.ParallelOffset => "Same heading, axes apart. Two equal elbows with a straight between them.",
        JoinCase.UTurn => "Opposite headings, axes apart. Two 90 degree elbows.",
        JoinCase.Riser => "One vertical and one horizontal conduit whose axes miss.",
        JoinCase.Kink => "Both horizontal with a new heading and a new elevation.",
        _ => "At least one sloped conduit and the axes miss. Each conduit is extended, then joined with a straight."
    };

    /// <summary>Short notes that explain the choices.</summary>
    public string Notes
    {
        get
        {
            List<string> notes = new();
            // An in-line join uses a coupling and has no bend, so the fixed-radius note is left
            // out for it.
            if (!_sizing.RadiusIsSettable && _detection.Case != JoinCase.InLine)
            {
                notes.Add($"This elbow family has a fixed radius of {Mm(_sizing.MeasuredRadiusMm)}.");
            }

            if (Scene.NearbyTruncated)
            {
                notes.Add("The area is very dense, so the farthest nearby elements are not shown.");
            }

            return string.Join(" ", notes);
        }
    }

    /// <summary>
    /// Rebuilds the whole Notes string on each read.
    /// </summary>
    public bool HasNotes => Notes.Length > 0;

    public PreviewScene Scene { get; }

    /// <summary>What will be made.</summary>
    public JoinPlan Plan
    {
        get => _plan;
        private set => SetProperty(ref _plan, value);
    }

    /// <summary>How it will be made.</summary>
    public JoinOptions Options
    {
        get => _options;
        set
        {
            // When SetProperty reports no change, the replan and refresh are skipped.
            if (!SetProperty(ref _options, value))
            {
                return;
            }

            // Plan is replaced before Refresh so that the result rows and problem text read the
            // new plan.
            Plan = JoinPlanner.Plan(_detection, value, _sizing);
            Refresh();
        }
    }

    public ObservableCollection<OptionControl> Controls { get; }

    /// <summary>The quantities that have a single value.</summary>
    public IReadOnlyList<ResultRow> Results
    {
        get => _results;
        private set => SetProperty(ref _results, value);
    }

    public string ProblemText => string.Join(Environment.NewLine, Plan.Problems);
    public bool HasProblems => Plan.Problems.Count > 0;

    public bool CanConnect => Plan.CanBuild;

    public DelegateCommand ConnectCommand { get; }
    public DelegateCommand ResetCommand { get; }

    /// <summary>What was chosen.</summary>
    public JoinPlan? ChosenPlan { get; private set; }

    /// <summary>Raised when the user picks Connect.</summary>
    public event EventHandler? Connected;

    private void Connect()
    {
        // Checked again because the command can still be invoked while CanConnect is false.
        if (!CanConnect)
        {
            return;
        }

        // ChosenPlan is set before the event so that handlers can read it.
        ChosenPlan = Plan;
        Connected?.Invoke(this, EventArgs.Empty);
    }

    private void Refresh()
    {
        foreach (OptionControl control in Controls)
        {
            control.Refresh(_options);
        }

        Results = BuildResults(Plan);
        OnPropertyChanged(nameof(ProblemText));
        OnPropertyChanged(nameof(HasProblems));
        OnPropertyChanged(nameof(CanConnect));
        // CanConnect depends on Plan, so the Connect button has to re-query CanExecute after every
        // replan.
        ConnectCommand.RaiseCanExecuteChanged();
    }

    private IEnumerable<OptionControl> BuildControls()
    {
        // The radius slider appears only when there is an elbow and the family lets its radius be
        // set. This mirrors the fixed-radius note in Notes.
        if (_detection.Case != JoinCase.InLine && _sizing.RadiusIsSettable)
        {
            yield return Slider(
                "Bend radius", JoinLimits.RadiusMm.Min, JoinLimits.RadiusMm.Max, 10, "mm",
                o => o.RadiusMm, (o, v) => o with { RadiusMm = v });
        }

        // Picks the case-specific controls by the runtime type of the options. Any other type adds
        // nothing here.
        switch (_options)
        {
            case ParallelOffsetOptions:
                yield return Slider(
                    "Offset angle", JoinLimits.OffsetAngleDeg.Min, JoinLimits.OffsetAngleDeg.Max, 0.5, "°",
                    o => ((ParallelOffsetOptions)o).OffsetAngleDeg,
                    (o, v) => (ParallelOffsetOptions)o with { OffsetAngleDeg = v });
                break;

            case RiserOptions riser:
                yield return Choice(
                    "Route",
                    new (string, RiserRoute)[]
                    {
                        ("Sloped piece", RiserRoute.SlopedPiece),
                        ("Flat turn, then rise", RiserRoute.FlatTurnThenRise)
                    },
                    o => ((RiserOptions)o).Route,
                    (o, route) => (RiserOptions)o with { Route = route });
                // Slope and reach apply only to the sloped-piece route, and turn angle applies
                // only to the flat-turn route. Visibility is re-evaluated on every Refresh.
                yield return Slider(
                    "Slope", JoinLimits.RiserSlopeDeg.Min, JoinLimits.RiserSlopeDeg.Max, 0.5, "°",
                    o => ((RiserOptions)o).SlopeDeg,
                    (o, v) => (RiserOptions)o with { SlopeDeg = v },
                    o => ((RiserOptions)o).Route == RiserRoute.SlopedPiece);
                // The label names the conduit that is not the riser. The maximum is fixed once: at
                // least 4000 mm, or twice the starting reach, so a reach of 2500 gives 5000.
                yield return Slider(
                    _detection.AIsRiser ? "Reach past B" : "Reach past A",
                    0, Math.Max(4000, 2 * riser.ReachMm), 25, "mm",
                    o => ((RiserOptions)o).ReachMm,
                    (o, v) => (RiserOptions)o with { ReachMm = v },
                    o => ((RiserOptions)o).Route == RiserRoute.SlopedPiece);
                yield return Slider(
                    "Turn angle", JoinLimits.RiserTurnDeg.Min, JoinLimits.RiserTurnDeg.Max, 0.5, "°",
                    o => ((RiserOptions)o).TurnDeg,
                    (o, v) => (RiserOptions)o with { TurnDeg = v },
                    o => ((RiserOptions)o).Route == RiserRoute.FlatTurnThenRise);
                break;

            case KinkOptions:
                yield return Choice(
                    "Route",
                    new (string, KinkRoute)[]
                    {
                        ("Climb with the turn", KinkRoute.ClimbWithTurn),
                        ("Climb, then turn", KinkRoute.ClimbThenTurn),
                        ("Flat turn, then kink", KinkRoute.FlatTurnThenKink),
                        ("Split the turn", KinkRoute.Split)
                    },
                    o => ((KinkOptions)o).Route,
                    (o, route) => (KinkOptions)o with { Route = route });
                // Slope is hidden only for the Split route.
                yield return Slider(
                    "Slope", JoinLimits.KinkSlopeDeg.Min, JoinLimits.KinkSlopeDeg.Max, 0.5, "°",
                    o => ((KinkOptions)o).SlopeDeg,
                    (o, v) => (KinkOptions)o with { SlopeDeg = v },
                    o => ((KinkOptions)o).Route != KinkRoute.Split);
                // Setback is shown only for the two routes that turn flat before kinking or split
                // the turn.
                yield return Slider(
                    "Setback from crossing", JoinLimits.KinkSetbackMm.Min, JoinLimits.KinkSetbackMm.Max, 50, "mm",
                    o => ((KinkOptions)o).SetbackMm,
                    (o, v) => (KinkOptions)o with { SetbackMm = v },
                    o =>
                    {
                        KinkRoute route = ((KinkOptions)o).Route;
                        return route is KinkRoute.FlatTurnThenKink or KinkRoute.Split;
                    });
                break;

            case SlopedSkewOptions:
                yield return Slider(
                    "Reach past each end", JoinLimits.SkewReachMm.Min, JoinLimits.SkewReachMm.Max, 25, "mm",
                    o => ((SlopedSkewOptions)o).ReachMm,
                    (o, v) => (SlopedSkewOptions)o with { ReachMm = v });
                break;
        }
    }

    /// <summary>
    /// The write delegate reads Options when it is invoked, not when the slider is built, so each
    /// edit builds on the latest options record.
    /// </summary>
    private SliderControl Slider(
        string label, double min, double max, double step, string unit,
        Func<JoinOptions, double> read, Func<JoinOptions, double, JoinOptions> write,
        Func<JoinOptions, bool>? visible = null) =>
        new(label, min, max, step, unit, read, value => Options = write(Options, value), visible);

    /// <summary>
    /// Each ChoiceItem gets a test that tells whether its value is the current one, and an action
    /// that writes that value into a new options record.
    /// </summary>
    private ChoiceControl Choice<T>(
        string label, IReadOnlyList<(string Text, T Value)> choices,
        Func<JoinOptions, T> read, Func<JoinOptions, T, JoinOptions> write) where T : struct, Enum =>
        new(label, choices.Select(choice => new ChoiceItem(
            choice.Text,
            options => EqualityComparer<T>.Default.Equals(read(options), choice.Value),
            () => Options = write(Options, choice.Value))).ToList());

    private static IReadOnlyList<ResultRow> BuildResults(JoinPlan plan)
    {
        List<ResultRow> rows = new();

        int elbowNumber = 0;
        foreach (JoinCorner corner in plan.Corners)
        {
            // A corner with no bend is reported as a coupling and does not take an elbow number.
            if (corner.BendDegrees == 0)
            {
                rows.Add(new ResultRow("Coupling", "joins A and B on one axis"));
            }
            else
            {
                // Only bent corners are numbered, so the elbows read 1, 2 and so on in corner
                // order.
                elbowNumber++;
                rows.Add(new ResultRow(
                    $"Elbow {elbowNumber}",
                    $"{corner.BendDegrees:0.#}° {PlaneText(corner.Plane)}, R {Mm(corner.RadiusMm)}"));
            }
        }

        rows.Add(new ResultRow("A", Change(plan.AChangeMm)));
        rows.Add(new ResultRow("B", Change(plan.BChangeMm)));

        IReadOnlyList<double> straights = plan.StraightsMm;
        // The first and last straights are what is left of A and B; only the entries between them
        // are new pieces. Four entries give "New conduit 1" and "New conduit 2". With a single
        // entry, A and B both show that one length.
        for (int i = 1; i < straights.Count - 1; i++)
        {
            rows.Add(new ResultRow($"New conduit {i}", Mm(straights[i]) + " straight"));
        }

        if (straights.Count > 0)
        {
            rows.Add(new ResultRow("Straight left",
                $"A {Mm(straights[0])}, B {Mm(straights[straights.Count - 1])}"));
        }

        return rows;
    }

    private static string PlaneText(BendPlane plane) => plane switch
    {
        BendPlane.Flat => "flat",
        BendPlane.Vertical => "vertical",
        _ => "tilted"
    };

    /// <summary>
    /// Anything under 0.5 mm reads "unchanged", in step with Mm rounding to whole millimetres. For
    /// example, -12.3 gives "trimmed 12 mm".
    /// </summary>
    private static string Change(double mm) =>
        Math.Abs(mm) < 0.5 ? "unchanged" : (mm > 0 ? "extended " : "trimmed ") + Mm(Math.Abs(mm));

    /// <summary>
    /// Invariant culture and no decimals, so the text is the same under any locale.
    /// </summary>
    private static string Mm(double mm) => $"{mm.ToString("0", CultureInfo.InvariantCulture)} mm";
}
