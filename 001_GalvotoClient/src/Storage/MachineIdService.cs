/*
 * Provides a stable per-installation identifier, kept encrypted in a file under the app data
 * directory. A new random GUID is created and stored the first time one is requested.
 */
using System;
using System.IO;

namespace Galvoto.Client.Storage;

public sealed class MachineIdService
{
    public const string FileName = "machine.dat";

    private readonly EncryptedFileStore _fileStore;
    private readonly string _filePath;

    public MachineIdService(EncryptedFileStore fileStore, string appDataDirectory)
    {
        _fileStore = fileStore ?? throw new ArgumentNullException(nameof(fileStore));
        _filePath = Path.Combine(appDataDirectory, FileName);
    }

    public string GetOrCreate()
    {
        string? storedValue = _fileStore.Read(_filePath);
        // Always returned in D format, 36 characters in 8-4-4-4-12 groups, whatever format was
        // stored.
        if (Guid.TryParse(storedValue, out Guid storedId))
        {
            return storedId.ToString("D");
        }

        // Unparsable content throws instead of being overwritten, so an existing identity is never
        // replaced silently.
        if (!string.IsNullOrWhiteSpace(storedValue))
        {
            throw new InvalidOperationException(
                $"LoadMachineId: encrypted machine ID at '{_filePath}' is not a valid UUID. Delete the file to generate a new machine ID.");
        }

        // Reached when the file is missing; read failures from the store have already propagated
        // as exceptions.
        string value = Guid.NewGuid().ToString("D");
        _fileStore.Write(_filePath, value);
        return value;
    }
}
