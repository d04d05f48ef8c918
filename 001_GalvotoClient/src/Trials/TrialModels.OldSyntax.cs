/*
 * Data types for trial fingerprints and trial status. Records that are written as JSON get
 * camelCase names through System.Text.Json JsonPropertyName attributes, while
 * DeviceIdentitySignal, which holds unhashed raw values, has no such attributes.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Galvoto.Client.Trials
{
    /// <summary>
    /// SignalCount is passed in separately from Signals, so nothing in the record keeps the two
    /// equal.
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

    /// <summary>
    /// Derives from InvalidOperationException, so callers catching that type also catch this one.
    /// </summary>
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
}
