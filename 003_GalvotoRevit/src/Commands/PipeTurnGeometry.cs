namespace Galvoto.Revit.Commands;

internal sealed record PipeTurnPoint3(double X, double Y, double Z);

internal sealed record PipeTurnVector3(double X, double Y, double Z);

internal sealed record PipeTurnBounds2(double MinX, double MinY, double MaxX, double MaxY);
