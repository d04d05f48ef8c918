/*
 * Persists a single UTF-8 string per file, encrypted through the injected protector, and reads it
 * back. Read returns null only when the file is missing. IO, access and cryptographic failures
 * surface as InvalidOperationException, with the original exception kept as the inner exception.
 * Write encrypts into a temporary file beside the target, deletes any existing target, then moves
 * the temporary file into place.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Galvoto.Client.Storage;

public sealed class EncryptedFileStore
{
    private readonly IDataProtector _dataProtector;

    public EncryptedFileStore(IDataProtector dataProtector)
    {
        _dataProtector = dataProtector ?? throw new ArgumentNullException(nameof(dataProtector));
    }

    public string? Read(string filePath)
    {
        if (!File.Exists(filePath))
        {
            return null;
        }

        try
        {
            // Persisted values are UTF-8 text.
            byte[] protectedBytes = File.ReadAllBytes(filePath);
            byte[] plaintextBytes = _dataProtector.Unprotect(protectedBytes);
            // A protector failure that throws CryptographicException, such as a file written by
            // another Windows user, is caught below.
            return Encoding.UTF8.GetString(plaintextBytes);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException)
        {
            throw new InvalidOperationException(
                $"ReadEncryptedFile: could not read encrypted data from '{filePath}'. Clear the file and sign in again if it belongs to another Windows user.",
                exception);
        }
    }

    public void Write(string filePath, string value)
    {
        // Blank values are refused, so an empty payload is never written; use Delete to remove a
        // value.
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Encrypted value cannot be empty.", nameof(value));
        }

        string directoryPath = Path.GetDirectoryName(filePath)
            ?? throw new InvalidOperationException($"WriteEncryptedFile: '{filePath}' has no parent directory.");
        Directory.CreateDirectory(directoryPath);

        // A unique temporary name beside the target keeps the final Move on the same volume.
        string temporaryPath = Path.Combine(directoryPath, $"{Path.GetFileName(filePath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            byte[] plaintextBytes = Encoding.UTF8.GetBytes(value);
            byte[] protectedBytes = _dataProtector.Protect(plaintextBytes);
            File.WriteAllBytes(temporaryPath, protectedBytes);

            // File.Move with overwrite is not consistently atomic across .NET runtimes or Windows volumes.
            // Delete then move keeps the replacement path deterministic for a small local auth/cache file.
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            // Move without overwrite succeeds here because any existing target was just deleted.
            File.Move(temporaryPath, filePath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException)
        {
            throw new InvalidOperationException(
                $"WriteEncryptedFile: could not persist encrypted data to '{filePath}'. Ensure the AppData folder is writable.",
                exception);
        }
        finally
        {
            // On success the temporary file has already been moved away, so this only cleans up
            // after a failure; an error from this Delete is not caught.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    public void Delete(string filePath)
    {
        try
        {
            // A missing file is not an error.
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException(
                $"DeleteEncryptedFile: could not delete '{filePath}'. Ensure the file is not locked and the AppData folder is writable.",
                exception);
        }
    }
}
