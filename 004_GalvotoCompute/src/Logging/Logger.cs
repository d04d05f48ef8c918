using System.Diagnostics;

namespace Galvoto.Compute.Logging;

/// <summary>
/// Logging sink for diagnostics.
///
/// Every level is written to <see cref="Debugger.Log"/> under the <c>Galvoto</c> category, prefixed with its level.
///
/// Verbosity is controlled by <see cref="LoggingOptions.MinimumLevel"/>; <see cref="LogLevel.Off"/> disables all logging.
/// </summary>
public static class Logger
{
    private const string Category = "Galvoto";

    public static void Info(string message)
    {
        if (!ShouldLog(LogLevel.Info))
        {
            return;
        }

        // The two spaces after the shorter tags keep messages aligned with [ERROR] and [DEBUG].
        Debugger.Log(0, Category, $"[INFO]  {message}\n");
    }

    public static void Warn(string message)
    {
        if (!ShouldLog(LogLevel.Warn))
        {
            return;
        }

        Debugger.Log(0, Category, $"[WARN]  {message}\n");
    }

    public static void Error(string message)
    {
        if (!ShouldLog(LogLevel.Error))
        {
            return;
        }

        Debugger.Log(0, Category, $"[ERROR] {message}\n");
    }
    
    public static void Debug(string message)
    {
        if (!ShouldLog(LogLevel.Debug))
        {
            return;
        }

        Debugger.Log(0, Category, $"[DEBUG] {message}\n");
    }

    private static bool ShouldLog(LogLevel level)
    {
        LogLevel minimumLevel = LoggingOptions.MinimumLevel;
        // Off is checked explicitly, so disabling does not depend on where Off sits in the enum.
        // The comparison assumes levels ascend with severity.
        return minimumLevel != LogLevel.Off && level >= minimumLevel;
    }
}
