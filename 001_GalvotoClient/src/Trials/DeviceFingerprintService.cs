/*
 * Builds a versioned trial fingerprint from an IDeviceSignalReader's raw signals, keeping only
 * SHA-256 hashes of them. Unusable values are dropped, the rest are upper-cased, deduplicated by
 * name and sorted; each value is then hashed with a fixed prefix, and the joined name:hash list is
 * hashed again into one fingerprint hash. With fewer than two usable signals it throws
 * TrialFingerprintException.
 */
namespace Galvoto.Client.Trials;

public sealed class DeviceFingerprintService : IDeviceFingerprintService
{
    private const int CurrentVersion = 1;
    private const string HashPrefix = "galvoto-trial-v1";

    /// <summary>
    /// Matched case-insensitively after normalization, so these firmware placeholder strings count
    /// as no value.
    /// </summary>
    private static readonly HashSet<string> JunkValues = new(StringComparer.OrdinalIgnoreCase)
    {
        "NONE",
        "UNKNOWN",
        "DEFAULT STRING",
        "TO BE FILLED BY O.E.M.",
        "SYSTEM SERIAL NUMBER",
        "123456789",
        "0"
    };

    private readonly IDeviceSignalReader _signalReader;

    public DeviceFingerprintService(IDeviceSignalReader signalReader)
    {
        _signalReader = signalReader ?? throw new ArgumentNullException(nameof(signalReader));
    }

    public TrialFingerprint CreateFingerprint()
    {
        // When names collide ignoring case, the first signal in reader order survives. The ordinal
        // sort makes the output independent of reader order otherwise. For example, " ab12cd "
        // under "biosSerial" is hashed as "galvoto-trial-v1|biosSerial|AB12CD".
        var signals = _signalReader.ReadSignals()
            .Where(signal => IsUsable(signal.RawValue))
            .Select(signal => new
            {
                signal.Name,
                NormalizedValue = Normalize(signal.RawValue)
            })
            .GroupBy(signal => signal.Name, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(signal => signal.Name, StringComparer.Ordinal)
            .Select(signal => new TrialFingerprintSignal(
                signal.Name,
                Sha256Hex($"{HashPrefix}|{signal.Name}|{signal.NormalizedValue}")))
            .ToArray();

        if (signals.Length < 2)
        {
            throw new TrialFingerprintException("Device identity could not be verified. Contact support@trial-help.example.");
        }

        // Produces "a:<hash>|b:<hash>" in sorted order, so an identical signal set always gives an
        // identical fingerprint hash.
        var canonical = string.Join("|", signals.Select(signal => $"{signal.Name}:{signal.Hash}"));
        return new TrialFingerprint(
            CurrentVersion,
            Sha256Hex($"{HashPrefix}|{canonical}"),
            signals,
            signals.Length);
    }

    private static bool IsUsable(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var normalized = Normalize(value);
        // The check runs on the trimmed, upper-cased form, so " unknown " and any value under four
        // characters are rejected.
        return normalized.Length >= 4 && !JunkValues.Contains(normalized);
    }

    private static string Normalize(string value) => value.Trim().ToUpperInvariant();

    private static string Sha256Hex(string value)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        // The 32 hash bytes are written as 64 lowercase hex characters.
        var hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value));
        var builder = new System.Text.StringBuilder(hash.Length * 2);
        foreach (var item in hash)
        {
            builder.Append(item.ToString("x2"));
        }

        return builder.ToString();
    }
}
