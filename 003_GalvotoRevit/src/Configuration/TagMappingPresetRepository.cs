/*
 * Keeps a library of tag-mapping presets on disk, one JSON file per preset in the presets folder,
 * plus a separate pointer file that records which preset is applied. Most public operations first
 * seed the folder so that at least one preset file exists, then map a preset id to a file name
 * inside that folder, read the JSON envelope, and write any change back through an atomic write.
 * Listing reads every file in parallel and sorts newest first. An unreadable file becomes its own
 * row in ReadLibrary but is skipped by ListPresets, which the create, import, duplicate and rename
 * paths use to pick unique names. Loading may stamp a missing domain or upgrade an older schema
 * back into the file while trying to keep its last-write time, so the newest-first order is not
 * disturbed.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Logging;
using Galvoto.Revit.UI.ConfigEditor;

namespace Galvoto.Revit.Configuration;

/// <summary>
/// Stores tag-mapping presets as one JSON file each in the local presets folder.
/// </summary>
public sealed class TagMappingPresetRepository : ITagMappingPresetRepository
{
    /// <summary>
    /// Only top-level files ending in ".preset.json" count as presets, and the preset id is the
    /// file name with that double extension removed.
    /// </summary>
    private const string PresetFileSearchPattern = "*.preset.json";
    /// <summary>
    /// This name ends in "-preset.json", not ".preset.json", so the pointer file never matches the
    /// search pattern and is never listed, counted or deleted as a preset.
    /// </summary>
    private const string ActivePresetFileName = "active-preset.json";
    /// <summary>
    /// Seeding writes here, so the first preset in a new folder always has the id "new-preset".
    /// </summary>
    private const string SeedPresetFileName = "new-preset.preset.json";
    private const string SeedPresetCreator = "Galvoto";
    /// <summary>
    /// Base for generated names, so a new preset gets "New preset", then "New preset 2", and so on.
    /// </summary>
    private const string NewPresetBaseName = "New preset";
    /// <summary>
    /// Appended to a source name when duplicating, so "Ducts" becomes "Ducts copy".
    /// </summary>
    private const string CopyPresetSuffix = " copy";
    private readonly IRevitTagMappingPathService _pathService;
    private readonly ITagMappingConfigurationFileStore _configFileStore;

    /// <summary>
    /// Initializes a new instance of the <see cref="TagMappingPresetRepository"/> class.
    /// </summary>
    /// <param name="pathService">The tag-mapping path service.</param>
    /// <param name="configFileStore">The tag-mapping configuration file store.</param>
    public TagMappingPresetRepository(
        IRevitTagMappingPathService pathService,
        ITagMappingConfigurationFileStore configFileStore)
    {
        // Both dependencies are required: every path lookup goes through the path service, and
        // cloning and pointer deletion go through the file store.
        ArgumentNullException.ThrowIfNull(pathService);
        ArgumentNullException.ThrowIfNull(configFileStore);

        _pathService = pathService;
        _configFileStore = configFileStore;
    }

    /// <summary>
    /// Reads every preset file, so a corrupt file shows up as one row instead of dropping or
    /// hiding the rest.
    /// </summary>
    /// <returns>The listing, whose failure says why it could not be read at all.</returns>
    public PresetLibraryReadResult ReadLibrary()
    {
        // Declared outside the try so the list survives past the catch, which returns before the
        // list is ever used.
        List<string> presetFiles;
        try
        {
            // Seeding runs first, so a listing of an empty or missing folder still yields one row:
            // the freshly written seed preset.
            EnsurePresetDirectorySeeded();
            presetFiles = EnumeratePresetFiles();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Only folder-level I/O, access and invalid-operation failures turn into an
            // Unavailable result. Any other exception type propagates to the caller unchanged.
            Logger.Error($"Opening the presets folder '{_pathService.PresetDirectoryPath}' failed: {exception}");
            return new PresetLibraryReadResult.Unavailable(
                new ConfigurationFileFailure(
                    ConfigurationFileFailureKind.Unreadable,
                    _pathService.PresetDirectoryPath,
                    $"GalvoTo could not open the presets folder '{_pathService.PresetDirectoryPath}'.",
                    "Check that the folder exists and that you can read and write it, then retry."));
        }

        // Worked out once from the file count, unreadable files included, so that with a single
        // file no row offers delete, which matches DeletePreset's rule that at least one preset
        // must remain.
        bool canDelete = presetFiles.Count > 1;

        // Every preset file is one more read and one more parse before the tree can list
        // anything, so they are read in parallel. Results come back in `presetFiles` order, so a
        // tie on the date keeps the enumeration order, and a worker failure surfaces as itself
        // rather than as a wrapped AggregateException.
        var entries = new (PresetLibraryEntry Entry, DateTime LastWriteTimeUtc)[presetFiles.Count];
        try
        {
            // Each worker writes only its own array slot, so the parallel writes never share an
            // element. ReadLibraryEntry turns bad preset content into an Unreadable row, so only
            // other failures reach the catch below.
            Parallel.For(0, presetFiles.Count, index => entries[index] = ReadLibraryEntry(presetFiles[index], canDelete));
        }
        catch (AggregateException aggregate) when (aggregate.InnerExceptions.Count > 0)
        {
            // Rethrows the first worker failure with its original stack trace. Any further inner
            // exceptions are not rethrown.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(aggregate.InnerExceptions[0]).Throw();
            // Never reached at run time, because the line above always throws. It keeps control
            // from falling through to build a listing from a partly filled array.
            throw;
        }

        // The sort key is the last-write time captured before each file was parsed, so a
        // write-back during the read does not move that row.
        return new PresetLibraryReadResult.Listed(entries
            .OrderByDescending(static item => item.LastWriteTimeUtc)
            .Select(static item => item.Entry)
            .ToList());
    }

    /// <summary>
    /// Builds one listing row and pairs it with the timestamp that ReadLibrary sorts on.
    /// </summary>
    private static (PresetLibraryEntry Entry, DateTime LastWriteTimeUtc) ReadLibraryEntry(string presetFile, bool canDelete)
    {
        // For example, "...\hvac.v2.preset.json" yields "hvac.v2", the same id that
        // ResolvePresetFilePath turns back into this path.
        string presetId = ToPresetId(presetFile);
        // Read before parsing and outside the try, so a failure to get the timestamp escapes this
        // method instead of becoming an Unreadable row.
        DateTime lastWriteTimeUtc = File.GetLastWriteTimeUtc(presetFile);

        try
        {
            TagMappingPresetDocument document = ReadPresetEnvelope(presetFile);
            return (new PresetLibraryEntry.Readable(ToSummary(presetId, document, presetFile, canDelete)), lastWriteTimeUtc);
        }
        catch (ConfigurationFileException exception)
        {
            // ReadPresetEnvelope converts every failure except OutOfMemoryException into
            // ConfigurationFileException, so any bad file ends up here as a row carrying its
            // failure details.
            return (new PresetLibraryEntry.Unreadable(presetId, exception.Failure), lastWriteTimeUtc);
        }
    }

    /// <summary>
    /// Touches the preset folder during an idle moment, so switching to the configure mode is not
    /// the first to pay for opening it. It only warms caches up: the first file is read through the
    /// same path a real read uses, and a folder with nothing in it is left alone.
    /// </summary>
    public void WarmUp()
    {
        try
        {
            // Unlike the other entry points, this does not create or seed the folder, so warming
            // up never writes anything.
            if (!Directory.Exists(_pathService.PresetDirectoryPath))
            {
                return;
            }

            string? firstFile = Directory.EnumerateFiles(_pathService.PresetDirectoryPath, PresetFileSearchPattern, SearchOption.TopDirectoryOnly).FirstOrDefault();
            if (firstFile is not null)
            {
                // The parsed result is thrown away. The point is only to run the same read path
                // once ahead of time.
                ReadPresetEnvelope(firstFile);
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Logger.Warn($"Preparing the preset reader failed: {exception.Message}");
        }
    }

    /// <summary>
    /// Keeps the pre-library listing shape for callers that only need the rows: an unreadable file
    /// is skipped, never shown. The configure mode lists through <see cref="ReadLibrary"/> so it
    /// can show there are files there at all and which could not be read.
    /// </summary>
    /// <returns>The readable presets, newest first.</returns>
    public IReadOnlyList<TagMappingPresetSummary> ListPresets()
    {
        PresetLibraryReadResult read = ReadLibrary();
        if (read is PresetLibraryReadResult.Unavailable unavailable)
        {
            // A folder that cannot be opened becomes an exception here rather than an empty list,
            // so callers cannot mistake it for a library with no presets.
            throw new ConfigurationFileException(unavailable.Failure);
        }

        // ReadLibrary returns only Listed or Unavailable, so after the check above this cast
        // holds. Unreadable rows are dropped, and the newest-first order is kept.
        return ((PresetLibraryReadResult.Listed)read).Entries
            .OfType<PresetLibraryEntry.Readable>()
            .Select(static entry => entry.Preset)
            .ToList();
    }

    /// <summary>
    /// Reads the explicit applied-preset pointer.
    /// </summary>
    /// <returns>The applied preset id when the pointer and file still exist; otherwise <see langword="null"/>.</returns>
    public string? GetActivePresetId()
    {
        // Even a read can write here, because seeding creates the folder and the seed preset when
        // none exist.
        EnsurePresetDirectorySeeded();
        string activePresetFilePath = ResolveActivePresetFilePath();
        if (!File.Exists(activePresetFilePath))
        {
            return null;
        }

        ActivePresetDocument? activePreset;
        try
        {
            // The label and the recovery hint are passed to the load call, which uses them if the
            // pointer file cannot be loaded.
            activePreset = JsonFileStore.Load<ActivePresetDocument>(activePresetFilePath, "LoadActivePreset", "Delete the active preset metadata file and apply a preset again.");
        }
        catch (InvalidOperationException)
        {
            // A pointer file that fails to load with InvalidOperationException is treated as
            // "nothing applied" rather than as an error. The file itself is left in place.
            return null;
        }

        // Also covers a file that loads as null, because the null-conditional access yields null
        // and counts as blank.
        if (string.IsNullOrWhiteSpace(activePreset?.PresetId))
        {
            return null;
        }

        // A pointer whose preset file has since disappeared reads as null. The stale pointer file
        // is not removed.
        string presetFilePath = ResolvePresetFilePath(activePreset.PresetId);
        return File.Exists(presetFilePath)
            ? activePreset.PresetId
            : null;
    }

    /// <summary>
    /// Persists the presentational applied-preset pointer.
    /// </summary>
    /// <param name="presetId">The applied preset id.</param>
    /// <summary>The applied preset's domain; HVAC when no preset is applied.</summary>
    public TagMappingPresetDomain GetActivePresetDomain()
    {
        // With no applied preset, the domain falls back to HVAC.
        string? activePresetId = GetActivePresetId();
        // Looks the id up case-insensitively among the readable presets. An applied preset whose
        // file is now unreadable also falls back to HVAC. ListPresets reads the whole library, so
        // this can throw if the folder cannot be opened.
        return activePresetId is null
            ? TagMappingPresetDomain.HVAC
            : ListPresets().FirstOrDefault(preset => string.Equals(preset.Id, activePresetId, StringComparison.OrdinalIgnoreCase))?.Domain
              ?? TagMappingPresetDomain.HVAC;
    }

    /// <summary>
    /// Records which preset is applied in the pointer file, and refuses an id that is blank or has
    /// no preset file.
    /// </summary>
    public void SetActivePreset(string presetId)
    {
        if (string.IsNullOrWhiteSpace(presetId))
        {
            throw new InvalidOperationException("Preset id is empty. Apply a preset before saving active state.");
        }

        EnsurePresetDirectorySeeded();
        // The file check trims the id and strips any folder part, through ResolvePresetFilePath.
        if (!File.Exists(ResolvePresetFilePath(presetId)))
        {
            throw new InvalidOperationException("Preset file not found. Refresh the preset list before applying.");
        }

        // Replaces the whole pointer file with the id as given and the current UTC time.
        JsonFileStore.WriteAtomic(ResolveActivePresetFilePath(), new ActivePresetDocument(presetId, DateTime.UtcNow), "WriteActivePreset", "Ensure the preset folder is writable.");
    }

    /// <summary>
    /// Restores a previously captured applied-preset pointer, including its absence.
    /// </summary>
    /// <param name="presetId">The preset id to restore, or <see langword="null"/> when none was applied.</param>
    public void RestoreActivePreset(string? presetId)
    {
        // Unlike SetActivePreset, this skips seeding and does not throw for a missing preset.
        string activePresetFilePath = ResolveActivePresetFilePath();
        // Restoring an id whose file is gone, or a null or blank id, ends with no preset applied
        // at all: the pointer is deleted rather than left pointing at nothing.
        if (!string.IsNullOrWhiteSpace(presetId) && File.Exists(ResolvePresetFilePath(presetId)))
        {
            JsonFileStore.WriteAtomic(activePresetFilePath, new ActivePresetDocument(presetId, DateTime.UtcNow), "RestoreActivePreset", "Ensure the preset folder is writable.");
            return;
        }

        _configFileStore.Delete(activePresetFilePath);
    }

    /// <summary>
    /// Creates a stable seed preset.
    /// </summary>
    /// <param name="createdBy">Creator name.</param>
    /// <param name="domain">The domain of the empty preset.</param>
    /// <returns>The created preset summary.</returns>
    public TagMappingPresetSummary CreatePreset(string? createdBy, TagMappingPresetDomain domain = TagMappingPresetDomain.HVAC)
    {
        EnsurePresetDirectorySeeded();
        // Uniqueness is checked against readable presets only. The id chosen next is checked
        // against files on disk, so a new file never overwrites an unreadable one.
        string presetName = GetUniquePresetName(ListPresets().Select(static preset => preset.Name));
        // For example, the name "New preset 2" gives the id "new-preset-2", or "new-preset-2-2" if
        // that file already exists.
        string presetId = GetUniquePresetId(presetName);
        string presetFilePath = ResolvePresetFilePath(presetId);
        TagMappingPresetDocument document = new(
            presetName,
            string.IsNullOrWhiteSpace(createdBy) ? SeedPresetCreator : createdBy.Trim(),
            DateTime.UtcNow,
            new TagMappingConfiguration(Array.Empty<GroupMapping>()),
            TagMappingPresetDomains.ToJson(domain));
        WritePresetDocumentAtomic(presetFilePath, document);
        // Deletion is always allowed on the new row, because seeding left at least one file before
        // this one was added.
        return ToSummary(presetId, document, presetFilePath, canDelete: true);
    }

    /// <summary>
    /// Imports a preset as a new local preset without mutating the source.
    /// </summary>
    /// <param name="importedPreset">The preset to import.</param>
    /// <returns>The imported preset summary.</returns>
    public TagMappingPresetSummary ImportPreset(ImportedTagMappingPreset importedPreset)
    {
        // The imported object is never written to directly: its config is cloned before any
        // upgrade, and its unclassified list is rebuilt.
        Guard.ThrowIfNull(importedPreset);

        EnsurePresetDirectorySeeded();
        IReadOnlyList<TagMappingPresetSummary> existingPresets = ListPresets();
        // The imported name is kept when it is free. Otherwise a number is added, so "Ducts"
        // becomes "Ducts 2".
        string presetName = GetUniqueImportedPresetName(importedPreset.Name, existingPresets.Select(static preset => preset.Name));
        string presetId = GetUniquePresetId(presetName);
        string presetFilePath = ResolvePresetFilePath(presetId);
        TagMappingPresetDocument document = new(
            presetName,
            string.IsNullOrWhiteSpace(importedPreset.CreatedBy) ? SeedPresetCreator : importedPreset.CreatedBy.Trim(),
            importedPreset.CreatedAtUtc == default ? DateTime.UtcNow : importedPreset.CreatedAtUtc,
            PrepareConfigForStore(importedPreset.Config),
            TagMappingPresetDomains.ToJson(importedPreset.Domain),
            NormalizeUnclassifiedElements(importedPreset.UnclassifiedElements, importedPreset.Domain));
        WritePresetDocumentAtomic(presetFilePath, document);
        return ToSummary(presetId, document, presetFilePath, canDelete: true);
    }

    /// <summary>
    /// Duplicates an existing preset as a new local preset with the caller-selected domain.
    /// </summary>
    /// <param name="presetId">Source preset id.</param>
    /// <param name="createdBy">Creator name for the copy.</param>
    /// <param name="domain">The domain that the copy must open in.</param>
    /// <returns>The duplicated preset summary.</returns>
    public TagMappingPresetSummary DuplicatePreset(string presetId, string? createdBy, TagMappingPresetDomain domain)
    {
        if (string.IsNullOrWhiteSpace(presetId))
        {
            throw new InvalidOperationException("Preset id is empty. Select a preset before duplicating it.");
        }

        EnsurePresetDirectorySeeded();
        string sourcePresetPath = ResolvePresetFilePath(presetId);
        if (!File.Exists(sourcePresetPath))
        {
            throw new InvalidOperationException("Preset file not found. Refresh the preset list before duplicating.");
        }

        // Reading the source through the upgrade path can rewrite the source file, stamping its
        // domain or migrating its schema, while trying to keep its timestamp.
        TagMappingPresetDocument sourceDocument = LoadCurrentPresetDocument(sourcePresetPath);
        IReadOnlyList<TagMappingPresetSummary> existingPresets = ListPresets();
        // For example, if "Ducts copy" is already taken, the copy is named "Ducts copy 2".
        string presetName = GetUniqueCopyPresetName(sourceDocument.Name, existingPresets.Select(static preset => preset.Name));
        string duplicatedPresetId = GetUniquePresetId(presetName);
        string duplicatedPresetFilePath = ResolvePresetFilePath(duplicatedPresetId);
        // The copied config is narrowed to the chosen domain, which may differ from the source's.
        // If normalizing yields null, the copy starts with an empty configuration.
        TagMappingConfiguration config = ConfigEditorMappingScope.Normalize(PrepareConfigForStore(sourceDocument.Config), domain)
            ?? new TagMappingConfiguration(Array.Empty<GroupMapping>());
        TagMappingPresetDocument document = new(
            presetName,
            string.IsNullOrWhiteSpace(createdBy) ? SeedPresetCreator : createdBy.Trim(),
            DateTime.UtcNow,
            config,
            TagMappingPresetDomains.ToJson(domain),
            NormalizeUnclassifiedElements(sourceDocument.UnclassifiedElements, domain));
        WritePresetDocumentAtomic(duplicatedPresetFilePath, document);
        return ToSummary(duplicatedPresetId, document, duplicatedPresetFilePath, canDelete: true);
    }

    /// <summary>
    /// Renames an existing preset's display name without changing its file name or configuration.
    /// </summary>
    /// <param name="presetId">Target preset id.</param>
    /// <param name="newName">The new preset name.</param>
    /// <returns>The renamed preset summary.</returns>
    public TagMappingPresetSummary RenamePreset(string presetId, string newName)
    {
        if (string.IsNullOrWhiteSpace(presetId))
        {
            throw new InvalidOperationException("Preset id is empty. Select a preset before renaming it.");
        }

        // The name is compared and stored trimmed, so a name made only of spaces is rejected as
        // empty.
        string trimmedNewName = newName.Trim();
        if (trimmedNewName.Length == 0)
        {
            throw new InvalidOperationException("Preset name cannot be empty.");
        }

        EnsurePresetDirectorySeeded();
        string presetFilePath = ResolvePresetFilePath(presetId);
        if (!File.Exists(presetFilePath))
        {
            throw new InvalidOperationException("Preset file not found. Refresh the preset list before renaming.");
        }

        IReadOnlyList<TagMappingPresetSummary> existingPresets = ListPresets();
        // The comparison ignores case and skips the preset itself, so changing only the letter
        // case of its own name is allowed. Names of unreadable presets are not checked.
        if (existingPresets.Any(preset =>
                !string.Equals(preset.Id, presetId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(preset.Name, trimmedNewName, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException($"Preset name '{trimmedNewName}' already exists.");
        }

        // Loaded without a schema upgrade, so only the name, and possibly a stamped domain,
        // change. The id and file name stay the same.
        TagMappingPresetDocument document = LoadPresetDocument(presetFilePath) with { Name = trimmedNewName };
        WritePresetDocumentAtomic(presetFilePath, document);
        // Whether deletion is allowed is worked out again from the current file count, because
        // this summary is not built from a listing.
        return ToSummary(presetId, document, presetFilePath, HasMoreThanOnePresetFile());
    }

    /// <summary>
    /// Loads a selected preset's setup.
    /// </summary>
    /// <param name="presetId">Preset id.</param>
    /// <returns>The preset configuration.</returns>
    public TagMappingConfiguration LoadPresetConfig(string presetId)
    {
        if (string.IsNullOrWhiteSpace(presetId))
        {
            throw new InvalidOperationException("Preset id is empty. Select a preset before loading its configuration.");
        }

        // This method does not seed, so with an empty folder it reports the preset as not found
        // rather than creating the seed.
        string presetFilePath = ResolvePresetFilePath(presetId);
        if (!File.Exists(presetFilePath))
        {
            throw new InvalidOperationException("Preset file not found. Refresh the preset list before applying.");
        }

        // An older schema is migrated, with a backup, before the config is returned.
        TagMappingPresetDocument document = LoadCurrentPresetDocument(presetFilePath);
        // The caller gets its own clone of the config.
        return _configFileStore.Clone(document.Config);
    }

    /// <summary>
    /// Loads a preset's setup with its at-the-time captures.
    /// </summary>
    public TagMappingPresetSetup LoadPresetSetup(string presetId)
    {
        // Opens through the upgrade path, so the returned setup always has the current schema.
        TagMappingPresetDocument document = LoadExistingPreset(
            presetId,
            "Select a preset before loading its setup.",
            "Refresh the preset list before opening its setup.",
            upgradeConfig: true).Document;
        return new TagMappingPresetSetup(
            _configFileStore.Clone(document.Config),
            NormalizeUnclassifiedElements(document.UnclassifiedElements, TagMappingPresetDomains.ParseOrHvac(document.Domain)));
    }

    /// <summary>
    /// Saves the active preset setup back to its selected preset file.
    /// </summary>
    /// <param name="presetId">Preset id.</param>
    /// <param name="config">The configuration to save.</param>
    /// <returns>The updated preset summary.</returns>
    public TagMappingPresetSummary SavePresetConfig(string presetId, TagMappingConfiguration config)
    {
        if (string.IsNullOrWhiteSpace(presetId))
        {
            throw new InvalidOperationException("Preset id is empty. Select a preset before saving setup changes.");
        }

        Guard.ThrowIfNull(config);

        EnsurePresetDirectorySeeded();
        string presetFilePath = ResolvePresetFilePath(presetId);
        if (!File.Exists(presetFilePath))
        {
            throw new InvalidOperationException("Preset file not found. Refresh the preset list before saving.");
        }

        // The name, creator, creation time, domain and captures are kept, and only the config is
        // replaced by an upgraded clone of the caller's object. The existing file must still pass
        // the version check before it is overwritten.
        TagMappingPresetDocument document = LoadPresetDocument(presetFilePath) with { Config = PrepareConfigForStore(config) };
        WritePresetDocumentAtomic(presetFilePath, document);
        return ToSummary(presetId, document, presetFilePath, HasMoreThanOnePresetFile());
    }

    /// <summary>
    /// Saves a preset's setup together with its at-the-time captures.
    /// </summary>
    public TagMappingPresetSummary SavePresetSetup(string presetId, TagMappingPresetSetup setup)
    {
        Guard.ThrowIfNull(setup);
        // The config is checked separately, because a setup with a null config would otherwise
        // reach the clone step.
        Guard.ThrowIfNull(setup.Config, nameof(setup.Config));

        (string presetFilePath, TagMappingPresetDocument document) = LoadExistingPreset(
            presetId,
            "Select a preset before saving setup changes.",
            "Refresh the preset list before saving setup changes.");
        // The stored document's domain, not anything in the setup, decides which captures are
        // kept.
        TagMappingPresetDocument updatedDocument = document with
        {
            Config = PrepareConfigForStore(setup.Config),
            UnclassifiedElements = NormalizeUnclassifiedElements(
                setup.UnclassifiedElements,
                TagMappingPresetDomains.ParseOrHvac(document.Domain))
        };
        WritePresetDocumentAtomic(presetFilePath, updatedDocument);
        return ToSummary(presetId, updatedDocument, presetFilePath, HasMoreThanOnePresetFile());
    }

    /// <summary>
    /// Saves the newly discovered unclassified elements captured during a Revit pull.
    /// </summary>
    /// <param name="presetId">Preset id.</param>
    /// <param name="unclassifiedElements">Captured element types that no active rule evaluates.</param>
    public void SavePresetUnclassifiedElements(
        string presetId,
        IReadOnlyList<TagMappingPresetUnclassifiedElement> unclassifiedElements)
    {
        Guard.ThrowIfNull(unclassifiedElements);

        (string presetFilePath, TagMappingPresetDocument document) = LoadExistingPreset(
            presetId,
            "Select a preset before saving its unclassified elements.",
            "Refresh the preset list before saving its setup.");
        // Replaces the stored capture list as a whole. Entries that fail normalization or fall
        // outside the preset's domain are dropped, not merged.
        WritePresetDocumentAtomic(presetFilePath, document with
        {
            UnclassifiedElements = NormalizeUnclassifiedElements(unclassifiedElements, TagMappingPresetDomains.ParseOrHvac(document.Domain))
        });
    }

    /// <summary>
    /// Deletes a preset file, except when the target is currently applied.
    /// </summary>
    /// <param name="presetId">The preset id.</param>
    public void DeletePreset(string presetId)
    {
        if (string.IsNullOrWhiteSpace(presetId))
        {
            throw new InvalidOperationException("Preset id is empty. Select a preset before deleting it.");
        }

        EnsurePresetDirectorySeeded();
        // Unreadable files count here too, so the last file on disk can never be deleted, whether
        // or not it parses.
        if (EnumeratePresetFiles().Count <= 1)
        {
            throw new InvalidOperationException("At least one preset must remain.");
        }

        string presetFilePath = ResolvePresetFilePath(presetId);
        if (!File.Exists(presetFilePath))
        {
            throw new InvalidOperationException("Preset file not found. Refresh the preset list before deleting.");
        }

        // Ids are compared ignoring case, so "Ducts" and "ducts" count as the applied preset
        // alike.
        if (string.Equals(GetActivePresetId(), presetId, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The applied preset cannot be deleted.");
        }

        File.Delete(presetFilePath);
    }

    /// <summary>
    /// Makes sure the folder exists and holds at least one preset file. Any matching file, even an
    /// unreadable one, prevents seeding.
    /// </summary>
    private void EnsurePresetDirectorySeeded()
    {
        // CreateDirectory also succeeds when the folder already exists, so it is safe to call on
        // every entry.
        Directory.CreateDirectory(_pathService.PresetDirectoryPath);
        if (Directory.EnumerateFiles(_pathService.PresetDirectoryPath, PresetFileSearchPattern).Any())
        {
            return;
        }

        TagMappingPresetDocument seedDocument = new(
            NewPresetBaseName,
            SeedPresetCreator,
            DateTime.UtcNow,
            new TagMappingConfiguration(Array.Empty<GroupMapping>()),
            TagMappingPresetDomains.ToJson(TagMappingPresetDomain.HVAC));
        // A folder with no preset files cannot already contain the seed file name, so this never
        // overwrites a preset.
        WritePresetDocumentAtomic(Path.Combine(_pathService.PresetDirectoryPath, SeedPresetFileName), seedDocument);
    }

    /// <summary>
    /// Shared guard for setup operations: it rejects a blank id with the caller's message, seeds
    /// the folder, checks the file exists, then reads either with a schema upgrade or with a domain
    /// stamp only.
    /// </summary>
    private (string PresetFilePath, TagMappingPresetDocument Document) LoadExistingPreset(
        string presetId,
        string missingIdMessage,
        string missingFileMessage,
        bool upgradeConfig = false)
    {
        if (string.IsNullOrWhiteSpace(presetId))
        {
            throw new InvalidOperationException(missingIdMessage);
        }

        EnsurePresetDirectorySeeded();
        string presetFilePath = ResolvePresetFilePath(presetId);
        if (!File.Exists(presetFilePath))
        {
            throw new InvalidOperationException(missingFileMessage);
        }

        TagMappingPresetDocument document = upgradeConfig
            ? LoadCurrentPresetDocument(presetFilePath)
            : LoadPresetDocument(presetFilePath);
        return (presetFilePath, document);
    }

    private string ResolvePresetFilePath(string presetId)
    {
        // GetFileName drops any folder part, so an id can never point outside the presets folder.
        // For example, "sub/ducts" resolves to "ducts.preset.json". An id that contains a dot keeps
        // it, so "hvac.v2" resolves to "hvac.v2.preset.json", the file that ToPresetId read it from.
        string fileNameWithoutExtension = Path.GetFileName(presetId.Trim());
        return Path.Combine(_pathService.PresetDirectoryPath, fileNameWithoutExtension + ".preset.json");
    }

    private string ResolveActivePresetFilePath()
    {
        return Path.Combine(_pathService.PresetDirectoryPath, ActivePresetFileName);
    }

    /// <summary>
    /// Case-insensitive: with "New preset" and "new preset 2" in use, the result is "New preset 3".
    /// </summary>
    private static string GetUniquePresetName(IEnumerable<string> existingNames)
    {
        HashSet<string> usedNames = new(existingNames, StringComparer.OrdinalIgnoreCase);

        if (!usedNames.Contains(NewPresetBaseName))
        {
            return NewPresetBaseName;
        }

        // The loop stops before int.MaxValue, so the throw below is reached only if every numbered
        // name up to that point is taken.
        for (int suffix = 2; suffix < int.MaxValue; suffix++)
        {
            string candidate = $"{NewPresetBaseName} {suffix}";
            if (!usedNames.Contains(candidate))
            {
                return candidate;
            }
        }

        throw new InvalidOperationException("No unique preset name is available. Rename or delete existing presets before creating another.");
    }

    private static string GetUniqueCopyPresetName(string sourceName, IEnumerable<string> existingNames)
    {
        // A blank source name is treated as "New preset", so its copy is named "New preset copy".
        string copyBaseName = (string.IsNullOrWhiteSpace(sourceName) ? NewPresetBaseName : sourceName.Trim()) + CopyPresetSuffix;
        HashSet<string> usedNames = new(existingNames, StringComparer.OrdinalIgnoreCase);

        if (!usedNames.Contains(copyBaseName))
        {
            return copyBaseName;
        }

        for (int suffix = 2; suffix < int.MaxValue; suffix++)
        {
            string candidate = $"{copyBaseName} {suffix}";
            if (!usedNames.Contains(candidate))
            {
                return candidate;
            }
        }

        throw new InvalidOperationException("No unique copy name is available. Rename or delete existing presets before duplicating another.");
    }

    private static string GetUniqueImportedPresetName(string sourceName, IEnumerable<string> existingNames)
    {
        // The imported name is used as is, only trimmed; unlike a copy, it gets no suffix unless
        // it clashes with an existing name.
        string importedBaseName = string.IsNullOrWhiteSpace(sourceName) ? NewPresetBaseName : sourceName.Trim();
        HashSet<string> usedNames = new(existingNames, StringComparer.OrdinalIgnoreCase);

        if (!usedNames.Contains(importedBaseName))
        {
            return importedBaseName;
        }

        for (int suffix = 2; suffix < int.MaxValue; suffix++)
        {
            string candidate = $"{importedBaseName} {suffix}";
            if (!usedNames.Contains(candidate))
            {
                return candidate;
            }
        }

        throw new InvalidOperationException("No unique imported preset name is available. Rename or delete existing presets before importing another.");
    }

    /// <summary>
    /// Unlike the name helpers, this checks the files on disk, so it also avoids the ids of
    /// unreadable presets. With "ducts" and "ducts-2" already present, the name "Ducts" gets the id
    /// "ducts-3".
    /// </summary>
    private string GetUniquePresetId(string presetName)
    {
        string baseId = ToFileNameSlug(presetName);
        string candidate = baseId;
        int suffix = 2;

        while (File.Exists(ResolvePresetFilePath(candidate)))
        {
            candidate = $"{baseId}-{suffix}";
            suffix++;
        }

        return candidate;
    }

    /// <summary>
    /// For example, "  HVAC / Supply v2 " becomes "hvac---supply-v2" after lowercasing and
    /// replacing characters, then "hvac-supply-v2" once the empty pieces are removed. Letters and
    /// digits outside ASCII are kept. A name with no letters or digits becomes "preset".
    /// </summary>
    private static string ToFileNameSlug(string value)
    {
        char[] chars = value.Trim().ToLowerInvariant()
            .Select(ch => char.IsLetterOrDigit(ch) ? ch : '-')
            .ToArray();
        string normalized = string.Join("-", new string(chars)
            .Split(['-'], StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim()));

        return normalized.Length == 0 ? "preset" : normalized;
    }

    private static TagMappingPresetDocument ReadPresetEnvelope(string filePath)
    {
        TagMappingPresetDocument? preset;
        try
        {
            preset = JsonFileStore.Load<TagMappingPresetDocument>(
                filePath,
                "LoadPresetDocument",
                "Fix or delete the malformed preset file.");
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Logger.Error($"Reading preset '{filePath}' failed: {exception}");
            // The kind is decided by the wrapped inner exception: an I/O or access error means the
            // file is locked or denied (Unreadable), and anything else, such as bad JSON, means
            // InvalidContent.
            bool couldNotBeRead = exception.InnerException is IOException or UnauthorizedAccessException;
            throw couldNotBeRead
                ? new ConfigurationFileException(
                    new ConfigurationFileFailure(
                        ConfigurationFileFailureKind.Unreadable,
                        filePath,
                        $"GalvoTo could not read the preset '{filePath}'. The file is locked or access to it is denied.",
                        "Close any program using the file and retry. If it stays locked, delete the preset or restore it from the backups folder."),
                    exception)
                : new ConfigurationFileException(
                    new ConfigurationFileFailure(
                        ConfigurationFileFailureKind.InvalidContent,
                        filePath,
                        $"The preset '{filePath}' is not valid preset JSON.",
                        "Fix the file, or delete the preset and import a good copy."),
                    exception);
        }

        // A document that loads as null, or one missing its name or config, is rejected before
        // anything dereferences it.
        if (preset?.Config is null || preset.Name is null)
        {
            throw new ConfigurationFileException(
                new ConfigurationFileFailure(
                    ConfigurationFileFailureKind.InvalidContent,
                    filePath,
                    $"The preset '{filePath}' is missing its name or its configuration.",
                    "Fix the file, or delete the preset and import a good copy."));
        }

        // A supported schema version passes even when it is not current. Migration to the current
        // version happens only in LoadCurrentPresetDocument.
        if (!TagMappingSchema.IsSupported(preset.Config.SchemaVersion))
        {
            throw new ConfigurationFileException(
                TagMappingDiskMigration.UnsupportedVersion(filePath, preset.Config.SchemaVersion));
        }

        return preset;
    }

    /// <summary>
    /// Reads a preset without a schema upgrade. A missing domain is stamped into the returned
    /// document and written back, but a failed write-back is only logged, and the stamped document
    /// is still returned.
    /// </summary>
    private static TagMappingPresetDocument LoadPresetDocument(string filePath)
    {
        TagMappingPresetDocument preset = ReadPresetEnvelope(filePath);
        if (!TagMappingPresetDomains.NeedsStamp(preset.Domain))
        {
            return preset;
        }

        TagMappingPresetDocument stamped = WithStampedDomain(preset);
        TryWritePreservingTimestamp(filePath, stamped);
        return stamped;
    }

    /// <summary>
    /// Reads a preset and makes sure its config is at the current schema. A config that is already
    /// current takes the same domain-only stamping path as LoadPresetDocument.
    /// </summary>
    private TagMappingPresetDocument LoadCurrentPresetDocument(string filePath)
    {
        TagMappingPresetDocument preset = ReadPresetEnvelope(filePath);

        if (TagMappingSchema.IsCurrent(preset.Config))
        {
            if (!TagMappingPresetDomains.NeedsStamp(preset.Domain))
            {
                return preset;
            }

            TagMappingPresetDocument stampedDocument = WithStampedDomain(preset);
            TryWritePreservingTimestamp(filePath, stampedDocument);
            return stampedDocument;
        }

        // The domain is stamped in memory first, so the upgraded file written by the migration
        // callback carries the domain as well.
        TagMappingPresetDocument upgradable = TagMappingPresetDomains.NeedsStamp(preset.Domain)
            ? WithStampedDomain(preset)
            : preset;
        // The backup folder and a write callback are handed to the migration. The callback writes
        // the whole envelope with the upgraded config, trying to keep the timestamp, and unlike
        // the stamping path its write failures are not swallowed here.
        TagMappingReadResult result = TagMappingDiskMigration.EnsureCurrentFile(
            filePath,
            upgradable.Config,
            _pathService.BackupDirectoryPath,
            upgradedConfig => WritePreservingTimestamp(filePath, upgradable with { Config = upgradedConfig }));
        // A migration that reports Unavailable becomes a ConfigurationFileException. Any other
        // result is taken as Loaded, and its configuration replaces the one in the returned
        // document.
        return result is TagMappingReadResult.Unavailable { Failure: var failure }
            ? throw new ConfigurationFileException(failure)
            : upgradable with { Config = ((TagMappingReadResult.Loaded)result).Configuration };
    }

    private static TagMappingPresetDocument WithStampedDomain(TagMappingPresetDocument document)
    {
        // Rewrites the domain in its canonical JSON form. A missing or unparsable domain becomes
        // HVAC.
        return document with { Domain = TagMappingPresetDomains.ToJson(TagMappingPresetDomains.ParseOrHvac(document.Domain)) };
    }

    private static void WritePreservingTimestamp(string filePath, TagMappingPresetDocument document)
    {
        // The old timestamp is captured before writing and put back afterwards, so stamping or
        // migrating a file does not move it to the top of the newest-first listing.
        DateTime lastWriteTimeUtc = File.GetLastWriteTimeUtc(filePath);
        WritePresetDocumentAtomic(filePath, document);
        try
        {
            File.SetLastWriteTimeUtc(filePath, lastWriteTimeUtc);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // If the timestamp cannot be restored, the new content stays written and only a
            // warning is logged.
            Logger.Warn($"Could not restore the last-write time of '{filePath}': {exception.Message}");
        }
    }

    /// <summary>
    /// Used for domain stamping, so a read-only folder or a locked file still lets the read succeed
    /// with the stamped document held in memory.
    /// </summary>
    private static void TryWritePreservingTimestamp(string filePath, TagMappingPresetDocument document)
    {
        try
        {
            WritePreservingTimestamp(filePath, document);
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            Logger.Warn($"Could not write the domain back to '{filePath}': {exception.Message}");
        }
    }

    private TagMappingConfiguration PrepareConfigForStore(TagMappingConfiguration config)
    {
        // The upgrade runs on a clone, never on the object the caller passed in.
        TagMappingConfiguration cloned = _configFileStore.Clone(config);
        return TagMappingSchemaMigration.Upgrade(cloned);
    }

    /// <summary>
    /// Only the top-level folder is searched. The list is materialized, so callers can count it and
    /// index into it.
    /// </summary>
    private List<string> EnumeratePresetFiles()
    {
        return Directory.EnumerateFiles(
            _pathService.PresetDirectoryPath,
            PresetFileSearchPattern,
            SearchOption.TopDirectoryOnly).ToList();
    }

    private bool HasMoreThanOnePresetFile()
    {
        return EnumeratePresetFiles().Count > 1;
    }

    private static string ToPresetId(string presetFilePath)
    {
        return Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(presetFilePath));
    }

    private static TagMappingPresetSummary ToSummary(string id, TagMappingPresetDocument document, string filePath, bool canDelete)
    {
        return new TagMappingPresetSummary(
            id,
            document.Name,
            File.GetLastWriteTimeUtc(filePath),
            document.CreatedBy,
            CountTagBindings(document.Config),
            filePath,
            canDelete,
            TagMappingPresetDomains.ParseOrHvac(document.Domain));
    }

    private static void WritePresetDocumentAtomic(string filePath, TagMappingPresetDocument document)
    {
        JsonFileStore.WriteAtomic(
            filePath,
            document,
            "WritePresetDocument",
            "Ensure the preset folder is writable.");
    }

    /// <summary>
    /// Counts only active bindings and skips null collections and null items at every level. For
    /// example, one selector whose bindings are an active one, an inactive one and a null gives 1.
    /// </summary>
    internal static int CountTagBindings(TagMappingConfiguration config) => (config.Groups ?? Array.Empty<GroupMapping>())
        .Where(static group => group is not null)
        .SelectMany(static group => group.Instances ?? Array.Empty<InstanceMapping>())
        .Where(static instance => instance is not null)
        .SelectMany(static instance => instance.ElementFamilySelectors ?? Array.Empty<ElementFamilySelector>())
        .Where(static selector => selector is not null)
        .SelectMany(static selector => selector.PhysicalTagBindings ?? Array.Empty<PhysicalTagBindingJson>())
        .Where(static binding => binding is not null)
        .Count(static binding => binding.IsActive);

    /// <summary>
    /// The parse is case-sensitive because normalization has already rewritten each group to its
    /// exact enum name. The empty group left for an unknown name fails to parse, so such entries
    /// are dropped.
    /// </summary>
    private static bool BelongsToDomain(TagMappingPresetUnclassifiedElement element, TagMappingPresetDomain domain)
    {
        return Enum.TryParse<ElementGroup>(element.ElementGroup, ignoreCase: false, out ElementGroup group)
            && ConfigEditorMappingScope.IsVisibleElementGroup(domain, group);
    }

    private static IReadOnlyList<TagMappingPresetUnclassifiedElement> NormalizeUnclassifiedElements(
        IEnumerable<TagMappingPresetUnclassifiedElement> elements,
        TagMappingPresetDomain domain)
    {
        // Entries that are null or have a blank group, family or type are dropped first. Each
        // group name is then parsed ignoring case, and a negative usage count is clamped to 0.
        return (elements ?? Array.Empty<TagMappingPresetUnclassifiedElement>())
            .Where(static element => element is not null
                && !string.IsNullOrWhiteSpace(element.ElementGroup)
                && !string.IsNullOrWhiteSpace(element.FamilyName)
                && !string.IsNullOrWhiteSpace(element.TypeName))
            .Select(static element => new TagMappingPresetUnclassifiedElement(
                Enum.TryParse<ElementGroup>(element.ElementGroup.Trim(), ignoreCase: true, out ElementGroup elementGroup)
                    ? elementGroup.ToString()
                    : string.Empty,
                element.FamilyName,
                element.TypeName,
                Math.Max(0, element.UsageCount),
                element.Rationale?.Trim() ?? string.Empty))
            .Where(element => BelongsToDomain(element, domain))
            .GroupBy(static element => (element.ElementGroup, element.FamilyName, element.TypeName))
            .Select(static group => group.OrderByDescending(static element => element.UsageCount).First())
            .OrderBy(static element => element.ElementGroup, StringComparer.Ordinal)
            .ThenByDescending(static element => element.UsageCount)
            .ThenBy(static element => element.FamilyName, StringComparer.Ordinal)
            .ThenBy(static element => element.TypeName, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Preset file envelope. Wraps TagMappingConfiguration with user-curated metadata.
    /// </summary>
    private sealed record TagMappingPresetDocument(
        string Name,
        string CreatedBy,
        DateTime CreatedAtUtc,
        TagMappingConfiguration Config,
        // A preset file written before presets carried a Domain has none, and must still read.
        string? Domain = null,
        // A preset file written before presets carried their at-the-time captures has none either.
        IReadOnlyList<TagMappingPresetUnclassifiedElement>? UnclassifiedElements = null);

    /// <summary>
    /// Contents of the pointer file: the preset id as SetActivePreset or RestoreActivePreset
    /// received it, and the UTC time it was written.
    /// </summary>
    private sealed record ActivePresetDocument(string PresetId, DateTime AppliedAtUtc);
}
