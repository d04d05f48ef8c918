namespace Galvoto.Revit.Adapters.Views;

/// <summary>Kind of a Revit view.</summary>
public enum RevitViewKind
{
    /// <summary>
    /// Unknown is the first member, so default(RevitViewKind) is Unknown.
    /// </summary>
    Unknown,
    FloorPlan,
    CeilingPlan,
    Section,
    ThreeD,
    Elevation
}
