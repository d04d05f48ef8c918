using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Placement.Overflow;
using Galvoto.Compute.Placement.Secondary;

namespace Galvoto.Compute.Placement.Replay;

/// <summary>Freezes all deterministic orchestrator inputs so a compute change can be replayed against a fixed view.</summary>
public sealed record PlacementScene(
    GlobalPlacementSettings Settings,
    DuctInsideLayoutProfile DuctInsideLayout,
    SecondaryGroupLayoutProfile SecondaryGroupLayout,
    OverflowVisualFrame? OverflowVisualFrame,
    IReadOnlyList<PlacementCandidate> Candidates,
    IReadOnlyList<ElementPlacementGeometry> Elements,
    IReadOnlyList<PreExistingTagObstacle> PreExistingTagObstacles,
    IReadOnlyList<RawViewObstacle> ViewObstacles,
    PlacementCropBoundary CropBoundary)
{
    /// <summary>Runs the orchestrator exactly as the plugin would.</summary>
    public PlacementOrchestratorOutput Run(
        DebugDrawCallback? debugDraw = null,
        Action<PlacedTag>? primaryPlaced = null,
        Action<SecondaryGroupPlacementResult>? secondaryGroupPlaced = null)
    {
        var orchestrator = new PlacementOrchestrator(Settings, DuctInsideLayout, OverflowVisualFrame)
        {
            PrimaryPlaced = primaryPlaced,
            SecondaryGroupPlaced = secondaryGroupPlaced,
            SecondaryGroupLayout = SecondaryGroupLayout
        };
        return orchestrator.RunPlacement(Candidates, Elements, PreExistingTagObstacles, ViewObstacles, CropBoundary, debugDraw);
    }

    /// <summary>Scores every distinct duct host in scene order. Kept off the default replay to stay cheap.</summary>
    public (int Count, string Hash) ScoreAllDuctHosts()
    {
        // Hosts are deduplicated by element id in first-seen candidate order, so the first
        // candidate's geometry wins and the hash stays stable across replays.
        var hosts = new List<ElementPlacementGeometry>();
        var seen = new HashSet<ElementKey>();
        foreach (var candidate in Candidates)
        {
            if (seen.Add(candidate.Geometry.ElementId)) hosts.Add(candidate.Geometry);
        }

        // View markers are left out of the scored obstacles, and a null obstacle list scores
        // against nothing.
        var scorer = new DuctHostSpaceScorer(
            hosts, Elements, ViewObstacles?.Where(obstacle => obstacle.Kind != RawViewObstacleKind.ViewMarker).ToList() ?? [],
            PreExistingTagObstacles, Settings.InsideHostInsetMm);
        var lines = new List<string>();
        foreach (var host in hosts)
        {
            // Non-duct hosts still reach the scorer as context but get no line, so Count is the
            // number of duct hosts only.
            if (host.ElementGroup != ElementGroup.Duct) continue;
            // The round-trip "R" format keeps every bit of the area, so any numeric drift changes
            // the hash.
            lines.Add($"{host.ElementId}\t{scorer.GetEmptyPixelArea(host.ElementId):R}");
        }

        var fingerprint = RunFingerprint.FromLines(lines);
        return (lines.Count, fingerprint.Hash);
    }

    /// <summary>Same scope and order as <see cref="OrchestratorDiagnosticsLogger"/>, so replay and Revit disagreements are diffable.</summary>
    public static RunFingerprint FingerprintOf(PlacementOrchestratorOutput output)
    {
        // A null secondary result list fingerprints the same as an empty one.
        return RunFingerprint.OfPlacements(output.PlacedTags, output.FailedCandidates, output.SecondaryResults ?? []);
    }
}
