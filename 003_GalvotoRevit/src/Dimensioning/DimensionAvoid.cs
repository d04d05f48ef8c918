using Galvoto.Compute.Emz;

namespace Galvoto.Revit.Dimensioning;

/// <summary>
/// Which trades' model geometry a dimension line may not cross unless that trade was dimensioned.
/// </summary>
/// <remarks>
/// <para>
/// The default avoids every model trade but Architecture and Structure. A line across a mechanical duct,
/// a pipe or a conduit reads as an error even when it is legal.
/// </para>
/// </remarks>
internal sealed record DimensionAvoid(bool Mechanical, bool Plumbing, bool Electrical,
    bool Architecture, bool Structure)
{
    /// <summary>Whether a line must avoid geometry of a trade that is not being dimensioned.</summary>
    public bool Avoids(EmzTrade trade) => trade switch {
        EmzTrade.Mechanical => Mechanical,
        EmzTrade.Plumbing => Plumbing,
        EmzTrade.Electrical => Electrical,
        EmzTrade.Architecture => Architecture,
        EmzTrade.Structure => Structure,
        _ => true
    };

    /// <summary>
    /// Avoids returns true for any trade with no flag here, Other included, so such a trade is
    /// always avoided. By default only Architecture and Structure may be crossed.
    /// </summary>
    public static DimensionAvoid Default { get; } = new(true, true, true, false, false);
}
