/*
 * Bundles one batch's tag footprint measurements, keyed by ElementId, with its tally counts and
 * elapsed time into a single record.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Galvoto.Revit.Pipeline;

public sealed record TagFootprintMeasurementBatch(
    IReadOnlyDictionary<ElementId, TagFootprintMeasurement> Measurements,
    int RequestedTagCount,
    int MatchedTagCount,
    int TextOnlyCount,
    int ExportedGeometryOnlyCount,
    int TextAndExportedGeometryCount,
    int FailedCount,
    TimeSpan Elapsed)
{
    /// <summary>
    /// Starts as an empty dictionary, so it is non-null unless an object initializer assigns null.
    /// </summary>
    public IReadOnlyDictionary<ElementId, IReadOnlyList<string>> RenderedTextValues { get; init; }
        = new Dictionary<ElementId, IReadOnlyList<string>>();
}
