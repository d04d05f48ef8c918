/*
 * Declares SupportedOSPlatformAttribute inside this assembly so that types and members can be
 * marked with a platform name such as "windows"; the constructor discards the name, so nothing can
 * read it back at run time.
 */
namespace System.Runtime.Versioning
{
    [AttributeUsage(
        AttributeTargets.Assembly | AttributeTargets.Module | AttributeTargets.Class | AttributeTargets.Struct |
        AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Event,
        AllowMultiple = true,
        Inherited = false)]
    internal sealed class SupportedOSPlatformAttribute : Attribute
    {
        public SupportedOSPlatformAttribute(string platformName)
        {
        }
    }
}
