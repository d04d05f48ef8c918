/*
 * Declares optional interfaces whose members are all get-only properties or queries returning
 * (Min, Max) ranges, which a zone implements alongside IZone.
 */
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement.Zones;

// Optional capabilities a zone declares next to IZone; the position finder and band search test for them.

public interface IApexCenteredZone
{
    double ApexCenterT { get; }
}

public interface IInsideCenterDepthZone
{
    (double Min, double Max) ResolveInsideCenterDRange(double tagExtentInD);
}

public interface IOutsideBandCountOverride
{
    int OutsideBandCount { get; }
}

public interface IOutsideCenterSpanZone
{
    double CenterTMin { get; }
    double CenterTMax { get; }
}

public interface ITapRunSideZone
{
    double? RunSideEdgeAlignment { get; }
    double? RunSideEdgeLength { get; }
}

public interface IZoneDebugBoundary
{
    IReadOnlyList<Point2D> DebugBoundary { get; }
}

public interface IVariableBandZone
{
    /// <summary>
    /// Unlike the single range from ResolveInsideCenterDRange, this returns a list, so one band
    /// depth d can allow several separate center ranges.
    /// </summary>
    IReadOnlyList<(double Min, double Max)> ResolveCenterRangesAtBand(double d, double tagExtentInT, double tagExtentInD);
}
