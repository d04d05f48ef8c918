// Stand-in for Revit's API (RevitAPIUI): one element of the selection given to the session, as the user would
// pick it: an element id, "link:element" for an element of a linked model, "@x,y,z" for the point picked on it.
using System.Globalization;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection;

internal sealed class GivenPick
{
    private GivenPick(ElementId id, ElementId? linkedId, XYZ? point)
    {
        Id = id;
        LinkedId = linkedId;
        Point = point;
    }

    public ElementId Id { get; }
    public ElementId? LinkedId { get; }
    public XYZ? Point { get; }

    public static GivenPick Parse(string text)
    {
        var at = text.IndexOf('@');
        var ids = (at < 0 ? text : text.Substring(0, at)).Split(':');
        XYZ? point = null;
        if (at >= 0)
        {
            var xyz = text.Substring(at + 1).Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            point = new XYZ(xyz[0], xyz[1], xyz.Length > 2 ? xyz[2] : 0);
        }
        return new GivenPick(
            new ElementId(long.Parse(ids[0], CultureInfo.InvariantCulture)),
            ids.Length > 1 ? new ElementId(long.Parse(ids[1], CultureInfo.InvariantCulture)) : null,
            point);
    }

    /// <summary>The reference the user would get picking this with that object type and filter, or null when it cannot be picked.</summary>
    public Reference? TryPick(Document document, ObjectType objectType, ISelectionFilter? filter)
    {
        var element = document.GetElement(Id);
        if (element is null || (LinkedId is null) == (objectType == ObjectType.LinkedElement)) return null;
        if (filter is not null && !filter.AllowElement(element)) return null;

        Reference reference;
        XYZ? point = Point;
        switch (objectType)
        {
            case ObjectType.Element:
                return new Reference(element);
            case ObjectType.PointOnElement:
                point ??= Centre(element.get_BoundingBox(null));
                reference = Reference.AtPoint(element, point);
                break;
            case ObjectType.LinkedElement:
                if (element is not RevitLinkInstance link || link.GetLinkDocument()?.GetElement(LinkedId!) is not { } linked)
                    return null;
                reference = new Reference(linked).CreateLinkReference(link);
                point ??= reference.GlobalPoint ?? XYZ.Zero;
                break;
            default:
                return null;
        }

        return filter is null || filter.AllowReference(reference, point!) ? reference : null;
    }

    private static XYZ Centre(BoundingBoxXYZ? box) =>
        box is null ? XYZ.Zero : (box.Min + box.Max) / 2;

    public override string ToString() =>
        (LinkedId is null ? Id.ToString() : $"{Id}:{LinkedId}") +
        (Point is null ? "" : FormattableString.Invariant($"@{Point.X},{Point.Y},{Point.Z}"));
}
