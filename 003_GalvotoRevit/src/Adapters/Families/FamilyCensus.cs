/*
 * Plain records holding family entries with their type names and the element ids read.
 */
using System.Collections.Generic;

namespace Galvoto.Revit.Adapters.Families;

internal sealed record FamilyEntry(string Name, long? CategoryId, IReadOnlyList<string> TypeNames);

internal sealed record FamilyCensus(IReadOnlyList<FamilyEntry> Families, IReadOnlySet<long> ReadIds);
