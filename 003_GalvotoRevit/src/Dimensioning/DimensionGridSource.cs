namespace Galvoto.Revit.Dimensioning;

/// <summary>Where the grids that <c>AlignedDim</c>/<c>LengthDim</c> reference come from.</summary>
internal abstract record DimensionGridSource
{
    /// <summary>The grids already in the host project.</summary>
    internal sealed record Host : DimensionGridSource;

    /// <summary>A link instance, named only by its numeric id, so the choice serializes without Revit's <c>ElementId</c>.</summary>
    internal sealed record Link(long InstanceId) : DimensionGridSource;
}
