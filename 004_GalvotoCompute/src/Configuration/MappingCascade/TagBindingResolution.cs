/*
 * Two binding outcomes; PreferExistingTag is the default value.
 */
namespace Galvoto.Compute.Configuration.MappingCascade;

public enum TagBindingResolution
{
    PreferExistingTag,
    WillBePlaced,
}
