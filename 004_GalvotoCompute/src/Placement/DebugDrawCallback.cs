using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement;

/// <summary>Draws a labelled debug rectangle in the given ARGB colour.</summary>
public delegate void DebugDrawCallback(string label, Rect2D rect, int argbColor);
