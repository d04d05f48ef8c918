/*
 * Reports the outcome of writing one dimension: created, or one of three failure kinds.
 */
namespace Galvoto.Revit.Dimensioning;

public enum DimensionWriteStatus
{
    Created,
    NoReference,
    RevitRejected,
    ValidationFailed
}
