using Autodesk.Revit.DB;
using Galvoto.Compute.Dimensioning;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Revit.Dimensioning.Sections;

/// A planar model face in section-drawing space whose outward normal points down.
internal readonly record struct SectionDownwardFace(Reference Reference, double LeftMm, double RightMm, double HeightMm)
{
	/// <summary>
	/// Nothing orders the edges: Left 100 and Right 350 give 250, but swapping them gives -250.
	/// </summary>
	public double WidthMm => RightMm - LeftMm;
}
