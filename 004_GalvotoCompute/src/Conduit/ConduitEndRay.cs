namespace Galvoto.Compute.Conduit;

/// <summary>One placed conduit's open end: its position and the way its last leg is aimed.</summary>
public sealed record ConduitEndRay
{
    /// <summary>The conduit this end belongs to.</summary>
    public required long Id { get; init; }

    /// <summary>Which end of the conduit this is.</summary>
    public required string EndName { get; init; }

    /// <summary>The coordinate the end sits at.</summary>
    public required MillimetrePoint Point { get; init; }

    /// <summary>The direction the final leg has come from, pointing past the end: the way a new
    /// elbow continues.</summary>
    public required MillimetreVector Outward { get; init; }

    /// <summary>The length of the last leg already there, before any new part is added.</summary>
    public required double ExistingLengthMm { get; init; }
}
