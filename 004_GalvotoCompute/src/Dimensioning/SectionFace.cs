namespace Galvoto.Compute.Dimensioning;

/// <summary>An exposed body surface of a duct work piece, in section millimetres: a horizontal
/// segment at <see cref="HeightMm"/>.</summary>
public readonly record struct SectionFace(double LeftMm, double RightMm, double HeightMm)
{
	/// <summary>
	/// Negative when Right lies left of Left; such faces fail every minimum-width filter.
	/// </summary>
	public double WidthMm => RightMm - LeftMm;
}
