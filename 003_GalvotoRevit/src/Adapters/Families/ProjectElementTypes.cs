using Autodesk.Revit.DB;
using Galvoto.Compute.Configuration;

namespace Galvoto.Revit.Adapters.Families;

/// <summary>
/// Identifies a system family type by both its Revit family name and displayed type name,
/// together with its share of active views.
/// </summary>
public sealed record ProjectElementType(
    string FamilyName,
    string TypeName,
    string? DisplayTypeName = null,
    ProjectElementTypeSource Source = ProjectElementTypeSource.Standard,
    int ActiveViewUsageCount = 0);

/// <summary>
/// Identifies a loaded tag family type.
/// </summary>
public sealed record ProjectTagType(
    string FamilyName,
    string TypeName,
    ProjectTagTypeSource Source = ProjectTagTypeSource.Standard);
