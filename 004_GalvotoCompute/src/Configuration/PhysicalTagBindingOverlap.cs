/*
 * Record pairing one content type with a set of physical binding ids.
 */
namespace Galvoto.Compute.Configuration;

public sealed record PhysicalTagBindingOverlap(
    ContentType ContentType,
    IReadOnlySet<PhysicalBindingId> PhysicalBindingIds);
