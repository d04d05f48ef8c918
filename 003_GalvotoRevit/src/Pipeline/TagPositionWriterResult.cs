using System;
using System.Collections.Generic;
using System.Linq;

namespace Galvoto.Revit.Pipeline;

/// <summary>
/// Result of one tag-position write pass; WithSecondaryWrites returns a new instance instead of
/// changing this one.
/// </summary>
public class TagPositionWriterResult
{
    /// <summary>Elementos de etiqueta actualmente escritos en Revit por esta pasada. Sirve para limpiar la siguiente iteración sin colisiones por ReferenceId nuevo.</summary>
    public IReadOnlyList<long> WrittenTagElementIds { get; init; } = Array.Empty<long>();

    /// <summary>
    /// WithSecondaryWrites raises this by the number of secondary ids, so it stays in step with
    /// WrittenTagElementIds if both start equal.
    /// </summary>
    public int UpdatedCount { get; init; }

    public IReadOnlyList<string> SkippedReasons { get; init; } = Array.Empty<string>();

    /// <summary>Contrato tipado de los skips. Vacío si el Writer no lo usa todavía.</summary>
    public IReadOnlyList<TagPositionWriteSkippedCandidate> SkippedCandidates { get; init; } = Array.Empty<TagPositionWriteSkippedCandidate>();

    /// <summary>
    /// Secondary writes carry skips over unchanged.
    /// </summary>
    public int SkippedCount { get; init; }

    /// <summary>Returns a new result that also includes tag elements written by a later cleanup pass.</summary>
    internal TagPositionWriterResult WithSecondaryWrites(IReadOnlyList<long> writtenIds) =>
        new TagPositionWriterResult
        {
            UpdatedCount = UpdatedCount + writtenIds.Count,
            WrittenTagElementIds = WrittenTagElementIds.Concat(writtenIds).ToList(),
            SkippedCount = SkippedCount,
            SkippedReasons = SkippedReasons,
            SkippedCandidates = SkippedCandidates
        };
}
