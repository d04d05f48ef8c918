/*
 * Measures how long WPF windows opened from Revit commands take to load, render, go idle and
 * appear on screen, and writes timings and PNG snapshots to a timestamped folder under local
 * application data. Execute reads a target list and runs each target several times. Most targets
 * are command classes invoked by reflection; a few names select dedicated scenarios: review window
 * anatomy, progress-to-review handoff, orientation table, an armed auto-tag watch and dialog
 * anatomy. A class-wide Loaded handler and static fields such as _current, _log,
 * _snapshotDirectory and _watch link WPF lifecycle callbacks to the Run being timed, so each
 * scenario must set _current before showing a window and clear it afterwards. Screen samples are
 * compared with a pre-run baseline to estimate first pixel change and settle time.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Progress;
using Galvoto.Compute.Review;
using Galvoto.Revit.Infrastructure;
using Galvoto.Revit.UI;
using Galvoto.Revit.UI.BugReport;
using Galvoto.Revit.UI.ConfigEditor;
using Galvoto.Revit.UI.Progress;
using Galvoto.Revit.UI.TaggingReview;

namespace Galvoto.Revit.Commands;

/// <summary>Debug-only probe for WPF child windows opened from Revit commands.</summary>
[Transaction(TransactionMode.Manual)]
public sealed class DebugWindowOpenProbeCommand : IExternalCommand
{
    /// <summary>
    /// Threshold on the mean absolute gray difference per sample cell. Two samples at or below 0.5
    /// apart count as the same screen when Screen looks for the first change and the settle point.
    /// </summary>
    private const double SameScreen = 0.5;
    /// <summary>
    /// Sample grids are treated as GridSize by GridSize gray cells. WindowTimeline indexes Gray as
    /// row * GridSize + column, so samples must have at least 96 * 96 entries.
    /// </summary>
    private const int GridSize = 96;
    /// <summary>
    /// Used both for the default targets and for targets.txt lines that give no repeat count.
    /// </summary>
    private const int DefaultRepeats = 3;

    /// <summary>
    /// Once a tracked window reaches ApplicationIdle, a timer keeps it open this long before it is
    /// snapshotted and closed, so the screen sampler can see settled content.
    /// </summary>
    private static readonly TimeSpan HoldOpen = TimeSpan.FromMilliseconds(1200);
    /// <summary>
    /// Upper bound for every WaitUntil on run.ClosedAt; when it expires, the caller's finally block
    /// closes whatever window is still open.
    /// </summary>
    private static readonly TimeSpan WindowTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Each Execute creates a timestamped subfolder here, while targets.txt is read from this
    /// folder itself.
    /// </summary>
    private static readonly string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Galvoto",
        "window-open-probe");

    /// <summary>
    /// Used when targets.txt is absent; Summarize reports the first of the three repeats on its own
    /// and the median of the other two.
    /// </summary>
    private static readonly (string Name, int Repeats)[] DefaultTargets =
    [
        ("LogoutCommand", DefaultRepeats),
        ("SendBugReportCommand", DefaultRepeats),
        ("CreateSheetsCommand", DefaultRepeats),
        ("ParameterSyncToolCommand", DefaultRepeats),
        ("DebugTaggingReviewCommand", DefaultRepeats),
    ];

    /// <summary>
    /// Log of the current Execute, kept static so dispatcher callbacks that run outside Execute's
    /// locals (scroll and orientation capture) can append to it; null before the first Execute.
    /// </summary>
    private static StringBuilder? _log;
    /// <summary>
    /// Run folder and counter used to build numbered PNG names; both are reset at the start of each
    /// Execute.
    /// </summary>
    private static string? _snapshotDirectory;
    private static int _snapshotCount;
    /// <summary>
    /// EventManager class handlers cannot be removed, so this flag keeps repeated Execute calls in
    /// one process from adding duplicate Loaded handlers.
    /// </summary>
    private static bool _registered;
    /// <summary>
    /// Run that lifecycle callbacks write into; while it is null, every callback ignores windows.
    /// </summary>
    private static Run? _current;
    /// <summary>
    /// Revit main window screen rectangle captured in Execute; it sets the sampler area and the
    /// grid mapping in WindowTimeline.
    /// </summary>
    private static ScreenRect _revitRect;
    /// <summary>
    /// State of the auto-tag watch, which outlives Execute; while armed, _watch is also _current.
    /// </summary>
    private static Run? _watch;
    private static DebugScreenSampler? _watchSampler;
    private static string? _watchPath;
    /// <summary>
    /// Time of the first Revit Idling event after the review window became visible; 0 until then.
    /// </summary>
    private static long _watchIdleAt;
    /// <summary>
    /// Revit main window handle read by OwnerState.
    /// </summary>
    private static nint _revitHandle;

    /// <summary>
    /// Runs every target from ReadTargets in order and returns Failed with the exception message on
    /// any error. The folder for this run, _log and the snapshot counter are set before anything
    /// else, because the window callbacks depend on them.
    /// </summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var log = new StringBuilder();
        void Line(string text) => log.AppendLine(text);
        // The folder name is local time to the second in invariant culture, so separate Execute
        // calls within the same second share a folder.
        string runDirectory = Path.Combine(
            Root,
            DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
        Directory.CreateDirectory(runDirectory);
        _snapshotDirectory = runDirectory;
        _snapshotCount = 0;
        _log = log;
        var runs = new List<Run>();

        try
        {
            Line(Invariant($"ENV revit={commandData.Application.Application.VersionNumber} processRenderMode={RenderOptions.ProcessRenderMode}"));
            // Registers OnAnyWindowLoaded for every Window type in the process once; TrackWindow
            // then filters which window belongs to the current run.
            if (!_registered)
            {
                EventManager.RegisterClassHandler(
                    typeof(Window),
                    FrameworkElement.LoadedEvent,
                    new RoutedEventHandler(OnAnyWindowLoaded));
                _registered = true;
            }

            // Closes leftover windows on Revit's UI thread whose type namespace begins with the
            // program's root namespace, so earlier probe or command windows do not skew the
            // samples. HwndSource.FromHwnd returns null for non-WPF windows, which are left alone.
            // Returning true continues the enumeration.
            NativeMethods.EnumThreadWindows(
                NativeMethods.GetCurrentThreadId(),
                (handle, _) =>
                {
                    if (HwndSource.FromHwnd(handle)?.RootVisual is Window stray &&
                        stray.GetType().Namespace?.StartsWith(
                            "Galvoto",
                            StringComparison.Ordinal) == true)
                    {
                        Line("STRAY closed " + stray.GetType().Name);
                        stray.Close();
                    }

                    return true;
                },
                IntPtr.Zero);

            // The Revit rectangle is read once here. If Revit moves during the probe, the sampler
            // area and grid mapping still use this position.
            _revitHandle = Runtime.RevitWindowHandle.GetHandle(commandData.Application);
            NativeMethods.GetWindowRect(_revitHandle, out ScreenRect revit);
            _revitRect = revit;

            // Scenario names run their own routine and continue; any other name is treated as a
            // command class name.
            foreach ((string name, int repeats) in ReadTargets())
            {
                // A suffix after '@' sets the copy count, and "Flat" anywhere in the name drops
                // groups: "ReviewAnatomyFlat@4" gives scale 4 and flat true, while "ReviewAnatomy"
                // gives scale 1. A non-numeric suffix makes int.Parse throw, which ends the whole
                // probe through the outer catch.
                if (name.StartsWith("ReviewAnatomy", StringComparison.Ordinal))
                {
                    int valueAt = name.IndexOf('@');
                    int scale = valueAt < 0 ? 1 : int.Parse(
                        name[(valueAt + 1)..],
                        CultureInfo.InvariantCulture);
                    ReviewAnatomy(
                        commandData,
                        repeats,
                        scale,
                        name.Contains("Flat", StringComparison.Ordinal),
                        Line);
                    continue;
                }

                if (name == "Handoff")
                {
                    Handoff(commandData, repeats, Line);
                    continue;
                }

                if (name == "Orientation")
                {
                    OrientationTable(commandData, repeats, Line);
                    continue;
                }

                if (name == "AutoTagWatch")
                {
                    ArmAutoTagWatch(commandData, runDirectory, Line);
                    continue;
                }

                if (name == "Anatomy")
                {
                    Anatomy(commandData, repeats, Line);
                    continue;
                }

                // The review command is only timed when a stored review session exists for the
                // active view; otherwise a SKIP line is logged and the target is passed over.
                if (name == "OpenTaggingReviewCommand" &&
                    !ReviewSessionReady(commandData, Line))
                {
                    continue;
                }

                // Looks the class up in this assembly's Commands namespace. An unknown name
                // throws, so Execute returns Failed and later targets do not run, although
                // probe.log is still written.
                Type? type = typeof(DebugWindowOpenProbeCommand).Assembly.GetType("Galvoto.Revit.Commands." + name)
                    ?? throw new InvalidOperationException("No command named " + name);
                // Each repetition gets its own Run; the runs list feeds Summarize at the end.
                for (int index = 1; index <= repeats; index++)
                {
                    var run = new Run(name, index);
                    runs.Add(run);
                    if (name == "OpenTaggingReviewCommand")
                    {
                        // Called before every repetition, matching the call ReviewSessionReady
                        // makes before it times its own session load.
                        TaggingReviewSessionStore.ReleaseRuntimeReferencesForPackUnload();
                    }

                    // Lets the dispatcher work off what the previous run left behind, such as
                    // closing the last window, before a new baseline is sampled.
                    Pump(TimeSpan.FromMilliseconds(400));
                    // The sampler starts 200 ms before run.Start, so at least one sample lies
                    // before the run and can act as the baseline for Screen and WindowTimeline.
                    using var sampler = DebugScreenSampler.OverScreen(
                        revit.Left,
                        revit.Top,
                        revit.Right - revit.Left,
                        revit.Bottom - revit.Top);
                    sampler.Start();
                    Thread.Sleep(200);
                    run.Start = Stopwatch.GetTimestamp();
                    // _current is set just before the command runs, so the first window that loads
                    // during it is attached to this run.
                    _current = run;
                    try
                    {
                        var command = (IExternalCommand)Activator.CreateInstance(type)!;
                        string returned = string.Empty;
                        // The command's message is discarded and only the Result value is kept.
                        // For commands that show a modal dialog, Returned falls after the dialog
                        // has closed.
                        run.Result = command.Execute(commandData, ref returned, elements).ToString();
                        run.Returned = Stopwatch.GetTimestamp();
                        // Pumps the dispatcher until OnWindowClosed stamps ClosedAt, normally
                        // after the hold-open timer closes the window. If the command opens no
                        // tracked window, this waits the full 20 seconds.
                        WaitUntil(() => run.ClosedAt != 0, WindowTimeout);
                    }
                    finally
                    {
                        _current = null;
                        // _current is already null here, so closing a window left open after the
                        // timeout does not stamp ClosedAt; only CloseAt records the forced close.
                        if (run.ClosedAt == 0 && run.Window is { } leaked)
                        {
                            run.CloseAt = Stopwatch.GetTimestamp();
                            leaked.Close();
                        }
                    }

                    // The sampler stops first, then a brief pump runs before OwnerState reads the
                    // Revit window's enabled state after the close.
                    IReadOnlyList<DebugScreenSampler.Sample> samples = sampler.Stop();
                    Pump(TimeSpan.FromMilliseconds(100));
                    // Screen and WindowTimeline store ScreenFirstMs, ScreenSettledMs, AppearMs and
                    // ContentMs on the run, which Summarize reads later.
                    Line(run.Describe() + " ownerWhileOpen=" + run.OwnerWhileOpen + " ownerAfter=" + OwnerState());
                    Line(Screen(run, samples));
                    Line(WindowTimeline(run, samples));
                }
            }

            Summarize(runs, Line);
            return Result.Succeeded;
        }
        catch (Exception exception)
        {
            Line("RESULT error=" + exception);
            message = exception.Message;
            return Result.Failed;
        }
        finally
        {
            // Runs on success and on failure, so a partial log is kept even when a target throws.
            File.WriteAllText(Path.Combine(runDirectory, "probe.log"), log.ToString());
        }
    }

    /// <summary>
    /// Repeats the items scale times. Copy 0 keeps the original ids and later copies get "#n"
    /// suffixes through Id: items a and b at scale 2 give a, b, a#1, b#1. Unless flat is set, each
    /// group's findings are copied the same way with remapped ids so they point at the matching
    /// copies; flat returns no groups at all. A negative scale makes Enumerable.Range throw.
    /// </summary>
    private static ReviewPanelContent Scale(
        ReviewPanelContent content,
        int scale,
        bool flat)
    {
        var items = Enumerable.Range(0, scale).SelectMany(
            copy => content.Items.Select(item => item with { Id = Id(item.Id, copy) })).ToList();
        var groups = flat
            ? new List<ReviewPanelGroup>()
            : content.Groups.Select(group => group with
            {
                Findings = Enumerable.Range(0, scale).SelectMany(
                    copy => group.Findings.Select(finding => new ReviewPanelFinding(
                        Id(finding.DisplayItemId, copy),
                        finding.AdditionalItemIds.Select(extra => Id(extra, copy)).ToList()))).ToList()
            }).ToList();
        return content with { Items = items, Groups = groups };
    }

    /// <summary>
    /// Builds the tagging review window from sample data in separately timed steps, parks it on
    /// Revit as a modeless panel, waits for the hold-open timer to close it, and logs the step
    /// times with item and group counts. No screen sampler runs here.
    /// </summary>
    private static void ReviewAnatomy(
        ExternalCommandData commandData,
        int runs,
        int scale,
        bool flat,
        Action<string> line)
    {
        nint owner = Runtime.RevitWindowHandle.GetHandle(commandData.Application);
        Document document = commandData.Application.ActiveUIDocument.Document;
        for (int index = 1; index <= runs; index++)
        {
            Pump(TimeSpan.FromMilliseconds(400));
            var parts = new List<string>();
            // Start is stamped before the build steps, so the loaded and rendered times in
            // Describe include sample, content, view model and constructor time.
            Run run = new("ReviewAnatomy", index) { Start = Stopwatch.GetTimestamp() };
            // Times one factory call and appends "name=ms" to one decimal place to this run's
            // parts.
            T Step<T>(string name, Func<T> action)
            {
                long begin = Stopwatch.GetTimestamp();
                T value = action();
                parts.Add(Invariant($"{name}={(Stopwatch.GetTimestamp() - begin) * 1000.0 / Stopwatch.Frequency:F1}"));
                return value;
            }

            var model = Step("sample", TaggingReviewSampleData.Create);
            var content = Step("content", () => Scale(
                Galvoto.Compute.Review.TaggingReviewPanelContent.From(model),
                scale,
                flat));
            // Uses the active view id; a null active document or view throws and ends the probe
            // through Execute's catch.
            var source = new TaggingReviewSource(document, document.ActiveView.Id.GetIdValue());
            var navigator = Step("navigator", () => new TaggingReviewExternalEventNavigator(
                source,
                model.ElementUniqueIds,
                model.LinkInstanceUniqueIds));
            var viewModel = Step("viewModel", () => new ReviewPanelViewModel(
                content,
                navigator,
                null,
                _ => { }));
            var window = Step("ctor", () => new TaggingReviewWindow(viewModel));
            // Step needs a return value, so the owner and show actions return 0.
            Step("owner", () =>
            {
                RevitDialogHelper.SetOwner(window, owner, RevitWindowChrome.ParkablePanel);
                return 0;
            });
            // Set before Show, because Loaded fires during Show and TrackWindow only attaches a
            // window while _current is set.
            _current = run;
            try
            {
                Step("show", () =>
                {
                    window.Show();
                    return 0;
                });
                WaitUntil(() => run.ClosedAt != 0, WindowTimeout);
            }
            finally
            {
                _current = null;
                // Only closes here if the timeout ran out; _current was cleared first, so this
                // close is not stamped.
                if (run.ClosedAt == 0)
                {
                    window.Close();
                }
            }

            // Counts are taken after scaling, so they show what the window actually displayed.
            parts.Add("items=" + content.Items.Count + " groups=" + content.Groups.Count);
            line(Invariant($"REVIEW scale={scale} flat={flat} #{index} {string.Join(" ", parts)}"));
            line(run.Describe());
        }
    }

    /// <summary>
    /// Simulates the end of an auto-tag run: it opens the progress window, ends the run, hands the
    /// sample review to the idle-time launcher, and disposes the progress window. A background
    /// poller records when the review window becomes visible and when the progress window
    /// disappears.
    /// </summary>
    private static void Handoff(ExternalCommandData commandData, int runs, Action<string> line)
    {
        nint owner = Runtime.RevitWindowHandle.GetHandle(commandData.Application);
        Document document = commandData.Application.ActiveUIDocument.Document;
        for (int index = 1; index <= runs; index++)
        {
            Pump(TimeSpan.FromMilliseconds(400));
            // Odd repetitions block the UI thread for 1500 ms after the handoff and even ones do
            // not: runs 1 and 3 are busy, run 2 is not.
            int busy = index % 2 == 1 ? 1500 : 0;
            AutoTagLiveProgress.Reset(true);
            long openBegin = Stopwatch.GetTimestamp();
            // Only the TryOpen call is timed. A null result is reported as progressOpened=False
            // and makes the later Dispose a no-op.
            var progress = AutoTagProgressWindowSession.TryOpen(ProgressWindowProfile.AutoTag);
            double openMs = (Stopwatch.GetTimestamp() - openBegin) * 1000.0 / Stopwatch.Frequency;
            AutoTagLiveProgress.MarkRunStarted();
            // Pumps 700 ms so the progress window can appear before it is looked up by its exact
            // title.
            Pump(TimeSpan.FromMilliseconds(700));
            // A zero handle means no window has that title; the poller then stamps progressGone on
            // its first pass.
            nint progressHandle = NativeMethods.FindWindow(null, "Galvoto Auto-Tag");
            bool progressShown = progressHandle != IntPtr.Zero && NativeMethods.IsWindowVisible(progressHandle);
            long progressGone = 0;
            long reviewVisible = 0;
            bool stop = false;
            // Polls every 5 ms on its own thread, so visibility changes are seen even while the UI
            // thread sleeps for busy. Each timestamp is recorded only the first time its condition
            // holds.
            var poller = new Thread(() =>
            {
                while (!Volatile.Read(ref stop))
                {
                    if (reviewVisible == 0)
                    {
                        nint review = NativeMethods.FindWindow(null, "Galvoto Tagging Review");
                        if (review != IntPtr.Zero && NativeMethods.IsWindowVisible(review))
                        {
                            reviewVisible = Stopwatch.GetTimestamp();
                        }
                    }

                    if (progressGone == 0 &&
                        (progressHandle == IntPtr.Zero || !NativeMethods.IsWindowVisible(progressHandle)))
                    {
                        progressGone = Stopwatch.GetTimestamp();
                    }

                    Thread.Sleep(5);
                }
            })
            { IsBackground = true };
            // ExpectWindow keeps TrackWindow from attaching the progress window or any other
            // window that loads first.
            var run = new Run("Handoff", index) { Start = Stopwatch.GetTimestamp(), ExpectWindow = nameof(TaggingReviewWindow) };
            _current = run;
            poller.Start();
            long disposedAt;
            try
            {
                AutoTagLiveProgress.MarkRunEnded(true);
                // Passes a fixed negative view id rather than the active view's.
                var source = new TaggingReviewSource(document, -4242L);
                TaggingReviewWindowLauncher.ShowWhenRevitIsIdle(
                    TaggingReviewSampleData.Create(),
                    source,
                    owner,
                    AutoTagLiveProgress.MarkReviewShown);
                // Disposal happens right after the review launch is queued, and disposedAt is
                // stamped after the live progress state is reset.
                progress?.Dispose();
                AutoTagLiveProgress.Reset(false);
                disposedAt = Stopwatch.GetTimestamp();
                if (busy > 0)
                {
                    Thread.Sleep(busy);
                }

                WaitUntil(() => run.ClosedAt != 0, WindowTimeout);
            }
            finally
            {
                _current = null;
                if (run.ClosedAt == 0)
                {
                    run.Window?.Close();
                }

                // Stops and joins the poller before progressGone and reviewVisible are read below.
                Volatile.Write(ref stop, true);
                poller.Join();
            }

            // Milliseconds the progress window stayed visible after the review's first frame. For
            // example, review rendered at 900 ms and progress gone at 1020 ms gives 120; a
            // negative value means progress vanished first, and NaN means either time is missing.
            double outlived = progressGone == 0 || run.ContentRenderedAt == 0
                ? double.NaN
                : (progressGone - run.ContentRenderedAt) * 1000.0 / Stopwatch.Frequency;
            // run.Ms turns any unset timestamp into -1.
            line(Invariant($"HANDOFF #{index} busy={busy} progressOpened={progress is not null} openMs={openMs:F0} progressHandle={progressHandle != IntPtr.Zero} progressShown={progressShown} disposeMs={run.Ms(disposedAt):F0} reviewVisible={run.Ms(reviewVisible):F0} reviewRendered={run.Ms(run.ContentRenderedAt):F0} progressGone={run.Ms(progressGone):F0} progressOutlivedFirstFrameMs={outlived:F0} pendingAfter={AutoTagLiveProgress.ReviewPending}"));
            line(run.Describe());
        }
    }

    /// <summary>
    /// Opens the tag orientation table modally for each run, using the default profile and the
    /// profile store from the service container. It times the constructor, and an idle-time
    /// callback saves a screen PNG of the window after its first frame.
    /// </summary>
    private static void OrientationTable(ExternalCommandData commandData, int runs, Action<string> line)
    {
        nint owner = Runtime.RevitWindowHandle.GetHandle(commandData.Application);
        var store = GalvotoApplication.EnsureServices().GetRequiredService<IProfileStore<TagOrientationProfile>>();
        for (int index = 1; index <= runs; index++)
        {
            Pump(TimeSpan.FromMilliseconds(400));
            // The hold is disposed at the end of each repetition, after that repetition's lines
            // are logged.
            using (GpuRendering.Hold())
            {
                var run = new Run("Orientation", index) { Start = Stopwatch.GetTimestamp() };
                long begin = Stopwatch.GetTimestamp();
                var window = new TagOrientationTableWindow((dialogs, close) => new TagOrientationTableViewModel(
                    TagOrientationProfile.AllDefault,
                    store,
                    dialogs,
                    close));
                double ctorMs = (Stopwatch.GetTimestamp() - begin) * 1000.0 / Stopwatch.Frequency;
                RevitDialogHelper.SetOwner(window, owner, RevitWindowChrome.BlockingDialog);
                _current = run;
                // Added alongside the OnContentRendered handler that TrackWindow attaches on
                // Loaded; this one only schedules the screenshot.
                window.ContentRendered += OnOrientationRendered;
                try
                {
                    // ShowDialog blocks in its own message loop until OnHoldOpenElapsed closes the
                    // window, so no WaitUntil is needed here.
                    window.ShowDialog();
                }
                finally
                {
                    _current = null;
                }

                line(Invariant($"ORIENTATION #{index} ctor={ctorMs:F1} rows={TagOrientationProfile.ConfigurableInstances.Count}"));
                line(run.Describe());
            }
        }
    }

    /// <summary>
    /// Fires once, because it unsubscribes itself, then queues the capture at ApplicationIdle so
    /// pending layout and render work runs first.
    /// </summary>
    private static void OnOrientationRendered(object? sender, EventArgs e)
    {
        SafeCallback.Run("WindowOpenProbe.OrientationRendered", () =>
        {
            var window = (Window)sender!;
            window.ContentRendered -= OnOrientationRendered;
            window.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                new System.Windows.Threading.DispatcherOperationCallback(CaptureOrientationAtIdle),
                window);
        }, null);
    }

    /// <summary>
    /// Sleeps 600 ms on the UI thread, then grabs the window's screen rectangle into
    /// orientation-{index}.png, using 0 when no run is current. Because this is a screen grab,
    /// anything covering the window shows up too. The sleep also delays the hold-open timer's tick.
    /// </summary>
    private static object? CaptureOrientationAtIdle(object? state)
    {
        SafeCallback.Run("WindowOpenProbe.OrientationCapture", () =>
        {
            var window = (Window)state!;
            Thread.Sleep(600);
            nint handle = new WindowInteropHelper(window).Handle;
            if (_snapshotDirectory is not null && NativeMethods.GetWindowRect(handle, out ScreenRect rect))
            {
                string file = Path.Combine(
                    _snapshotDirectory,
                    Invariant($"orientation-{_current?.Index ?? 0}.png"));
                DebugScreenSampler.CaptureScreenPng(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top, file);
                _log?.AppendLine(Invariant($"SHOT orientation file={Path.GetFileName(file)} w={rect.Right - rect.Left} h={rect.Bottom - rect.Top}"));
            }
        }, null);
        return null;
    }

    /// <summary>
    /// Reads targets.txt one target per line. Tokens are split on spaces and tabs; the first is the
    /// name and the optional second is the repeat count, and extra tokens are ignored. "Handoff 5"
    /// gives (Handoff, 5) and "Anatomy" gives (Anatomy, 3). Blank lines and lines whose first token
    /// starts with # are skipped. ToList parses everything at once, so a bad count throws before
    /// any target runs.
    /// </summary>
    private static IEnumerable<(string Name, int Repeats)> ReadTargets()
    {
        string file = Path.Combine(Root, "targets.txt");
        if (!File.Exists(file))
        {
            return DefaultTargets;
        }

        return File.ReadAllLines(file)
            .Select(line => line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries))
            .Where(parts => parts.Length > 0 && !parts[0].StartsWith("#", StringComparison.Ordinal))
            .Select(parts => (parts[0], parts.Length > 1
                ? int.Parse(parts[1], CultureInfo.InvariantCulture)
                : DefaultRepeats))
            .ToList();
    }

    /// <summary>
    /// Runs for every WPF Window that loads in the process, not only windows opened by the probe.
    /// </summary>
    private static void OnAnyWindowLoaded(object sender, RoutedEventArgs e)
    {
        SafeCallback.Run("WindowOpenProbe.Loaded", () => TrackWindow(sender), null);
    }

    /// <summary>
    /// Attaches at most one window per run: nothing happens when there is no current run, when a
    /// window is already attached, or when the type name differs from ExpectWindow. It records the
    /// load time, the window rectangle and whether the window was visible at Loaded. It then hooks
    /// rendering and close events and queues OnWindowIdle at ApplicationIdle, which starts the
    /// hold-open timer.
    /// </summary>
    private static void TrackWindow(object? sender)
    {
        Run? run = _current;
        if (run is null || run.Window is not null || sender is not Window window)
        {
            return;
        }

        if (run.ExpectWindow is { } expected && window.GetType().Name != expected)
        {
            return;
        }

        run.Window = window;
        run.WindowName = window.GetType().Name;
        run.LoadedAt = Stopwatch.GetTimestamp();
        nint handle = new WindowInteropHelper(window).Handle;
        // The rectangle is kept only when GetWindowRect succeeds; otherwise WindowTimeline reports
        // "no rect".
        if (NativeMethods.GetWindowRect(handle, out ScreenRect rect))
        {
            run.WindowRect = rect;
        }

        run.VisibleAtLoaded = NativeMethods.IsWindowVisible(handle);

        window.ContentRendered += OnContentRendered;
        window.Closed += OnWindowClosed;
        // OnRendering removes itself after two ticks or once no run is current.
        CompositionTarget.Rendering += OnRendering;
        window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(OnWindowIdle));
    }

    private static void OnContentRendered(object? sender, EventArgs e)
    {
        SafeCallback.Run("WindowOpenProbe.ContentRendered", () =>
        {
            // Only the first ContentRendered is stamped, and it goes on whichever run is current,
            // not necessarily the sender's.
            if (_current is { ContentRenderedAt: 0 } run)
            {
                run.ContentRenderedAt = Stopwatch.GetTimestamp();
            }
        }, null);
    }

    /// <summary>
    /// Records the first two CompositionTarget.Rendering timestamps, which Describe prints as tick1
    /// and tick2. When there is no current run, or it already holds two ticks, the handler
    /// unsubscribes itself.
    /// </summary>
    private static void OnRendering(object? sender, EventArgs e)
    {
        SafeCallback.Run("WindowOpenProbe.Rendering", () =>
        {
            if (_current is not { RenderTicks.Count: < 2 } run)
            {
                CompositionTarget.Rendering -= OnRendering;
                return;
            }

            run.RenderTicks.Add(Stopwatch.GetTimestamp());
        }, null);
    }

    /// <summary>
    /// Combines the Win32 enabled flag of the Revit window with the IsEnabled of a WPF root hosted
    /// in that handle. The WPF part reads "none" without a WPF root and "other-thread" when the
    /// root belongs to another dispatcher, so a disabled non-WPF owner reads "disabled/wpf:none".
    /// </summary>
    private static string OwnerState()
    {
        nint handle = _revitHandle;
        var source = HwndSource.FromHwnd(handle);
        string dispatcher = source?.RootVisual is not UIElement root
            ? "none"
            : root.CheckAccess() ? root.IsEnabled.ToString() : "other-thread";
        return (NativeMethods.IsWindowEnabled(handle) ? "enabled" : "disabled") + "/wpf:" + dispatcher;
    }

    /// <summary>
    /// Runs once the dispatcher reaches ApplicationIdle after Loaded. It stamps IdleAt, samples the
    /// owner state while the window is open, and starts the hold-open timer on the window's
    /// dispatcher. It does nothing if the run has changed or has no window.
    /// </summary>
    private static void OnWindowIdle()
    {
        SafeCallback.Run("WindowOpenProbe.Idle", () =>
        {
            if (_current is not { Window: { } window } run)
            {
                return;
            }

            run.IdleAt = Stopwatch.GetTimestamp();
            run.OwnerWhileOpen = OwnerState();
            var hold = new System.Windows.Threading.DispatcherTimer(
                System.Windows.Threading.DispatcherPriority.Normal,
                window.Dispatcher)
            {
                Interval = HoldOpen
            };
            hold.Tick += OnHoldOpenElapsed;
            hold.Start();
        }, null);
    }

    /// <summary>
    /// Stops its own timer so it fires once, then saves an "open" snapshot. For the auto-tag watch,
    /// it ends timing without closing the window. Otherwise it scrolls the tallest scroller to the
    /// end, saves an "end" snapshot and closes the window; the resulting Closed event stamps
    /// ClosedAt, which ends WaitUntil or ShowDialog.
    /// </summary>
    private static void OnHoldOpenElapsed(object? sender, EventArgs e)
    {
        SafeCallback.Run("WindowOpenProbe.Close", () =>
        {
            ((System.Windows.Threading.DispatcherTimer)sender!).Stop();
            if (_current is not { Window: { } window } run)
            {
                return;
            }

            Snapshot(window, "open");
            if (ReferenceEquals(run, _watch))
            {
                // The watch window stays open for the user. Its handlers are removed here, so a
                // later manual close does not reach OnWindowClosed.
                run.CloseAt = Stopwatch.GetTimestamp();
                window.ContentRendered -= OnContentRendered;
                window.Closed -= OnWindowClosed;
                FinishAutoTagWatch(run);
                return;
            }

            // Scroll to the end and snapshot again before closing.
            if (FindScroller(window) is { } scroller && scroller.ScrollableHeight > 0)
            {
                // Scroll and layout run twice, so an extent that changes during the first layout
                // pass still ends up scrolled to the bottom.
                long scrollBegin = Stopwatch.GetTimestamp();
                scroller.ScrollToEnd();
                window.UpdateLayout();
                scroller.ScrollToEnd();
                window.UpdateLayout();
                _log?.AppendLine(Invariant($"SCROLL {window.GetType().Name} toEndMs={(Stopwatch.GetTimestamp() - scrollBegin) * 1000.0 / Stopwatch.Frequency:F1} extent={scroller.ExtentHeight:F0}"));
                Snapshot(window, "end");
            }

            // CloseAt records when the probe asked for the close; ClosedAt follows when the Closed
            // event arrives.
            run.CloseAt = Stopwatch.GetTimestamp();
            window.Close();
        }, null);
    }

    /// <summary>
    /// Walks the visual tree breadth first and returns the ScrollViewer with the largest
    /// ScrollableHeight, or null if there is none. The strict comparison keeps the first one found
    /// on ties, and only visual children are visited.
    /// </summary>
    private static ScrollViewer? FindScroller(DependencyObject root)
    {
        var queue = new Queue<DependencyObject>();
        queue.Enqueue(root);
        ScrollViewer? best = null;
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            if (current is ScrollViewer scroller &&
                (best is null || scroller.ScrollableHeight > best.ScrollableHeight))
            {
                best = scroller;
            }

            for (int index = 0; index < VisualTreeHelper.GetChildrenCount(current); index++)
            {
                queue.Enqueue(VisualTreeHelper.GetChild(current, index));
            }
        }

        return best;
    }

    /// <summary>
    /// Renders the window's content, without the chrome, at the window's DPI into a PNG named like
    /// 03-BugReportNoteWindow-open.png. The counter is shared by all snapshots of the run folder.
    /// At 1.5 scale, 400.3 DIP wide becomes ceil(600.45) = 601 pixels. Nothing is saved without a
    /// snapshot folder or when the content is not a FrameworkElement.
    /// </summary>
    private static void Snapshot(Window window, string label)
    {
        if (_snapshotDirectory is null || window.Content is not FrameworkElement content)
        {
            return;
        }

        DpiScale dpi = VisualTreeHelper.GetDpi(window);
        var bitmap = new RenderTargetBitmap(
            (int)Math.Ceiling(content.ActualWidth * dpi.DpiScaleX),
            (int)Math.Ceiling(content.ActualHeight * dpi.DpiScaleY),
            dpi.PixelsPerInchX,
            dpi.PixelsPerInchY,
            PixelFormats.Pbgra32);
        var drawing = new DrawingVisual();
        using (DrawingContext context = drawing.RenderOpen())
        {
            // The white fill goes first, so transparent areas of the content come out white in the
            // PNG.
            context.DrawRectangle(
                Brushes.White,
                null,
                new Rect(0, 0, content.ActualWidth, content.ActualHeight));
            context.DrawRectangle(
                new VisualBrush(content),
                null,
                new Rect(0, 0, content.ActualWidth, content.ActualHeight));
        }

        bitmap.Render(drawing);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        _snapshotCount++;

        // Builds the file name from the incremented counter in two digits, so the first snapshot
        // is 01.
        using var stream = File.Create(Path.Combine(
            _snapshotDirectory,
            Invariant($"{_snapshotCount:D2}-{window.GetType().Name}-{label}.png")));
        encoder.Save(stream);
    }

    /// <summary>
    /// Unhooks the closing window's handlers and stamps ClosedAt on whichever run is current; that
    /// stamp is what WaitUntil loops wait for. If that run is the watch, its log is finished too.
    /// </summary>
    private static void OnWindowClosed(object? sender, EventArgs e)
    {
        SafeCallback.Run("WindowOpenProbe.Closed", () =>
        {
            if (sender is Window window)
            {
                window.ContentRendered -= OnContentRendered;
                window.Closed -= OnWindowClosed;
            }

            if (_current is { } run)
            {
                run.ClosedAt = Stopwatch.GetTimestamp();
                if (ReferenceEquals(run, _watch))
                {
                    FinishAutoTagWatch(run);
                }
            }
        }, null);
    }

    /// <summary>
    /// Arms a watch that outlives Execute. It creates a run expecting TaggingReviewWindow, starts a
    /// sampler over the Revit rectangle, polls for the review window's visibility on a background
    /// thread and listens to Revit Idling. When such a window later loads and reaches its hold-open
    /// tick or closes, FinishAutoTagWatch writes watch.log. Later targets in the same Execute
    /// replace _current.
    /// </summary>
    private static void ArmAutoTagWatch(ExternalCommandData commandData, string directory, Action<string> line)
    {
        if (commandData.Application.ActiveUIDocument is not { } uiDocument
            || uiDocument.Document.ActiveView is not { } view)
        {
            line("SKIP AutoTagWatch no active view");
            return;
        }

        var run = new Run("AutoTag", 1) { Start = Stopwatch.GetTimestamp(), ExpectWindow = nameof(TaggingReviewWindow) };
        _watch = run;
        _current = run;
        _watchPath = Path.Combine(directory, "watch.log");
        _watchIdleAt = 0;
        // _revitRect was captured in Execute before any target ran, so it is already set here.
        _watchSampler = DebugScreenSampler.OverScreen(
            _revitRect.Left, _revitRect.Top,
            _revitRect.Right - _revitRect.Left, _revitRect.Bottom - _revitRect.Top);
        _watchSampler.Start();
        var poller = new Thread(PollReviewVisible) { IsBackground = true, Name = "probe-review-visible" };
        poller.Start(run);
        commandData.Application.Idling += OnWatchIdling;
        line(Invariant($"WATCH armed view=\"{view.Name}\""));
    }

    /// <summary>
    /// Polls every millisecond for a visible window with the review window's title. It stops when
    /// one is found, when the run is closed, or after one hour.
    /// </summary>
    private static void PollReviewVisible(object? state)
    {
        Run run = (Run)state!;
        // One hour expressed in Stopwatch ticks: 3600 seconds times Frequency.
        long giveUp = Stopwatch.GetTimestamp() + 3600L * Stopwatch.Frequency;
        while (run.VisibleAt == 0 && run.ClosedAt == 0 && Stopwatch.GetTimestamp() < giveUp)
        {
            nint handle = NativeMethods.FindWindow(null, "Galvoto Tagging Review");
            if (handle != IntPtr.Zero && NativeMethods.IsWindowVisible(handle))
            {
                run.VisibleAt = Stopwatch.GetTimestamp();
            }

            Thread.Sleep(1);
        }
    }

    /// <summary>
    /// Unsubscribes once the watch has ended or another run has replaced it. Otherwise it stamps
    /// the first Revit Idling after the review window became visible, then unsubscribes.
    /// </summary>
    private static void OnWatchIdling(object? sender, IdlingEventArgs e)
    {
        SafeCallback.Run("WindowOpenProbe.Idling", () =>
        {
            if (_watch is not { } run || !ReferenceEquals(run, _current))
            {
                ((UIApplication)sender!).Idling -= OnWatchIdling;
                return;
            }

            if (run.VisibleAt != 0 && _watchIdleAt == 0)
            {
                _watchIdleAt = Stopwatch.GetTimestamp();
                ((UIApplication)sender!).Idling -= OnWatchIdling;
            }
        }, null);
    }

    /// <summary>
    /// Stops and disposes the sampler and clears the watch and current run. It then writes the run
    /// description, a line of times relative to VisibleAt and a timeline starting at VisibleAt to
    /// watch.log, replacing any earlier file.
    /// </summary>
    private static void FinishAutoTagWatch(Run run)
    {
        // Milliseconds after the review window became visible, or -1 when either time is missing.
        // With visibility at T and Loaded at T+40 ms this gives 40; an event before visibility
        // gives a negative number.
        double FromVisible(long at) => at == 0 || run.VisibleAt == 0
            ? -1
            : (at - run.VisibleAt) * 1000.0 / Stopwatch.Frequency;

        IReadOnlyList<DebugScreenSampler.Sample> samples = _watchSampler?.Stop() ?? [];
        _watchSampler?.Dispose();
        _watchSampler = null;
        _watch = null;
        _current = null;

        var output = new StringBuilder();
        output.AppendLine(run.Describe());
        output.AppendLine(Invariant($"WATCH fromVisible: loaded={FromVisible(run.LoadedAt):F0} tick1={(run.RenderTicks.Count > 0 ? FromVisible(run.RenderTicks[0]) : -1):F0} rendered={FromVisible(run.ContentRenderedAt):F0} revitIdle={FromVisible(_watchIdleAt):F0} windowIdle={FromVisible(run.IdleAt):F0} visibleSinceArm={run.Ms(run.VisibleAt):F0}"));
        output.AppendLine(WindowTimeline(run, samples, run.VisibleAt));
        File.WriteAllText(_watchPath!, output.ToString());
    }

    /// <summary>
    /// Keeps the dispatcher running for the given time. The timeout is one second longer than the
    /// duration, so the time check ends the wait rather than the timeout.
    /// </summary>
    private static void Pump(TimeSpan duration)
    {
        long until = Stopwatch.GetTimestamp() + (long)(duration.TotalSeconds * Stopwatch.Frequency);
        WaitUntil(() => Stopwatch.GetTimestamp() >= until, duration + TimeSpan.FromSeconds(1));
    }

    /// <summary>
    /// Checks done, then runs a nested DispatcherFrame whose exit is queued at SystemIdle, so all
    /// higher-priority work such as input, layout and window events runs before the frame ends; it
    /// then sleeps 5 ms. This lets window callbacks run on the UI thread while the probe is blocked
    /// inside Execute. It returns silently on timeout, so callers read the run state to see what
    /// happened.
    /// </summary>
    private static void WaitUntil(Func<bool> done, TimeSpan timeout)
    {
        long deadline = Stopwatch.GetTimestamp() + (long)(timeout.TotalSeconds * Stopwatch.Frequency);
        while (!done() && Stopwatch.GetTimestamp() < deadline)
        {
            var frame = new System.Windows.Threading.DispatcherFrame();
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.SystemIdle,
                new System.Windows.Threading.DispatcherOperationCallback(ExitFrame),
                frame);
            System.Windows.Threading.Dispatcher.PushFrame(frame);
            Thread.Sleep(5);
        }
    }

    private static object? ExitFrame(object? state)
    {
        ((System.Windows.Threading.DispatcherFrame)state!).Continue = false;
        return null;
    }

    /// <summary>
    /// Uses the last sample before Start as the baseline and the samples from Start to CloseAt as
    /// the window period, with no end while CloseAt is 0. The first change is the first sample more
    /// than 0.5 from the baseline. The settle point walks back from the final sample while the
    /// previous one stays within 0.5 of it. For distances to final of [12, 9, 0.3, 0.1, 0], settled
    /// is index 2. readMs is the upper median of every sample's read time.
    /// </summary>
    private static string Screen(Run run, IReadOnlyList<DebugScreenSampler.Sample> samples)
    {
        DebugScreenSampler.Sample? before = samples.LastOrDefault(sample => sample.Timestamp < run.Start);
        long end = run.CloseAt == 0 ? long.MaxValue : run.CloseAt;
        List<DebugScreenSampler.Sample> inside = samples
            .Where(sample => sample.Timestamp >= run.Start && sample.Timestamp < end)
            .ToList();
        // Without a baseline, or with fewer than two samples in the window period, no timing is
        // possible and the run's screen fields stay -1.
        if (before is null || inside.Count < 2)
        {
            return Invariant($"SCREEN {run.Name} samples={samples.Count} no baseline");
        }

        DebugScreenSampler.Sample? first = inside.FirstOrDefault(sample => Distance(sample, before) > SameScreen);
        DebugScreenSampler.Sample final = inside[^1];
        int settled = inside.Count - 1;
        while (settled > 0 && Distance(inside[settled - 1], final) <= SameScreen)
        {
            settled--;
        }

        run.ScreenFirstMs = first is null ? -1 : run.Ms(first.Timestamp);
        run.ScreenSettledMs = run.Ms(inside[settled].Timestamp);
        double read = samples.Select(sample => sample.ReadMs).OrderBy(ms => ms).ElementAt(samples.Count / 2);
        return Invariant($"SCREEN {run.Name} samples={samples.Count} readMs={read:F1} firstChangeMs={run.ScreenFirstMs:F0} settledMs={run.ScreenSettledMs:F0}");
    }

    /// <summary>
    /// Releases cached references, then times loading the stored review session for the active
    /// view. It returns false with a SKIP line when there is no active view or no session, and
    /// otherwise logs the finding count and load time.
    /// </summary>
    private static bool ReviewSessionReady(ExternalCommandData commandData, Action<string> line)
    {
        Document? document = commandData.Application.ActiveUIDocument?.Document;
        if (document?.ActiveView is not { } view)
        {
            line("SKIP OpenTaggingReviewCommand no active view");
            return false;
        }

        TaggingReviewSessionStore.ReleaseRuntimeReferencesForPackUnload();
        long begin = Stopwatch.GetTimestamp();
        var session = TaggingReviewSessionStore.TryGet(document, view.Id.GetIdValue());
        double ms = (Stopwatch.GetTimestamp() - begin) * 1000.0 / Stopwatch.Frequency;
        if (session is null)
        {
            line(Invariant($"SKIP OpenTaggingReviewCommand no review for view \"{view.Name}\" ({view.Id.GetIdValue()})"));
            return false;
        }

        line(Invariant($"SESSION view=\"{view.Name}\" id={view.Id.GetIdValue()} findings={session.Model.ReviewEntries.Count} loadMs={ms:F0}"));
        return true;
    }

    /// <summary>
    /// Maps the window rectangle onto the grid over Revit and compares only cells inside it, one
    /// cell in from each edge and two from the top. span is the region's difference from baseline
    /// to final. Appear is the first sample more than 25% of span from the baseline, and content is
    /// the first within 10% of span of the final. With span 0 both stay -1.
    /// </summary>
    private static string WindowTimeline(Run run, IReadOnlyList<DebugScreenSampler.Sample> samples, long from = 0)
    {
        // With Revit from x=0 to 1920, x=960 maps to 960*96/1920 = 48. A window from 480 to 1440
        // covers columns 24 to 72, trimmed to 25 to 71. Points outside Revit are clamped to 0 to
        // 95.
        int Column(int x) => Math.Clamp((int)((x - _revitRect.Left) * (long)GridSize / Math.Max(1, _revitRect.Right - _revitRect.Left)), 0, GridSize - 1);
        int Row(int y) => Math.Clamp((int)((y - _revitRect.Top) * (long)GridSize / Math.Max(1, _revitRect.Bottom - _revitRect.Top)), 0, GridSize - 1);
        if (run.WindowRect is not { } rect)
        {
            return Invariant($"WINDOW {run.Name} no rect");
        }

        int left = Column(rect.Left) + 1, right = Column(rect.Right) - 1;
        int top = Row(rect.Top) + 2, bottom = Row(rect.Bottom) - 1;
        if (right <= left || bottom <= top)
        {
            return Invariant($"WINDOW {run.Name} rect outside Revit");
        }

        // The watch passes VisibleAt as from; 0 means timing starts at run.Start.
        long start = from != 0 ? from : run.Start, end = run.CloseAt == 0 ? long.MaxValue : run.CloseAt;
        DebugScreenSampler.Sample? before = samples.LastOrDefault(sample => sample.Timestamp < start);
        if (before is null)
        {
            return Invariant($"WINDOW {run.Name} no baseline");
        }

        List<DebugScreenSampler.Sample> inside = samples.Where(sample => sample.Timestamp >= start && sample.Timestamp < end).ToList();
        if (inside.Count < 2)
        {
            return Invariant($"WINDOW {run.Name} no baseline");
        }

        DebugScreenSampler.Sample final = inside[^1];
        double span = Area(before, final);
        DebugScreenSampler.Sample? appear = inside.FirstOrDefault(sample => Area(sample, before) > 0.25 * span);
        DebugScreenSampler.Sample? content = inside.FirstOrDefault(sample => Area(sample, final) < 0.1 * span);

        run.AppearMs = appear is null ? -1 : run.Ms(appear.Timestamp);
        run.ContentMs = content is null ? -1 : run.Ms(content.Timestamp);
        // The trace lists each sample up to 300 ms past the content time as
        // ms:fromBaseline/toFinal.
        string trace = string.Join(" ", inside
            .Where(sample => run.Ms(sample.Timestamp) <= Math.Max(run.ContentMs, 0) + 300)
            .Select(sample => Invariant($"{run.Ms(sample.Timestamp):F0}:{Area(sample, before):F0}/{Area(sample, final):F0}")));
        return Invariant($"WINDOW {run.Name} visibleAtLoaded={run.VisibleAtLoaded} span={span:F1} appearMs={run.AppearMs:F0} contentMs={run.ContentMs:F0} blankMs={(run.AppearMs < 0 || run.ContentMs < 0 ? -1 : run.ContentMs - run.AppearMs):F0} trace(ms:fromBefore/toFinal)={trace}");

        // Mean absolute gray difference per cell over the inclusive region computed above.
        double Area(DebugScreenSampler.Sample a, DebugScreenSampler.Sample b)
        {
            long sum = 0;
            for (int row = top; row <= bottom; row++)
            {
                for (int column = left; column <= right; column++)
                {
                    int index = row * GridSize + column;
                    sum += Math.Abs(a.Gray[index] - b.Gray[index]);
                }
            }

            return (double)sum / ((right - left + 1) * (bottom - top + 1));
        }
    }

    /// <summary>
    /// For each run, times the setup steps a window needs (trail context, theme and control
    /// dictionaries, icon and mark) and then shows the bug report note window modally. Odd runs use
    /// plain ShowDialog (mode 0); even runs use mode 4, which holds back the disable notification
    /// to visible WPF windows until the first frame. It logs step times, the disabled window count
    /// and screen timing.
    /// </summary>
    private static void Anatomy(ExternalCommandData commandData, int runs, Action<string> line)
    {
        nint owner = Runtime.RevitWindowHandle.GetHandle(commandData.Application);
        for (int index = 1; index <= runs; index++)
        {
            Pump(TimeSpan.FromMilliseconds(400));
            var parts = new List<string>();
            double Step(string name, Action action)
            {
                long begin = Stopwatch.GetTimestamp();
                action();
                double ms = (Stopwatch.GetTimestamp() - begin) * 1000.0 / Stopwatch.Frequency;
                parts.Add(Invariant($"{name}={ms:F1}"));
                return ms;
            }

            Step("trail", () => Telemetry.TrailCommandContext.BeginCommand("WindowOpenProbe", commandData.Application));
            Step("themes", () => new Wpf.Ui.Markup.ThemesDictionary());
            Step("controls", () => new Wpf.Ui.Markup.ControlsDictionary());
            Step("icon", () => WindowBranding.GetThemeIcon());
            Step("mark", () => WindowBranding.GetMarkSource(32));
            // Repetition 1 gives mode 0, 2 gives mode 4, 3 gives mode 0 again.
            int mode = index % 2 == 1 ? 0 : 4;
            // Saved so that a render mode changed by the gpu step can be restored in the finally
            // block.
            var previousRenderMode = RenderOptions.ProcessRenderMode;
            if (mode == 1)
            {
                Step("gpu", () => RenderOptions.ProcessRenderMode = RenderMode.Default);
            }

            var run = new Run("Anatomy", index) { Start = Stopwatch.GetTimestamp() };
            // Assigned inside the timed ctor step; the closures below read this variable after
            // that step has run.
            BugReportNoteWindow window = null!;
            Step("ctor", () => window = new BugReportNoteWindow(new BugReportNoteViewModel()));
            Step("owner", () => RevitDialogHelper.SetOwner(window, owner, RevitWindowChrome.BlockingDialog));
            parts.Add(mode switch
            {
                0 => "showDialog",
                1 => "showDialog+gpu",
                2 => "disableEachThenShow",
                3 => "showThenDisableAfterFrame",
                _ => "showDialog+deferEnable",
            });
            var disabled = new List<nint>();
            // Disables every visible, enabled window on the UI thread except this window,
            // optionally timing each call with its class name. Each handle is recorded so the
            // finally block can re-enable it.
            void DisableOwnedWindows(bool timeEach)
            {
                NativeMethods.EnumThreadWindows(
                    NativeMethods.GetCurrentThreadId(),
                    (handle, _) =>
                    {
                        if (handle != new WindowInteropHelper(window).Handle
                            && NativeMethods.IsWindowVisible(handle)
                            && NativeMethods.IsWindowEnabled(handle))
                        {
                            var name = new StringBuilder(64);
                            NativeMethods.GetClassName(handle, name, name.Capacity);
                            long begin = Stopwatch.GetTimestamp();
                            NativeMethods.EnableWindow(handle, false);
                            if (timeEach)
                            {
                                parts.Add(Invariant($"disable[{name}]={(Stopwatch.GetTimestamp() - begin) * 1000.0 / Stopwatch.Frequency:F1}"));
                            }

                            disabled.Add(handle);
                        }

                        return true;
                    },
                    IntPtr.Zero);
            }

            void ShowWindow()
            {
                // Modes 0, 1 and 4 show modally; mode 2 disables the thread's
                // windows first, the rest disable them after the first frame.
                if (mode == 0 || mode == 1 || mode == 4)
                {
                    window.ShowDialog();
                    return;
                }

                if (mode == 2)
                {
                    DisableOwnedWindows(timeEach: true);
                }
                else
                {
                    // For the show-then-disable path, the disable is timed as its own step when
                    // the first frame arrives.
                    window.ContentRendered += (_, _) =>
                        Step("disableAfterFrame", () => DisableOwnedWindows(timeEach: true));
                }

                window.Show();
            }

            // Unlike Execute, the owner rectangle is read again for every repetition here.
            NativeMethods.GetWindowRect(owner, out ScreenRect ownerRect);
            using var sampler = DebugScreenSampler.OverScreen(
                ownerRect.Left,
                ownerRect.Top,
                ownerRect.Right - ownerRect.Left,
                ownerRect.Bottom - ownerRect.Top);
            sampler.Start();
            Thread.Sleep(200);
            run.Start = Stopwatch.GetTimestamp();
            _current = run;
            try
            {
                // Keeps each hook with its source so it can be removed after the first frame, with
                // a label saying whether it was the owner or another window.
                var deferred = new List<(HwndSource Source, HwndSourceHook Hook, string Label)>();
                bool holding = true;
                // While holding, it marks WM_ENABLE with wParam 0 (a disable) as handled, so the
                // WPF side of that window does not react. WM_ENABLE only reports a change that has
                // already happened, so the Win32 enabled state itself still changes.
                nint HoldEnable(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
                {
                    if (message == NativeMethods.WmEnable && wParam == IntPtr.Zero && holding)
                    {
                        handled = true;
                    }

                    return IntPtr.Zero;
                }

                if (mode == 4)
                {
                    // Hold back the disable messages until the first frame, then replay them.
                    HwndSourceHook hook = HoldEnable;
                    NativeMethods.EnumThreadWindows(
                        NativeMethods.GetCurrentThreadId(),
                        (handle, _) =>
                        {
                            if (NativeMethods.IsWindowVisible(handle)
                                && NativeMethods.IsWindowEnabled(handle)
                                && HwndSource.FromHwnd(handle) is { } source)
                            {
                                source.AddHook(hook);
                                deferred.Add((
                                    source,
                                    hook,
                                    (handle == owner ? "owner" : "other") + ":" + source.RootVisual?.GetType().Name));
                            }

                            return true;
                        },
                        IntPtr.Zero);
                    // On the first frame, holding stops and every hook is removed. For each window
                    // that Win32 now reports as disabled, the disable notification is sent again
                    // so WPF processes it late, and each resend is timed as its own step.
                    window.ContentRendered += (_, _) =>
                    {
                        holding = false;
                        foreach ((HwndSource held, HwndSourceHook added, string label) in deferred)
                        {
                            held.RemoveHook(added);
                            if (!NativeMethods.IsWindowEnabled(held.Handle))
                            {
                                Step("replay[" + label + "]", () => NativeMethods.SendMessage(held.Handle, NativeMethods.WmEnable, IntPtr.Zero, IntPtr.Zero));
                            }
                        }
                    };
                }

                // For modal modes the show step covers the whole time the dialog is open, up to
                // the hold-open close.
                Step("show", ShowWindow);
                WaitUntil(() => run.ClosedAt != 0, WindowTimeout);
            }
            finally
            {
                // Re-enables only the windows DisableOwnedWindows turned off; when it never ran,
                // the list is empty.
                foreach (nint handle in disabled)
                {
                    NativeMethods.EnableWindow(handle, true);
                }

                if (mode == 1)
                {
                    RenderOptions.ProcessRenderMode = previousRenderMode;
                }

                _current = null;
            }

            parts.Add("disabledWindows=" + disabled.Count);
            line(Invariant($"ANATOMY #{index} {string.Join(" ", parts)}"));
            line(run.Describe());
            // Screen limits its samples to Start through CloseAt, so samples taken after the close
            // do not count.
            line(Screen(run, sampler.Stop()));
        }
    }

    /// <summary>
    /// Mean absolute gray difference across all cells of two samples, read by index over a's
    /// length.
    /// </summary>
    private static double Distance(DebugScreenSampler.Sample a, DebugScreenSampler.Sample b)
    {
        long sum = 0;
        for (int index = 0; index < a.Gray.Length; index++)
        {
            sum += Math.Abs(a.Gray[index] - b.Gray[index]);
        }

        return (double)sum / a.Gray.Length;
    }

    /// <summary>
    /// Groups runs by command. The first run of each group is reported alone and the others as
    /// medians. Values of -1 for missing times take part in the medians as they are.
    /// </summary>
    private static void Summarize(IReadOnlyList<Run> runs, Action<string> line)
    {
        foreach (var group in runs.GroupBy(run => run.Command))
        {
            Run first = group.First();
            var rest = group.Skip(1).ToList();
            line(Invariant($"SUMMARY {group.Key} window={first.WindowName} first: loaded={first.Ms(first.LoadedAt):F0} rendered={first.Ms(first.ContentRenderedAt):F0} idle={first.Ms(first.IdleAt):F0} screen={first.ScreenFirstMs:F0}/{first.ScreenSettledMs:F0}"));
            if (rest.Count > 0)
            {
                line(Invariant($"SUMMARY {group.Key} warm median: loaded={Median(rest, run => run.Ms(run.LoadedAt)):F0} rendered={Median(rest, run => run.Ms(run.ContentRenderedAt)):F0} idle={Median(rest, run => run.Ms(run.IdleAt)):F0} screen={Median(rest, run => run.ScreenFirstMs):F0}/{Median(rest, run => run.ScreenSettledMs):F0} appear={Median(rest, run => run.AppearMs):F0} content={Median(rest, run => run.ContentMs):F0}"));
            }
        }
    }

    /// <summary>
    /// Upper median: [5, 7, 9, 11] gives 9. Summarize only calls it with a non-empty list.
    /// </summary>
    private static double Median(IReadOnlyList<Run> runs, Func<Run, double> value)
    {
        var ordered = runs.Select(value).OrderBy(ms => ms).ToList();
        return ordered[ordered.Count / 2];
    }

    /// <summary>
    /// Formats with the invariant culture so numbers in the logs use a dot as the decimal separator
    /// whatever Revit's locale is.
    /// </summary>
    private static string Invariant(FormattableString value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// One timed window opening. Timestamps are raw Stopwatch ticks, and 0 means the event has not
    /// happened yet; Ms converts them to milliseconds since Start.
    /// </summary>
    private sealed class Run(string command, int index)
    {
        public string Command { get; } = command;

        public int Index { get; } = index;

        /// <summary>
        /// For example "Handoff#2", which is how runs are labelled in every log line.
        /// </summary>
        public string Name { get; } = command + "#" + index;

        public string WindowName { get; set; } = "none";

        public string Result { get; set; } = "none";

        /// <summary>
        /// Set once by TrackWindow; later windows are not attached to this run.
        /// </summary>
        public Window? Window { get; set; }

        public long Start { get; set; }

        public long LoadedAt { get; set; }

        public long ContentRenderedAt { get; set; }

        public List<long> RenderTicks { get; } = [];

        public long IdleAt { get; set; }

        public string OwnerWhileOpen { get; set; } = "?";

        public long CloseAt { get; set; }

        public long ClosedAt { get; set; }

        /// <summary>
        /// Only stamped for commands invoked by reflection in Execute.
        /// </summary>
        public long Returned { get; set; }

        public ScreenRect? WindowRect { get; set; }

        public bool VisibleAtLoaded { get; set; }

        /// <summary>
        /// Null accepts any window type; otherwise only a window with exactly this type name is
        /// attached.
        /// </summary>
        public string? ExpectWindow { get; set; }

        /// <summary>
        /// Written by a polling thread in the watch and read on the UI thread.
        /// </summary>
        public long VisibleAt { get; set; }

        /// <summary>
        /// -1 means not measured, and these values reach the logs and medians as they are.
        /// </summary>
        public double ScreenFirstMs { get; set; } = -1;

        public double ScreenSettledMs { get; set; } = -1;

        public double AppearMs { get; set; } = -1;

        public double ContentMs { get; set; } = -1;

        /// <summary>
        /// With Frequency 10,000,000 and a timestamp 2,500,000 ticks after Start this gives 250; 0
        /// gives -1, and a time before Start is negative.
        /// </summary>
        public double Ms(long timestamp) => timestamp == 0 ? -1 : (timestamp - Start) * 1000.0 / Stopwatch.Frequency;

        public string Describe() => Invariant($"RUN {Name} window={WindowName} result={Result} loaded={Ms(LoadedAt):F0} tick1={(RenderTicks.Count > 0 ? Ms(RenderTicks[0]) : -1):F0} tick2={(RenderTicks.Count > 1 ? Ms(RenderTicks[1]) : -1):F0} rendered={Ms(ContentRenderedAt):F0} idle={Ms(IdleAt):F0} close={Ms(CloseAt):F0} returned={Ms(Returned):F0}");
    }

    /// <summary>
    /// Copy 0 keeps the id unchanged; ("abc", 2) gives "abc#2".
    /// </summary>
    internal static string Id(string id, int copy) => copy == 0 ? id : id + "#" + copy.ToString(CultureInfo.InvariantCulture);

    private static class NativeMethods
    {
        /// <summary>
        /// Win32 WM_ENABLE message, sent to a window after its enabled state changes.
        /// </summary>
        public const int WmEnable = 0x000A;

        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(nint window, out ScreenRect rect);

        [DllImport("user32.dll")]
        public static extern bool EnumThreadWindows(uint threadId, EnumWindowsProc callback, nint parameter);

        [DllImport("kernel32.dll")]
        public static extern uint GetCurrentThreadId();

        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(nint window);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern nint FindWindow(string? className, string windowName);

        /// <summary>
        /// The enumeration callback returns true to keep enumerating.
        /// </summary>
        public delegate bool EnumWindowsProc(nint window, nint parameter);

        [DllImport("user32.dll")]
        public static extern bool IsWindowEnabled(nint window);

        [DllImport("user32.dll")]
        public static extern bool EnableWindow(nint window, bool enable);

        [DllImport("user32.dll")]
        public static extern nint SendMessage(nint window, int message, nint wParam, nint lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetClassName(nint window, StringBuilder name, int capacity);
    }

    /// <summary>
    /// Field order and types match the Win32 RECT that GetWindowRect fills; Right and Bottom are
    /// exclusive edges.
    /// </summary>
    internal struct ScreenRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
