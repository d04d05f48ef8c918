/*
 * Holds the outcome of a tag family repair: which families were repaired and which failed, with
 * reasons.
 */
using System;
using System.Collections.Generic;

namespace Galvoto.Revit.Validation;

public sealed class TagFamilyRepairResult
{
    /// <summary>
    /// Both lists default to empty arrays, so an unset property enumerates as empty rather than
    /// null.
    /// </summary>
    public IReadOnlyList<string> RepairedFamilies { get; init; } = Array.Empty<string>();
    public IReadOnlyList<(string Name, string Reason)> FailedFamilies { get; init; } = Array.Empty<(string, string)>();
}
