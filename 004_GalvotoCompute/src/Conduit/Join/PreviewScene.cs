using System.Collections.Generic;

namespace Galvoto.Compute.Conduit.Join;

/// <summary>What the viewport panel draws: the two selected conduits, the stretches the
/// joined path starts from, and the meshes near enough to need a human to look at
/// them.</summary>
public sealed record PreviewScene
{
	/// <summary>The first selected conduit.</summary>
	public required PreviewConduit First
	{
		// Its DiameterMm sets the radius of every planned centreline axis in NearbyFilter.Path.
		get; init;
	}

	/// <summary>The second selected conduit.</summary>
	public required PreviewConduit Second
	{
		get; init;
	}

	/// <summary>The two stretches, one from each conduit's joined end.</summary>
	public required IReadOnlyList<PreviewAxis> Focus
	{
		// NearbyFilter.Path copies these as the first axes of the joined path, ahead of the plan's
		// centreline.
		get; init;
	}

	/// <summary>The meshes around the selection that <see cref="NearbyFilter"/> tests
	/// against the joined path.</summary>
	public required IReadOnlyList<PreviewMesh> Nearby
	{
		get; init;
	}

	/// <summary>Whether the nearby pieces outnumbered the panel's point buffer, so the
	/// buffer above is showing a winnowed answer.</summary>
	public required bool NearbyTruncated
	{
		get; init;
	}
}
