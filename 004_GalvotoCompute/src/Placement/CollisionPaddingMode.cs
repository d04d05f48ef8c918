/*
 * Three padding modes; Strict comes first and is the default value.
 */
namespace Galvoto.Compute.Placement;

public enum CollisionPaddingMode
{
    Strict,
    ZeroModelGeometry,
    ZeroModelAndTag,
}
