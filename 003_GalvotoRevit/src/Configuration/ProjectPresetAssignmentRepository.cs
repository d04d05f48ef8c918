/*
 * Keeps each project's applied preset in one JSON file, located by the path service, that holds a
 * version number and a list of entries keyed by project. GetAssignment reads that file and returns
 * null when the file or a matching entry is missing. SaveAssignment reads the current entries,
 * drops any with the same key, appends the new one and writes the result with
 * JsonFileStore.WriteAtomic. Both paths normalize their input first, and keys are compared
 * ignoring case, so " Alpha " and "alpha" address the same entry.
 */
namespace Galvoto.Revit.Configuration;

/// <summary>
/// Single-file project-keyed preset assignment store. Keyed by project
/// identity; the value is the preset applied for that project
/// (VK-RYC-015 / VK-RYC-016). Each save rewrites the whole file.
/// </summary>
public sealed class ProjectPresetAssignmentRepository : IProjectPresetAssignmentRepository
{
    private readonly IRevitTagMappingPathService _pathService;

    public ProjectPresetAssignmentRepository(IRevitTagMappingPathService pathService)
    {
        _pathService = pathService ?? throw new ArgumentNullException(nameof(pathService));
    }

    public ProjectPresetAssignment? GetAssignment(ProjectPresetKey key)
    {
        // Normalizing before the file check means a null or blank key throws even when no store
        // file exists yet.
        ProjectPresetKey normalizedKey = NormalizeKey(key);
        string path = _pathService.ProjectPresetAssignmentsPath;
        if (!File.Exists(path))
        {
            return null;
        }

        ProjectPresetAssignmentsDocument document = LoadStoreDocument(path);
        // Returns the first case-insensitive match; files written by SaveAssignment hold at most
        // one entry per key, because it removes matches before adding.
        ProjectPresetAssignmentDocument? match = document.Assignments.FirstOrDefault(entry =>
            string.Equals(entry.ProjectKey, normalizedKey.ProjectKey, StringComparison.OrdinalIgnoreCase));
        if (match is null)
        {
            return null;
        }

        // The key returned is the caller's trimmed key, not the stored spelling: looking up " P1 "
        // against a stored "p1" yields key "P1".
        return new ProjectPresetAssignment(
            normalizedKey,
            match.PresetId,
            match.PresetName,
            match.SavedAtUtc);
    }

    public void SaveAssignment(ProjectPresetAssignment assignment)
    {
        ProjectPresetAssignment normalizedAssignment = NormalizeAssignment(assignment);
        string path = _pathService.ProjectPresetAssignmentsPath;

        // Without a file, the merge starts from an empty version-1 document; otherwise it keeps
        // every stored entry whose key differs from the new one.
        List<ProjectPresetAssignmentDocument> merged = (File.Exists(path)
                ? LoadStoreDocument(path)
                : new ProjectPresetAssignmentsDocument(1, Array.Empty<ProjectPresetAssignmentDocument>()))
            .Assignments
            .Where(entry => !string.Equals(
                entry.ProjectKey,
                normalizedAssignment.Key.ProjectKey,
                StringComparison.OrdinalIgnoreCase))
            .ToList();

        // The new entry is appended last, so saving an existing project again moves it to the end
        // of the list.
        merged.Add(new ProjectPresetAssignmentDocument(
            normalizedAssignment.Key.ProjectKey,
            normalizedAssignment.PresetId,
            normalizedAssignment.PresetName,
            normalizedAssignment.SavedAtUtc));

        JsonFileStore.WriteAtomic(
            path,
            new ProjectPresetAssignmentsDocument(1, merged),
            operation: "WriteProjectPresetAssignments",
            recovery: "Ensure the preset assignment store is writable.");
    }

    private static ProjectPresetAssignmentsDocument LoadStoreDocument(string storePath)
    {
        return JsonFileStore.Load<ProjectPresetAssignmentsDocument>(
            storePath,
            operation: "LoadProjectPresetAssignments",
            recovery: "Delete the malformed assignment file and apply a preset again.");
    }

    private static ProjectPresetKey NormalizeKey(ProjectPresetKey key)
    {
        Guard.ThrowIfNull(key, nameof(key));
        Guard.ThrowIfNullOrWhiteSpace(key.ProjectKey, nameof(key.ProjectKey));
        return new ProjectPresetKey(key.ProjectKey.Trim());
    }

    private static ProjectPresetAssignment NormalizeAssignment(ProjectPresetAssignment assignment)
    {
        Guard.ThrowIfNull(assignment, nameof(assignment));
        ProjectPresetKey key = NormalizeKey(assignment.Key);
        Guard.ThrowIfNullOrWhiteSpace(assignment.PresetId, nameof(assignment.PresetId));
        Guard.ThrowIfNullOrWhiteSpace(assignment.PresetName, nameof(assignment.PresetName));
        return new ProjectPresetAssignment(
            key,
            assignment.PresetId.Trim(),
            assignment.PresetName.Trim(),
            assignment.SavedAtUtc == default ? DateTime.UtcNow : assignment.SavedAtUtc);
    }

    /// <summary>
    /// Writes always use version 1, and the version read back is not checked.
    /// </summary>
    private sealed record ProjectPresetAssignmentsDocument(
        int Version,
        IReadOnlyList<ProjectPresetAssignmentDocument> Assignments);

    private sealed record ProjectPresetAssignmentDocument(
        string ProjectKey,
        string PresetId,
        string PresetName,
        DateTime SavedAtUtc);
}
