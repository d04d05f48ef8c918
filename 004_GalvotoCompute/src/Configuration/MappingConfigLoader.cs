using Galvoto.Compute.Configuration.Validation;

namespace Galvoto.Compute.Configuration;

/// <summary>
/// Turns a raw declaration into the prepared artifacts the extraction pipeline consumes: the
/// configuration and the resolved exact-name mapping index.
///
/// Validation is structural. It proves a name has a place to live, nothing about whether a
/// host catalogue recognises it.
/// </summary>
public static class MappingConfigLoader
{
    /// <summary>
    /// Locates the document for a host's locator, reads it, and prepares it. A missing or
    /// corrupt file comes back as the reason rather than as an exception.
    /// </summary>
    public static TagMappingLoadResult LoadFromLocator(ITagMappingLocator locator, ITagMappingConfigurationReader reader)
    {
        Guard.ThrowIfNull(locator);
        Guard.ThrowIfNull(reader);

        var filePath = locator.ResolveMappingFilePath();
        // A locator that finds no file is reported as Missing with an empty source.
        if (filePath is null)
        {
            return new TagMappingLoadResult.Unavailable(new ConfigurationFileFailure(ConfigurationFileFailureKind.Missing, string.Empty, "The active tag mapping file was not found.", "Open Configure Auto-Tag and apply a preset to create it."));
        }

        var read = reader.Read(filePath);
        if (read is TagMappingReadResult.Unavailable unavailable)
        {
            return new TagMappingLoadResult.Unavailable(unavailable.Failure);
        }

        // Any read result that is not Unavailable must be Loaded, or this cast throws.
        return Prepare(((TagMappingReadResult.Loaded)read).Configuration, filePath);
    }

    /// <summary>Prepares an already-parsed configuration.</summary>
    public static TagMappingLoadResult Prepare(TagMappingConfiguration config, string source)
    {
        Guard.ThrowIfNull(config);

        // The index is built only once the envelope has been upgraded.
        if (!TagMappingSchema.IsCurrent(config))
        {
            return new TagMappingLoadResult.Unavailable(new ConfigurationFileFailure(
                ConfigurationFileFailureKind.InvalidContent,
                source,
                $"'{source}' was not upgraded before it was loaded.",
                "Open Configure Auto-Tag to upgrade it, or apply a different preset."));
        }

        IReadOnlyDictionary<(ElementGroup Group, string Instance, string Selector), ResolvedMapping> index;
        // Blocking validation errors still produce Loaded, but with an empty index, so no selector
        // resolves and no exception reaches the caller.
        if (ConfigValidator.Validate(config, ProjectFacts.Unknown).HasBlocking)
        {
            index = new Dictionary<(ElementGroup, string, string), ResolvedMapping>();
        }
        else
        {
            index = MappingIndexBuilder.Build(config);
        }

        return new TagMappingLoadResult.Loaded(config, index);
    }
}
