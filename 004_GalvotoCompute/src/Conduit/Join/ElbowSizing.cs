using System.Diagnostics.CodeAnalysis;

namespace Galvoto.Compute.Conduit.Join;

/// <summary>What the one available elbow permits, probed off the piece.</summary>
public sealed record ElbowSizing
{
	/// <summary>The joint geometry this sizing was probed for.</summary>
	public required double StubMm
	{
		get; init;
	}

	/// <summary>Whether the piece accepts a radius at all.</summary>
	public required bool RadiusIsSettable
	{
		get; init;
	}

	/// <summary>The smallest radius the elbow holds, in millimetres.</summary>
	public required double MeasuredRadiusMm
	{
		get; init;
	}

	/// <summary>The shortest straight that can be set onto the piece on either side of
	/// the bend, in millimetres.</summary>
	public double MinStraightMm
	{
		// Defaults to 10 mm when an initializer leaves it unset; unlike the other members it is
		// not required.
		get; init;
	} = 10;
}
