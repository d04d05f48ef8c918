namespace Galvoto.Compute.Configuration;

/// <summary>Content type names as written in configuration files.</summary>
public static class TagContentTypes
{
    public const string Identifier = "Identifier";
}
