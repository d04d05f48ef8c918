using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;

namespace Galvoto.Revit.Pipeline.ViewVisuals;

/// <summary>Which export callback a captured segment came from. Every value must stay below 8.</summary>
internal enum ViewVisualSource
{
    Face,
    Element,
    Instance,
    FaceEdge,
    FaceSilhouette,
    Curve,
    Polyline
}

/// <summary>How a capture was made: the cached view patched where it changed, or the whole view.</summary>
internal enum ViewVisualsCaptureMode
{
    RegionPatch,
    CachedView
}

/// <summary>
/// Captures what a view draws, element by element, in paper millimetres. A view kept by
/// <see cref="ViewVisualsCache"/> is patched by re-exporting only the elements edited since; otherwise the
/// whole view is exported and kept.
/// </summary>
internal static class ViewVisualsCapture
{
    public static CustomExporter NewExporter(Document document, IExportContext context, bool includeAnnotations = true)
        => new(document, context)
        {
            Export2DIncludingAnnotationObjects = includeAnnotations,
            Export2DGeometricObjectsIncludingPatternLines = false,
            IncludeGeometricObjects = true,
            ShouldStopOnError = false
        };

    public static ViewVisualsCaptureResult Capture(
        Document document,
        View view,
        ViewVisualsFrame frame,
        bool captureAnnotations = true,
        bool forceFull = false)
    {
        var session = ViewVisualsCache.Begin(document, view, frame);
        var stopwatch = Stopwatch.StartNew();
        if (!forceFull && session.TryGetPending(out var pending))
        {
            var targets = new ViewVisualsTargets();
            foreach (var id in pending.DirtyHostIds)
            {
                targets.Add(-1, id);
            }

            var patchContext = new ViewVisualsExportContext(frame, document, null, targets);
            if (targets.HostCount > 0)
            {
                NewExporter(document, patchContext, includeAnnotations: true).Export(view);
            }

            var removed = new HashSet<long>(pending.DirtyHostIds.Concat(pending.DeletedHostIds));
            var merged = ViewVisualsRegionPatch.Merge(pending.FullView, patchContext.Elements, removed, targets.Keys());
            session.StoreFullView(merged, VisibleHostIds(merged));
            return new ViewVisualsCaptureResult
            {
                Mode = ViewVisualsCaptureMode.RegionPatch,
                Elements = merged,
                ExportMs = stopwatch.Elapsed.TotalMilliseconds,
                SignatureMs = session.SignatureMs,
                CacheBypassed = session.Bypassed,
                CachedLinkCount = session.CachedLinkCount
            };
        }

        var context = new ViewVisualsExportContext(frame, document, session);
        NewExporter(document, context, captureAnnotations).Export(view);
        context.StoreLinks();
        // Only a capture with annotations is kept, so a kept view always holds everything the view draws.
        if (captureAnnotations)
        {
            session.StoreFullView(context.Elements, VisibleHostIds(context.Elements));
        }

        return new ViewVisualsCaptureResult
        {
            Mode = ViewVisualsCaptureMode.CachedView,
            Elements = context.Elements,
            FullContext = context,
            ExportMs = stopwatch.Elapsed.TotalMilliseconds,
            SignatureMs = session.SignatureMs,
            CacheBypassed = session.Bypassed,
            CachedLinkCount = session.CachedLinkCount
        };
    }

    private static IEnumerable<long> VisibleHostIds(IReadOnlyList<ViewVisualElement> elements)
        => elements.Where(element => element.LinkInstanceId < 0).Select(element => element.ElementId);
}
