/*
 * Contracts for configuration: a settings service exposes current settings and a mapping index
 * keyed by element group, family name and type name, and it can reload and update global settings.
 * A generic store lists, loads, saves and deletes named profiles. A reader and a locator handle
 * the tag mapping file.
 */
using System.Collections.Generic;

namespace Galvoto.Compute.Configuration;

public interface IConfigService
{
    RuntimeGalvotoSettings Current { get; }

    IReadOnlyDictionary<(ElementGroup, string FamilyName, string TypeName), ResolvedMapping> MappingIndex { get; }

    RuntimeGalvotoSettings Reload();

    void UpdateGlobalSettings(GlobalGalvotoSettings settings);
}


public interface INamedProfile
{
    string Name { get; }

    bool IsShipped { get; }
}

public interface IProfileStore<TProfile> where TProfile : class, INamedProfile
{
    IReadOnlyList<string> ListNames();

    TProfile Load(string name);

    void Save(TProfile profile);

    void Delete(string name);
}

public interface ITagMappingConfigurationReader
{
    TagMappingReadResult Read(string filePath);
}

public interface ITagMappingLocator
{
    string ResolveMappingFilePath();
}
