/*
 * Carries a random Id created once per instance, plus an optional pack version that is trimmed, or
 * null when blank.
 */
using System;

namespace Galvoto.Revit.Telemetry;

public sealed class GalvotoTelemetrySession
{
    public Guid Id { get; } = Guid.NewGuid();

    public GalvotoTelemetrySession(string? packVersion = null)
    {
        PackVersion = string.IsNullOrWhiteSpace(packVersion) ? null : packVersion.Trim();
    }

    public string? PackVersion { get; }
}
