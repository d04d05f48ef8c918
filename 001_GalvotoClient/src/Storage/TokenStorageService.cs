/*
 * Keeps one refresh token encrypted in a fixed file under the app data directory and hands
 * reading, writing and removal to the encrypted file store.
 */
using System;
using System.IO;

namespace Galvoto.Client.Storage;

public sealed class TokenStorageService
{
    public const string FileName = "tokens.dat";

    private readonly EncryptedFileStore _fileStore;
    private readonly string _filePath;

    public TokenStorageService(EncryptedFileStore fileStore, string appDataDirectory)
    {
        _fileStore = fileStore ?? throw new ArgumentNullException(nameof(fileStore));
        _filePath = Path.Combine(appDataDirectory, FileName);
    }

    public string? LoadRefreshToken() => _fileStore.Read(_filePath);
    /// <summary>
    /// The store rejects a blank token; call Clear to remove the saved one.
    /// </summary>
    public void SaveRefreshToken(string refreshToken) => _fileStore.Write(_filePath, refreshToken);
    public void Clear() => _fileStore.Delete(_filePath);
}
