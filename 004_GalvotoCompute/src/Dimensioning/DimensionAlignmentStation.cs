/*
 * Immutable value pairing a millimetre station with a NeighborRequestId string.
 */
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Dimensioning;

public readonly record struct DimensionAlignmentStation(double StationMm, string NeighborRequestId);
