/*
 * Finds the largest positive text size among the text elements of a tag type's family, in Revit
 * internal feet, and caches it per family. ForTagType resolves the type to its family and checks
 * the cache under a lock. On a miss it opens the family document, scans its text elements, closes
 * the document without saving and stores the result, including null. Prime fills the cache for
 * distinct type ids ahead of use, and ReleaseRuntimeReferencesForPackUnload empties it.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Galvoto.Revit.Pipeline;

/// <summary>
/// Discovers the largest text size used by labels in Revit tag families.
/// </summary>
internal static class TagLabelTextSize
{
    private static readonly object CacheLock = new();
    /// <summary>
    /// Keyed by family UniqueId, so every type of one family shares an entry. A null value is
    /// stored too, so a family without a readable size is not opened again.
    /// </summary>
    private static readonly Dictionary<string, double?> SizeFeetByFamilyUniqueId = new();

    public static void ReleaseRuntimeReferencesForPackUnload()
    {
        lock (CacheLock)
        {
            SizeFeetByFamilyUniqueId.Clear();
        }
    }

    public static void Prime(Document doc, IEnumerable<ElementId> tagTypeIds)
    {
        foreach (ElementId tagTypeId in tagTypeIds.Distinct())
        {
            _ = ForTagType(doc, tagTypeId);
        }
    }

    public static double? ForTagType(Document doc, ElementId tagTypeId)
    {
        if (doc is null || tagTypeId is null || doc.GetElement(tagTypeId) is not FamilySymbol symbol)
        {
            return null;
        }

        Family? family = symbol.Family;
        if (family is null || !family.IsValidObject)
        {
            return null;
        }

        string familyUniqueId = family.UniqueId;
        lock (CacheLock)
        {
            if (SizeFeetByFamilyUniqueId.TryGetValue(familyUniqueId, out double? cachedSizeFeet))
            {
                return cachedSizeFeet;
            }
        }

        // The lock is not held while the family is read, so two callers missing the same key may
        // both read it, and the later write stands.
        double? sizeFeet = ReadLargestLabelSizeFeet(doc, family);
        lock (CacheLock)
        {
            SizeFeetByFamilyUniqueId[familyUniqueId] = sizeFeet;
        }

        return sizeFeet;
    }

    private static double? ReadLargestLabelSizeFeet(Document ownerDoc, Family family)
    {
        // A non-editable family gives null without opening anything, and ForTagType caches that
        // null.
        if (!family.IsEditable)
        {
            return null;
        }

        Document? tagFamilyDoc = null;
        try
        {
            tagFamilyDoc = ownerDoc.EditFamily(family);
            if (tagFamilyDoc is null)
            {
                return null;
            }

            double? maxSizeFeet = null;
            const BuiltInParameter textSizeParameter = BuiltInParameter.TEXT_SIZE;
            foreach (TextElement text in new FilteredElementCollector(tagFamilyDoc)
                .OfClass(typeof(TextElement))
                .Cast<TextElement>())
            {
                Parameter? parameter = text.Symbol?.get_Parameter(textSizeParameter);
                // Only positive sizes count, and the largest wins. Sizes 0, 0.008 and 0.006 give
                // 0.008, and when no size is positive the result stays null.
                if (parameter is not null
                    && parameter.HasValue
                    && parameter.AsDouble() is double sizeFeet
                    && sizeFeet > 0.0
                    && (!maxSizeFeet.HasValue || sizeFeet > maxSizeFeet.Value))
                {
                    maxSizeFeet = sizeFeet;
                }
            }

            return maxSizeFeet;
        }
        catch
        {
            // Any failure while opening or scanning the family yields null, which the caller then
            // caches like any other result.
            return null;
        }
        finally
        {
            if (tagFamilyDoc is not null && tagFamilyDoc.IsValidObject)
            {
                try
                {
                    // Closing discards any edits, and a failure to close is swallowed so the
                    // computed result still returns.
                    tagFamilyDoc.Close(saveModified: false);
                }
                catch
                {
                }
            }
        }
    }
}
