using System.Text.Json.Serialization;

namespace Galvoto.Client.Api;

/// <summary>
/// Logout body.
/// </summary>
public sealed record LogoutRequest(
    [property: JsonPropertyName("refreshToken")] string RefreshToken);

/// <summary>
/// License activation body. <c>MachineName</c> is optional.
/// </summary>
public sealed record ActivateLicenseRequest(
    [property: JsonPropertyName("machineId")] string MachineId,
    [property: JsonPropertyName("machineName")] string? MachineName = null);

/// <summary>
/// Trial enrollment body.
/// </summary>
public sealed record TrialEnrollRequest(
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("machineId")] string MachineId,
    [property: JsonPropertyName("machineName")] string MachineName,
    [property: JsonPropertyName("fingerprint")] Trials.TrialFingerprint Fingerprint);

/// <summary>
/// Email-only body.
/// </summary>
public sealed record EmailRequest(
    [property: JsonPropertyName("email")] string Email);

/// <summary>
/// Response payload of the email lookup.
/// </summary>
public sealed record EmailLookupData(
    [property: JsonPropertyName("next")] string Next);

/// <summary>
/// Response payload of the email code request.
/// </summary>
public sealed record EmailCodeData(
    [property: JsonPropertyName("expiresInSeconds")] int ExpiresInSeconds,
    [property: JsonPropertyName("status")] string? Status = null,
    [property: JsonPropertyName("resendAfterSeconds")] int? ResendAfterSeconds = null);

/// <summary>
/// Body of the email code verification. Carries the machine <c>fingerprint</c>.
/// </summary>
public sealed record EmailCodeVerifyRequest(
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("machineId")] string MachineId,
    [property: JsonPropertyName("machineName")] string MachineName,
    [property: JsonPropertyName("fingerprint")] Trials.TrialFingerprint Fingerprint);
