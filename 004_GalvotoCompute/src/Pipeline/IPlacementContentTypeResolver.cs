/*
 * Picks one placement content type from a set of covered types.
 */
using Galvoto.Compute.Configuration;

namespace Galvoto.Compute.Pipeline;

public interface IPlacementContentTypeResolver
{
    ContentType ResolvePlacementContentType(IReadOnlySet<ContentType> covered);
}
