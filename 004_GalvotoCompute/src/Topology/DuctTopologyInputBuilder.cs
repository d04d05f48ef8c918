/*
 * Converts a pipeline model's normalized duct topology elements into the duct topology stage's
 * input. The model overload pulls out the view context and element list and hands them to the
 * explicit overload. That overload null-checks both and maps each element into a node, ordered by
 * element id; no state is kept between calls.
 */
using System.Collections.Generic;
using System.Linq;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;

namespace Galvoto.Compute.Topology;

/// <summary>
/// Projects a pipeline model's topology elements into the duct topology stage's input contract.
/// Stateless.
/// </summary>
public sealed class DuctTopologyInputBuilder : IDuctTopologyInputBuilder
{
    /// <inheritdoc />
    public DuctTopologyInput Build(PipelineModel model)
    {
        Guard.ThrowIfNull(model, nameof(model));
        return Build(model.ViewContext, model.DuctTopologyElements);
    }

    public DuctTopologyInput Build(
        RawViewContext viewContext,
        IReadOnlyList<NormalizedDuctTopologyElement> topologyElements)
    {
        Guard.ThrowIfNull(viewContext, nameof(viewContext));
        Guard.ThrowIfNull(topologyElements, nameof(topologyElements));

        // Ordering by ElementId makes node order independent of the source list's order, and
        // ToArray fixes the result at call time; an empty element list yields an empty Nodes
        // array.
        var nodes = topologyElements
            .OrderBy(element => element.ElementId)
            .Select(element => new DuctTopologyInputNode
            {
                ElementId = element.ElementId,
                SourceKind = element.SourceKind,
                ElementGroup = element.ElementGroup,
                FamilyName = element.FamilyName,
                TypeName = element.TypeName,
                TaggingInstanceName = element.TaggingInstanceName,
                Connectors = element.Connectors,
                StartPoint = element.StartPoint,
                EndPoint = element.EndPoint,
                ClassificationSignals = element.ClassificationSignals,
            })
            .ToArray();

        return new DuctTopologyInput { ViewContext = viewContext, Nodes = nodes };
    }
}
