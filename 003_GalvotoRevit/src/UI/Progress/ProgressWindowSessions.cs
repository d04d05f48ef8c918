/*
 * Shows a small always-on-top progress window for a long run and keeps its bar and stage line
 * current from a shared live snapshot. Each session's TryOpen builds the window through
 * ProgressWindowThread.Invoke and hands ProgressWindowBox two callbacks: a cancel action and a
 * read function. The box's timer then calls read every 100 ms, and read uses Describe to turn the
 * latest snapshot into a stage name and a 0 to 1 fraction. AutoTag sessions weigh the bar by the
 * profile's segments, while Startup Booster sessions give each enum stage an equal share. Dispose
 * posts the close back to the window's thread, and a failed open is logged and yields null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Progress;

namespace Galvoto.Revit.UI.Progress;

/// <summary>
/// The progress window of a run (Auto-Tag, EMZ, Auto Dimension), shown on the progress thread so
/// it keeps painting while Revit works. It follows <see cref="AutoTagLiveProgress"/>; Discard asks
/// the run to cancel. Dispose closes it.
/// </summary>
internal sealed class AutoTagProgressWindowSession : IDisposable
{
    private readonly ProgressWindowBox _box;

    private AutoTagProgressWindowSession(ProgressWindowBox box) => _box = box;

    /// <summary>Opens the window; null when it cannot be shown (the run goes on without it).</summary>
    public static AutoTagProgressWindowSession? TryOpen(ProgressWindowProfile profile)
    {
        // A null profile throws here, outside the try, so it reaches the caller instead of being
        // logged and turned into null.
        if (profile is null) throw new ArgumentNullException(nameof(profile));

        try
        {
            // The box is built inside ProgressWindowThread.Invoke, so the window and its timer
            // belong to that thread. The read closure captures the profile and takes a fresh
            // snapshot on every tick.
            return new AutoTagProgressWindowSession(ProgressWindowThread.Invoke(() => ProgressWindowBox.Open(
                profile.Title,
                profile.RunningText,
                profile.DiscardText,
                AutoTagLiveProgress.RequestCancel,
                () => Describe(profile, AutoTagLiveProgress.Snapshot()))));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any failure other than out-of-memory is passed to Trail.Fail and reported as null.
            // Out-of-memory is not caught, so it propagates.
            Trail.Fail("ProgressWindow.Open", ex);
            return null;
        }
    }

    public void Dispose() => _box.Close();

    /// <summary>The stage name and the share of the whole bar the run has reached.</summary>
    internal static (string Stage, double Fraction) Describe(ProgressWindowProfile profile, AutoTagLiveProgress.ProgressSnapshot snapshot)
    {
        // Before the run starts, or while it has no current phase, the window keeps the profile's
        // running text and an empty bar.
        if (!snapshot.RunStarted || snapshot.CurrentPhase is not { } phase)
            return (profile.RunningText, 0);

        var total = profile.BarSegments.Sum(segment => segment.Weight);
        // Each phase is ranked by its execution order, not by its enum value. The segments are
        // expected in that same order, because the loop stops at the first segment the current
        // phase has not passed.
        var order = Order(profile, phase);
        var reached = 0.0;
        foreach (var segment in profile.BarSegments)
        {
            // A segment whose last phase already ran counts in full. For example, with weights 2
            // and 3 and the run halfway through the second segment, reached = 2 + 3 × 0.5 = 3.5,
            // and 3.5 / 5 = 0.7.
            if (order > Order(profile, segment.Last))
            {
                reached += segment.Weight;
                continue;
            }

            // The current segment adds its weight times the share done within it. That share comes
            // from the profile's per-step shares when the phase has them; otherwise it is units
            // done over units total, capped at 1, and 0 when the total is 0.
            if (order >= Order(profile, segment.First))
            {
                var within = profile.StageStepShares.TryGetValue(phase, out var shares)
                    ? AutoTagProgressFraction.ForStep(snapshot, shares)
                    : snapshot.UnitsTotal > 0 ? Math.Min(1.0, snapshot.UnitsDone / (double)snapshot.UnitsTotal) : 0.0;
                reached += segment.Weight * within;
            }

            // The break ends the walk both after the current segment and at a segment not yet
            // begun, so later segments add nothing.
            break;
        }

        var stage = profile.StageNames.TryGetValue(phase, out var name) ? name : profile.RunningText;
        // A total weight of 0 gives 0 rather than dividing by zero, and the cap keeps rounding
        // from pushing the bar past full.
        return (stage, total > 0 ? Math.Min(1.0, reached / total) : 0);
    }

    private static int Order(ProgressWindowProfile profile, PhaseKind phase)
    {
        var index = (int)phase;
        // A phase outside ExecutionOrderIndex ranks -1, which falls before every mapped phase.
        // When all segment bounds are mapped, the bar therefore reads 0 for such a phase.
        return index >= 0 && index < profile.ExecutionOrderIndex.Length ? profile.ExecutionOrderIndex[index] : -1;
    }
}

/// <summary>
/// The progress window of a Startup Booster generation; Cancel cancels the generation's token.
/// </summary>
internal sealed class StartupBoosterProgressWindowSession : IDisposable
{
    private readonly ProgressWindowBox _box;

    private StartupBoosterProgressWindowSession(ProgressWindowBox box) => _box = box;

    public static StartupBoosterProgressWindowSession? TryOpen(CancellationTokenSource operation)
    {
        if (operation is null) throw new ArgumentNullException(nameof(operation));

        try
        {
            return new StartupBoosterProgressWindowSession(ProgressWindowThread.Invoke(() => ProgressWindowBox.Open(
                "Galvoto Startup Booster",
                "Generating the configuration...",
                "Cancel",
                () =>
                {
                    // Cancel throws ObjectDisposedException on a disposed source, and that
                    // exception is swallowed here, so a click after the generation has disposed
                    // its token source does nothing.
                    try { operation.Cancel(); }
                    catch (ObjectDisposedException) { }
                },
                () => Describe(StartupBoosterLiveProgress.Snapshot()))));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Trail.Fail("StartupBoosterProgressWindow.Open", ex);
            return null;
        }
    }

    public void Dispose() => _box.Close();

    internal static (string Stage, double Fraction) Describe(StartupBoosterLiveProgress.ProgressSnapshot snapshot)
    {
        // Until the run reports a stage, the bar stays empty under the generic text.
        if (!snapshot.RunStarted || snapshot.CurrentStage is not { } stage)
            return ("Generating the configuration...", 0);

        // Each enum stage gets an equal slice of the bar, and a stage's numeric value is taken as
        // its position.
        var stages = Enum.GetValues(typeof(StartupBoosterStage)).Length;
        var within = snapshot.UnitsTotal > 0 ? Math.Min(1.0, snapshot.UnitsDone / (double)snapshot.UnitsTotal) : 0.0;
        // stepShare is how far the run has got through the stage's steps. For example, step 2 of 5
        // with 30 of 60 units done gives (2 + 0.5) / 5 = 0.5. With no step count, the unit share
        // is used alone.
        var stepShare = snapshot.PhaseStepsTotal > 0 ? (snapshot.PhaseStep + within) / snapshot.PhaseStepsTotal : within;
        // A blank step name falls back to the stage's enum name.
        var name = string.IsNullOrWhiteSpace(snapshot.StepName) ? stage.ToString() : snapshot.StepName;
        // With 4 stages and stage value 1, a stepShare of 0.5 gives (1 + 0.5) / 4 = 0.375. Both
        // caps keep the bar at most full.
        return (name, Math.Min(1.0, ((int)stage + Math.Min(1.0, stepShare)) / stages));
    }
}

/// <summary>A small window with a title, a stage line, a bar and one cancel button, refreshed by a timer.</summary>
internal sealed class ProgressWindowBox
{
    private readonly Window _window;
    private readonly DispatcherTimer _timer;

    private ProgressWindowBox(Window window, DispatcherTimer timer)
    {
        _window = window;
        _timer = timer;
    }

    /// <summary>
    /// This must run on the thread that will own the window, because the DispatcherTimer ticks on
    /// the dispatcher of the thread that creates it.
    /// </summary>
    public static ProgressWindowBox Open(string title, string runningText, string cancelText, Action cancel, Func<(string Stage, double Fraction)> read)
    {
        var stage = new TextBlock { Text = runningText, Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap };
        var bar = new ProgressBar { Minimum = 0, Maximum = 1, Height = 8 };
        var cancelButton = new Button { Content = cancelText, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0), MinWidth = 90 };
        var window = new Window
        {
            Title = title,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Topmost = true,
            ShowInTaskbar = false,
            Content = new StackPanel { Margin = new Thickness(16), Children = { stage, bar, cancelButton } },
        };
        cancelButton.Click += (_, _) =>
        {
            // The button disables itself before calling cancel, so repeated clicks cannot run
            // cancel again.
            cancelButton.IsEnabled = false;
            Infrastructure.SafeCallback.Run("ProgressWindow.Cancel", cancel);
        };

        // Every 100 ms the timer pulls a fresh text and fraction from read. The bar's 0 to 1 range
        // matches the fraction that Describe returns.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        timer.Tick += (_, _) => Infrastructure.SafeCallback.Run("ProgressWindow.Refresh", () =>
        {
            var (text, fraction) = read();
            stage.Text = text;
            bar.Value = fraction;
        }, _ => { });
        // Closing the window by any route, including the title bar, stops the timer so read is no
        // longer polled.
        window.Closed += (_, _) => timer.Stop();
        window.Show();
        // The timer starts after Show, so the first refresh comes 100 ms after the window appears
        // showing the running text.
        timer.Start();
        return new ProgressWindowBox(window, timer);
    }

    /// <summary>
    /// Close is posted to ProgressWindowThread because WPF windows and dispatcher timers may only
    /// be touched from the thread that created them. The timer is stopped before the window closes.
    /// </summary>
    public void Close() => ProgressWindowThread.Post(() =>
    {
        _timer.Stop();
        _window.Close();
    });
}
