namespace Galvoto.Compute.Configuration;

/// <summary>
/// Immutable grouping of instances assigned to one supported software group.
/// </summary>
public sealed record GroupDescriptor(
    ElementGroup Group,
    IReadOnlyList<InstanceDescriptor> Instances);
