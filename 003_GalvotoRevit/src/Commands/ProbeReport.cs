/*
 * Plain data holders with no behavior that describe conduits and how pairs of them relate.
 * ProbeReport is the root: it carries header strings, a list of ConduitBrief and PairBrief
 * entries, and an optional OtherBrief list. Each ConduitBrief owns its EndBrief entries. Each
 * PairBrief owns EndGapBrief entries and optional ExtendBrief entries. Entries point at elements
 * through long ids rather than object references.
 */
using System.Collections.Generic;

namespace Galvoto.Revit.Commands;

internal sealed class ProbeReport
{
    /// <summary>
    /// Revit, Document and View have no initializer, so they stay null until assigned.
    /// </summary>
    public string Revit { get; set; }
    public string Document { get; set; }
    public string View { get; set; }
    public string CapturedAtLocal { get; set; } = "";
    public string Units { get; set; } = "";
    public List<ConduitBrief> Conduits { get; set; } = new();
    public List<PairBrief> Pairs { get; set; } = new();
    /// <summary>
    /// Unlike Conduits and Pairs, Other starts null, so consumers can tell an absent list from an
    /// empty one.
    /// </summary>
    public List<OtherBrief>? Other { get; set; }
}

internal sealed class ConduitBrief
{
    public long Id { get; set; }
    public string? Type { get; set; }
    public bool? WithFittings { get; set; }
    public double? DiameterMm { get; set; }
    public double? OuterDiameterMm { get; set; }
    public double? BendRadiusMm { get; set; }
    public string? Elbow { get; set; }
    public string? Level { get; set; }
    public double? LengthMm { get; set; }
    public string? Axis { get; set; }
    public double[]? Direction { get; set; }
    public double[]? StartMm { get; set; }
    public double[]? EndMm { get; set; }
    public List<EndBrief> Ends { get; set; } = new();
}

internal sealed class EndBrief
{
    public string End { get; set; } = "";
    public int? ConnectorId { get; set; }
    public bool Connected { get; set; }
    /// <summary>
    /// ConnectedTo is nullable independently of Connected; nothing here keeps the two consistent.
    /// </summary>
    public long? ConnectedTo { get; set; }
    public double[]? Outward { get; set; }
}

internal sealed class OtherBrief
{
    public long Id { get; set; }
    public string? ClassName { get; set; }
    public string? Category { get; set; }
    public string? Name { get; set; }
}

internal sealed class PairBrief
{
    public long FirstId { get; set; }
    public long SecondId { get; set; }
    public double AngleDeg { get; set; }
    public bool Parallel { get; set; }
    public double CenterlineGapMm { get; set; }
    public bool Coplanar { get; set; }
    /// <summary>
    /// ClosestParameter, ClosestMm and NearestEnds have no initializer and stay null until
    /// assigned.
    /// </summary>
    public double[] ClosestParameter { get; set; }
    public double[][] ClosestMm { get; set; }
    public string NearestEnds { get; set; }
    public List<EndGapBrief> EndGaps { get; set; } = new();
    /// <summary>
    /// Extend and Shape start null, while EndGaps starts as an empty list.
    /// </summary>
    public List<ExtendBrief>? Extend { get; set; }
    public string? Shape { get; set; }
}

internal sealed class EndGapBrief
{
    public string Ends { get; set; } = "";
    public double Mm { get; set; }
    public double XyMm { get; set; }
    public double ZMm { get; set; }
    public double? BendDeg { get; set; }
    public bool EitherConnected { get; set; }
}

internal sealed class ExtendBrief
{
    public long Id { get; set; }
    public string End { get; set; } = "";
    public double ByMm { get; set; }
}
