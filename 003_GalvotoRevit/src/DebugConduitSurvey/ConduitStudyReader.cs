using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Galvoto.Compute.Conduit.DebugSurvey;

namespace Galvoto.Revit.DebugConduitSurvey;

/// <summary>One element read off the model with the parameters that explain how it was drawn</summary>
internal sealed class StudyElementBrief
{
    public long Id { get; set; }
    public string? Category { get; set; }
    public string? Level { get; set; }
    public string? Workset { get; set; }
    public string? PartType { get; set; }
    public double[]? LocationMm { get; set; }
    public Dictionary<string, string> Parameters { get; set; } = [];
}

internal sealed class StudyStepBrief
{
    public ChainStep Step { get; set; }
    public bool Selected { get; set; }
    public StudyElementBrief Element { get; set; }
}

/// <summary>One selected component's chain, walked port to port, with everything an author books on it</summary>
internal sealed class RunStudy
{
    public long RunId { get; set; }
    public string? Signature { get; set; }
    public int StraightCount { get; set; }
    public int BendCount { get; set; }
    public double LengthMm { get; set; }
    public List<string> Comments { get; set; } = [];
    public List<string> Colors { get; set; } = [];
    public List<StudyStepBrief> Steps { get; set; } = [];
}

internal sealed class ConduitStudyReport
{
    public string Document { get; set; }
    public string View { get; set; }
    public string CapturedAtLocal { get; set; } = "";
    public int SelectedElements { get; set; }
    public int SelectedConduitsAndFittings { get; set; }
    public int RunsOverCap { get; set; }
    public List<long> UnreadableRuns { get; set; } = [];
    public List<RunStudy> Runs { get; set; } = [];
}

/// <summary>
/// Reads the elements a study report names back off the model, parameters and geometry alike, so the
/// handoff brief shows what the modeller set instead of asking anyone to summarise the model.
/// </summary>
internal static class ConduitStudyReader
{
    private const double FeetToMm = 304.8;
    private const int MaxRuns = 40;
    // parameters left out of every brief
    private static readonly HashSet<string> NoisyParameters = new(StringComparer.Ordinal)
    { "IfcGUID", "Type Id", "Family and Type", "Volume" };

    /// <summary>
    /// Reads one element's category, level, workset, location and instance parameters.
    /// </summary>
    private static StudyElementBrief ReadElement(Element element, NetworkNode node)
    {
        StudyElementBrief brief = new()
        {
            Id = element.Id.GetIdValue(),
            Category = element.Category?.Name,
            Level = element.LookupParameter("Reference Level")?.AsValueString() ?? element.LookupParameter("Schedule Level")?.AsValueString(),
            Workset = element.LookupParameter("Workset")?.AsValueString(),
            PartType = node.PartType
        };

        // Only point-located family instances get a location. Conduits, which have curve
        // locations, leave LocationMm null.
        if (element is FamilyInstance { Location: LocationPoint point })
        {
            // Rounded to 0.1 mm, for example 2 ft becomes 609.6.
            brief.LocationMm = [Mm(point.Point.X), Mm(point.Point.Y), Mm(point.Point.Z)];
        }

        foreach (Parameter parameter in element.Parameters)
        {
            if (parameter.Definition is null || !parameter.HasValue || NoisyParameters.Contains(parameter.Definition.Name))
            {
                continue;
            }

            // Integers prefer their display string and fall back to the raw number in invariant
            // culture. Storage types not listed give null and are dropped.
            string? value = parameter.StorageType switch
            {
                StorageType.String => parameter.AsString(),
                StorageType.Integer => parameter.AsValueString() ?? parameter.AsInteger().ToString(CultureInfo.InvariantCulture),
                StorageType.Double => parameter.AsValueString(),
                StorageType.ElementId => parameter.AsValueString(),
                _ => null
            };
            // Blank values are left out, so the brief lists only parameters that show something.
            if (!string.IsNullOrWhiteSpace(value))
            {
                // When two parameters share a name, the later one overwrites the earlier.
                brief.Parameters[parameter.Definition.Name] = value;
            }
        }

        return brief;
    }

    private static double Mm(double feet) => Math.Round(feet * FeetToMm, 1);
}
