namespace Galvoto.Compute.Configuration;

/// <summary>
/// Distinguishes a loaded tag mapping from one that is absent or could not be parsed or validated.
/// </summary>
public abstract record TagMappingLoadResult
{
    /// <summary>
    /// The private constructor lets only the nested Loaded and Unavailable records derive from this
    /// type.
    /// </summary>
    private TagMappingLoadResult() { }

    /// <summary>Tag mapping loaded together with its resolved index.</summary>
    public sealed record Loaded(
        TagMappingConfiguration Configuration,
        IReadOnlyDictionary<(ElementGroup Group, string InstanceName, string ElementFamilyName), ResolvedMapping> Index) : TagMappingLoadResult;

    /// <summary>Resource is absent or invalid.</summary>
    public sealed record Unavailable(ConfigurationFileFailure Failure) : TagMappingLoadResult;
}
