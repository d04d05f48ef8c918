/*
 * Reports whether a duct has placement geometry, and its empty pixel area.
 */
using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Pipeline;

public interface IDuctHostSpaceScorer
{
    bool HasPlacementGeometry(ElementKey id);

    double GetEmptyPixelArea(ElementKey id);
}
