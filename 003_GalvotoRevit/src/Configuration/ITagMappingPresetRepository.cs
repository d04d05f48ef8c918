/*
 * Declares the preset library contract: reading and warming up the library, listing presets, and
 * tracking the active preset and its domain. It also covers creating, importing, duplicating,
 * renaming, saving and deleting presets by id. Create, import, duplicate, rename and the config
 * and setup saves return a TagMappingPresetSummary.
 */
using Galvoto.Compute.Configuration;

namespace Galvoto.Revit.Configuration;

/// <summary>Manages preset library files, the active preset marker, and pointer state.</summary>
public interface ITagMappingPresetRepository
{
    PresetLibraryReadResult ReadLibrary();
    void WarmUp();
    IReadOnlyList<TagMappingPresetSummary> ListPresets();
    string GetActivePresetId();
    TagMappingPresetDomain GetActivePresetDomain();
    void SetActivePreset(string presetId);
    void RestoreActivePreset(string presetId);
    /// <summary>
    /// Omitting domain creates an HVAC preset; DuplicatePreset has no such default, so its domain
    /// must always be passed.
    /// </summary>
    TagMappingPresetSummary CreatePreset(string createdBy, TagMappingPresetDomain domain = TagMappingPresetDomain.HVAC);
    TagMappingPresetSummary ImportPreset(ImportedTagMappingPreset importedPreset);
    TagMappingPresetSummary DuplicatePreset(string presetId, string createdBy, TagMappingPresetDomain domain);
    TagMappingPresetSummary RenamePreset(string presetId, string newName);
    TagMappingConfiguration LoadPresetConfig(string presetId);
    TagMappingPresetSetup LoadPresetSetup(string presetId);
    TagMappingPresetSummary SavePresetConfig(string presetId, TagMappingConfiguration config);
    TagMappingPresetSummary SavePresetSetup(string presetId, TagMappingPresetSetup setup);
    void SavePresetUnclassifiedElements(string presetId, IReadOnlyList<TagMappingPresetUnclassifiedElement> unclassifiedElements);
    void DeletePreset(string presetId);
}
