/*
 * Derives every tag-mapping storage location from one per-user root, the roaming application data
 * folder joined with two fixed subfolders. Each path property rebuilds that root on every read, so
 * nothing is cached and reading a path creates no directory. Only EnsureActiveUserConfigExists
 * touches the disk, seeding an empty mapping file and its backup and preset folders on first use.
 */
using System;
using System.IO;
using Galvoto.Compute.Configuration;

namespace Galvoto.Revit.Configuration;

/// <summary>
/// Persists the single user-editable store under
/// AppData\Galvoto\AutoTag with per-preset files.
/// </summary>
public sealed class RevitTagMappingPathService : IRevitTagMappingPathService
{
    private const string AppDataCompanyFolder = "Galvoto";
    private const string AppDataProductFolder = "AutoTag";
    private const string BackupFolderName = "backups";
    private const string PresetFolderName = "presets";
    private const string ProjectPresetAssignmentsFileName = "project-preset-assignments.json";
    private const string GlobalSettingsFileName = "global-settings.json";
    private const string TagOrientationProfileFolderName = "tag-orientation";
    private const string DuctInsideLayoutProfileFolderName = "duct-inside-layout";
    private const string DuctTagRulesProfileFolderName = "duct-tag-rules";
    private const string SecondaryGroupLayoutProfileFolderName = "duct-outside-layout";

    public string MappingFileName => "galvoto-tag-mapping.json";

    /// <summary>
    /// For an application data folder X this is X\Galvoto\AutoTag\galvoto-tag-mapping.json.
    /// </summary>
    public string ActiveUserConfigPath =>
        Path.Combine(GetProductDataDirectory(), MappingFileName);

    public string GlobalSettingsPath =>
        Path.Combine(GetProductDataDirectory(), GlobalSettingsFileName);

    public string BackupDirectoryPath =>
        Path.Combine(GetProductDataDirectory(), BackupFolderName);

    public string PresetDirectoryPath =>
        Path.Combine(GetProductDataDirectory(), PresetFolderName);

    public string ProjectPresetAssignmentsPath =>
        Path.Combine(GetProductDataDirectory(), ProjectPresetAssignmentsFileName);

    public string TagOrientationProfileDirectoryPath =>
        Path.Combine(GetProductDataDirectory(), TagOrientationProfileFolderName);

    public string DuctInsideLayoutProfileDirectoryPath =>
        Path.Combine(GetProductDataDirectory(), DuctInsideLayoutProfileFolderName);

    public string DuctTagRulesProfileDirectoryPath =>
        Path.Combine(GetProductDataDirectory(), DuctTagRulesProfileFolderName);

    public string SecondaryGroupLayoutProfileDirectoryPath =>
        Path.Combine(GetProductDataDirectory(), SecondaryGroupLayoutProfileFolderName);

    /// <summary>
    /// Returns the path when the file already exists or has just been created, and null otherwise.
    /// </summary>
    public string? EnsureActiveUserConfigExists()
    {
        if (File.Exists(ActiveUserConfigPath))
            return ActiveUserConfigPath;

        // The mapping file's parent is the product root, so this creates Galvoto\AutoTag before
        // the two subfolders; folders that already exist are left as they are.
        Directory.CreateDirectory(Path.GetDirectoryName(ActiveUserConfigPath)!);
        Directory.CreateDirectory(BackupDirectoryPath);
        Directory.CreateDirectory(PresetDirectoryPath);

        // Seeds a configuration with no groups and a null second argument.
        JsonFileStore.WriteAtomic(
            ActiveUserConfigPath,
            new TagMappingConfiguration(Array.Empty<GroupMapping>(), null),
            "CreateActiveUserConfig",
            "Ensure the AppData folder is writable.");

        // Existence is checked again rather than assumed, so a write that left no file yields null
        // instead of a path to nothing.
        return File.Exists(ActiveUserConfigPath) ? ActiveUserConfigPath : null;
    }

    private static string GetProductDataDirectory()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            AppDataCompanyFolder,
            AppDataProductFolder);
    }
}
