namespace Galvoto.Compute.Configuration;

/// <summary>
/// Describes the Galvoto instance a consumer is running.
/// </summary>
public sealed record InstanceDescriptor(
    string InstanceName,
    IReadOnlySet<ContentType> SupportedContentTypes);
