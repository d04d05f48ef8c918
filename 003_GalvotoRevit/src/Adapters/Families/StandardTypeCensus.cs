/*
 * Record holding standard type entries, the element ids read, and category ids.
 */
using System.Collections.Generic;

namespace Galvoto.Revit.Adapters.Families;

internal sealed record StandardTypeCensus(
    IReadOnlyList<StandardTypeEntry> Entries,
    IReadOnlySet<long> ReadIds,
    IReadOnlySet<long> CategoryIds);
