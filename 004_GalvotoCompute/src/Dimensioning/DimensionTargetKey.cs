using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Dimensioning;

/// <summary>A dimension target: the element and which of its references (0 for a grid).</summary>
public readonly record struct DimensionTargetKey(ElementKey Element, int ReferenceIndex);
