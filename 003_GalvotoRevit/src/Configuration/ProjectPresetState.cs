/*
 * Records for a project's assigned and active presets, and the data needed to apply a preset to a
 * project.
 */
using System;
using Galvoto.Compute.Configuration;

namespace Galvoto.Revit.Configuration
{
    public sealed record ProjectPresetState(ProjectPresetRef Assigned, ProjectPresetRef Active, bool AssignedWasDeleted)
    {
        /// <summary>
        /// True only when a preset is assigned and its Id differs from the active Id, ignoring
        /// case. A null Active counts as different. For example, "a1" against "A1" gives false.
        /// </summary>
        public bool ActiveDiffersFromAssigned =>
            Assigned is not null && !string.Equals(Assigned.Id, Active?.Id, StringComparison.OrdinalIgnoreCase);
    }

    public sealed record ProjectPresetRef(string Id, string Name);

    public sealed record PresetApplicationRequest(
        string PresetId,
        PresetProjectIssuePolicy ProjectIssuePolicy,
        ProjectPresetAssignmentContext AssignmentContext);

    public sealed record ProjectPresetAssignmentContext(string ProjectKey, string ProjectName);
}
