/*
 * Names the two coordinate spaces that obstacles can be given in.
 */
namespace Galvoto.Compute.Pipeline;

public enum PlacementObstacleCoordinateSpace
{
    TaggerMillimeters,
    DrawingXy,
}
