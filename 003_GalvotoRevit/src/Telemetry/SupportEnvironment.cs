/*
 * Exposes the trail's OS description to Revit-side callers.
 */
using Galvoto.Compute.Logging;

namespace Galvoto.Revit.Telemetry;

public static class SupportEnvironment
{
    public static string GetOsDescription()
    {
        return Trail.GetOsDescription();
    }
}
