using System.Numerics;
using Galvoto.Compute.Configuration;

namespace Galvoto.Compute.Placement;

/// <summary>
/// Equality is by value over all four fields, so two tags with the same Id but different sizes are
/// unequal.
/// </summary>
internal readonly record struct DuctInsideSolverTag(
	int Id,
	DuctInsideLayoutRole Role,
	double Width,
	double Height);

internal sealed record DuctInsideSolverShape(
	IReadOnlyList<(double X, double Y)> Points,
	double Clearance);

internal sealed record DuctInsideSolverInput(
	double Length,
	double Width,
	double Inset,
	double Pad,
	IReadOnlyList<DuctInsideSolverShape> Shapes);

/// <summary>
/// Two boxes with the same Id but different coordinates are unequal, since equality compares all
/// five fields.
/// </summary>
internal readonly record struct DuctInsideSolverBox(
	int Id,
	double X,
	double Y,
	double Width,
	double Height);

/// <summary>
/// Outside holds only integers, so its entries carry no coordinates.
/// </summary>
internal sealed record DuctInsideSolverResult(
	IReadOnlyList<DuctInsideSolverBox> Inside,
	IReadOnlyList<int> Outside,
	bool Drawn,
	int Stretches,
	int Tried);

internal sealed record DuctInsidePlacementResult(
	IReadOnlyList<PlacedTag> PlacedTags,
	IReadOnlyList<PlacementCandidate> FailedCandidates);
