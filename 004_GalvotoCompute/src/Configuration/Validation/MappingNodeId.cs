namespace Galvoto.Compute.Configuration.Validation;

/// <summary>
/// Identifies a node in the mapping tree - the nesting our editor already uses:
/// ElementGroup → InstanceName → Selector → Binding (AtomicTrigger hangs off a
/// selector, not a binding). Any level may be unset; the deepest set level names
/// the node, so "group, instance" designates an instance and "group, instance,
/// selector" a selector. Keep the axes in this order — a segment is never set while
/// a shallower one is not.
/// </summary>
public sealed record MappingNodeId(
    string ElementGroup,
    string? InstanceName = null,
    string? SelectorId = null,
    string? BindingId = null,
    string? ContentType = null);
