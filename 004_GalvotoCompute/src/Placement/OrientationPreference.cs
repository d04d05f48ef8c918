/*
 * Eight tag orientation preferences; AlwaysHorizontal is the default value and Custom comes last.
 */
namespace Galvoto.Compute.Placement;

public enum OrientationPreference
{
    AlwaysHorizontal,
    PreferHorizontal,
    PreferVertical,
    AlignedWithElementPrimaryAxis,
    AlignedWithElementSecondaryAxis,
    RunLine,
    RunCrossAxis,
    Custom,
}
