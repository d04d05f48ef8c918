/*
 * Holds the session store, API base URL, AppData directory and optional Revit version that the
 * command pack receives. The constructor rejects null for the first three and normalizes the
 * version.
 */
using System;
using Galvoto.Revit.Host.Abstractions;

namespace Galvoto.Revit.Host;

/// <summary>
/// Concrete <see cref="IGalvotoHostServices"/> implementation. Created once in
/// <see cref="GalvotoHostApplication.OnStartup"/> and handed to the command pack loader.
/// </summary>
public sealed class GalvotoHostServices : IGalvotoHostServices
{
    public GalvotoHostServices(ISessionStore sessionStore, string apiBaseUrl, string appDataDirectory, string? revitVersion = null)
    {
        SessionStore = sessionStore ?? throw new ArgumentNullException(nameof(sessionStore));
        ApiBaseUrl = apiBaseUrl ?? throw new ArgumentNullException(nameof(apiBaseUrl));
        AppDataDirectory = appDataDirectory ?? throw new ArgumentNullException(nameof(appDataDirectory));
        // Null or whitespace-only input becomes null; otherwise the value is trimmed, so " 2024 "
        // becomes "2024".
        RevitVersion = string.IsNullOrWhiteSpace(revitVersion) ? null : revitVersion!.Trim();
    }

    public ISessionStore SessionStore { get; }
    public string ApiBaseUrl { get; }
    public string AppDataDirectory { get; }
    public string? RevitVersion { get; }
}
