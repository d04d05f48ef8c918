// Stand-in for Revit's API (RevitAPIUI): an open document in the UI. There is no display: the active view is
// the document's, view changes requested here apply on the session's next idle, zooms are printed.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI;

public class UIDocument : IDisposable
{
    private readonly List<ElementId> _openViewIds = new();
    private View? _requestedView;

    public UIDocument(Document document)
    {
        Document = document;
        Selection = new Selection.Selection(this);
        if (document.ActiveView is { } view)
            _openViewIds.Add(view.Id);
    }

    public Document Document { get; }

    public Selection.Selection Selection { get; }

    public View ActiveView
    {
        get => Document.ActiveView;
        set => Activate(value ?? throw new ArgumentNullException(nameof(value)));
    }

    public IList<UIView> GetOpenUIViews() => _openViewIds.Select(id => new UIView(id)).ToList();

    /// <summary>The view becomes active when Revit is next idle, not during this call.</summary>
    public void RequestViewChange(View view) => _requestedView = view ?? throw new ArgumentNullException(nameof(view));

    public void ShowElements(ICollection<ElementId> elementIds)
    {
        Console.WriteLine("[UI] show elements " + string.Join(", ", elementIds));
    }

    internal void ApplyRequestedViewChange()
    {
        var view = _requestedView;
        _requestedView = null;
        if (view is not null) Activate(view);
    }

    internal void Activate(View view)
    {
        Document.ActiveView = view;
        if (!_openViewIds.Contains(view.Id)) _openViewIds.Add(view.Id);
        Console.WriteLine($"[UI] active view: {view.Name} ({view.Id})");
    }

    public void Dispose()
    {
    }
}

public class UIView : APIObject
{
    internal UIView(ElementId viewId) => ViewId = viewId;

    public ElementId ViewId { get; }

    public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2) =>
        Console.WriteLine($"[UI] zoom view {ViewId} to ({Format(viewCorner1)}) - ({Format(viewCorner2)})");

    private static string Format(XYZ p) => FormattableString.Invariant($"{p.X:0.###}, {p.Y:0.###}, {p.Z:0.###}");
}
