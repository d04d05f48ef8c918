namespace Galvoto.Compute.Emz;

/// <summary>
/// Rendered tag header and preview geometry for EMZ placement without leaders.
/// </summary>
/// <param name="CandidateId">Candidate identifier for diagnostics and quarantine.</param>
/// <param name="TagFamilyName">RCX-owned RCTD tag family name.</param>
/// <param name="TagTypeName">RCX-owned RCTD tag type name.</param>
/// <param name="TextLines">Detail text lines used when the member tag is created in a transaction.</param>
/// <param name="RelativeCenterOffset">Center transform from the member origin to the child DPS tag center.</param>
/// <param name="WidthMm">Child DPS tag width from RCTD metadata.</param>
/// <param name="HeightMm">Child DPS tag height from RCTD metadata.</param>
public sealed record EmzTagMember(
    string CandidateId,
    string TagFamilyName,
    string TagTypeName,
    IReadOnlyList<string> TextLines,
    EmzPoint RelativeCenterOffset,
    double WidthMm,
    double HeightMm);
