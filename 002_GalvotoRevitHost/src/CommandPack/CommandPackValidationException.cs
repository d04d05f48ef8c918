/*
 * Exception that keeps the full list of manifest validation errors and builds its message from
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galvoto.Revit.Host.CommandPack;

public sealed class CommandPackValidationException : Exception
{
    public IReadOnlyList<string> ValidationErrors { get; }

    public CommandPackValidationException(IReadOnlyList<string> validationErrors)
        : base(FormatMessage(validationErrors))
    {
        ValidationErrors = validationErrors;
    }

    private static string FormatMessage(IReadOnlyList<string> errors)
    {
        // Each error becomes an indented dash line under a header with the count, so two errors
        // give the header plus two "  - " lines.
        var joined = string.Join("\n", errors.Select(e => $"  - {e}"));
        return $"Command pack manifest validation failed with {errors.Count} error(s):\n{joined}";
    }
}
