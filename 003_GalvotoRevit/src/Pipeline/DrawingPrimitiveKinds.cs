namespace Galvoto.Revit.Pipeline;

/// <summary>How a stored drawing part was drawn.</summary>
public enum StoredDrawnPartKind
{
    FaceEdge,
    Line,
    Arc
}

/// <summary>Which export callback produced a view-marker primitive.</summary>
public enum MarkerExportPrimitiveKind
{
    FaceEdge,
    Edge,
    Curve,
    Polyline,
    FamilyHosted,
    Circle,
    Arc
}
