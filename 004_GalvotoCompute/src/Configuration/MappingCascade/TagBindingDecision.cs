using Galvoto.Compute.Configuration;

namespace Galvoto.Compute.Configuration.MappingCascade;

/// <summary>
/// Describes how an approved element is bound to an approved tag.
/// </summary>
/// <param name="Host">The frozen semantic identity for the host element.</param>
/// <param name="Tag">The frozen semantic identity for the tag attached to the host.</param>
/// <param name="CoveredContentTypes">The subset of displayed content types on the tag that apply to the host.</param>
/// <param name="IsEnabled">True when the tag-host binding should be emitted as enabled.</param>
/// <param name="Confidence">The final confidence for the pairing.</param>
/// <param name="Rationale">The source-backed rationale for the pairing.</param>
public sealed record TagBindingDecision(
    ElementIdentity Host,
    TagIdentity Tag,
    IReadOnlyList<ContentType> CoveredContentTypes,
    bool IsEnabled,
    MappingConfidence Confidence,
    string Rationale);
