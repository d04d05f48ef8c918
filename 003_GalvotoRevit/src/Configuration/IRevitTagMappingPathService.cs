namespace Galvoto.Revit.Configuration;

/// <summary>Abstraction for the Revit user config path resolution used by the tag-mapping import/export surface.</summary>
public interface IRevitTagMappingPathService
{
    string MappingFileName { get; }
    string ActiveUserConfigPath { get; }
    string GlobalSettingsPath { get; }
    string BackupDirectoryPath { get; }
    string PresetDirectoryPath { get; }
    string ProjectPresetAssignmentsPath { get; }
    string TagOrientationProfileDirectoryPath { get; }
    string DuctInsideLayoutProfileDirectoryPath { get; }
    string DuctTagRulesProfileDirectoryPath { get; }
    string SecondaryGroupLayoutProfileDirectoryPath { get; }
    /// <summary>
    /// Unlike the path properties, this may create the active user config before returning its
    /// path.
    /// </summary>
    string EnsureActiveUserConfigExists();
}
