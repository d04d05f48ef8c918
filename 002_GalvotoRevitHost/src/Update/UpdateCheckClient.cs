/*
 * Asks the backend for the latest release record and returns an UpdateInfo when the backend
 * version is judged newer than the running one, or null when it is not. Any failure to get usable
 * metadata surfaces as UpdateCheckException, with AuthenticationRequired set for HTTP 401, while
 * cancellation passes through unchanged. The release data goes through
 * UpdateReleaseMetadata.Validate and EnsureHotReloadCompatible before the version comparison, so
 * if either throws, no comparison is made. UpdateException is the separate error type used by the
 * download step.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Galvoto.Revit.Host.Update;

internal sealed class UpdateCheckClient
{
    /// <summary>
    /// A relative path, which GetAsync resolves against the BaseAddress of the HttpClient handed to
    /// the constructor.
    /// </summary>
    private const string LatestReleasePath = "/api/v1/releases/galvoto-revit/latest";

    private readonly HttpClient _httpClient;

    public UpdateCheckClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<UpdateInfo?> CheckForUpdateAsync(
        string currentVersion,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(currentVersion))
            throw new ArgumentException("Current version must not be null or empty.", nameof(currentVersion));

        BackendReleaseResponse? response;

        try
        {
            DiagnosticLogger.Log($"CheckForUpdate: currentVersion={currentVersion}, endpoint={LatestReleasePath}");
            // A linked source lets either the caller's token or the 30-second limit cancel the
            // request. Both surface as OperationCanceledException, which the catch filters let
            // through unwrapped.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(TimeSpan.FromSeconds(30));

            using var httpResponse = await _httpClient
                .GetAsync(LatestReleasePath, cts.Token)
                .ConfigureAwait(false);

            // The body is read before the status check, but it is used only when the status is a
            // success.
            var json = await httpResponse.Content
                .ReadAsStringAsync()
                .ConfigureAwait(false);

            DiagnosticLogger.Log($"CheckForUpdate: backend status={(int)httpResponse.StatusCode} ({httpResponse.StatusCode}).");

            if (!httpResponse.IsSuccessStatusCode)
            {
                if (httpResponse.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw new UpdateCheckException(
                        "CheckForUpdate: authentication required. Please sign in to Galvoto first, then click Update again.",
                        authenticationRequired: true);
                }

                throw new UpdateCheckException(
                    $"CheckForUpdate: backend returned HTTP {(int)httpResponse.StatusCode} ({httpResponse.StatusCode}). " +
                    "The release metadata is unavailable.");
            }

            response = HostJson.Deserialize<BackendReleaseResponse>(json);
        }
        catch (HttpRequestException ex)
        {
            throw new UpdateCheckException(
                $"CheckForUpdate: failed to reach backend at '{_httpClient.BaseAddress}{LatestReleasePath}'. {ex.Message}", ex);
        }
        catch (Exception ex) when (ex is not UpdateCheckException and not OperationCanceledException)
        {
            throw new UpdateCheckException(
                "CheckForUpdate: backend returned invalid JSON. The response does not match the expected release metadata format.", ex);
        }

        // A null deserialization result, Success set to false and missing Data are all reported
        // with the same message.
        if (response?.Success != true || response.Data is null)
        {
            throw new UpdateCheckException(
                "CheckForUpdate: backend returned a non-success response. The release metadata is unavailable.");
        }

        UpdateReleaseMetadata.Validate(response.Data);
        // Only the first 12 characters of the checksum are logged, for example the first 12 of a
        // 64-character hex string. Math.Min avoids an exception when the value is shorter.
        DiagnosticLogger.Log($"CheckForUpdate: backendVersion={response.Data.Version}, checksumPrefix={response.Data.Sha256Checksum.Substring(0, System.Math.Min(12, response.Data.Sha256Checksum.Length))}, downloadUrl={response.Data.DownloadUrl}");
        UpdateReleaseMetadata.EnsureHotReloadCompatible(response.Data.Version, currentVersion);

        if (!UpdateReleaseMetadata.IsNewerVersion(response.Data.Version, currentVersion))
        {
            DiagnosticLogger.Log($"CheckForUpdate: decision=up-to-date, current={currentVersion}, backend={response.Data.Version}");
            return null;
        }

        DiagnosticLogger.Log($"CheckForUpdate: decision=update-available, current={currentVersion}, backend={response.Data.Version}");
        return new UpdateInfo(
            response.Data.Version,
            response.Data.Sha256Checksum,
            response.Data.DownloadUrl,
            response.Data.ReleaseNotes);
    }

    private sealed class BackendReleaseResponse
    {
        public bool Success { get; set; }
        public BackendReleaseMetadata? Data { get; set; }
    }
}

/// <summary>
/// Thrown when an update check fails. AuthenticationRequired tells callers that the user must sign
/// in first, and it is always false when the exception is built with an inner exception.
/// </summary>
public sealed class UpdateCheckException : Exception
{
    public UpdateCheckException(string message, bool authenticationRequired = false) : base(message)
    {
        AuthenticationRequired = authenticationRequired;
    }
    public UpdateCheckException(string message, Exception innerException) : base(message, innerException) { }
    public bool AuthenticationRequired { get; }
}

public sealed class UpdateException : Exception
{
    public UpdateException(string message) : base(message) { }
    public UpdateException(string message, Exception innerException) : base(message, innerException) { }
}
