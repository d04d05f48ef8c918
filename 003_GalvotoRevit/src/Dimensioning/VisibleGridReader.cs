/*
 * Turns the straight grid lines of either the host model or one chosen linked plan into dimension
 * targets, each paired with a Revit reference. LinkChoices offers only the links that
 * LinkedDuctPlan can read in this view, and Read takes one of those ids as its source. Grids are
 * projected into the view frame in millimetres and returned in a stable name-then-id order.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Galvoto.Compute.Dimensioning;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;
using Galvoto.Revit.Adapters.Families;
using Galvoto.Revit.Adapters.Geometry;

namespace Galvoto.Revit.Dimensioning;

/// <summary>
/// Reads at most one authorized set of grid lines: host model or one optional linked plan fact.
/// <para>
/// 現在ビューで完全に可視な軸芯のみ読む。
/// </para>
/// </summary>
internal static class VisibleGridReader
{
    /// <summary>
    /// Links are sorted by name, then by id, and the label appends the id so that links with the
    /// same name stay distinct.
    /// </summary>
    internal static IEnumerable<(long Instance, string Label)> LinkChoices(Document host, View view) =>
        from link in new FilteredElementCollector(host, view.Id).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>()
        orderby link.Name, link.Id.GetIdValue()
        where LinkedDuctPlan.TryRead(link, view, out _)
        select (link.Id.GetIdValue(), $"{link.Name} [{link.Id.GetIdValue()}]");

    /// <summary>
    /// Because this is an iterator, nothing is read and the unknown-source exception is not thrown
    /// until the sequence is first enumerated.
    /// </summary>
    internal static IEnumerable<(DimensionTarget Target, Reference Reference)> Read(
        Document host, ViewPlan view, ViewCoordinateFrame frame, DimensionGridSource source)
    {
        RevitLinkInstance? linkInstance = null;
        Transform transform;
        IEnumerable<Grid> grids;
        if (source is DimensionGridSource.Host)
        {
            // A host grid must not be hidden on its own or by category, and it must have a
            // bounding box in this view.
            grids = new FilteredElementCollector(host, view.Id).OfClass(typeof(Grid)).Cast<Grid>()
                .Where(g => !g.IsHidden(view) && !view.GetCategoryHidden(g.Category.Id) && g.get_BoundingBox(view) != null);
            transform = Transform.Identity;
        }
        else if (source is DimensionGridSource.Link ls
                 && host.GetElement(RevitApiCompatibilityExtensions.CreateElementId(ls.InstanceId)) is RevitLinkInstance selected
                  && LinkedDuctPlan.TryRead(selected, view, out var plan))
        {
            linkInstance = selected;
            // Linked grids are filtered only by the plan's own hiding rule, not by the host view's
            // category settings.
            grids = plan.Collect().OfClass(typeof(Grid)).Cast<Grid>()
                .Where(g => !plan.IsElementHiddenInSource(g));
            // The link's total transform maps linked coordinates into host space, with identity
            // used if it returns null.
            transform = selected.GetTotalTransform() ?? Transform.Identity;
        }
        else
        {
            // 不明な、または古いリンクをホスト軸へ黙って落とさない。
            throw new InvalidOperationException(
                "The selected grid source is no longer visible. Choose another source.");
        }

        foreach (var g in grids
            .OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(g => g.Id.GetIdValue()))
        {
            // Arcs and other curves that are not lines are skipped.
            if (g.Curve is not Line line) continue;
            var anchor = transform.OfPoint(line.GetEndPoint(0));
            var direction = transform.OfVector(line.Direction);
            var axis = frame.ProjectModelDirectionToView(new Vector3D(direction.X, direction.Y, direction.Z));
            // A grid that runs along the view direction projects to a near-zero vector, so it
            // cannot give a lane.
            if (axis.Length <= 1e-9d) continue;
            var lane = new DimensionGridFrame(
                frame.ProjectModelPointToViewMm(new Point3D(
                    RevitUnitConverter.ToMm(anchor.X),
                    RevitUnitConverter.ToMm(anchor.Y),
                    RevitUnitConverter.ToMm(anchor.Z))),
                axis.Normalize());
            // The link part is 0 for host grids, so a host grid and a linked grid with the same id
            // get different keys.
            var key = new DimensionTargetKey(
                new ElementKey(g.Id.GetIdValue(), linkInstance?.Id.GetIdValue() ?? 0),
                0);
            // A linked grid needs a reference built from the link's unique id and the grid id, so
            // the dimension can attach through the link.
            var reference = linkInstance is null
                ? new Reference(g)
                : Reference.ParseFromStableRepresentation(
                    host, $"{linkInstance.UniqueId}:0:RVTLINK:{g.Id.GetIdValue()}:0:LINEAR");
            yield return (new DimensionTarget(
                key, DimensionTargetKind.Grid, $"grid {g.Name}", lane), reference);
        }
    }
}
