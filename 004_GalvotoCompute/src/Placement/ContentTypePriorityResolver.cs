/*
 * Maps a content type to an integer priority, using the candidate convention's override when one
 * exists and otherwise a fixed default table.
 */
using Galvoto.Compute.Configuration;

namespace Galvoto.Compute.Placement;

internal static class ContentTypePriorityResolver
{
    internal static int Resolve(PlacementCandidate candidate, ContentType contentType)
    {
        // A null priority map or a missing key compares unequal to true, so control falls through
        // to the default.
        if (candidate.Convention.ContentTypePriority?
                .TryGetValue(contentType, out var configured) == true)
            return configured;

        return ResolveDefault(contentType);
    }

    /// <summary>
    /// Top and bottom extensions share 7, and any type not listed gets 13.
    /// </summary>
    internal static int ResolveDefault(ContentType contentType)
        => contentType switch
        {
            ContentType.Size => 0, ContentType.Length => 1,
            ContentType.Number => 2, ContentType.Identifier => 3,
            ContentType.Elevation => 4, ContentType.BendRadius => 6,
            ContentType.TopExtension => 7, ContentType.BottomExtension => 7,
            ContentType.LiningThickness => 8,
            ContentType.InsulationThickness => 9,
            ContentType.SystemAbbreviation => 10,
            ContentType.Airflow => 11, ContentType.ModelType => 12,
            _ => 13,
        };
}
