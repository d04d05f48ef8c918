using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Dimensioning;

public static partial class DimensionJointLayout
{}
