using System.Collections.Generic;

namespace Galvoto.Revit.Host.Manifest;

/// <summary>
/// One ribbon panel of the Galvoto tab. Buttons may come back null from JSON; the validator
/// reports it.
/// </summary>
public sealed record ManifestPanel(
    string Id,
    string Title,
    IReadOnlyList<ManifestButton> Buttons);
