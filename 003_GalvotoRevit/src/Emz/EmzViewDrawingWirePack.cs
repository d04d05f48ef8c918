using Galvoto.Compute.Emz;

namespace Galvoto.Revit.Emz;

/// <summary>
/// Carries a captured drawing's info together with its line bytes.
/// </summary>
internal sealed record EmzViewDrawingWirePack(EmzViewDrawingInfo Info, byte[] Lines);
