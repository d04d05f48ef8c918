using Galvoto.Compute.Configuration;

namespace Galvoto.Compute.Configuration.MappingCascade;

/// <summary>
/// Describes the displayed content types for a tag.
/// </summary>
/// <param name="Identity">The frozen semantic identity for the tag.</param>
/// <param name="DisplayedContentTypes">The ordered content types bound to the tag.</param>
/// <param name="Confidence">The final confidence for the tag content mapping.</param>
/// <param name="Rationale">The source-backed rationale for the chosen content types.</param>
public sealed record TagContentDecision(
    TagIdentity Identity,
    IReadOnlyList<ContentType> DisplayedContentTypes,
    MappingConfidence Confidence,
    string Rationale);
