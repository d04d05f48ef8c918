/*
 * Checks before a feature runs that the session yields an access token and that the licence
 * manager allows this machine, and shows a dialog and records a trail failure on any refusal. The
 * last approved token is held in _licensedAccessToken. A later call with the same token returns
 * true without asking the server unless forceProbe is set. A refusal from the server clears it,
 * and a different token leads to a fresh check.
 */
using Autodesk.Revit.UI;
using Galvoto.Client.Auth;
using Galvoto.Client.Licensing;
using Galvoto.Compute.Logging;

namespace Galvoto.Revit.Auth;

/// <summary>
/// Licence gate: asks <see cref="ILicenseManager"/> whether this machine may run the feature. A
/// refusal shows its message and the caller ends the command. An approval holds for the signed-in
/// account until <c>forceProbe</c> asks the server again.
/// </summary>
public sealed class LicenseGate
{
    private readonly IAuthSessionManager _sessionManager;
    private readonly ILicenseManager _licenseManager;
    private string? _licensedAccessToken;

    public LicenseGate(IAuthSessionManager sessionManager, ILicenseManager licenseManager)
    {
        _sessionManager = sessionManager ?? throw new ArgumentNullException(nameof(sessionManager));
        _licenseManager = licenseManager ?? throw new ArgumentNullException(nameof(licenseManager));
    }

    public bool EnsureLicensed(string feature, bool includeDisplayName = false, bool forceProbe = false)
    {
        Guard.ThrowIfNullOrWhiteSpace(feature);
        Trail.Checkpoint("License." + feature);
        var title = includeDisplayName ? "Galvoto - " + DisplayName(feature) : "Galvoto";

        string? accessToken;
        LicenseAccessResult result;
        try
        {
            accessToken = _sessionManager.GetAccessTokenAsync().GetAwaiter().GetResult();
            if (string.IsNullOrWhiteSpace(accessToken))
                return Refuse(feature, title, "Sign in to Galvoto to use this command.");

            // A cache hit needs the exact same token string, so a refreshed token triggers a new
            // licence check.
            if (!forceProbe && accessToken == _licensedAccessToken)
                return true;

            // The async check is waited on synchronously and is keyed by this machine's name.
            result = _licenseManager
                .EnsureCurrentMachineLicensedAsync(accessToken!, Environment.MachineName)
                .GetAwaiter()
                .GetResult();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any failure other than running out of memory, including fetching the token, becomes
            // a refusal and leaves the cached token as it was.
            return Refuse(feature, title, "Galvoto could not check your license. " + ex.Message);
        }

        if (!result.Allowed)
        {
            _licensedAccessToken = null;
            return Refuse(feature, title, result.Message ?? "Galvoto could not confirm your license.");
        }

        _licensedAccessToken = accessToken;
        return true;
    }

    private static bool Refuse(string feature, string title, string message)
    {
        Trail.Fail("License." + feature, message);
        TaskDialog.Show(title, message);
        return false;
    }

    /// <summary>"AutoDimension.Startup" gives "Auto Dimension".</summary>
    private static string DisplayName(string feature)
    {
        var name = feature.Split('.')[0];
        var text = new System.Text.StringBuilder();
        foreach (var c in name)
        {
            // A space goes before every uppercase letter but the first, so "ABCTool" gives "A B C
            // Tool".
            if (char.IsUpper(c) && text.Length > 0)
                text.Append(' ');
            text.Append(c);
        }

        return text.ToString();
    }
}
