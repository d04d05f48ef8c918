/*
 * Splits each ordered duct run into one logical run per content type, holding only ducts that have
 * eligibility and pass the exclusion checks. Build walks each run's members by PositionInRun and
 * asks IsExcluded about every enabled content type. A duct with no value still gets an entry,
 * marked HasValue false, plus a NoContentValue diagnostic. One diagnostics list is shared by all
 * runs, and IsExcluded appends to it. The result holds the flat list of logical runs and every
 * diagnostic raised.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Topology;

namespace Galvoto.Compute.Pipeline;

internal sealed class DuctContentRunBuilder : IDuctContentRunBuilder
{
    public DuctContentRunResult Build(DuctTagEmissionInput input)
    {
        Guard.ThrowIfNull(input);

        var diagnostics = new List<DuctTagEmissionDiagnostic>();
        var runs = new List<DuctContentRun>();

        foreach (var run in input.OrderedRuns)
        {
            // Created fresh for each physical run, so a logical run never spans two physical runs;
            // keying by content type means a run with two enabled types yields two DuctContentRun
            // objects.
            var logicalRuns = new Dictionary<ContentType, List<DuctContentRunEntry>>();

            // Sorting by PositionInRun keeps every entries list in run order, which
            // DuctSoftRequiredHostResolver relies on when it takes the first or last two drawn
            // entries.
            foreach (var member in run.Members.OrderBy(member => member.PositionInRun))
            {
                var duct = DuctTagEmissionPolicy.GetDuct(input, member.ElementId);
                // A duct with no eligibility record is skipped with no diagnostic here.
                if (!input.EligibilityByElementId.TryGetValue(
                        duct.ElementId,
                        out var eligibility
                    ))
                {
                    continue;
                }
                foreach (var contentType in eligibility.EnabledContentTypes)
                {
                    if (IsExcluded(
                        input,
                        run.ComponentId,
                        member,
                        duct,
                        eligibility,
                        contentType,
                        diagnostics
                    ))
                    {
                        continue;
                    }

                    // A missing value does not exclude the duct: the diagnostic only warns, and
                    // the entry is still added below with HasValue false.
                    var hasValue = ShowsValue(duct, contentType);
                    if (!hasValue)
                    {
                        diagnostics.Add(new DuctTagEmissionDiagnostic
                        {
                            Code = "NoContentValue",
                            Message = $"Duct has no value for {contentType}.",
                            ElementId = duct.ElementId,
                            RunId = run.ComponentId,
                            ContentType = contentType
                        });
                    }

                    // Entry lists are created lazily, so only content types that get at least one
                    // entry in this run produce a DuctContentRun.
                    if (!logicalRuns.TryGetValue(contentType, out var entries))
                    {
                        logicalRuns[contentType] = entries = [];
                    }

                    entries.Add(new DuctContentRunEntry
                    {
                        RunId = run.ComponentId,
                        ElementId = duct.ElementId,
                        PositionInRun = member.PositionInRun,
                        ContentType = contentType,
                        HasValue = hasValue
                    });
                }
            }

            runs.AddRange(logicalRuns.Select(pair => new DuctContentRun
            {
                RunId = run.ComponentId,
                ContentType = pair.Key,
                Entries = pair.Value
            }));
        }

        return new DuctContentRunResult { Runs = runs, Diagnostics = diagnostics };
    }

    /// <summary>
    /// Identifier and SystemAbbreviation always count as shown, so they never raise NoContentValue.
    /// </summary>
    private static bool ShowsValue(NormalizedDuct duct, ContentType contentType)
        => contentType is ContentType.Identifier or ContentType.SystemAbbreviation
           || DuctTagEmissionPolicy.HasValue(duct, contentType);

    /// <summary>
    /// Runs its checks in a fixed order, and the first one that fails adds exactly one diagnostic
    /// and returns true. For example, a through-view duct that is also too short reports only
    /// ThroughViewContinuation. A negative frequency throws instead of being reported, and because
    /// that check comes before the geometry check, it throws even for through-view ducts.
    /// </summary>
    private static bool IsExcluded(
        DuctTagEmissionInput input,
        string runId,
        OrderedDuctRunMember member,
        NormalizedDuct duct,
        DuctTagContentEligibility eligibility,
        ContentType contentType,
        List<DuctTagEmissionDiagnostic> diagnostics)
    {
        if (!DuctTagEmissionPolicy.IsDuctRunSupportedContent(contentType))
        {
            diagnostics.Add(new DuctTagEmissionDiagnostic
            {
                Code = "UnsupportedDuctRunContent",
                Message = $"{contentType} is not supported by rigid duct-run tag emission.",
                ElementId = duct.ElementId,
                RunId = runId,
                ContentType = contentType
            });
            return true;
        }

        var settings = DuctTagEmissionPolicy.GetSettings(eligibility, contentType);
        if (settings.Frequency < 0)
        {
            throw new InvalidOperationException(
                $"Resolved frequency for {contentType} cannot be negative."
            );
        }
        if (duct.Geometry.IsThroughViewContinuation)
        {
            diagnostics.Add(new DuctTagEmissionDiagnostic
            {
                Code = "ThroughViewContinuation",
                Message = "Duct is a through-view continuation and cannot host duct-run tags.",
                ElementId = duct.ElementId,
                RunId = runId,
                ContentType = contentType
            });
            return true;
        }

        // The minimum applies only when configured; per the message, a 250mm duct with a 300mm
        // minimum is suppressed, and so is one of exactly 300mm.
        if (settings.MinimumDuctLengthMm is { } minimum
            && MinimumLengthGate.IsAtOrBelowMinimum(
                duct.Length,
                minimum
            ))
        {
            diagnostics.Add(new DuctTagEmissionDiagnostic
            {
                Code = "MinimumLengthSuppressed",
                Message = $"Duct length {duct.Length:0.###}mm is at or below minimum {minimum:0.###}mm for {contentType}.",
                ElementId = duct.ElementId,
                RunId = runId,
                ContentType = contentType
            });
            return true;
        }
        // Applies only to Length content; the message states a 2mm tolerance, so with a 1200mm
        // default a 1201.5mm duct gets no length tag.
        if (contentType == ContentType.Length
            && settings.DefaultLengthToSkipMm is
            {
                } defaultLength
            && DuctTagEmissionPolicy.EqualWithinTolerance(
                duct.Length,
                defaultLength
            ))
        {
            diagnostics.Add(
                new DuctTagEmissionDiagnostic
                {
                    Code = "DefaultLengthSkipped",
                    Message = $"Duct length {duct.Length:0.###}mm matches default length {defaultLength:0.###}mm within 2mm.",
                    ElementId = duct.ElementId,
                    RunId = runId,
                    ContentType = contentType
                }
            );
            return true;
        }

        return false;
    }
}
