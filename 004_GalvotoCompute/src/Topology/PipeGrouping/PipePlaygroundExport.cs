using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Topology.PipeGrouping;

// Flat export of grouped pipes for a diagnostic view: a name and the orientation buckets.
public sealed record PipePlaygroundExport(
    string Name,
    IReadOnlyList<PipePlaygroundBucket> Buckets);

// One orientation bucket of a playground export: a (direction, slope) pair, holding the pipes laid in it.
public sealed record PipePlaygroundBucket(
    double DirectionDegrees,
    double SlopeMmPerM,
    IReadOnlyList<PipePlaygroundPipe> Pipes);

// One pipe: enough for a boxes-only render. SystemAbbreviation is settable so it can be filled in afterwards.
public sealed record PipePlaygroundPipe(
    ElementKey Id,
    double YMm,
    double DiameterMm,
    double AlongStartMm,
    double AlongEndMm)
{
    /// <summary>
    /// Null until set. Equality and hashing include it, so changing it while the pipe is a set
    /// member or dictionary key breaks lookup.
    /// </summary>
    public string? SystemAbbreviation { get; set; }
}
