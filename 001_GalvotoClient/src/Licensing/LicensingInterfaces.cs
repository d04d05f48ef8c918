using System.Threading;
using System.Threading.Tasks;
using Galvoto.Client.Api;

namespace Galvoto.Client.Licensing;

public interface ILicenseService
{
    Task<LicenseData> ActivateAsync(string accessToken, string? machineName, CancellationToken cancellationToken = default);

    Task<ValidateLicenseData> ValidateAsync(string accessToken, CancellationToken cancellationToken = default);
}

public interface ILicenseManager
{
    Task<LicenseAccessResult> EnsureCurrentMachineLicensedAsync(string accessToken, string machineName, CancellationToken cancellationToken = default);
}
