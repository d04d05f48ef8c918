using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using Galvoto.Compute.Align;

namespace Galvoto.Revit.Align;

/// <summary>Lets the first Align pick land only on what Align can rotate: tags, section boxes and elements with a clear axis.</summary>
internal sealed class AlignTargetSelectionFilter : ISelectionFilter
{
    public bool AllowElement(Element elem) =>
        elem is IndependentTag
        || elem.Category is { } category && category.GetBuiltInCategory() == BuiltInCategory.OST_SectionBox
        || AlignModelElementApplier.CanAlign(elem);

    public bool AllowReference(Reference reference, XYZ position) => false;
}

/// <summary>Lets the reference pick land on an edge, a flat face or an element body that has a readable plan axis.</summary>
internal sealed class AlignReferenceSelectionFilter : ISelectionFilter
{
    private readonly Document _document;

    public AlignReferenceSelectionFilter(Document document) => _document = document;

    public bool AllowElement(Element elem) => elem is not null;

    public bool AllowReference(Reference reference, XYZ position)
    {
        try
        {
            AlignReferenceAxisReader.ReadDirection(_document, reference);
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }
}

/// <summary>Reads the plan direction a picked reference stands for.</summary>
internal static class AlignReferenceAxisReader
{
    /// <summary>
    /// An edge gives its own direction, a flat face the horizontal line along it, and an element
    /// body its location line or its family's hand direction. The result is flat and unit length.
    /// </summary>
    public static XYZ ReadDirection(Document document, Reference reference)
    {
        var element = document.GetElement(reference)
            ?? throw new InvalidOperationException("Align: the reference element was not found.");
        XYZ? direction = element.GetGeometryObjectFromReference(reference) switch
        {
            Edge edge => Along(edge.AsCurve()),
            PlanarFace face => face.FaceNormal.CrossProduct(XYZ.BasisZ),
            Curve curve => Along(curve),
            _ => null,
        };
        direction ??= BodyAxis(element);
        if (direction is null || AlignAngleMath.XyLength(direction.X, direction.Y) < 1e-6)
            throw new InvalidOperationException("Align: the reference has no horizontal axis. Pick an edge or an element with a clear primary axis.");
        return new XYZ(direction.X, direction.Y, 0).Normalize();
    }

    internal static XYZ? BodyAxis(Element element) => element.Location switch
    {
        LocationCurve { Curve: Line line } => Along(line),
        _ when element is FamilyInstance instance => instance.HandOrientation,
        _ => null,
    };

    private static XYZ? Along(Curve? curve) =>
        curve is null ? null : curve.GetEndPoint(1) - curve.GetEndPoint(0);
}

/// <summary>Turns a tag so its text reads along the axis.</summary>
internal static class AlignTagApplier
{
    public static void Apply(Document document, IndependentTag tag, XYZ axis)
    {
        var view = document.GetElement(tag.OwnerViewId) as View;
        var angle = view is null
            ? AlignAngleMath.ModelXyAngleRadians(axis.X, axis.Y)
            : AlignAngleMath.ProjectModelDirectionToViewAngleRadians(
                axis.X, axis.Y, view.RightDirection.X, view.RightDirection.Y, view.UpDirection.X, view.UpDirection.Y);
        // A free rotation is only accepted on a tag in any-model-direction mode.
        tag.TagOrientation = TagOrientation.AnyModelDirection;
        tag.RotationAngle = AlignAngleMath.NormalizePositiveRadians(AlignAngleMath.NormalizeToTagReadableRadians(angle));
    }
}

/// <summary>Turns a 3D view's section box about its own centre so its sides run along the axis.</summary>
internal static class AlignSectionBoxApplier
{
    public static View3D ResolveOwnerView3D(Document document, Element sectionBox)
    {
        if (document.GetElement(sectionBox.OwnerViewId) is View3D owner)
            return owner;
        // A section box element that names no owner belongs to the one 3D view showing a box.
        return new FilteredElementCollector(document).OfClass(typeof(View3D)).Cast<View3D>()
                   .FirstOrDefault(view => !view.IsTemplate && view.IsSectionBoxActive)
               ?? throw new InvalidOperationException("Align: no 3D view owns this section box.");
    }

    public static void Apply(View3D view, XYZ axis)
    {
        var box = view.GetSectionBox();
        var transform = box.Transform;
        var current = AlignAngleMath.ModelXyAngleRadians(transform.BasisX.X, transform.BasisX.Y);
        var target = AlignAngleMath.ModelXyAngleRadians(axis.X, axis.Y);
        var delta = AlignAngleMath.SmallestUndirectedDeltaRadians(current, target);
        // The box turns about its own centre, so it keeps covering the same place.
        var centre = transform.OfPoint((box.Min + box.Max) / 2);
        box.Transform = Transform.CreateRotationAtPoint(XYZ.BasisZ, delta, centre).Multiply(transform);
        view.SetSectionBox(box);
    }
}

/// <summary>Turns a model element about a vertical line through its middle so its axis runs along the reference.</summary>
internal static class AlignModelElementApplier
{
    public static bool CanAlign(Element element) =>
        element.Location switch
        {
            LocationPoint => element is FamilyInstance,
            LocationCurve { Curve: Line line } => Math.Abs(line.Direction.Z) < 1e-6,
            _ => false,
        };

    public static void Apply(Document document, Element element, XYZ axis)
    {
        var own = AlignReferenceAxisReader.BodyAxis(element)
                  ?? throw new InvalidOperationException("Align: the element has no clear primary axis.");
        var delta = AlignAngleMath.SmallestUndirectedDeltaRadians(
            AlignAngleMath.ModelXyAngleRadians(own.X, own.Y),
            AlignAngleMath.ModelXyAngleRadians(axis.X, axis.Y));
        if (Math.Abs(delta) < 1e-9)
            return;
        var centre = element.Location switch
        {
            LocationCurve { Curve: { } curve } => (curve.GetEndPoint(0) + curve.GetEndPoint(1)) / 2,
            LocationPoint point => point.Point,
            _ => throw new InvalidOperationException("Align: the element has no location."),
        };
        if (!element.Location.Rotate(Line.CreateBound(centre, centre + XYZ.BasisZ), delta))
            throw new InvalidOperationException("Align: Revit did not rotate the element.");
    }
}
