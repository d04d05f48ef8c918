/*
 * Four origins of a secondary candidate center; SafeInterior is the default.
 */
namespace Galvoto.Compute.Placement.Secondary;

public enum SecondaryCandidateCenterKind
{
    SafeInterior,
    Event,
    Boundary,
    HostEdgeProjection,
}
