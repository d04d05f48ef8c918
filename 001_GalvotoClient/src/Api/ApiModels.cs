/*
 * Immutable request and response records for the client's API, each property bound to a camelCase
 * JSON name through System.Text.Json attributes. The desktop exchange request sends a code with
 * its verifier, the machine's identity and a trial fingerprint, while the other records hold data
 * read back, such as a link, sign-in providers and license state.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Galvoto.Client.Trials;

namespace Galvoto.Client.Api
{
    /// <summary>
    /// The property: target puts each JsonPropertyName on the generated property rather than on the
    /// constructor parameter, which is where the serializer reads it.
    /// </summary>
    public sealed record DesktopExchangeRequest(
        [property: JsonPropertyName("code")]         string Code,
        [property: JsonPropertyName("codeVerifier")] string CodeVerifier,
        [property: JsonPropertyName("machineId")]    string MachineId,
        [property: JsonPropertyName("machineName")]  string MachineName,
        [property: JsonPropertyName("fingerprint")]  TrialFingerprint Fingerprint);

    public sealed record WebLinkData(
        [property: JsonPropertyName("url")]       string Url,
        [property: JsonPropertyName("expiresIn")] int ExpiresIn);

    public sealed record SignInProvidersData(
        [property: JsonPropertyName("providers")] IReadOnlyList<string> Providers);

    /// <summary>
    /// ExpiresAt and TrialDeviceId have defaults, so code constructing this record may leave them
    /// out and they stay null.
    /// </summary>
    public sealed record LicenseData(
        [property: JsonPropertyName("id")]              string Id,
        [property: JsonPropertyName("userId")]          string UserId,
        [property: JsonPropertyName("status")]          string Status,
        [property: JsonPropertyName("licenseType")]     string LicenseType,
        [property: JsonPropertyName("machineId")]       string MachineId,
        [property: JsonPropertyName("machineName")]     string MachineName,
        [property: JsonPropertyName("activatedAt")]     System.DateTimeOffset ActivatedAt,
        [property: JsonPropertyName("lastValidatedAt")] System.DateTimeOffset LastValidatedAt,
        [property: JsonPropertyName("expiresAt")]       System.DateTimeOffset? ExpiresAt = null,
        [property: JsonPropertyName("trialDeviceId")]   string TrialDeviceId = null);

    public sealed record ValidateLicenseData(
        [property: JsonPropertyName("valid")]   bool Valid,
        [property: JsonPropertyName("reason")]  string Reason,
        [property: JsonPropertyName("license")] ValidatedLicense License);

    /// <summary>
    /// Only Status and MachineId are required here; the license type and expiry are optional and
    /// default to null.
    /// </summary>
    public sealed record ValidatedLicense(
        [property: JsonPropertyName("status")]      string Status,
        [property: JsonPropertyName("machineId")]   string MachineId,
        [property: JsonPropertyName("licenseType")] string LicenseType = null,
        [property: JsonPropertyName("expiresAt")]   System.DateTimeOffset? ExpiresAt = null);
}
