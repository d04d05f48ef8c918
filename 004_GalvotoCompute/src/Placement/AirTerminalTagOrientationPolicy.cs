/*
 * Decides whether a round air terminal's tag stays horizontal when the caller states an explicit
 * horizontal or vertical preference; any other group, shape or preference gives false.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Placement.Conventions;

namespace Galvoto.Compute.Placement
{
    public static class AirTerminalTagOrientationPolicy
    {
        public static bool ShouldKeepTagHorizontal(
            ElementPlacementGeometry geometry,
            OrientationPreference orientationPreference)
        {
            // A vertical preference on a round air terminal still returns true, so the tag stays
            // horizontal.
            return geometry.ElementGroup == ElementGroup.AirTerminal &&
                   geometry.ShapeClassification == Galvoto.Compute.Elements.ShapeClassification.Round &&
                   (orientationPreference == OrientationPreference.PreferHorizontal ||
                    orientationPreference == OrientationPreference.PreferVertical);
        }
    }
}
