/*
 * Hosts the configuration editor: it turns the view model's selected page into a cached view
 * inside PageContent, brings each newly shown page in with a fade and rise, and disables the pages
 * while the view model reports them locked. Views are built on demand and kept in _pageViews,
 * keyed by the page's content. Once the first page has entered, the remaining pages are built one
 * per idle dispatcher pass. Each entrance waits one rendered frame before its animations start.
 * Closing asks the view model for confirmation unless the view model requested the close itself,
 * and Closed removes every subscription and disposes the view model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Galvoto.Revit.Infrastructure;

namespace Galvoto.Revit.UI.ConfigEditor;

public partial class ConfigEditorWindow
{
    /// <summary>
    /// The slide lasts twice as long as the fade, so the page is fully opaque while it is still
    /// rising the last part of its 40 units.
    /// </summary>
    private const int PageSlideMilliseconds = 300;
    private const int PageFadeMilliseconds = 150;
    private const double PageEnterRise = 40;
    private const int PageEnterFrameRate = 120;
    private readonly ConfigEditorViewModel _viewModel;
    /// <summary>
    /// Keyed by the page's Content, or by the page itself when Content is null, so pages that share
    /// one content object share one view.
    /// </summary>
    private readonly Dictionary<object, FrameworkElement> _pageViews = [];
    private bool _isDisposed;
    private FrameworkElement? _shownPage;
    private PageEntrance? _entrance;
    /// <summary>
    /// Set once a close has been approved, so OnClosing does not ask for confirmation a second
    /// time.
    /// </summary>
    private bool _closeApproved;
    /// <summary>
    /// Holds focus only when it was inside PageContent at lock time, so unlocking never moves focus
    /// into the pages from elsewhere.
    /// </summary>
    private IInputElement? _focusBeforeLock;

    public ConfigEditorWindow(ConfigEditorViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        DataContext = _viewModel;
        WindowBranding.Apply(this, AppTitleBar);
        LoadingMark.Source = WindowBranding.GetMarkSource(128);
        _viewModel.RequestClose += OnRequestClose;
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        // Applies the view model's initial lock state before anything is shown.
        ApplyPageLock();
        ContentRendered += OnFirstFrameRendered;
        Closing += OnClosing;
        Closed += OnClosed;
    }

    internal FrameworkElement? ShownPage => _shownPage;

    private void OnFirstFrameRendered(object? sender, EventArgs e) => SafeCallback.Run("ConfigEditor.FirstFrameRendered", () =>
    {
        // Unsubscribes so this runs for the first rendered frame only; a page already shown by an
        // earlier SelectedPage change is left alone.
        ContentRendered -= OnFirstFrameRendered;
        if (!_isDisposed && _shownPage == null)
            ShowSelectedPage();
    });

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e) =>
        SafeCallback.Run("ConfigEditor.SelectedPageChanged", () =>
        {
            if (e.PropertyName == nameof(ConfigEditorViewModel.SelectedPage))
                ShowSelectedPage();
            else if (e.PropertyName == nameof(ConfigEditorViewModel.IsPageLocked))
                ApplyPageLock();
        });

    /// <summary>Disables the pages while they are locked and restores focus afterwards.</summary>
    private void ApplyPageLock()
    {
        var isLocked = _viewModel.IsPageLocked;
        // IsEnabled already matching the wanted state means nothing changed, so a repeated
        // notification cannot overwrite the saved focus.
        if (PageContent.IsEnabled == !isLocked)
            return;

        if (isLocked)
        {
            var focused = Keyboard.FocusedElement as DependencyObject;
            _focusBeforeLock = focused != null && PageContent.IsAncestorOf(focused)
                ? Keyboard.FocusedElement
                : null;
            PageContent.IsEnabled = false;
        }
        else
        {
            PageContent.IsEnabled = true;
            var restored = _focusBeforeLock;
            _focusBeforeLock = null;
            // Focus is restored only if the element is still visible, enabled, inside the pages,
            // and the window is active.
            if (restored is UIElement element
                && element.IsVisible
                && element.IsEnabled
                && PageContent.IsAncestorOf(element)
                && IsActive)
                element.Focus();
        }
    }

    private void ShowSelectedPage()
    {
        var page = _viewModel.SelectedPage;
        var view = page == null ? null : PageViewFor(page);

        // Reselecting the page that is already shown, or null while nothing is shown, does
        // nothing.
        if (ReferenceEquals(view, _shownPage))
            return;

        // A pending entrance for the previous page must not start its animation after the switch.
        _entrance?.Cancel();
        _entrance = null;

        // The issues view is removed and dropped from the cache rather than hidden, so the next
        // visit builds a fresh one.
        if (_shownPage is IssuesView issues)
            ForgetPage(issues);
        else if (_shownPage != null)
        {
            // Clearing the running fade releases its hold on Opacity before the old page is
            // hidden.
            _shownPage.BeginAnimation(OpacityProperty, null);
            _shownPage.Visibility = Visibility.Hidden;
        }

        _shownPage = view;
        if (view == null)
            return;

        // The presets page keeps its scroll position between visits; every other page opens at the
        // top.
        if (view is not PresetsView)
            ScrollToTop(view);

        // Starting at opacity 0 and 40 units down matches the From values in AnimateIn, so the
        // first animated frame does not jump.
        view.BeginAnimation(OpacityProperty, null);
        view.Opacity = 0;
        view.RenderTransform = new TranslateTransform(0, PageEnterRise);
        view.Visibility = Visibility.Visible;
        _entrance = new PageEntrance(this, view);
        _entrance.Start();
    }

    private void ForgetPage(FrameworkElement view)
    {
        view.BeginAnimation(OpacityProperty, null);
        PageContent.Children.Remove(view);
        view.DataContext = null;

        // The matches are copied with ToList before removal, because the dictionary cannot change
        // while it is being enumerated.
        foreach (var entry in _pageViews.Where(entry => entry.Value == view).ToList())
            _pageViews.Remove(entry.Key);
    }

    private FrameworkElement PageViewFor(PageViewModel page)
    {
        var key = page.Content ?? page;
        if (_pageViews.TryGetValue(key, out var cached))
            return cached;

        var view = (FrameworkElement)(page.Content switch
        {
            PresetsViewModel => new PresetsView(),
            GlobalSettingsViewModel => new GlobalSettingsView(),
            ElementSetupViewModel => new ElementSetupView(),
            IssuesViewModel => new IssuesView(),
            _ => new TextBlock { Margin = new Thickness(24, 16, 24, 16), Text = page.Description, TextWrapping = TextWrapping.Wrap }
        });

        view.DataContext = page.Content;
        // New views start collapsed, so adding them to PageContent does not show them until a
        // caller sets their visibility.
        view.Visibility = Visibility.Collapsed;
        PageContent.Children.Add(view);
        _pageViews.Add(key, view);
        return view;
    }

    /// <summary>Resets every scroll viewer in the page so it opens from the top.</summary>
    private static void ScrollToTop(DependencyObject root)
    {
        if (root is ScrollViewer scrollViewer)
            scrollViewer.ScrollToHome();

        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
            ScrollToTop(VisualTreeHelper.GetChild(root, index));
    }

    private void AnimateIn(FrameworkElement view)
    {
        _entrance = null;
        // The loading mark is visible only until the first page enters, so this tells the first
        // entrance apart from later ones.
        var firstLoad = LoadingMark.Visibility == Visibility.Visible;
        LoadingMark.Visibility = Visibility.Hidden;

        // The high word of RenderCapability.Tier is the rendering tier; at tier 0, with no
        // hardware acceleration, the page is shown in its final state without animation.
        if (RenderCapability.Tier >> 16 == 0)
        {
            view.Opacity = 1;
            view.RenderTransform = Transform.Identity;
            if (firstLoad)
            {
                // Repaint once before the remaining pages are prepared.
                RepaintOnceAfterFirstPageEntered();
                PrepareNextPageWhenIdle();
            }
            return;
        }

        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(PageFadeMilliseconds)) { EasingFunction = ease };
        var slide = new DoubleAnimation(PageEnterRise, 0, TimeSpan.FromMilliseconds(PageSlideMilliseconds)) { EasingFunction = ease };
        Timeline.SetDesiredFrameRate(fade, PageEnterFrameRate);
        Timeline.SetDesiredFrameRate(slide, PageEnterFrameRate);
        if (firstLoad)
            slide.Completed += OnFirstPageEntered;
        view.RenderTransform.BeginAnimation(TranslateTransform.YProperty, slide);
        view.BeginAnimation(OpacityProperty, fade);
    }

    private void OnFirstPageEntered(object? sender, EventArgs e) =>
        SafeCallback.Run("ConfigEditor.FirstPageEntered", EnterFirstPage);

    private void EnterFirstPage()
    {
        RepaintOnceAfterFirstPageEntered();
        PrepareNextPageWhenIdle();
    }

    private void RepaintOnceAfterFirstPageEntered()
    {
        if (!_isDisposed)
            GpuRendering.RepaintWindowContent(this);
    }

    /// <summary>Builds the next page that has no view yet once the application is idle.</summary>
    private void PrepareNextPageWhenIdle() =>
        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, PrepareNextPage);

    /// <summary>
    /// Builds at most one view per idle pass and then queues itself again, so this chain continues
    /// until every eligible page has a view.
    /// </summary>
    private void PrepareNextPage() => SafeCallback.Run("ConfigEditor.PreparePage", () =>
    {
        if (_isDisposed)
            return;

        // The issues page is never built ahead of time, and the element setup page is built before
        // the other pages.
        var next = _viewModel.Pages
            .Where(page => page.Content is not IssuesViewModel)
            .OrderBy(page => page.Content is ElementSetupViewModel ? 0 : 1)
            .FirstOrDefault(page => !_pageViews.ContainsKey(page.Content ?? page));
        if (next == null)
            return;

        var view = PageViewFor(next);
        // UpdateLayout forces layout while the window is idle, and the view is then left Hidden
        // rather than Collapsed, which keeps it in layout, so later showing it costs less.
        view.UpdateLayout();
        view.Visibility = Visibility.Hidden;
        PrepareNextPageWhenIdle();
    });

    private void OnRequestClose()
    {
        SafeCallback.Run("ConfigEditor.RequestClose", () =>
        {
            _closeApproved = true;
            Close();
        });
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_closeApproved)
            return;

        SafeCallback.Run("ConfigEditor.Closing", () =>
        {
            // A locked editor always refuses to close; otherwise the view model's ConfirmClose
            // decides.
            if (_viewModel.IsPageLocked || !_viewModel.ConfirmClose())
            {
                e.Cancel = true;
                return;
            }
            _closeApproved = true;
        });
    }

    private void OnClosed(object? sender, System.EventArgs eventArgs) =>
        SafeCallback.Run("ConfigEditor.Closed", Dispose);

    private void Dispose()
    {
        // Closed can only fire once, but the guard makes any further call a no-op.
        if (_isDisposed)
            return;
        _isDisposed = true;
        Closing -= OnClosing;
        Closed -= OnClosed;
        _viewModel.RequestClose -= OnRequestClose;
        _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        _entrance?.Cancel();
        _entrance = null;
        foreach (var view in _pageViews.Values)
            view.DataContext = null;
        _pageViews.Clear();
        _shownPage = null;
        PageContent.Children.Clear();
        _focusBeforeLock = null;
        DataContext = null;
        _viewModel.Dispose();
    }

    /// <summary>
    /// Delays AnimateIn by one frame: the first Rendering callback only marks that a frame has
    /// started, and the second unsubscribes and starts the animation, so the view is already laid
    /// out, visible and transparent when it begins to move.
    /// </summary>
    private sealed class PageEntrance
    {
        private readonly ConfigEditorWindow _window;
        private readonly FrameworkElement _view;
        private bool _pageFrameStarted;

        public PageEntrance(ConfigEditorWindow window, FrameworkElement view)
        {
            _window = window;
            _view = view;
        }

        public void Start() => CompositionTarget.Rendering += OnRendering;

        public void Cancel() => CompositionTarget.Rendering -= OnRendering;

        private void OnRendering(object? sender, System.EventArgs e) =>
            SafeCallback.Run("ConfigEditor.PageEntrance", () =>
            {
                if (!_pageFrameStarted)
                {
                    _pageFrameStarted = true;
                    return;
                }
                Cancel();
                _window.AnimateIn(_view);
            });
    }
}
