using System.Runtime.CompilerServices;

namespace Galvoto.Compute.Logging;

/// <summary>
/// Global logging switches. <see cref="Logger"/> consults
/// <see cref="MinimumLevel"/> for verbosity.
/// </summary>
public static class LoggingOptions
{
    /// <summary>
    /// Verbosity threshold. A message is emitted only when its <see cref="LogLevel"/> is at or above this level.
    /// Setting <see cref="LogLevel.Off"/> disables all logging.
    /// </summary>
    public static LogLevel MinimumLevel { get; set; }
    
    /// <summary>
    /// Logger does not read these switches. MinimumLevel alone decides whether its messages are
    /// written.
    /// </summary>
    public static bool EnableDuctInsideLayoutDiagnostics { get; set; }
    
    public static bool EnableSecondaryPlacementDiagnostics { get; set; }

    public static bool EnableAutoTagPerformanceDiagnostics { get; set; }

    public static bool EnablePlacementTraceDiagnostics { get; set; }
}
