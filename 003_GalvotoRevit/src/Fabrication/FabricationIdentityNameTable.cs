namespace Galvoto.Revit.Fabrication;

/// <summary>
/// Builds and owns the ServiceName-CID > family display-name dictionary shared by fingerprinting
/// and physical Saves. Within a service the dictionary is keyed by (family, CID, straight-ness).
/// If more than one type in that service carries the same text key, each type is resolved by
/// a finalized unique content discriminator.
/// </summary>
internal sealed class FabricationIdentityNameTable
{
    /// <summary>
    /// Once set, Register throws and Resolve is allowed.
    /// </summary>
    private bool _finalized;

    public IReadOnlyDictionary<(string Service, int Cid), int> UnresolvedTypeCounts => _unresolvedTypeCounts;

    /// <summary>
    /// Registers a readable type as owning its ServiceName identity text. Types that share a
    /// text key are told apart by their content discriminator at finalization.
    /// <paramref name="discriminator"/> is invoked once per newly registered type with a family name.
    /// </summary>
    public void Register(
        long typeId,
        string service,
        string? family,
        int cid,
        bool isStraight,
        Func<string?> discriminator)
    {
        if (_finalized)
        {
            throw new InvalidOperationException("FabricationIdentityNameTable: register types before FinalizeNames.");
        }

        // Dictionaries are type-level, so later instances of a type are not registered again.
        if (!_registered.Add((service, typeId)))
        {
            if (!_discriminatorByTypeId.ContainsKey(typeId))
            {
                // An earlier instance already decided this type's presence. Reading an
                // instance-varying discriminator here would otherwise let a later
                // instance change the count for an unchanged type.
                CountUnresolved(service, cid);
            }

            return;
        }

        // The type stays in _registered, so Resolve reports Rejected rather than NotRegistered.
        if (string.IsNullOrWhiteSpace(family))
        {
            CountUnresolved(service, cid);
            return;
        }

        var key = (service, family, cid, isStraight);
        if (!_typeIdsByTextKey.TryGetValue(key, out var typeIds))
        {
            _typeIdsByTextKey[key] = typeIds = [];
        }

        typeIds.Add(typeId);
        if (!_discriminatorByTypeId.ContainsKey(typeId))
        {
            _discriminatorByTypeId[typeId] = discriminator() ?? string.Empty;
        }
    }

    public void CountUnresolved(string service, int cid)
    {
        var key = (service, cid);
        // A missing key reads as 0, so the first count stores 1.
        _unresolvedTypeCounts.TryGetValue(key, out var count);
        _unresolvedTypeCounts[key] = count + 1;
    }

    /// <summary>
    /// Builds every type's final name. A text key held by one type maps to that type; a shared
    /// key orders its types by id and appends each one's discriminator. Missing or repeated
    /// discriminators are rejected per-type inside the shared (CID, family, straight) group
    /// without hiding a valid distinction elsewhere in the service.
    /// </summary>
    public void FinalizeNames()
    {
        if (_finalized)
        {
            return;
        }

        // Set before the loop so a repeat call returns early and cannot count rejections twice.
        _finalized = true;
        foreach (var ((service, family, cid, _), typeIds) in _typeIdsByTextKey)
        {
            // A unique text key gets no discriminator suffix, e.g. CID 42, family "Elbow" gives
            // "CID 42 · Elbow".
            if (typeIds.Count == 1)
            {
                _finalNames[(service, typeIds[0])] = BuildTypeName(cid, family);
                continue;
            }

            var usedNames = new HashSet<string>(StringComparer.Ordinal);
            // Ordering by id makes the outcome repeatable. When two types build the same name, the
            // lower id keeps it and the higher one is counted unresolved.
            foreach (var typeId in typeIds.OrderBy(id => id))
            {
                var discriminator = _discriminatorByTypeId[typeId];
                if (discriminator.Length == 0)
                {
                    CountUnresolved(service, cid);
                    continue;
                }

                var name = BuildTypeName(cid, family, discriminator);
                if (!usedNames.Add(name))
                {
                    CountUnresolved(service, cid);
                    continue;
                }

                _finalNames[(service, typeId)] = name;
            }
        }
    }

    public FabricationIdentityNameOutcome Resolve(string service, long? typeId, out string? name)
    {
        if (!_finalized)
        {
            // Only the finished table is identity-safe to read.
            throw new InvalidOperationException("FabricationIdentityNameTable: FinalizeNames before resolving names.");
        }

        name = null;
        if (typeId is not { } registeredTypeId || !_registered.Contains((service, registeredTypeId)))
        {
            return FabricationIdentityNameOutcome.NotRegistered;
        }

        return _finalNames.TryGetValue((service, registeredTypeId), out name)
            ? FabricationIdentityNameOutcome.Named
            : FabricationIdentityNameOutcome.Rejected;
    }

    public static string BuildTypeName(int cid, string family, string? discriminator = null)
    {
        // For example, BuildTypeName(42, "Elbow", "ProductListEntry 3") gives "CID 42 · Elbow ·
        // ProductListEntry 3".
        var name = $"{"CID "}{cid}{" · "}{family}";

        return discriminator is null ? name : name + " · " + discriminator;
    }

    private readonly Dictionary<(string Service, string Family, int Cid, bool IsStraight), List<long>> _typeIdsByTextKey = [];
    private readonly Dictionary<long, string> _discriminatorByTypeId = [];
    private readonly HashSet<(string Service, long TypeId)> _registered = [];
    private readonly Dictionary<(string Service, long TypeId), string> _finalNames = [];
    private readonly Dictionary<(string Service, int Cid), int> _unresolvedTypeCounts = [];
}
