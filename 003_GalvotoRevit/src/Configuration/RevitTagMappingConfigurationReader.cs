/*
 * Reads the tag-mapping configuration at a given path inside the activation journal's
 * ReadConfiguration wrapper. A stored file that cannot be read becomes an Unavailable result
 * carrying the failure. A readable one goes to the disk migration, which gets the path service's
 * backup directory and writes any upgraded content back through the file store to the same path.
 */
using System;
using Galvoto.Compute.Configuration;

namespace Galvoto.Revit.Configuration;

public sealed class RevitTagMappingConfigurationReader : ITagMappingConfigurationReader
{
    private readonly IRevitTagMappingPathService _pathService;
    private readonly ITagMappingConfigurationFileStore _fileStore;
    private readonly PresetActivationJournal _activationJournal;

    public RevitTagMappingConfigurationReader(
        IRevitTagMappingPathService pathService,
        ITagMappingConfigurationFileStore fileStore,
        PresetActivationJournal activationJournal)
    {
        _pathService = pathService ?? throw new ArgumentNullException(nameof(pathService));
        _fileStore = fileStore ?? throw new ArgumentNullException(nameof(fileStore));
        _activationJournal = activationJournal ?? throw new ArgumentNullException(nameof(activationJournal));
    }

    public TagMappingReadResult Read(string? filePath)
    {
        return _activationJournal.ReadConfiguration(() =>
        {
            if (!JsonTagMappingConfigurationReader.TryReadStored(
                filePath,
                out var stored,
                out var failure))
            {
                return new TagMappingReadResult.Unavailable(failure!);
            }

            // The migration runs only after TryReadStored returned true, so stored is set here and
            // failure is not used.
            return TagMappingDiskMigration.EnsureCurrentFile(
                filePath!,
                stored!,
                _pathService.BackupDirectoryPath,
                upgraded => _fileStore.WriteAtomic(filePath!, upgraded));
        });
    }
}
