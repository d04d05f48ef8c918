using Galvoto.Compute.Configuration;

namespace Galvoto.Revit.Configuration;

/// <summary>
/// File-system profile store (VK-RYC-009): one JSON document per named
/// profile, flat in a kind-specific directory. The file name is the
/// profile name plus <c>.json</c> and is never normalized.
///
/// <list type="bullet">
/// <item>Throws when the file to load does not exist or cannot be read.</item>
/// <item>Rejects names with invalid file-name characters or surrounding spaces.</item>
/// <item>Refuses to save or delete the shipped profile names.</item>
/// </list>
/// </summary>
public sealed class ProfileFileStore<TProfile> : IProfileStore<TProfile>
    where TProfile : class, INamedProfile
{
    private const string FileExtension = ".json";

    private readonly ProfileKind<TProfile> _kind;
    private readonly string _directoryPath;

    /// <param name="kind">
    /// Profile kind behaviour bundle. Carries the decode, encode,
    /// shipped-name policy, and noun / title used in user-facing messages.
    /// </param>
    /// <param name="directoryPath">Directory accepted from preset configuration.</param>
    public ProfileFileStore(ProfileKind<TProfile> kind, string directoryPath)
    {
        // The directory is neither created nor checked here; ListNames treats a missing directory
        // as having no profiles.
        _kind = kind ?? throw new ArgumentNullException(nameof(kind));
        Guard.ThrowIfNullOrWhiteSpace(directoryPath, nameof(directoryPath));

        _directoryPath = directoryPath;
    }

    /// <summary>All profile names in the directory, sorted case-insensitively. Missing directory
    /// returns an empty list (no profiles yet).</summary>
    public IReadOnlyList<string> ListNames()
    {
        if (!Directory.Exists(_directoryPath))
        {
            return [];
        }

        // Names come back without the extension, so passing one to Load rebuilds the same path.
        return Directory.GetFiles(_directoryPath, "*" + FileExtension)
            .Select(static path => Path.GetFileNameWithoutExtension(path))
            .OrderBy(static name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Loads the named profile. Throws if missing or unreadable.
    /// </summary>
    public TProfile Load(string name)
    {
        string path = ResolvePath(name);
        // Checked first so a missing profile gets a message pointing to Global Settings rather
        // than a wrapped read error.
        if (!File.Exists(path))
        {
            throw new InvalidOperationException(
                $"{_kind.Title} '{name}' does not exist at '{path}'. " +
                "Choose another profile in Global Settings.");
        }

        // Only IO and access failures are wrapped; exceptions thrown by the kind's Parse pass
        // through unchanged.
        try
        {
            string json = File.ReadAllText(path);
            return _kind.Parse(name, json);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException(
                $"{_kind.Title} '{name}' could not be read at '{path}'.",
                exception);
        }
    }

    /// <summary>
    /// Authored-name save (VK-RYC-011). Refuses the reserved GalvoTo names.
    /// </summary>
    public void Save(TProfile profile)
    {
        Guard.ThrowIfNull(profile, nameof(profile));

        // The reserved-name check runs before the length check and path validation, so a shipped
        // name always gets this message.
        if (_kind.IsShippedName(profile.Name))
        {
            throw new InvalidOperationException(
                $"'{profile.Name}' is a GalvoTo profile. " +
                "Save your changes under another name.");
        }

        _kind.ThrowIfNameTooLong(profile.Name);

        object document = _kind.ToDocument(profile);
        // For example, a profile type named Foo gives the operation "WriteFoo".
        string write = $"Write{typeof(TProfile).Name}";
        string recovery = "Ensure the AppData folder is writable and the file is not locked.";

        // The name is validated only here, after the document has already been built.
        JsonFileStore.WriteAtomic(ResolvePath(profile.Name), document, write, recovery);
    }

    /// <summary>
    /// Deletes the named profile. Throws if the name is one of GalvoTo's
    /// shipped profiles or if the file cannot be deleted (VK-RYC-011).
    /// </summary>
    public void Delete(string name)
    {
        // File.Delete does not throw for a missing file, so deleting a profile that does not exist
        // succeeds silently.
        if (_kind.IsShippedName(name))
        {
            throw new InvalidOperationException(
                $"'{name}' is a GalvoTo profile and cannot be deleted.");
        }

        string path = ResolvePath(name);
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException(
                $"{_kind.Title} '{name}' could not be deleted at '{path}'. " +
                "Close anything that has the file open.",
                exception);
        }
    }

    private string ResolvePath(string name)
    {
        Guard.ThrowIfNullOrWhiteSpace(name, nameof(name));

        // Invalid file-name characters include the path separators, so a name cannot reach outside
        // the directory. The trim check is needed because names are never normalized, so "A " and
        // "A" would otherwise become separate files.
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            name.Trim() != name)
        {
            throw new InvalidOperationException(
                $"'{name}' cannot be used as a {_kind.Noun} name. " +
                "Avoid characters such as \\ / : * ? \" < > | and leading or trailing spaces.");
        }

        return Path.Combine(_directoryPath, name + FileExtension);
    }
}
