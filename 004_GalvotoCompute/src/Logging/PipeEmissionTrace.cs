/*
 * Writes JSON trace records about pipe tag emission to PlacementTraceLogger, each prefixed with a
 * record tag such as PIPE_STRETCH or PIPE_OUTCOME. RuleDropped records one dropped rule. Emission
 * records each stretch decision, then gives each pipe a verdict on why it did or did not end up
 * with a tag candidate. Outcomes records the final fate of each pipe candidate after placement.
 * Every public method returns at once when tracing is disabled, so its lookups are built only
 * while tracing is on.
 */
using System.Text.Json;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Topology.PipeRuns;

namespace Galvoto.Compute.Logging;

public static class PipeEmissionTrace
{
    public static void RuleDropped(
        NormalizedElement element,
        ContentType content,
        string reason)
    {
        if (!PlacementTraceLogger.Enabled)
        {
            return;
        }

        PlacementTraceLogger.Write("PIPE_RULE_DROP " + JsonSerializer.Serialize(new
        {
            element.ElementId,
            content = content.ToString(),
            reason
        }));
    }

    public static void Emission(
        PipelineModel model,
        RuntimeGalvotoSettings config,
        IReadOnlyList<AtomicContentRequirement> requirements,
        IReadOnlyList<PhysicalTagCandidate> consolidated,
        IReadOnlyList<PhysicalTagCandidate> expanded)
    {
        if (!PlacementTraceLogger.Enabled)
        {
            return;
        }

        // ILookup indexers return an empty sequence for a missing key, so pipes without
        // requirements, decisions or expanded candidates yield empty lists here rather than
        // throwing.
        ILookup<ElementKey, AtomicContentRequirement> requirementById = requirements.ToLookup(requirement => requirement.ElementId);
        HashSet<ElementKey> candidateIds = consolidated.Select(candidate => candidate.ElementId).ToHashSet();
        ILookup<ElementKey, PhysicalTagCandidate> expandedPipeCandidates = expanded
            .Where(candidate => candidate.ElementGroup == ElementGroup.Pipe)
            .ToLookup(candidate => candidate.ElementId);
        // Flattens each decision into one pair per pipe id, so a pipe named by several decisions
        // maps to all of them.
        ILookup<ElementKey, PipeRunStretchDecision> decisionByPipe = model.PipeRunLedger
            .SelectMany(decision => decision.PipeIds.Select(pipeId => (pipeId, decision)))
            .ToLookup(pair => pair.pipeId, pair => pair.decision);
        // Maps the statement key built from run id and stretch position to the tagged pipe
        // followed by its alternatives, with duplicates removed. Each run id and position pair may
        // appear at most once among PipeRunTags, because ToDictionary throws on a repeated key.
        Dictionary<string, ElementKey[]> hostsByStatement = model.PipeRunTags.ToDictionary(
            tag => PipeCandidateStretchFanOut.StatementKey(tag.RunId, tag.StretchPositionInRun),
            tag => new[] { tag.PipeId }.Concat(tag.Alternatives.Select(host => host.PipeId)).Distinct().ToArray());

        foreach (PipeRunStretchDecision decision in model.PipeRunLedger)
        {
            string key = PipeCandidateStretchFanOut.StatementKey(decision.RunId, decision.PositionInRun);
            // A decision with no matching run tag reports empty host lists.
            ElementKey[] winners = hostsByStatement.TryGetValue(key, out ElementKey[]? stored) ? stored : [];
            // hostsWithCandidate keeps only the hosts that also have a consolidated candidate.
            PlacementTraceLogger.Write("PIPE_STRETCH " + JsonSerializer.Serialize(new
            {
                decision.RunId,
                position = decision.PositionInRun,
                cut = decision.Cut.ToString(),
                outcome = decision.Outcome.ToString(),
                reasons = decision.Reasons.Select(reason => reason.ToString()).ToArray(),
                decision.PipeIds,
                decision.LengthMm,
                decision.DiameterMm,
                decision.LevelMm,
                decision.CarrierPipeId,
                hostIds = winners,
                hostsWithCandidate = winners.Where(candidateIds.Contains).ToArray()
            }));
        }

        foreach (NormalizedPipe pipe in model.Pipes)
        {
            ElementKey pipeId = pipe.ElementId;
            List<PipeRunStretchDecision> runDecisions = decisionByPipe[pipeId].ToList();
            List<PhysicalTagCandidate> generated = expandedPipeCandidates[pipeId].ToList();
            // The checks run in order, and the first one that fails names the verdict. For
            // example, a mapped pipe with a requirement and a consolidated candidate but no
            // stretch decision gets "notOnRun". If it is on a run but has no expanded pipe
            // candidate, it gets "notCarrier".
            string classification = config.MappingIndex is null
                || !MappingIndexLookup.HasElementMapping(config.MappingIndex, pipe.Group, pipe.FamilyName, pipe.TypeName)
                ? "noMapping"
                : !requirementById.Contains(pipeId)
                    ? "noRequirement"
                    : !candidateIds.Contains(pipeId)
                        ? "noCandidate"
                        : runDecisions.Count == 0
                            ? "notOnRun"
                            : generated.Count == 0
                                ? "notCarrier"
                                : "candidate";
            PlacementTraceLogger.Write("PIPE_EMISSION " + JsonSerializer.Serialize(new
            {
                elementId = pipeId,
                verdict = classification,
                pipe.FamilyName,
                pipe.TypeName,
                pipe.InstanceName,
                lengthMm = pipe.Length,
                diameterMm = pipe.Diameter,
                throughView = pipe.Geometry.IsThroughViewContinuation,
                sloped = pipe.Geometry.IsSloped,
                content = requirementById[pipeId].Select(requirement => requirement.ContentType.ToString()).ToArray(),
                stretches = runDecisions.Select(decision => new
                {
                    decision.RunId,
                    position = decision.PositionInRun,
                    outcome = decision.Outcome.ToString(),
                    reasons = decision.Reasons.Select(reason => reason.ToString()).ToArray(),
                    decision.CarrierPipeId,
                    decision.EligiblePipeIds
                }).ToArray(),
                hosts = generated.Select(candidate => new
                {
                    candidate.StatementKey,
                    candidate.HostRank,
                    candidate.OccurrenceKey
                }).ToArray()
            }));
        }
    }

    /// <summary>
    /// A reported drop takes precedence over placement. An unplaced candidate is "collapsed" if it
    /// is in the collapsed set, and "unaccounted" otherwise. Only "unaccounted" and reported drops
    /// carry a reason; "collapsed" and "written" return a null reason.
    /// </summary>
    private static (string Outcome, string? Reason) OutcomeOf(
        PhysicalTagCandidate candidate,
        IReadOnlyDictionary<string, (string Outcome, string Reason)> dropById,
        ISet<string> placedCandidateIds,
        ISet<string> collapsedCandidateIds)
    {
        if (dropById.TryGetValue(candidate.Id, out (string Outcome, string Reason) drop))
        {
            return drop;
        }
        if (!placedCandidateIds.Contains(candidate.Id))
        {
            return collapsedCandidateIds.Contains(candidate.Id)
                ? ("collapsed", null)
                : ("unaccounted", "no placed tag and no reported failure");
        }
        return ("written", null);
    }

    public static void Outcomes(
        IReadOnlyList<PhysicalTagCandidate> candidates,
        IReadOnlyList<(string Candidate, string Outcome, string Reason)> drops,
        ISet<string> placedCandidateIds,
        ISet<string> collapsedCandidateIds)
    {
        if (!PlacementTraceLogger.Enabled)
        {
            return;
        }

        // Candidate ids are matched with ordinal, case-sensitive comparison.
        Dictionary<string, (string Outcome, string Reason)> dropById = new(StringComparer.Ordinal);
        foreach ((string candidateId, string outcome, string reason) in drops)
        {
            // TryAdd keeps the first drop reported for a candidate id and ignores any later ones
            // for the same id.
            dropById.TryAdd(candidateId, (outcome, reason));
        }

        // Only pipe-group candidates are classified and traced; all other groups are skipped.
        List<(PhysicalTagCandidate Candidate, (string Outcome, string? Reason) Fate)> pipes = candidates
            .Where(candidate => candidate.ElementGroup == ElementGroup.Pipe)
            .Select(candidate => (candidate, OutcomeOf(candidate, dropById, placedCandidateIds, collapsedCandidateIds)))
            .ToList();
        // Groups the element ids of written candidates by statement key, so each record can show
        // which other hosts carried the same statement.
        ILookup<string, ElementKey> placedHostsByStatement = pipes
            .Where(pipe => pipe.Fate.Outcome == "written" && pipe.Candidate.StatementKey is not null)
            .ToLookup(pipe => pipe.Candidate.StatementKey!, pipe => pipe.Candidate.ElementId);

        foreach ((PhysicalTagCandidate candidate, (string outcome, string? reason)) in pipes)
        {
            // statementPlacedBy excludes the candidate's own element. For example, if statement S
            // was written on pipes A and B, the record for A lists only B. It is empty when the
            // candidate has no statement key.
            PlacementTraceLogger.Write("PIPE_OUTCOME " + JsonSerializer.Serialize(new
            {
                elementId = candidate.ElementId,
                outcome,
                reason,
                candidateId = candidate.Id,
                binding = candidate.TagBinding.Id.Value,
                content = candidate.PlacementContentType.ToString(),
                candidate.StatementKey,
                candidate.HostRank,
                statementPlacedBy = candidate.StatementKey is null
                    ? Array.Empty<ElementKey>()
                    : placedHostsByStatement[candidate.StatementKey].Where(id => id != candidate.ElementId).Distinct().ToArray()
            }));
        }
    }
}
