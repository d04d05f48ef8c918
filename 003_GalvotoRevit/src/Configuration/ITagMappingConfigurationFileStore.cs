/*
 * Declares file operations for tag-mapping presets and configurations: loading presets from a file
 * or a JSON string, writing presets, cloning and comparing configurations, making backups, raw
 * byte reads, and deletion. Atomic writes are offered both for configurations and for raw bytes.
 */
using Galvoto.Compute.Configuration;

namespace Galvoto.Revit.Configuration;

/// <summary>Owns TagMapping file IO and semantic comparison without Revit document access.</summary>
public interface ITagMappingConfigurationFileStore
{
    ImportedTagMappingPreset LoadPreset(string filePath);
    ImportedTagMappingPreset LoadPresetFromJson(string json, string sourceDescription);
    void WritePreset(string filePath, ImportedTagMappingPreset preset);
    TagMappingConfiguration Clone(TagMappingConfiguration config);
    bool AreEquivalent(TagMappingConfiguration left, TagMappingConfiguration right);
    string CreateBackup(string sourceFilePath, string backupDirectoryPath);
    void WriteAtomic(string filePath, TagMappingConfiguration config);
    byte[] ReadBytes(string filePath);
    void WriteBytesAtomic(string filePath, byte[] content);
    void Delete(string filePath);
}
