/*
 * Record and exception types for trial fingerprints and trial status. Types that go to JSON map
 * their properties to camelCase names through System.Text.Json attributes, whereas
 * DeviceIdentitySignal carries raw values and has none.
 */
using System.Text.Json.Serialization;

namespace Galvoto.Client.Trials;

/// <summary>
/// SignalCount is a separate constructor argument, so its agreement with Signals depends on the
/// caller.
/// </summary>
public sealed record TrialFingerprint(
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("fingerprintHash")] string FingerprintHash,
    [property: JsonPropertyName("signals")] IReadOnlyList<TrialFingerprintSignal> Signals,
    [property: JsonPropertyName("signalCount")] int SignalCount);

public sealed record TrialFingerprintSignal(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("hash")] string Hash);

public sealed record DeviceIdentitySignal(string Name, string RawValue);

public sealed class TrialFingerprintException : InvalidOperationException
{
    public TrialFingerprintException(string message) : base(message)
    {
    }
}

public sealed record TrialInfo(
    [property: JsonPropertyName("startedAt")] DateTimeOffset StartedAt,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset ExpiresAt,
    [property: JsonPropertyName("daysRemaining")] int DaysRemaining);
