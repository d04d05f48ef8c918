/*
 * Holds the placed, auto-handled and failed site counts from a write-back.
 */
namespace Galvoto.Revit.Emz;

internal sealed record EmzWriteBackSiteCounts(
    int PlacedSites, int AutoHandledSites, int FailedSites);
