/*
 * Resolves the API base address and timeout. An environment variable wins, then a JSON file in the
 * given directory, then the built-in default. Every source passes through Create, which requires
 * an absolute URL, refuses plain HTTP except for loopback or an opted-in private IPv4 address, and
 * ensures a trailing slash.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galvoto.Client.Configuration;

/// <summary>
/// Holds the resolved configuration for the Galvoto API client.
/// </summary>
public sealed record GalvotoApiOptions(Uri BaseUri, TimeSpan Timeout)
{
    private const int MinimumTimeoutSeconds = 90;
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(120);

    /// <summary>
    /// Environment variable that overrides the default base URL for development scenarios.
    /// </summary>
    public const string BaseUrlEnvironmentVariable = "GALVOTO_API_BASE_URL";

    /// <summary>
    /// File name of the configuration file shipped with the add-in installer.
    /// </summary>
    public const string ConfigurationFileName = "galvoto-api.json";

    /// <summary>
    /// The default Galvoto API base URL. The trailing slash is required for relative request paths.
    /// </summary>
    public const string DefaultBaseUrl = "https://api.cadservice.example/";

    /// <summary>
    /// Loads API options from the environment and the given configuration directory.
    /// </summary>
    /// <param name="appDataDirectory">Directory containing configuration files deployed with the add-in.</param>
    /// <returns>Resolved API options.</returns>
    public static GalvotoApiOptions Load(string appDataDirectory)
    {
        if (string.IsNullOrWhiteSpace(appDataDirectory))
        {
            throw new ArgumentException("App data directory cannot be empty.", nameof(appDataDirectory));
        }

        var environmentBaseUrl = Environment.GetEnvironmentVariable(BaseUrlEnvironmentVariable);
        // The override skips the file entirely, so it always gets the 120-second default and
        // cannot enable insecure HTTP; plain HTTP works here only for a loopback host.
        if (!string.IsNullOrWhiteSpace(environmentBaseUrl))
        {
            return Create(environmentBaseUrl, DefaultTimeout);
        }

        var configurationPath = Path.Combine(appDataDirectory, ConfigurationFileName);
        if (!File.Exists(configurationPath))
        {
            return Create(DefaultBaseUrl, DefaultTimeout);
        }

        try
        {
            var configurationJson = File.ReadAllText(configurationPath);
            // Web defaults use camel-case, case-insensitive matching, so "baseUrl",
            // "timeoutSeconds" and "allowInsecureHttp" bind to the private file record.
            var configuration = JsonSerializer.Deserialize<GalvotoApiOptionsFile>(configurationJson, new JsonSerializerOptions(JsonSerializerDefaults.Web));

            if (configuration is null || string.IsNullOrWhiteSpace(configuration.BaseUrl))
            {
                throw new InvalidOperationException("The 'baseUrl' value is required.");
            }

            // A missing, zero or negative timeout falls back to 120 seconds, and a positive one is
            // clamped up, so 30 becomes 90 while 200 stays 200.
            var timeout = configuration.TimeoutSeconds is > 0
                ? TimeSpan.FromSeconds(Math.Max(configuration.TimeoutSeconds.Value, MinimumTimeoutSeconds))
                : DefaultTimeout;

            return Create(configuration.BaseUrl, timeout, configuration.AllowInsecureHttp);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            // InvalidOperationException is in the filter, so the missing-baseUrl error above and
            // the URL errors from Create are also rewrapped here with the file path.
            throw new InvalidOperationException($"LoadApiConfiguration: could not load '{configurationPath}'. Ensure it contains a valid baseUrl and a positive timeoutSeconds value.", exception);
        }
    }

    private static GalvotoApiOptions Create(string baseUrl, TimeSpan timeout, bool allowInsecureHttp = false)
    {
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var baseUri))
        {
            throw new InvalidOperationException($"API base URL '{baseUrl}' is not a valid absolute URL.");
        }

        // Loopback hosts pass with any scheme. Any other non-HTTPS address needs both the file's
        // allowInsecureHttp flag and a private IPv4 literal.
        if (baseUri.Scheme != Uri.UriSchemeHttps && !(baseUri.IsLoopback))
        {
            if (!allowInsecureHttp || !IsPrivateNetworkAddress(baseUri.Host))
            {
                throw new InvalidOperationException("API base URL must use HTTPS. Private-network HTTP requires allowInsecureHttp=true.");
            }
        }

        return new GalvotoApiOptions(baseUri.AbsoluteUri.EndsWith("/") ? baseUri : new Uri(baseUri.AbsoluteUri + "/"), timeout);
    }

    private static bool IsPrivateNetworkAddress(string host)
    {
        // Host names and IPv6 addresses return false here, since only a parsed IPv4 address is
        // checked.
        if (!System.Net.IPAddress.TryParse(host, out var address) || address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
        {
            return false;
        }

        var bytes = address.GetAddressBytes();
        return bytes[0] == 10 || (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) || (bytes[0] == 192 && bytes[1] == 168);
    }

    private sealed record GalvotoApiOptionsFile(string BaseUrl, int? TimeoutSeconds, bool AllowInsecureHttp = false);
}
