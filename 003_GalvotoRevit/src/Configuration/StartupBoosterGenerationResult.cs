/*
 * Immutable record that carries a preset name with its generated tag mapping configuration,
 * cascade resolution and notes.
 */
using System.Collections.Generic;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Configuration.MappingCascade;

namespace Galvoto.Revit.Configuration;

/// <summary>
/// Each positional parameter becomes an init-only property, and equality compares all four values.
/// </summary>
public sealed record StartupBoosterGenerationResult(
    string PresetName,
    TagMappingConfiguration GeneratedConfig,
    CascadeResolution Resolution,
    IReadOnlyList<string> Notes);
