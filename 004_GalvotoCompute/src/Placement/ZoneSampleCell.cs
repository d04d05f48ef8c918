/*
 * One sampled raster cell and whether any entry occupied it.
 */
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement;

public readonly record struct ZoneSampleCell(Rect2D Bounds, bool IsOccupied);
