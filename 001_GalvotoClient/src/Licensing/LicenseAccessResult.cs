/*
 * Outcome of a license check: whether access is allowed, a user-facing block message, and whether
 * this check activated the license.
 */
namespace Galvoto.Client.Licensing;

public sealed record LicenseAccessResult(bool Allowed, string? Message = null, bool Activated = false)
{
    public static LicenseAccessResult Allow(bool activated = false) => new(true, Activated: activated);
    public static LicenseAccessResult Block(string message) => new(false, message);
}
