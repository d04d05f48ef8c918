using System.Runtime.CompilerServices;

namespace Galvoto.Compute.Dimensioning;

/// <summary>Limits how many shortlist alternatives each request of a joint layout may try; see MaximumAttemptsPerRequest.</summary>
public sealed class DimensionPlacementAttempts
{
    /// <summary>A request may try its joint-layout choice plus at most two other entries from its shortlist.</summary>
    public const int MaximumAttemptsPerRequest = 3;

    private readonly DimensionLayoutSettings _settings;
    private readonly Dictionary<string, IReadOnlyList<RankedDimensionCandidate>> _shortlists;
    private readonly Dictionary<string, RankedDimensionCandidate> _current = new(StringComparer.Ordinal);

    public DimensionPlacementAttempts(DimensionLayoutResult layout, DimensionLayoutSettings settings)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(settings);
        _settings = settings;
        // Request ids must be unique, because ToDictionary throws on a duplicate id.
        var byId = layout.Requests.ToDictionary(request => request.Request.RequestId, StringComparer.Ordinal);
        _shortlists = byId.ToDictionary(
            pair => pair.Key, pair => pair.Value.Candidates, StringComparer.Ordinal);
        var initial = new List<DimensionRequest>();
        foreach (var choice in layout.Solution.Joint.Choices)
        {
            // A choice without a candidate leaves its request out of both Requests and _current,
            // so For yields nothing for it.
            if (choice.Candidate is not { } candidate)
            {
                continue;
            }
            _current[choice.RequestId] = candidate;
            // This throws if a choice names a request id that is not among the layout's requests.
            initial.Add(byId[choice.RequestId].Request);
        }
        Requests = initial;
    }

    public DimensionSearchProfile Profile => _settings.Profile;

    public IReadOnlyList<DimensionRequest> Requests { get; }

    /// <summary>The joint layout's current choices.</summary>
    public IReadOnlyList<DimensionFootprint> Held =>
        [.. _current.Values.Select(DimensionFootprint.Of)];

    /// <summary>Up to MaximumAttemptsPerRequest alternatives for one request: its current choice first, then its shortlist in order, skipping alternatives that conflict with another request's current choice.</summary>
    public IEnumerable<DimensionPlacementAttempt> For(string requestId)
    {
        if (!_current.TryGetValue(requestId, out var current))
        {
            yield break;
        }
        var shortlist = _shortlists[requestId];
        // This throws unless the current choice is in its shortlist, so Accept must only be given
        // shortlist entries.
        var chosenIndex = IndexOf(shortlist, current);
        // Attempt numbers are 1-based shortlist ranks, so a choice at index 2 is attempt 3. The
        // current choice is offered without a conflict check.
        yield return new DimensionPlacementAttempt(chosenIndex + 1, current);
        var attempts = 1;
        for (var i = 0; i < shortlist.Count && attempts < MaximumAttemptsPerRequest; i++)
        {
            // Conflicts are checked lazily against _current, so an Accept or Abandon between
            // yields changes which later entries pass.
            if (i == chosenIndex || !FitsWithOthers(requestId, shortlist[i]))
            {
                continue;
            }
            attempts++;
            yield return new DimensionPlacementAttempt(i + 1, shortlist[i]);
        }
    }

    public void Accept(string requestId, RankedDimensionCandidate candidate) => _current[requestId] = candidate;

    /// <summary>
    /// Once removed, the request no longer blocks others.
    /// </summary>
    public void Abandon(string requestId) => _current.Remove(requestId);

    /// <summary>Fits means the candidate conflicts with no other request's current choice.</summary>
    private bool FitsWithOthers(string requestId, RankedDimensionCandidate candidate) =>
        _current.All(other => other.Key == requestId
            || !DimensionJointLayout.Conflicts(candidate, other.Value, _settings.Profile, _settings.ViewScale));

    private static int IndexOf(IReadOnlyList<RankedDimensionCandidate> shortlist, RankedDimensionCandidate candidate)
    {
        for (var i = 0; i < shortlist.Count; i++)
        {
            if (ReferenceEquals(shortlist[i], candidate) || shortlist[i] == candidate)
            {
                return i;
            }
        }
        throw new InvalidOperationException("The joint choice is not in its request's shortlist.");
    }
}
