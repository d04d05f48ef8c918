/*
 * Builds a one-line exception summary. It takes the first line of the message, cuts it to 200
 * characters and trims trailing dots and spaces. It then adds a parenthesised location naming the
 * method of the top stack frame and the last trail checkpoint stage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

using Galvoto.Compute.Logging;

namespace Galvoto.Revit.Telemetry;

public static class ExceptionLocation
{
    private const int MaxMessageLength = 200;
    private const int MaxLocationLength = 120;

    public static string Summarize(Exception exception)
    {
        return Truncate(FirstLine(exception.Message), MaxMessageLength).TrimEnd('.', ' ') + Describe(exception);
    }

    private static string Describe(Exception exception)
    {
        var parts = new List<string>(2);

        // GetFrame(0) is the frame where the exception was thrown, and false skips file and line
        // data; when no frame or method is available, no "at" part is added.
        var frame = new StackTrace(exception, false).GetFrame(0);
        if (frame?.GetMethod() is { } method)
        {
            var type = method.DeclaringType?.Name;
            parts.Add(type is null ? "at " + method.Name : "at " + type + "." + method.Name);
        }

        var stage = Trail.LastCheckpointStage;
        if (stage != "none")
        {
            parts.Add("after " + stage);
        }

        // Truncation happens before ")" is appended, so the bracket always survives: a
        // 130-character inner text becomes 120 characters, then "…", then ")".
        return parts.Count == 0 ? string.Empty : Truncate(" (" + string.Join(", ", parts), MaxLocationLength) + ")";
    }

    private static string FirstLine(string message)
    {
        var breakIndex = message.IndexOfAny(new[] { '\r', '\n' });
        return breakIndex < 0 ? message : message.Substring(0, breakIndex);
    }

    private static string Truncate(string text, int maxLength)
    {
        // The ellipsis is added after the cut, so a truncated result is maxLength + 1 characters
        // long.
        return text.Length > maxLength ? text.Substring(0, maxLength) + "…" : text;
    }
}
