using System.Diagnostics;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Review;
using Galvoto.Revit.Infrastructure;

namespace Galvoto.Revit.UI.TaggingReview;

/// <summary>
/// Builds and shows a <see cref="TaggingReviewWindow"/>: the view model is built first, the window
/// is constructed with it, its owner is set to the Revit main window, and only then is it shown.
/// </summary>
internal static class TaggingReviewWindowLauncher
{
    /// <summary>
    /// Builds and shows the window immediately, on the caller's UI thread.
    /// </summary>
    public static TaggingReviewWindow Show(
        TaggingReviewModel model,
        TaggingReviewSource source,
        nint revitWindowHandle,
        bool registerWithSession)
    {
        var window = Create(model, source, revitWindowHandle, registerWithSession);
        try
        {
            window.Show();
            return window;
        }
        catch
        {
            Discard(window, registerWithSession);
            throw;
        }
    }

    /// <summary>
    /// Builds now, so the caller has a window reference immediately, and shows once the dispatcher
    /// is idle. <paramref name="onScreen"/> runs once the window has rendered or closed.
    /// </summary>
    public static TaggingReviewWindow ShowWhenRevitIsIdle(
        TaggingReviewModel model,
        TaggingReviewSource source,
        nint revitWindowHandle,
        Action onScreen)
    {
        ArgumentNullException.ThrowIfNull(onScreen);

        // The idle path always registers, so edits are saved back to the session.
        var window = Create(model, source, revitWindowHandle, registerWithSession: true);
        new IdleShow(window, onScreen).Begin();
        return window;
    }

    private static TaggingReviewWindow Create(
        TaggingReviewModel model,
        TaggingReviewSource source,
        nint revitWindowHandle,
        bool registerWithSession)
    {
        ArgumentNullException.ThrowIfNull(model);

        var feedback = GalvotoApplication.EnsureServices().GetRequiredService<ITaggingReviewFeedbackService>();

        // Every window built here owns its own navigator.
        TaggingReviewWindow? reviewWindow = null;
        var content = TaggingReviewPanelContent.From(model);
        var runState = new TaggingReviewRunState(model, feedback, updated =>
        {
            if (registerWithSession && reviewWindow is not null)
            {
                TaggingReviewSessionStore.UpdateSessionModel(source, reviewWindow, updated);
            }
        });
        // Ownership passes down a chain: Panel disposes the navigator if the view model fails to
        // build, and Construct disposes the view model if the window constructor throws.
        var viewModel = Panel(
            new TaggingReviewExternalEventNavigator(source, model.ElementUniqueIds, model.LinkInstanceUniqueIds),
            navigator => new ReviewPanelViewModel(content, navigator, runState));
        reviewWindow = Construct(viewModel);
        try
        {
            RevitDialogHelper.SetOwner(reviewWindow, revitWindowHandle, RevitWindowChrome.ParkablePanel);
            if (registerWithSession)
            {
                // This runs after SetOwner. If SetOwner throws, Discard calls DetachOpenWindow,
                // which only clears a window that was actually registered.
                TaggingReviewSessionStore.RegisterOpenWindow(source, reviewWindow);
            }

            return reviewWindow;
        }
        catch
        {
            Discard(reviewWindow, registerWithSession);
            throw;
        }
    }

    private static TaggingReviewWindow Construct(ReviewPanelViewModel viewModel)
    {
        try
        {
            return new TaggingReviewWindow(viewModel);
        }
        catch
        {
            viewModel.Dispose();
            throw;
        }
    }

    private static ReviewPanelViewModel Panel(
        TaggingReviewExternalEventNavigator navigator,
        Func<TaggingReviewExternalEventNavigator, ReviewPanelViewModel> build)
    {
        try
        {
            return build(navigator);
        }
        catch
        {
            navigator.Dispose();
            throw;
        }
    }

    private static void Discard(TaggingReviewWindow reviewWindow, bool registerWithSession)
    {
        if (registerWithSession)
        {
            TaggingReviewSessionStore.DetachOpenWindow(reviewWindow);
        }

        reviewWindow.Dispose();
    }

    /// <summary>
    /// Shows a review surface driven by the shared <see cref="ReviewPanelViewModel"/>, for the
    /// category-review candidate flow that does not carry a <see cref="TaggingReviewModel"/>.
    /// <paramref name="saveResolved"/> is the surface's save-decisions action.
    /// </summary>
    public static TaggingReviewWindow ShowContent(
        ReviewPanelContent content,
        TaggingReviewSource source,
        IReadOnlyDictionary<long, string> elementUniqueIds,
        nint revitWindowHandle,
        Action<IReadOnlyList<bool>>? saveResolved)
    {
        ArgumentNullException.ThrowIfNull(content);

        // Element ids are wrapped as host element keys for the navigator.
        var elementKeys = elementUniqueIds.ToDictionary(kv => ElementKey.Host(kv.Key), kv => kv.Value);
        var reviewWindow = Construct(Panel(
            new TaggingReviewExternalEventNavigator(source, elementKeys),
            navigator => new ReviewPanelViewModel(content, navigator, tagging: null, saveResolved: saveResolved)));
        // This window is never registered with the session store, so failure only disposes it.
        try
        {
            RevitDialogHelper.SetOwner(reviewWindow, revitWindowHandle, RevitWindowChrome.ParkablePanel);
            reviewWindow.Show();
            return reviewWindow;
        }
        catch
        {
            reviewWindow.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Queues the show of <see cref="ShowWhenRevitIsIdle"/> at application-idle priority and runs
    /// the on-screen callback once, when the window has rendered or closed.
    /// </summary>
    private sealed class IdleShow
    {
        private TaggingReviewWindow _window;
        private Action _onScreen;
        private readonly Stopwatch _sinceBuilt;
        private long _waitedMs;
        private bool _reported;

        public IdleShow(TaggingReviewWindow window, Action onScreen)
        {
            _window = window;
            _onScreen = onScreen;
            _sinceBuilt = Stopwatch.StartNew();
            // Until ShowNow runs, WaitedMs means "the show never happened".
            _waitedMs = -1;
        }

        public void Begin()
        {
            // Report only once the window has actually rendered, not merely once it has been
            // constructed.
            _window.ContentRendered += OnIdleShowRendered;
            _window.Closed += OnIdleShowClosed;

            // At ApplicationIdle the show waits behind all pending higher-priority dispatcher
            // work.
            _ = _window.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, ShowNow);
        }

        private void ShowNow()
        {
            SafeCallback.Run(
                "TaggingReview.ShowWhenIdle",
                () =>
                {
                    // IsClosed is true once the window is disposed. onScreen still fires, so the
                    // caller is never left waiting.
                    if (_window.IsClosed)
                    {
                        // A window closed while its show was queued stays closed.
                        Report();
                        return;
                    }

                    _waitedMs = _sinceBuilt.ElapsedMilliseconds;
                    try
                    {
                        _window.Show();
                    }
                    catch
                    {
                        // The window is detached and disposed and onScreen is reported before
                        // rethrowing into SafeCallback.
                        TaggingReviewWindowLauncher.Discard(_window, registerWithSession: true);
                        Report();
                        throw;
                    }
                });
        }

        private void OnIdleShowRendered(object? sender, EventArgs e)
        {
            SafeCallback.Run(
                "TaggingReview.IdleShowRendered",
                () =>
                {
                    // The idle wait is recorded apart from the time to the first frame after the show.
                    Trail.Checkpoint("TaggingReview.Shown", $"idleWaitMs={_waitedMs} firstFrameMs={_sinceBuilt.ElapsedMilliseconds - _waitedMs}");
                    Report();
                });
        }

        private void OnIdleShowClosed(object? sender, EventArgs e)
        {
            SafeCallback.Run("TaggingReview.IdleShowClosed", Report);
        }

        private void Report()
        {
            // Report runs once, on render, close or failed show, whichever comes first. A Closed
            // after rendering does not call onScreen again.
            if (_reported)
            {
                return;
            }

            _reported = true;
            _window.ContentRendered -= OnIdleShowRendered;
            _window.Closed -= OnIdleShowClosed;
            _onScreen();
        }
    }
}
