using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Galvoto.Revit.ParameterSync;

/// <summary>
/// The result of a parameter change: the section it touched and the outcome
/// of each of its mappings.
/// </summary>
public sealed record ParameterSyncChangeResult(
    [property: JsonPropertyName("sectionId")] Guid SectionId,
    [property: JsonPropertyName("mappingResults")] IReadOnlyList<ParameterSyncMappingResult> MappingResults);
