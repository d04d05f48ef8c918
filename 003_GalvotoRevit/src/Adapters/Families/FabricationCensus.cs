/*
 * Takes a one-time snapshot of a document's fabrication parts through Read. It builds listing rows
 * from that snapshot, with straight and non-straight parts kept apart. It also checks whether a
 * part or a type still matches the snapshot. Display names are cached per part id only while rows
 * are built, so the display-name checks cover only parts that Rows has already visited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Galvoto.Revit.Fabrication;

namespace Galvoto.Revit.Adapters.Families;

internal readonly record struct FabricationRow(
    string FamilyName,
    string TypeName,
    string DisplayTypeName);

internal sealed class FabricationCensus
{
    private IReadOnlyList<FabricationRow> _straightRows;
    private IReadOnlyList<FabricationRow> _nonStraightRows;
    private readonly Dictionary<long, string> _displayNamesByPartId = new();
    /// <summary>
    /// Only the first registered part of each type id is kept, and type-level checks treat it as
    /// the representative of that type.
    /// </summary>
    private readonly Dictionary<long, FabricationPart> _firstPartByTypeId = new();

    private FabricationCensus(FabricationIdentityNameContext context)
    {
        Context = context;
        foreach (RegisteredFabricationPart registered in context.RegisteredParts)
        {
            if (!_firstPartByTypeId.ContainsKey(registered.TypeId))
            {
                _firstPartByTypeId[registered.TypeId] = registered.Part;
            }
        }
    }

    public FabricationIdentityNameContext Context { get; }
    public IReadOnlySet<long> ReadIds => Context.ScannedPartIds;
    public IReadOnlyCollection<long> TypeIds => _firstPartByTypeId.Keys;

    public bool IsTypeUnchanged(long typeId)
    {
        if (!_firstPartByTypeId.TryGetValue(typeId, out FabricationPart part))
        {
            // A type id missing from the snapshot is reported as unchanged.
            return true;
        }

        if (!Context.HasSameTypeFamilyName(part))
        {
            return false;
        }

        // Scans every cached display name and skips parts of other types, so the cost grows with
        // how many parts rows were built for.
        foreach ((long partId, string displayName) in _displayNamesByPartId)
        {
            if (Context.TryGetRegisteredPart(partId.CreateElementId(), out RegisteredFabricationPart registered) &&
                registered.TypeId == typeId &&
                FabricationPartDisplayNameResolver.ResolveTypeDisplayName(registered.Part) != displayName)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A part with no cached display name passes on its facts alone.
    /// </summary>
    public bool IsUnchanged(FabricationPart part) =>
        Context.HasSameFacts(part) &&
        (!_displayNamesByPartId.TryGetValue(part.Id.GetIdValue(), out string displayName) ||
            FabricationPartDisplayNameResolver.ResolveTypeDisplayName(part) == displayName);

    public static FabricationCensus Read(Document document)
        => new(FabricationIdentityNameContext.FromDocument(document));

    public IReadOnlyList<FabricationRow> Rows(bool includeStraightParts)
    {
        if (includeStraightParts)
        {
            // Each variant is built on first request and then reused, so later changes to the
            // snapshot's parts are not reflected.
            return _straightRows ??= BuildRows(true);
        }

        return _nonStraightRows ??= BuildRows(false);
    }

    private IReadOnlyList<FabricationRow> BuildRows(bool includeStraightParts)
    {
        var rows = new List<FabricationRow>();
        var seen = new HashSet<(string Service, string Type)>();
        foreach (RegisteredFabricationPart registered in Context.RegisteredParts)
        {
            if (registered.IsStraight != includeStraightParts)
            {
                continue;
            }

            string service = registered.Service;
            string typeName = Context.ResolveTypeName(registered);
            // Rows are deduplicated on (service, type name), so two parts with the same pair yield
            // one row taken from the first part. Empty services and unresolved type names are
            // dropped.
            if (service.Length == 0 || typeName is null || !seen.Add((service, typeName)))
            {
                continue;
            }

            // The service string fills the row's FamilyName.
            rows.Add(new FabricationRow(service, typeName, DisplayTypeName(registered.Part, typeName)));
        }

        return rows;
    }

    private string DisplayTypeName(FabricationPart part, string typeName)
    {
        long partId = part.Id.GetIdValue();
        if (!_displayNamesByPartId.TryGetValue(partId, out string displayName))
        {
            displayName = FabricationPartDisplayNameResolver.ResolveTypeDisplayName(part);
            _displayNamesByPartId[partId] = displayName;
        }

        string familyName = Context.ResolveTypeFamilyName(part);
        // The display name wins only if it is non-blank and either the family name is blank or it
        // contains the family name, ignoring case. For example, with display "Duct Elbow 90",
        // family "duct" keeps the display name, while family "Pipe" falls back to typeName.
        return !string.IsNullOrWhiteSpace(displayName) &&
               (string.IsNullOrWhiteSpace(familyName) ||
                displayName.Contains(familyName, StringComparison.OrdinalIgnoreCase))
            ? displayName
            : typeName;
    }
}
