namespace Galvoto.Revit.Configuration;

/// <summary>Activates presets and tracks the preset assigned to a project.</summary>
public interface IPresetApplicationService
{
    PresetActivationOutcome ActivatePreset(PresetApplicationRequest request);

    ProjectPresetState ReadProjectPresetState(ProjectPresetAssignmentContext project);

    /// <summary>
    /// There is no preset argument; the preset that is currently active is the one assigned to the
    /// project.
    /// </summary>
    void AssignActivePreset(ProjectPresetAssignmentContext project);
}
