/*
 * Immutable record bundling two element keys with the element group they share.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Pipeline;

/// <summary>
/// Record equality holds only when Hidden, Kept and Group all match.
/// </summary>
public sealed record StackedCopy(ElementKey Hidden, ElementKey Kept, ElementGroup Group);
