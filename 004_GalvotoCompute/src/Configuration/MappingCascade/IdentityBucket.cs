namespace Galvoto.Compute.Configuration.MappingCascade;

/// <summary>
/// Compute-layer carrier — one Make|Model bucket awaiting cascade decision.
/// Generic on the caller's corpus-row payload so the same builder serves every caller.
/// </summary>
public sealed record IdentityBucket<TPayload>(
    long RepresentativeElementId,
    TPayload Representative,
    int VisibleCount);
