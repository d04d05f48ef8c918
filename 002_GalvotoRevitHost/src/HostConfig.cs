/*
 * Resolves the API base URL. A host-config.json in the given app-data folder overrides a built-in
 * default, and the default is used when the file is absent. Once the file exists, it must parse
 * and hold a non-blank apiBaseUrl. Any failure, including the blank check, is rethrown as
 * InvalidOperationException naming the file, with the original as the inner exception.
 */
using System;
using System.IO;

namespace Galvoto.Revit.Host
{
    internal static class HostConfig
    {
        private const string ConfigFileName = "host-config.json";

        public static string GetApiBaseUrl(string appDataDirectory)
        {
            var configPath = Path.Combine(appDataDirectory, ConfigFileName);
            DiagnosticLogger.Log("HostConfig.GetApiBaseUrl: appDataDirectory=" + appDataDirectory + ", configPath=" + configPath + ", exists=" + File.Exists(configPath));
            if (!File.Exists(configPath))
            {
                DiagnosticLogger.Log("HostConfig.GetApiBaseUrl: using default production API URL.");
                return "https://api.vendor.example";
            }

            try
            {
                // HostJson's camelCase naming maps the JSON key apiBaseUrl onto ApiBaseUrl. A null
                // root or malformed JSON surfaces here as InvalidDataException before being
                // wrapped below.
                var data = HostJson.Deserialize<HostConfigData>(File.ReadAllText(configPath));
                if (string.IsNullOrWhiteSpace(data.ApiBaseUrl))
                    throw new InvalidOperationException("Host config '" + configPath + "' must contain a non-empty apiBaseUrl.");

                DiagnosticLogger.Log("HostConfig.GetApiBaseUrl: using configured API URL '" + data.ApiBaseUrl + "'.");
                return data.ApiBaseUrl;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to read host config '" + configPath + "'. Delete the file to use the default production API URL.", ex);
            }
        }

        private sealed class HostConfigData
        {
            public string ApiBaseUrl { get; set; }
        }
    }
}
