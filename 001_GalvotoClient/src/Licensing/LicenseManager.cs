/*
 * Decides whether this machine may use the client. It validates the access token through the
 * license service and tries activation only when validation fails for a reason activation could
 * fix. Revoked licenses, expired licenses and trials that are not valid here are blocked with a
 * message instead. Any other invalid state leads to a single activation attempt.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Galvoto.Client.Api;

namespace Galvoto.Client.Licensing;

public sealed class LicenseManager : ILicenseManager
{
    private readonly ILicenseService _licenseService;

    public LicenseManager(ILicenseService licenseService)
        => _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));

    public async Task<LicenseAccessResult> EnsureCurrentMachineLicensedAsync(string accessToken, string machineName, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(accessToken))
            throw new ArgumentException("Access token cannot be empty.", nameof(accessToken));

        // A valid snapshot returns at once, so no activation call is made for a machine that is
        // already licensed.
        var snapshot = await _licenseService.ValidateAsync(accessToken, cancellationToken).ConfigureAwait(false);
        if (snapshot.Valid)
            return LicenseAccessResult.Allow();

        // License may be null; then status and type are null, every comparison below is false, and
        // control reaches activation.
        var status = snapshot.License?.Status;
        var type = snapshot.License?.LicenseType;
        if (string.Equals(status, "revoked", StringComparison.OrdinalIgnoreCase))
            return LicenseAccessResult.Block("Your Galvoto beta license has been revoked. Contact Galvoto support.");
        if (string.Equals(status, "expired", StringComparison.OrdinalIgnoreCase))
            return LicenseAccessResult.Block(string.Equals(type, "trial", StringComparison.OrdinalIgnoreCase)
                ? "Your 15-day Galvoto trial has ended. Email founder@vendor.example for access."
                : "Your Galvoto beta license has expired. Contact Galvoto support.");
        // Trials are never activated here: an invalid trial that is neither revoked nor expired is
        // blocked.
        if (string.Equals(type, "trial", StringComparison.OrdinalIgnoreCase))
            return LicenseAccessResult.Block("Your Galvoto trial is registered to another device. Start the trial again on this device or contact founder@vendor.example.");

        // Reached only for non-trial or missing licenses whose status is neither revoked nor
        // expired. Activated is set so the caller can tell a fresh activation from an existing
        // license.
        var activation = await _licenseService.ActivateAsync(accessToken, machineName, cancellationToken).ConfigureAwait(false);
        return string.Equals(activation.Status, "active", StringComparison.OrdinalIgnoreCase)
            ? LicenseAccessResult.Allow(activated: true)
            : LicenseAccessResult.Block("Galvoto could not activate your beta license. Contact Galvoto support.");
    }
}
