/*
 * Five kinds of view annotation that are reported as raw obstacles.
 */
namespace Galvoto.Compute.Pipeline;

public enum RawViewObstacleKind
{
    TextNote,
    GenericAnnotation,
    DimensionMarker,
    DetailLine,
    ViewMarker,
}
