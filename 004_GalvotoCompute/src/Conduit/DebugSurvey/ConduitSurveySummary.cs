namespace Galvoto.Compute.Conduit.DebugSurvey;

/// <summary>
/// Structural summary of the conduit runs in a schematic: counts, per-run spreads and keyed tallies.
/// </summary>
public sealed record ConduitSurveySummary
{
    /// <summary>Number of conduit runs in the schematic.</summary>
    public required int    RunCount           { get; init; }
    /// <summary>Total number of straights over all runs.</summary>
    public required int    StraightCount      { get; init; }
    /// <summary>Total number of fittings over all runs.</summary>
    public required int    FittingCount       { get; init; }
    /// <summary>Number of runs classed as linear.</summary>
    public required int    LinearRunCount     { get; init; }
    /// <summary>Number of runs classed as branched.</summary>
    public required int    BranchedRunCount   { get; init; }
    /// <summary>Number of runs that carry at least one riser.</summary>
    public required int    RunsWithRiser      { get; init; }
    /// <summary>Run class → run count.</summary>
    public required IReadOnlyDictionary<string, int> RunClasses { get; init; }

    /// <summary>Per-run straight count spread.</summary>
    public required NumberSpread StraightsPerRun { get; init; }
    /// <summary>Per-run bend count spread.</summary>
    public required NumberSpread BendsPerRun     { get; init; }
    /// <summary>Per-run length spread, in mm.</summary>
    public required NumberSpread RunLengthMm     { get; init; }

    /// <summary>Bend angle in degrees → count.</summary>
    public required IReadOnlyDictionary<string, int> BendAngles { get; init; }

    /// <summary>Diameter in mm → count.</summary>
    public required IReadOnlyDictionary<string, int> DiametersMm { get; init; }

    /// <summary>Fitting family → usage count.</summary>
    public required IReadOnlyDictionary<string, int> FittingUsage { get; init; }

    /// <summary>Bend statistics per fitting family.</summary>
    public required IReadOnlyList<FittingBendStats> FittingBends { get; init; }

    /// <summary>Termination name → count.</summary>
    public required IReadOnlyDictionary<string, int> Terminations { get; init; }

    /// <summary>Run signature patterns found in the schematic.</summary>
    public required IReadOnlyList<SignaturePattern> Signatures { get; init; }
}
