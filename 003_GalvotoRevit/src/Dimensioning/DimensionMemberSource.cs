using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Galvoto.Compute.Elements;

namespace Galvoto.Revit.Dimensioning;

/// <summary>Where a dimensioned member lives and how to reach it.</summary>
/// <remarks>
/// A host element stays in the host's coordinates. A linked element's references
/// are wrapped with <c>CreateLinkReference</c>. Its coordinates map back up to the
/// host through the link instance's total transform.
///
/// <para>
/// A fabrication part offers a referenced hidden edge parallel to its axis as its
/// centreline. Other elements fall back to the element's own reference, or to its
/// stable representation through the link.
/// </para>
/// </remarks>
internal sealed class DimensionMemberSource
{
    private readonly Document _host;
    private readonly RevitLinkInstance? _link;
    private readonly Document _document;
    private readonly Transform _toHost;

    private DimensionMemberSource(Document host, RevitLinkInstance? link, Document document, Transform toHost)
    {
        _host = host; _link = link; _document = document; _toHost = toHost;
    }

    public static DimensionMemberSource? Of(Document host, long? linkInstanceId)
    {
        if (linkInstanceId is not { } id)
            return new DimensionMemberSource(host, null, host, Transform.Identity);
        if (host.GetElement(RevitApiCompatibilityExtensions.CreateElementId(id)) is not RevitLinkInstance { } link
            || link.GetLinkDocument() is not { } document)
            return null;
        return new DimensionMemberSource(host, link, document, link.GetTotalTransform());
    }

    /// <summary>A host member is a bare <see cref="ElementKey.Host"/> key;
    /// a linked member is addressed under its link instance.</summary>
    public ElementKey Key(long id) =>
        _link is null ? ElementKey.Host(id) : ElementKey.Linked(_link.Id.GetIdValue(), id);

    public Element Get(long id) => _document.GetElement(RevitApiCompatibilityExtensions.CreateElementId(id));

    public Line? Axis(Element element) =>
        element.Location is LocationCurve { Curve: Line axis }
            ? (_link is null ? axis : (Line)axis.CreateTransformed(_toHost))
            : null;

    public Reference? Centerline(Element element)
    {
        if (element is FabricationPart part && FabricationCenterline(part) is { } reference)
            return _link is null ? reference : reference.CreateLinkReference(_link);
        return _link is null
            ? new Reference(element)
            : Reference.ParseFromStableRepresentation(_host, $"{_link.UniqueId}:0:RVTLINK:{element.Id.GetIdValue()}:0:LINEAR");
    }

    private static Reference? FabricationCenterline(FabricationPart part)
    {
        if (part.Location is not LocationCurve { Curve: Line axis })
            return null;
        return FabricationHidden(part)
            .Where(x => x.Geometry is Line edge
                && edge.Reference is not null
                && Math.Abs(Math.Abs(x.ToHost.OfVector(edge.Direction).DotProduct(axis.Direction)) - 1.0) < 1e-6)
            .Select(x => ((Line)x.Geometry).Reference!)
            .FirstOrDefault();
    }

    /// <summary>A fabrication part's sides as <see cref="Faces"/> records,
    /// read off its referenced hidden points.</summary>
    /// <remarks>
    /// A point that lies level with the axis but away from it yields a side. Its
    /// normal is the horizontal direction from the axis to the point. Its map
    /// carries a point onto the line through the side running along the axis.
    /// </remarks>
    private IEnumerable<(Reference Reference, XYZ Normal, Func<XYZ, XYZ> OnPlane)> FabricationSides(FabricationPart part)
    {
        if (part.Location is not LocationCurve { Curve: Line axis })
            yield break;
        var along = _toHost.OfVector(axis.Direction).Normalize();
        foreach (var (geometry, toHost) in FabricationHidden(part))
        {
            if (geometry is Point point
                && point.Reference is { } reference
                && point.Coord is var centre && toHost.OfPoint(centre) is var c
                && (c - axis.Origin) is var from
                && from - axis.Direction * from.DotProduct(axis.Direction) is var perpendicular
                && Math.Abs(perpendicular.Z) <= 0.001
                && new XYZ(perpendicular.X, perpendicular.Y, 0).GetLength() >= 0.001
                && _toHost.OfPoint(c) is var side)
                yield return (
                    _link is null ? reference : reference.CreateLinkReference(_link),
                    _toHost.OfVector(new XYZ(perpendicular.X, perpendicular.Y, 0)).Normalize(),
                    q => side + along * (q - side).DotProduct(along));
        }
    }

    /// <summary>A part's geometry at fine detail, hidden objects included, with the
    /// transform from each nested instance's symbol space to the part's document.</summary>
    private static IEnumerable<(GeometryObject Geometry, Transform ToHost)> FabricationHidden(FabricationPart part)
    {
        // References must be computed and hidden objects included, because the centreline edges
        // and side points are hidden.
        var options = new Options { ComputeReferences = true, IncludeNonVisibleObjects = true, DetailLevel = ViewDetailLevel.Fine };
        if (part.get_Geometry(options) is not { } geometry)
            return [];
        return Walk(geometry, Transform.Identity);

        static IEnumerable<(GeometryObject, Transform)> Walk(GeometryElement geometry, Transform toSource)
        {
            foreach (var geometries in geometry)
                switch (geometries)
                {
                    case GeometryInstance instance:
                        // The parent transform goes on the left, so a nested point maps through
                        // its own instance first and then outward to the part's document.
                        foreach (var inner in Walk(instance.GetSymbolGeometry(), toSource.Multiply(instance.Transform)))
                            yield return inner;
                        break;
                    default:
                        yield return (geometries, toSource);
                        break;
                }
        }
    }

    /// <summary>Each referenced planar face, with its normal in the host model and
    /// the map projecting a host point onto it and back to the host model.</summary>
    public IEnumerable<(Reference Reference, XYZ Normal, Func<XYZ, XYZ> OnPlane)> Faces(
        Element element, View? hostView)
    {
        if (element is FabricationPart part)
        {
            foreach (var side in FabricationSides(part))
                yield return side;
            yield break;
        }
        var options = new Options { ComputeReferences = true };
        // The view belongs to the host document, so it is set only for host elements.
        if (_link is null)
            options.View = hostView;
        if (element.get_Geometry(options) is not { } geometry)
            yield break;
        var toSource = _toHost.Inverse;
        // Only top-level solids are read, so faces inside geometry instances are not returned.
        foreach (var face in geometry.OfType<Solid>().SelectMany(solid => solid.Faces.Cast<Face>()).OfType<PlanarFace>())
        {
            if (face.Reference is null)
                continue;
            var reference = _link is null ? face.Reference : face.Reference.CreateLinkReference(_link);
            yield return (
                reference,
                _toHost.OfVector(face.FaceNormal),
                point => face.Project(toSource.OfPoint(point)) is { } projection ? _toHost.OfPoint(projection.XYZPoint) : null);
        }
    }

}
