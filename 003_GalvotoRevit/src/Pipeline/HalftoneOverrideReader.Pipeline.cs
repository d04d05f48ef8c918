using Autodesk.Revit.DB;

namespace Galvoto.Revit.Pipeline;

internal static partial class HalftoneOverrideReader
{
    /// <summary>True when the view (through its template, when it has one) hides the Revit Links category or draws it halftone.</summary>
    public static bool IsRevitLinksCategoryHiddenOrHalftone(Document document, View view)
    {
        var source = ResolveLinksOverrideSource(document, view);
        var linksCategoryId = new ElementId(BuiltInCategory.OST_RvtLinks);
        return source.GetCategoryHidden(linksCategoryId) || source.GetCategoryOverrides(linksCategoryId).Halftone;
    }

    /// <summary>True when the view draws this link instance halftone.</summary>
    public static bool IsLinkHalftone(Document document, View view, RevitLinkInstance link) =>
        view.GetElementOverrides(link.Id).Halftone;

    /// <summary>
    /// The ids of the elements the view draws halftone: by an override on the element itself, or on its category or
    /// parent category (read from the view template when the view has one).
    /// </summary>
    public static IReadOnlyCollection<long> Resolve(Document document, View view, IReadOnlyList<Element> elements)
    {
        var categorySource = ResolveLinksOverrideSource(document, view);
        var halftoneByCategory = new Dictionary<long, bool>();
        var halftone = new List<long>();
        foreach (var element in elements)
        {
            if (view.GetElementOverrides(element.Id).Halftone || IsCategoryHalftone(categorySource, element.Category, halftoneByCategory))
            {
                halftone.Add(element.Id.GetIdValue());
            }
        }

        return halftone;
    }

    private static bool IsCategoryHalftone(View source, Category? category, Dictionary<long, bool> cache)
    {
        if (category is null)
        {
            return false;
        }

        var key = category.Id.GetIdValue();
        if (!cache.TryGetValue(key, out var halftone))
        {
            halftone = source.GetCategoryOverrides(category.Id).Halftone
                || IsCategoryHalftone(source, category.Parent, cache);
            cache[key] = halftone;
        }

        return halftone;
    }
}
