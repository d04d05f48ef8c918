namespace Galvoto.Revit.Adapters.Geometry;

/// <summary>A point in a plan frame's U/V coordinates.</summary>
internal readonly record struct UvPoint(double U, double V);

/// <summary>A triangle in a plan frame's U/V coordinates.</summary>
internal readonly record struct UvTriangle(UvPoint A, UvPoint B, UvPoint C);
