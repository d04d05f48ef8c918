using System.Collections.Generic;

namespace Galvoto.Compute.Emz;

/// <summary>
/// Bundles the primary attach region with the optional fallback regions.
/// </summary>
public sealed record EmzDualAttachRegions(
    EmzAttachRegion Primary,
    IReadOnlyList<EmzAttachRegion> Fallbacks);
