using Galvoto.Compute.Configuration;

namespace Galvoto.Compute.Pipeline;

/// <summary>
/// Default placement picker: returns the first covered content type in a fixed priority order.
/// A bundle physical binding can carry more than one covered content type, but only one of them
/// drives placement, so the resolver enforces a deterministic priority.
/// </summary>
public sealed class PlacementContentTypeResolver : IPlacementContentTypeResolver
{
    public ContentType ResolvePlacementContentType(IReadOnlySet<ContentType> coveredContentTypes)
    {
        if (coveredContentTypes.Count == 0)
        {
            // An empty bundle would mean the tag binding is a no-op for every element. Failing
            // loudly here means the problem surfaces at the first call that builds a candidate.
            throw new InvalidOperationException(
                "PlacementContentTypeResolver requires at least one covered content type.");
        }

        // The first listed type that is covered wins. For example, a bundle covering {Elevation,
        // Length} is placed as Length.
        foreach (var contentType in s_priorityOrder)
        {
            if (coveredContentTypes.Contains(contentType))
            {
                return contentType;
            }
        }

        // Content types outside the priority order fall back to the lowest enum value.
        return coveredContentTypes.OrderBy(contentType => (int)contentType).First();
    }

    /// <summary>
    /// Reordering this array changes which content type every multi-type bundle shows.
    /// </summary>
    private static readonly ContentType[] s_priorityOrder =
    [
        ContentType.Size,
        ContentType.Length,
        ContentType.Number,
        ContentType.Identifier,
        ContentType.Elevation,
        ContentType.BendRadius,
        ContentType.TopExtension,
        ContentType.BottomExtension,
        ContentType.LiningThickness,
        ContentType.InsulationThickness,
        ContentType.SystemAbbreviation,
        ContentType.Airflow,
        ContentType.ModelType,
    ];
}
