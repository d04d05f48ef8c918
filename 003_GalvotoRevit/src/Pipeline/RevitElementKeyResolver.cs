using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RevitApiCompatibilityExtensions = global::System.RevitApiCompatibilityExtensions;
using Galvoto.Compute.Elements;
using Galvoto.Revit.Adapters.Families;

namespace Galvoto.Revit.Pipeline;

/// <summary>
/// Thin fetch utility: resolves an <see cref="ElementKey"/> to the live Revit
/// <see cref="Element"/> and, for linked keys, the owning
/// <see cref="RevitLinkInstance"/>.
///
/// This is NOT a pipeline stage and drives no transaction: it only fetches and maps.
/// </summary>
internal static class RevitElementKeyResolver
{
    /// <summary>
    /// Resolves a key to the live element a view hook can act on. Host keys resolve via the
    /// host document; linked keys resolve the link instance, then the element inside the
    /// linked document. Returns <c>false</c> when the key does not identify a live element
    /// (broken link, deleted element, null host document).
    /// </summary>
    public static bool TryResolveElement(
        Document? hostDoc,
        ElementKey key,
        out Element? element,
        out RevitLinkInstance? linkInstance)
    {
        // Both outs are cleared first, so every false return leaves element and link instance
        // null.
        element = null;
        linkInstance = null;
        if (hostDoc is null || !key.IsValid)
        {
            return false;
        }

        if (!key.IsLinked)
        {
            var hostElement = hostDoc.GetElement(RevitApiCompatibilityExtensions.CreateElementId(key.ElementId));
            if (hostElement is null)
            {
                return false;
            }

            element = hostElement;
            return true;
        }

        var link = hostDoc.GetElement(RevitApiCompatibilityExtensions.CreateElementId(key.LinkInstanceId)) as RevitLinkInstance;
        // An unloaded link has no link document; the null-conditional chain then gives null, which
        // is treated the same as a deleted element.
        var linkedElement = link?.GetLinkDocument()?.GetElement(RevitApiCompatibilityExtensions.CreateElementId(key.ElementId));
        if (link is null || linkedElement is null)
        {
            return false;
        }

        element = linkedElement;
        linkInstance = link;
        return true;
    }

    /// <summary>
    /// Resolves a key to a <see cref="Reference"/> usable for geometry/selection APIs.
    /// Linked keys produce a linked reference so the element inside the link is addressed,
    /// not the link instance. Returns null when the key does not identify a live element.
    /// </summary>
    public static Reference? TryResolveReference(Document? hostDoc, ElementKey key)
    {
        if (!TryResolveElement(hostDoc, key, out var element, out var linkInstance) || element is null)
        {
            return null;
        }

        // A linked reference must be wrapped with the link instance so the host view can
        // address the element inside the link.
        return linkInstance is null
            ? new Reference(element)
            : new Reference(element).CreateLinkReference(linkInstance);
    }

    /// <summary>Returns the element <c>UniqueId</c> for a key, or null when it does not resolve.</summary>
    public static string? TryReadUniqueId(Document? hostDoc, ElementKey key)
    {
        // The null-forgiving operator holds because a true result always sets element.
        return TryResolveElement(hostDoc, key, out var element, out _) ? element!.UniqueId : null;
    }

    /// <summary>Returns the resolved element's category name, or null when it does not resolve.</summary>
    public static string? TryReadCategoryName(Document? hostDoc, ElementKey key)
    {
        return TryResolveElement(hostDoc, key, out var element, out _)
            ? element!.Category?.Name
            : null;
    }

    /// <summary>
    /// Resolves the host-project bounding box for a key, transforming linked-model boxes
    /// into host coordinates. The caller supplies the Revit view used for the query.
    /// </summary>
    public static BoundingBoxXYZ? TryResolveHostBoundingBox(
        Document? hostDoc,
        View hostView,
        ElementKey key)
    {
        if (!TryResolveElement(hostDoc, key, out var element, out var linkInstance) || element is null)
        {
            return null;
        }

        if (linkInstance is null)
        {
            // The view-specific box can be null, for example when the element is not visible in
            // that view, so the model box is the fallback.
            return element.get_BoundingBox(hostView) ?? element.get_BoundingBox(null);
        }

        BoundingBoxXYZ? bounds = null;
        if (LinkedDuctPlan.TryRead(linkInstance, hostView, out var linkedPlan))
        {
            // These bounds are still in link coordinates; they are moved into host coordinates
            // below.
            bounds = linkedPlan.GetElementBounds(element);
        }
        // The model box is used when the linked plan cannot be read or yields no bounds.
        bounds ??= element.get_BoundingBox(null);
        if (bounds is null)
        {
            return null;
        }

        return TransformBoundingBox(bounds, linkInstance.GetTotalTransform());
    }

    /// <summary>
    /// Returns the human-visible name of a link (the linked document title, falling back to
    /// the link type name and then the link instance name), with any trailing <c>.rvt</c>
    /// stripped. Returns <c>null</c> when the element is not a link instance or no usable
    /// name can be resolved.
    /// </summary>
    public static string? TryReadLinkName(Document? hostDoc, long linkInstanceId)
    {
        // Ids of zero or below are rejected without a document lookup.
        if (hostDoc is null || linkInstanceId <= 0)
        {
            return null;
        }

        var element = hostDoc.GetElement(RevitApiCompatibilityExtensions.CreateElementId(linkInstanceId));
        if (element is not RevitLinkInstance linkInstance)
        {
            return null;
        }

        // Preference order is linked document title, then link type name, then instance name; the
        // title is null while the link is unloaded.
        string? name = linkInstance.GetLinkDocument()?.Title;
        if (string.IsNullOrWhiteSpace(name))
        {
            name = hostDoc.GetElement(linkInstance.GetTypeId())?.Name;
        }
        if (string.IsNullOrWhiteSpace(name))
        {
            name = linkInstance.Name;
        }
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        // Example: " Structure.rvt " becomes "Structure"; a name without the .rvt suffix is
        // returned trimmed but otherwise unchanged.
        var trimmed = name!.Trim();
        return trimmed.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase)
            ? System.IO.Path.GetFileNameWithoutExtension(trimmed)
            : trimmed;
    }

    /// <summary>
    /// Resolves the human-visible link name for every distinct link instance referenced by
    /// <paramref name="keys"/> in one pass. Keys whose link does not resolve are simply omitted
    /// from the returned map, so callers can fall back to their own label.
    /// </summary>
    public static Dictionary<long, string> CollectLinkNames(
        Document? hostDoc,
        IEnumerable<ElementKey> keys)
    {
        var map = new Dictionary<long, string>();
        if (hostDoc is null || keys is null)
        {
            return map;
        }

        foreach (var key in keys)
        {
            // Only the first key of each link that resolves does a lookup; later keys for the same
            // link are skipped.
            if (!key.IsLinked || map.ContainsKey(key.LinkInstanceId))
            {
                continue;
            }

            var name = TryReadLinkName(hostDoc, key.LinkInstanceId);
            if (!string.IsNullOrWhiteSpace(name))
            {
                map[key.LinkInstanceId] = name!;
            }
        }

        return map;
    }

    /// <summary>
    /// Resolves the Revit <c>UniqueId</c> of the link instance for every distinct linked key in
    /// one pass. Keys whose link does not resolve are omitted. Unlike the human-readable link
    /// name, which can repeat across several links of the same source document, the id keeps
    /// such links apart.
    /// </summary>
    public static Dictionary<long, string> CollectLinkInstanceUniqueIds(
        Document? hostDoc,
        IEnumerable<ElementKey> keys)
    {
        var map = new Dictionary<long, string>();
        if (hostDoc is null || keys is null)
        {
            return map;
        }

        foreach (var key in keys)
        {
            // Same rule as CollectLinkNames: one entry per link instance id, first resolving key
            // wins.
            if (!key.IsLinked || map.ContainsKey(key.LinkInstanceId))
            {
                continue;
            }

            var instance = hostDoc.GetElement(RevitApiCompatibilityExtensions.CreateElementId(key.LinkInstanceId));
            if (instance is RevitLinkInstance link && !string.IsNullOrWhiteSpace(link.UniqueId))
            {
                map[key.LinkInstanceId] = link.UniqueId;
            }
        }

        return map;
    }

    /// <summary>
    /// Transforms a <see cref="BoundingBoxXYZ"/> through an affine transform, returning the
    /// axis-aligned envelope of the transformed corners.
    /// </summary>
    private static BoundingBoxXYZ TransformBoundingBox(BoundingBoxXYZ box, Autodesk.Revit.DB.Transform transform)
    {
        // The box may carry its own transform; combining it with the link transform maps corners
        // from box space into link space and then into host space in one step.
        var elementTransform = box.Transform;
        var combined = elementTransform is null
            ? transform
            : transform.Multiply(elementTransform);

        // Starting from infinities means the first transformed corner always sets both the minimum
        // and the maximum.
        var minX = double.PositiveInfinity;
        var minY = double.PositiveInfinity;
        var minZ = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var maxY = double.NegativeInfinity;
        var maxZ = double.NegativeInfinity;

        // All eight corners are needed because a rotation can carry any corner to an extreme.
        // Example: a 2 by 2 square rotated 45 degrees has an envelope about 2.83 wide.
        for (var i = 0; i < 2; i++)
        {
            var x = i == 0 ? box.Min.X : box.Max.X;
            for (var j = 0; j < 2; j++)
            {
                var y = j == 0 ? box.Min.Y : box.Max.Y;
                for (var k = 0; k < 2; k++)
                {
                    var z = k == 0 ? box.Min.Z : box.Max.Z;
                    var corner = combined.OfPoint(new XYZ(x, y, z));
                    if (corner.X < minX) minX = corner.X;
                    if (corner.Y < minY) minY = corner.Y;
                    if (corner.Z < minZ) minZ = corner.Z;
                    if (corner.X > maxX) maxX = corner.X;
                    if (corner.Y > maxY) maxY = corner.Y;
                    if (corner.Z > maxZ) maxZ = corner.Z;
                }
            }
        }

        // No transform is set on the result because its corners are already in host coordinates.
        return new BoundingBoxXYZ
        {
            Min = new XYZ(minX, minY, minZ),
            Max = new XYZ(maxX, maxY, maxZ),
            Enabled = true,
        };
    }
}
