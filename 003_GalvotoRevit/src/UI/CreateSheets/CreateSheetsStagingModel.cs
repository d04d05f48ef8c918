using System;
using Autodesk.Revit.DB;

namespace Galvoto.Revit.UI.CreateSheets;

/// <summary>A valid title-block Type candidate displayed by family name and Type name.</summary>
public sealed record TitleBlockOption
{
    public required ElementId Id { get; init; }

    public required string FamilyName { get; init; }

    public required string TypeName { get; init; }

    /// <summary>
    /// For example, family "A1 Sheet" with type "Standard" displays as "A1 Sheet : Standard".
    /// </summary>
    public string DisplayName => FamilyName + " : " + TypeName;
}

/// <summary>One parsed sheet row: its number and name with the index of the row it came from.</summary>
public sealed record SheetRow
{
    /// <summary>
    /// Ties the parsed row back to its position in the copied input so it can be reported against.
    /// </summary>
    public required int SourceRowIndex { get; init; }

    public required string SheetNumber { get; init; }

    public required string SheetName { get; init; }
}

/// <summary>
/// A row plus the title-block Type selected by the user. It never carries a level/view.
/// </summary>
public sealed record SheetAssignment
{
    public required SheetRow Row { get; init; }

    /// <summary>
    /// The title-block Type chosen for this row.
    /// </summary>
    public required ElementId TitleBlockId { get; init; }
}

public sealed record CreateSheetsParseWarning
{
    /// <summary>Source row the warning refers to.</summary>
    public required int SourceRowIndex { get; init; }

    public required string Reason { get; init; }
}

/// <summary>
/// Unlike a warning, an error names no source row.
/// </summary>
public sealed record CreateSheetsParseError
{
    public required string Reason { get; init; }
}
