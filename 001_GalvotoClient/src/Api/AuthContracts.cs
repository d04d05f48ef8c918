using System.Text.Json.Serialization;
using Galvoto.Client.Trials;

namespace Galvoto.Client.Api;

/// <summary>
/// Response envelope of every backend call: <c>{ "success": bool, "data": T }</c>.
/// </summary>
public sealed record ApiResponse<T>(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("data")] T? Data);

public sealed record BugReportData(
    [property: JsonPropertyName("id")] string Id);

public sealed record ApiUser(
    [property: JsonPropertyName("userId")] string UserId,
    [property: JsonPropertyName("email")] string Email);

/// <summary>
/// Password sign-in body. <c>fingerprint</c> is null when one could not be built.
/// </summary>
public sealed record LoginRequest(
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("password")] string Password,
    [property: JsonPropertyName("machineId")] string MachineId,
    [property: JsonPropertyName("machineName")] string? MachineName,
    [property: JsonPropertyName("fingerprint")] TrialFingerprint? Fingerprint);

/// <summary>
/// Session issued by login, email-code verification, browser exchange and trial enrolment.
/// ExpiresIn is in seconds.
/// </summary>
public sealed record LoginData(
    [property: JsonPropertyName("accessToken")] string AccessToken,
    [property: JsonPropertyName("refreshToken")] string RefreshToken,
    [property: JsonPropertyName("expiresIn")] int ExpiresIn,
    [property: JsonPropertyName("user")] ApiUser? User = null,
    [property: JsonPropertyName("trial")] TrialInfo? Trial = null);

public sealed record RefreshRequest(
    [property: JsonPropertyName("refreshToken")] string RefreshToken);

/// <summary>
/// A refresh returns a new access token only; the refresh token is kept.
/// </summary>
public sealed record RefreshData(
    [property: JsonPropertyName("accessToken")] string AccessToken,
    [property: JsonPropertyName("expiresIn")] int ExpiresIn,
    [property: JsonPropertyName("trial")] TrialInfo? Trial = null);
