/*
 * Calls the license activate and validate endpoints with the caller's access token and attaches
 * this installation's machine ID to each request. The ID is fetched from the machine ID service on
 * every call, which reads or creates the encrypted ID file. Errors from that service propagate to
 * the caller before any request is sent.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Galvoto.Client.Api;
using Galvoto.Client.Storage;

namespace Galvoto.Client.Licensing;

public sealed class LicenseService : ILicenseService
{
    private const string ActivatePath = "api/v1/licenses/activate";
    private const string ValidatePath = "api/v1/licenses/validate";

    private readonly IGalvotoApiClient _apiClient;
    private readonly MachineIdService _machineIdService;

    public LicenseService(IGalvotoApiClient apiClient, MachineIdService machineIdService)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _machineIdService = machineIdService ?? throw new ArgumentNullException(nameof(machineIdService));
    }

    public Task<LicenseData> ActivateAsync(string accessToken, string? machineName, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            throw new ArgumentException("Access token cannot be empty.", nameof(accessToken));
        }

        string machineId = _machineIdService.GetOrCreate();
        // Blank machine names are sent as null and others are trimmed, so "  WS-01 " becomes
        // "WS-01".
        var request = new ActivateLicenseRequest(machineId, string.IsNullOrWhiteSpace(machineName) ? null : machineName.Trim());
        return _apiClient.PostAsync<ActivateLicenseRequest, LicenseData>(ActivatePath, request, accessToken, cancellationToken);
    }

    public Task<ValidateLicenseData> ValidateAsync(string accessToken, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            throw new ArgumentException("Access token cannot be empty.", nameof(accessToken));
        }

        string machineId = _machineIdService.GetOrCreate();
        // The ID travels in the query string of a GET, so it is escaped; a D-format GUID passes
        // through unchanged.
        string path = $"{ValidatePath}?machineId={Uri.EscapeDataString(machineId)}";
        return _apiClient.GetAsync<ValidateLicenseData>(path, accessToken, cancellationToken);
    }
}
