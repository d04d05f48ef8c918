using System.Collections.Generic;
using System.Linq;
using Galvoto.Compute.Dimensioning;

namespace Galvoto.Revit.Dimensioning;

/// <summary>Run outcome: the compute plan + the layout decision + the unplaced requests + per-request write
/// outcome.</summary>
public sealed record DuctDimensionRunResult(DimensionRequestPlan Plan,
                                            DimensionLayoutInput? LayoutInput,
                                            DimensionLayoutResult? Layout,
                                            IReadOnlyList<DimensionUnplacedRequest> Unplaced,
                                            IReadOnlyList<DimensionWriteOutcome> Outcomes)
{
    /// <summary>Outcomes whose request shortlist carried a past-end candidate.</summary>
    public int AddedPastEnd
    {
        get
        {
            // With no layout decision there are no shortlists to inspect, so the count is zero.
            if (Layout is null) return 0;
            // ToDictionary throws if two layout requests share a RequestId, so request ids must be
            // unique within the layout.
            var shortlists = Layout.Requests.ToDictionary(r => r.Request.RequestId, r => r.Candidates);
            // Any outcome counts here, whatever its status; outcomes whose request is not in the
            // layout are skipped.
            return Outcomes.Count(o => shortlists.TryGetValue(o.RequestId, out var sl)
                                       && sl.Any(c => c.TextPastGrid));
        }
    }
}

/// <summary>PENO run outcome: the compute plan + the layout decision + the unplaced requests + per-request
/// write outcome.</summary>
public sealed record PenoDimensionRunResult(PenoDimensionPlan Plan,
                                            DimensionLayoutInput? LayoutInput,
                                            DimensionLayoutResult? Layout,
                                            IReadOnlyList<DimensionUnplacedRequest> Unplaced,
                                            IReadOnlyList<DimensionWriteOutcome> Outcomes);
