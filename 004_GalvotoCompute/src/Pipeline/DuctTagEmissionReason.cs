/*
 * Ten emission reasons: value, direction, slope and cut-plane events, then two fill kinds.
 */
namespace Galvoto.Compute.Pipeline;

public enum DuctTagEmissionReason
{
    ValueAtRunStart,
    ValueChangedMidRun,
    BeforeValueChange,
    ValueAtRunEnd,
    DirectionChanged,
    BeforeDirectionChange,
    SlopedDuct,
    CutPlaneCrossing,
    FrequencyFill,
    OncePerRunFill,
}
