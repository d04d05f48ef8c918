using Autodesk.Revit.DB;

namespace Galvoto.Revit.Fabrication;

/// <summary>
/// One ServiceName-aware CID dictionary shared by both sides of identity: the scanned parts that
/// build the local fingerprint, and the storage contract that builds remote expectations.
/// </summary>
internal sealed class FabricationIdentityNameContext
{
    /// <summary>
    /// Shared with the display-name resolver and keyed by type id. A type with no readable family
    /// is cached as null, so it is looked up once.
    /// </summary>
    private readonly Dictionary<long, string> _familyByTypeId = [];
    private readonly FabricationIdentityNameTable _table = new();

    // Everything a single FabricationPart walk produces, built once per selection -- a model can
    // have hundreds of thousands of parts, and the exact-match probe calls back here per part.
    private readonly List<RegisteredFabricationPart> _registeredParts = [];
    private readonly Dictionary<long, RegisteredFabricationPart> _registeredPartsById = [];
    private readonly HashSet<long> _scannedPartIds = [];
    private readonly Dictionary<long, ScannedPartFacts> _factsByPartId = [];
    private readonly Dictionary<long, string> _discriminatorsByPartId = [];

    /// <summary>
    /// The concrete walk, captured so the exact-match probe can identify its loaded scoped parts
    /// and reuse their CID family and content-discriminator reads instead of re-reading them.
    /// </summary>
    public IReadOnlyList<RegisteredFabricationPart> RegisteredParts => _registeredParts;

    /// <summary>
    /// Ids of every part that reached this context during its walk, valid or not.
    /// </summary>
    public IReadOnlySet<long> ScannedPartIds => ReadOnlySetHelper.Create(_scannedPartIds);

    /// <summary>
    /// Looks up the walk's registered view of a part by id; false for parts the walk did not take.
    /// </summary>
    public bool TryGetRegisteredPart(ElementId partId, out RegisteredFabricationPart registered) =>
        _registeredPartsById.TryGetValue(partId.GetIdValue(), out registered!);

    /// <summary>
    /// The part's scan-built name from the finalized shared table, or null when it is unregistered
    /// or its name was rejected (already counted unresolved during the walk).
    /// </summary>
    public string? ResolveTypeName(RegisteredFabricationPart registered) =>
        _table.Resolve(registered.Service, registered.TypeId, out var name) == FabricationIdentityNameOutcome.Named
            ? name
            : null;

    /// <summary>
    /// Collects only fabrication ductwork instances. Names are finalized before returning because
    /// the table throws on resolve until then.
    /// </summary>
    public static FabricationIdentityNameContext FromDocument(Document document)
    {
        var context = new FabricationIdentityNameContext();
        foreach (var part in new FilteredElementCollector(document)
            .OfCategory(BuiltInCategory.OST_FabricationDuctwork)
            .WhereElementIsNotElementType()
            .OfType<FabricationPart>()
            .ToList())
        {
            context.Register(part);
        }

        context.FinalizeNames();
        return context;
    }

    public static FabricationIdentityNameContext FromParts(IReadOnlyCollection<FabricationPart> parts)
    {
        var context = new FabricationIdentityNameContext();
        foreach (var part in parts)
        {
            context.Register(part);
        }

        context.FinalizeNames();
        return context;
    }

    /// <summary>
    /// Builds the dictionary over the document's parts only when the scan scope can collect any
    /// (a linked-selection scope yields none), so unscoped checkouts pay one walk, not two.
    /// </summary>
    public static FabricationIdentityNameContext ForScope(Document document, IEnumerable<Element> scopedElements) =>
        scopedElements.OfType<FabricationPart>().Any()
            ? FromDocument(document)
            : FromParts([]);

    public void Register(FabricationPart part)
    {
        var partId = part.Id.GetIdValue();
        // Recorded before any read, so a part with a blank or throwing ServiceName still counts as
        // scanned.
        _scannedPartIds.Add(partId);

        // Part reads are Revit interop and the model can hold hundreds of thousands of parts, so
        // each is read once here and, for the walk's fingerprint pass, replayed from the cache.
        var facts = ReadFacts(part);
        _factsByPartId[partId] = facts;
        // A blank service is cached for HasSameFacts but is neither registered nor counted
        // unresolved.
        if (facts.Service.Length == 0)
        {
            return;
        }

        (string Service, long? TypeId, int ItemCustomId, bool? IsStraight) = facts;
        // Without a readable type id the part cannot be registered by type, so it only adds one to
        // the (service, CID) unresolved count.
        if (TypeId is not { } typeId)
        {
            _table.CountUnresolved(Service, ItemCustomId);
            return;
        }

        // ReadFacts sets IsStraight exactly when it sets TypeId.
        var isStraight = IsStraight!.Value; // non-null whenever TypeId is
        _table.Register(
            typeId,
            Service,
            FabricationPartDisplayNameResolver.ResolveTypeFamilyName(part, _familyByTypeId),
            ItemCustomId,
            isStraight,
            discriminator: () =>
            {
                // The table calls this only for the first instance of a type that has a family
                // name. Only that part gets a discriminator entry, which HasSameFacts later
                // rechecks.
                var discriminator = ResolveContentDiscriminator(part);
                _discriminatorsByPartId[partId] = discriminator!;
                return discriminator;
            });
        // Kept even when the table rejected the type for a blank family. ResolveTypeName then
        // returns null for it.
        var registered = new RegisteredFabricationPart(part, Service, typeId, isStraight);
        _registeredParts.Add(registered);
        _registeredPartsById[partId] = registered;
    }

    /// <summary>
    /// True when the part reads the same ServiceName CID/family/straight-ness and the same
    /// content discriminator as during the fingerprint walk, so its cached scan name is still
    /// dictionary-correct and the exact-match probe need not re-register the instance.
    /// </summary>
    public bool HasSameFacts(FabricationPart part)
    {
        var partId = part.Id.GetIdValue();
        if (!_factsByPartId.TryGetValue(partId, out var facts)
            || ReadFacts(part) != facts)
        {
            return false;
        }

        // A part with no recorded discriminator passes on its cached facts alone.
        return !_discriminatorsByPartId.TryGetValue(partId, out var discriminator)
            || ResolveContentDiscriminator(part) == discriminator;
    }

    /// <summary>
    /// True when the part still reads the same type-family name it read in the fingerprint walk,
    /// so the cached type-name SET key material remains valid for probe literals.
    /// </summary>
    public bool HasSameTypeFamilyName(FabricationPart part) =>
        SafeTypeIdValue(part) is { } typeId
        && _familyByTypeId.TryGetValue(typeId, out var cachedFamily)
        && FabricationPartDisplayNameResolver.ResolveTypeFamilyName(part, null) == cachedFamily;

    /// <summary>
    /// Reads a part's identity-relevant ServiceName facts once for the fingerprint cache. A part
    /// with a blank or throwing ServiceName could otherwise be counted unresolved twice, so the scan
    /// and the probe's per-part call guard the cache with this same key.
    /// </summary>
    private static ScannedPartFacts ReadFacts(FabricationPart part)
    {
        var typeId = SafeTypeIdValue(part);
        var service = ReadServiceName(part);
        // A blank service skips the CID and straight-ness reads and zeroes them, so all
        // blank-service reads of a part compare equal. IsAStraight is read only when a type id
        // exists.
        return service.Length == 0
            ? new ScannedPartFacts(service, typeId, 0, null)
            : typeId is { }
                ? new ScannedPartFacts(service, typeId, part.ItemCustomId, part.IsAStraight())
                : new ScannedPartFacts(service, null, part.ItemCustomId, null);
    }

    public void FinalizeNames() => _table.FinalizeNames();

    /// <summary>
    /// The scan's shared name for this part, resolved against the finalized dictionary.
    /// Unfinalized resolution deliberately throws; null means unregistered or rejected (the
    /// caller's guard already counted unregistered types unresolved).
    /// </summary>
    public string? ResolveTypeName(FabricationPart part) =>
        Resolve(part, out var name) == FabricationIdentityNameOutcome.Named ? name : null;

    /// <summary>
    /// Resolves the scan's identity name when the caller has a shared context; otherwise falls back
    /// to the per-part resolver so call sites without a scan (unit tests, single-part probes) keep
    /// working without threading a context through.
    /// </summary>
    public static string? ResolveIdentityTypeName(FabricationIdentityNameContext? context, FabricationPart part) =>
        context is not null
            ? context.Resolve(part, out var name) switch
            {
                FabricationIdentityNameOutcome.Named => name,
                FabricationIdentityNameOutcome.Rejected => null,
                _ => FabricationPartDisplayNameResolver.ResolveIdentityTypeName(part),
            }
            : FabricationPartDisplayNameResolver.ResolveIdentityTypeName(part);

    /// <summary>
    /// Service and type id are read live here, not taken from the walk's cache.
    /// </summary>
    private FabricationIdentityNameOutcome Resolve(FabricationPart part, out string? name) =>
        _table.Resolve(ReadServiceName(part), SafeTypeIdValue(part), out name);

    public string? ResolveTypeFamilyName(FabricationPart part) =>
        FabricationPartDisplayNameResolver.ResolveTypeFamilyName(part, _familyByTypeId);

    public static string ReadServiceName(FabricationPart part)
    {
        try
        {
            // Trimmed so " Duct " and "Duct" key the same service. A throwing read becomes blank
            // like a missing one.
            return part.ServiceName?.Trim() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static long? SafeTypeIdValue(FabricationPart part)
    {
        try
        {
            return part.GetTypeId().GetIdValue();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The per-part fact listing the fingerprint walk reads once and the probe's cache guards:
    /// a blank or throwing ServiceName could otherwise be counted unresolved again, and a service
    /// type id alone cannot prove the other identity facts are unchanged.
    /// </summary>
    private readonly record struct ScannedPartFacts(
        string Service,
        long? TypeId,
        int ItemCustomId,
        bool? IsStraight);

    private static string? ResolveContentDiscriminator(FabricationPart part)
    {
        // ProductListEntry reads the product data entry's index, so a content-defined family's
        // member types (DN/IPS entries in one family) stay distinct instead of collapsing.
        try
        {
            var index = part.ProductListEntry;
            if (index >= 0)
            {
                // For example, index 3 gives "ProductListEntry 3".
                return $"ProductListEntry {index}";
            }
        }
        catch
        {
            // Some service families reject this read; the code below still separates the types.
        }

        try
        {
            // A real catalog ProductCode distinguishes members of one content-defined family
            // (A213WP26..53) whose ProductListEntry reads back as -1.
            var code = part.ProductCode?.Trim();
            // A code that starts with "<" is skipped the same way as a blank one.
            if (!string.IsNullOrWhiteSpace(code) && !code.StartsWith("<", StringComparison.Ordinal))
            {
                return code;
            }
        }
        catch
        {
            // No discriminator available.
        }

        // The table stores null as an empty string, which rejects the type when its text key is
        // shared.
        return null;
    }
}

/// <summary>
/// An intact ServiceName part captured during the fingerprint walk, with its type id and
/// straight-ness already read as non-null so the exact-match probe can reuse them.
/// </summary>
internal sealed record RegisteredFabricationPart(
    FabricationPart Part,
    string Service,
    long TypeId,
    bool IsStraight);
