/*
 * Encrypts and decrypts bytes with Windows DPAPI, bound to the current user account and a fixed
 * entropy value, so only the same Windows user can read the data back.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace Galvoto.Client.Storage;

[SupportedOSPlatform("windows")]
public sealed class DpapiDataProtector : IDataProtector
{
    /// <summary>
    /// Unprotect needs the same entropy as Protect; changing this value makes every previously
    /// written file unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Galvoto.Client.Storage.v1");

    public byte[] Protect(byte[] plaintext)
    {
        Guard.ThrowIfNull(plaintext, nameof(plaintext));
        return ProtectedData.Protect(plaintext, Entropy, DataProtectionScope.CurrentUser);
    }

    public byte[] Unprotect(byte[] ciphertext)
    {
        Guard.ThrowIfNull(ciphertext, nameof(ciphertext));
        return ProtectedData.Unprotect(ciphertext, Entropy, DataProtectionScope.CurrentUser);
    }
}
