namespace Galvoto.Compute.Dimensioning;

/// <summary>An airway port: <see cref="AirwayBottomMm"/> is where the bottom of its airway sits
/// in the section.</summary>
public sealed record SectionConnector(
	SectionConnectorShape Shape,
	double WidthMm,
	double HeightMm,
	double RadiusMm,
	double AxisVertical,
	bool IsConnected,
	Placement.Math.Point2D AirwayBottomMm);
