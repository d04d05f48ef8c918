namespace Galvoto.Compute.Placement.Secondary;

/// <summary>
/// Generates the candidate centers of one legal area on demand, for searches that defer candidate
/// generation. Built by <see cref="SecondaryLegalAreaFinder"/> with the search's host-frame inputs.
/// </summary>
internal sealed class SecondaryCandidateFactory
{
    internal delegate IReadOnlyList<SecondaryCandidateCenter> Generator(
        SecondaryLegalArea area, Func<double, bool> shouldStopCandidate, ref int stableOrder);

    private readonly Generator _generate;

    internal SecondaryCandidateFactory(Generator generate) => _generate = generate;

    /// <summary>stableOrder keeps increasing across calls, so candidate indices never restart per area.</summary>
    public IReadOnlyList<SecondaryCandidateCenter> Generate(
        SecondaryLegalArea area, Func<double, bool> shouldStopCandidate, ref int stableOrder)
        => _generate(area, shouldStopCandidate, ref stableOrder);
}
