namespace Galvoto.Compute.Placement.Secondary;

/// <summary>
/// Runs a lazy secondary search region by region, handing each legal area to the caller as soon as
/// it is found. Built by <see cref="SecondaryLegalAreaFinder"/> with the search's host-frame inputs.
/// </summary>
internal sealed class SecondaryLegalAreaStream
{
    private readonly Func<Func<SecondaryLegalArea, bool>, Func<double, bool>, Func<bool>, SecondaryLazySearchStats> _run;

    internal SecondaryLegalAreaStream(
        Func<Func<SecondaryLegalArea, bool>, Func<double, bool>, Func<bool>, SecondaryLazySearchStats> run)
        => _run = run;

    /// <summary>
    /// visitArea returns false to stop the sweep; shouldStopRemaining skips a region whose route lower
    /// bound cannot beat the incumbent, and only when hasLeaderBound says a finite bound exists.
    /// </summary>
    public SecondaryLazySearchStats Run(
        Func<SecondaryLegalArea, bool> visitArea,
        Func<double, bool> shouldStopRemaining,
        Func<bool> hasLeaderBound)
        => _run(visitArea, shouldStopRemaining, hasLeaderBound);
}
