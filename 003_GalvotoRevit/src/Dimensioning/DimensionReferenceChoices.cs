namespace Galvoto.Revit.Dimensioning;

/// <summary>The user's choice of what grids, walls and columns a dimension offers.</summary>
/// <remarks>Passed as one value through the adapters rather than several optional parameters.</remarks>
internal sealed record DimensionReferenceChoices(
    DimensionGridSource? Grids,
    WallMeasureTo Walls,
    ColumnMeasureTo Columns);
