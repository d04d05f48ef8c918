/*
 * Builds a graph of conduits and fittings from Revit connectors. Read picks its scope first: the
 * whole document when the count is at most the cap, otherwise only the view's elements. ReadNode
 * turns each element's end connectors into ports. A port names its neighbour only when that
 * neighbour is inside the scope; otherwise it records where the port leads. Positions are
 * converted from feet to millimetres on the way in.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Galvoto.Compute.Conduit;
using Galvoto.Compute.Conduit.DebugSurvey;

namespace Galvoto.Revit.DebugConduitSurvey;

/// <summary>
/// Reads the live conduit core straight off the Revit elements and their connectors, so the study
/// describes the modeller's actual drawing rather than our reading of it.
/// </summary>
internal static class ConduitNetworkReader
{
    private const double FeetToMm = 304.8;
    // up to this many conduits and fittings the whole model is read; above it only the view's elements
    private const int MaxElements = 20000;
    /// <summary>
    /// Stands in for the category of a conduit or fitting neighbour that lies outside the scope.
    /// </summary>
    private const string OutsideView = "(outside the surveyed scope)";

    public static ConduitNetwork Read(Document document, View view)
    {
        Dictionary<long, Element> elements = [];
        List<NetworkNode> nodes = [];
        int nonLineConduits = 0;

        ElementMulticategoryFilter filter = new([BuiltInCategory.OST_Conduit, BuiltInCategory.OST_ConduitFitting]);
        // Counting the whole document first decides whether the view filter is needed at all.
        int documentTotal = new FilteredElementCollector(document).WherePasses(filter).WhereElementIsNotElementType().GetElementCount();
        bool wholeModel = documentTotal <= MaxElements;
        List<Element> everything = (wholeModel
            ? new FilteredElementCollector(document)
            : new FilteredElementCollector(document, view.Id))
            .WherePasses(filter)
            .WhereElementIsNotElementType()
            .ToList();
        // This can only trip in view mode, because in whole-model mode the list count equals
        // documentTotal. For example, 25000 in the model and 21000 in the view throws, while 8000
        // in the view goes ahead.
        if (everything.Count > MaxElements)
        {
            throw new InvalidOperationException(
                $"The model has {documentTotal} conduits and fittings and the view shows {everything.Count}. The survey stops above {MaxElements}. Open a smaller view.");
        }

        // Ids of every element read, used to decide whether a connected element counts as an
        // in-scope neighbour or as an external one.
        HashSet<long> scope = everything.Select(element => element.Id.GetIdValue()).ToHashSet();

        foreach (Conduit conduit in everything.OfType<Conduit>())
        {
            // Curved conduits are only counted here; they are still read as nodes below.
            if (conduit.Location is not LocationCurve { Curve: Line })
            {
                nonLineConduits++;
            }

            ConduitType? type = document.GetElement(conduit.GetTypeId()) as ConduitType;
            NetworkNode? node = ReadNode(
                conduit,
                NetworkNodeKind.Conduit,
                type is null ? conduit.Name : $"{type.FamilyName}: {type.Name}",
                partType: null,
                conduit.ConnectorManager,
                conduit.Diameter * FeetToMm,
                scope);
            // A null node means the element has no connector manager, so it is left out of both
            // nodes and elements.
            if (node is null)
            {
                continue;
            }

            nodes.Add(node);
            elements[node.Id] = conduit;
        }

        // The category filter leaves only conduit fittings among the family instances, so conduits
        // are never visited twice.
        foreach (FamilyInstance fitting in everything.OfType<FamilyInstance>())
        {
            FamilySymbol? symbol = fitting.Symbol;
            NetworkNode? node = ReadNode(
                fitting,
                NetworkNodeKind.Fitting,
                symbol is null ? fitting.Name : $"{symbol.FamilyName}: {symbol.Name}",
                partType: fitting.MEPModel is MechanicalFitting fittingModel ? fittingModel.PartType.ToString() : null,
                fitting.MEPModel?.ConnectorManager,
                diameterMm: null,
                scope);
            if (node is null)
            {
                continue;
            }

            nodes.Add(node);
            elements[node.Id] = fitting;
        }

        return new ConduitNetwork { Nodes = nodes, Elements = elements, NonLineConduits = nonLineConduits, WholeModel = wholeModel };
    }

    private static NetworkNode? ReadNode(
        Element element,
        NetworkNodeKind kind,
        string label,
        string? partType,
        ConnectorManager? connectors,
        double? diameterMm,
        HashSet<long> scope)
    {
        if (connectors == null)
        {
            return null;
        }

        long nodeId = element.Id.GetIdValue();
        List<NetworkPort> ports = [];
        foreach (Connector port in connectors.Connectors)
        {
            // Only end connectors become ports; other connector types are ignored.
            if (port.ConnectorType != ConnectorType.End)
            {
                continue;
            }

            long? neighborId = null;
            string? externalCategory = null;
            // If several in-scope neighbours are connected, the last one wins, while the first
            // external category found is kept. A port can carry both values.
            foreach (Connector other in port.AllRefs)
            {
                Element? owner = other.Owner;
                // Refs back to the element itself are skipped so that it is never recorded as its
                // own neighbour.
                if (owner == null || owner.Id.GetIdValue() == nodeId || owner is MEPSystem)
                {
                    // an MEP system ref is the element's own system membership, not a drawn neighbour
                    continue;
                }

                if (IsConduitOrFitting(owner))
                {
                    long ownerId = owner.Id.GetIdValue();
                    if (scope.Contains(ownerId))
                    {
                        neighborId = ownerId;
                    }
                    else
                    {
                        externalCategory ??= OutsideView;
                    }

                    continue;
                }

                // Any other connected element is described by its category name, or by its API
                // class name when it has no category.
                externalCategory ??= owner.Category?.Name ?? owner.GetType().Name;
            }

            ports.Add(new NetworkPort
            {
                // the payload is feet; the whole network speaks millimetres
                Origin = Point(port.Origin),
                Outward = Outward(port),
                NeighborId = neighborId,
                ExternalCategory = externalCategory
            });
        }

        return new NetworkNode { Id = nodeId, Kind = kind, Label = label, PartType = partType, DiameterMm = diameterMm, Ports = ports };
    }

    private static bool IsConduitOrFitting(Element element)
    {
        // An element with no category gives null, so neither comparison matches and the element is
        // treated as external.
        long? categoryId = element.Category?.Id.GetIdValue();
        return categoryId == (long)BuiltInCategory.OST_Conduit
            || categoryId == (long)BuiltInCategory.OST_ConduitFitting;
    }

    private static MillimetreVector Outward(Connector connector)
    {
        // The direction is copied without the feet factor that positions get.
        XYZ direction = connector.CoordinateSystem.BasisZ;
        return new MillimetreVector(direction.X, direction.Y, direction.Z);
    }

    /// <summary>
    /// Rounds to two decimals; for example, 0.5 ft becomes 152.4 mm.
    /// </summary>
    private static MillimetrePoint Point(XYZ point) => new(
        Math.Round(point.X * FeetToMm, 2),
        Math.Round(point.Y * FeetToMm, 2),
        Math.Round(point.Z * FeetToMm, 2));
}
