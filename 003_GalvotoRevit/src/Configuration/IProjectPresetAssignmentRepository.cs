namespace Galvoto.Revit.Configuration;

/// <summary>Reads and writes one explicit project preset assignment.</summary>
public interface IProjectPresetAssignmentRepository
{
    /// <summary>
    /// Returns null when no assignment has been saved for the key.
    /// </summary>
    ProjectPresetAssignment? GetAssignment(ProjectPresetKey key);

    void SaveAssignment(ProjectPresetAssignment assignment);
}
