using System;
using System.IO;

namespace Galvoto.Client.Storage;

public static class GalvotoAppData
{
    /// <summary>
    /// Returns the per-user ApplicationData folder plus "Galvoto". It does not create the folder;
    /// the stores create it when they write.
    /// </summary>
    public static string GetDirectory()
    {
        string applicationData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        if (string.IsNullOrWhiteSpace(applicationData))
        {
            throw new InvalidOperationException("ResolveAppData: Windows ApplicationData directory is unavailable for the current user.");
        }

        return Path.Combine(applicationData, "Galvoto");
    }
}
