using Galvoto.Client.Api;

namespace Galvoto.Client.Auth;

/// <summary>
/// Authenticated desktop session created after login or refresh.
/// </summary>
public sealed record AuthSession(
    string AccessToken,
    System.DateTimeOffset AccessTokenExpiresAt,
    ApiUser? User,
    Trials.TrialInfo? Trial = null);
