/*
 * Checks or enforces the halftone flag for one Revit category, or one named subcategory of it, in
 * a single view. Check and Apply both run Evaluate, which resolves the category, reads the view's
 * current category overrides and compares their halftone flag with the target. Only in apply mode
 * does Evaluate change the view. Every outcome, including a missing category or a thrown
 * exception, is returned as a ViewNormalizationRuleResult rather than thrown, so a caller can run
 * many rules and collect one report.
 */
using System;
using Autodesk.Revit.DB;

namespace Galvoto.Revit.ViewNormalization;

public sealed class CategoryHalftoneRule
{
    private readonly BuiltInCategory _parentCategory;
    private readonly string _subcategoryName;
    /// <summary>
    /// Target state of the flag; the default false means the rule turns halftone off unless told
    /// otherwise.
    /// </summary>
    private readonly bool _halftone;

    public CategoryHalftoneRule(
        string id,
        string displayName,
        BuiltInCategory parentCategory,
        string subcategoryName = "",
        bool halftone = false)
    {
        Id = id;
        DisplayName = displayName;
        _parentCategory = parentCategory;
        _subcategoryName = subcategoryName;
        _halftone = halftone;
    }

    public string Id { get; }

    public string DisplayName { get; }

    public ViewNormalizationRuleResult Check(Document document, View view)
    {
        // Read-only mode: the same steps run, but the method returns before any setter is reached.
        return Evaluate(document, view, applyChange: false);
    }

    public ViewNormalizationRuleResult Apply(Document document, View editableView)
    {
        return Evaluate(document, editableView, applyChange: true);
    }

    private ViewNormalizationRuleResult Evaluate(
        Document document,
        View editableView,
        bool applyChange)
    {
        try
        {
            var category = ResolveCategory(document);
            if (category == null)
                return new ViewNormalizationRuleResult(
                    Id, DisplayName, ViewNormalizationRuleStatus.NotSupported,
                    $"Category '{_parentCategory}'{FormatSubcategory()} was not found.");

            var settings = editableView.GetCategoryOverrides(category.Id);
            // Example: a rule built with halftone true, on a view whose override already has
            // halftone true, stops here as AlreadyCorrect and never reaches the setter.
            if (settings.Halftone == _halftone)
                return new ViewNormalizationRuleResult(
                    Id, DisplayName, ViewNormalizationRuleStatus.AlreadyCorrect,
                    $"Category '{category.Name}' already has halftone={_halftone}.");

            // In check mode Changed means a change is needed, not that one was made.
            if (!applyChange)
                return new ViewNormalizationRuleResult(
                    Id, DisplayName, ViewNormalizationRuleStatus.Changed,
                    $"Category '{category.Name}' needs halftone={_halftone}.");

            settings.SetHalftone(_halftone);
            // The settings object was read from the view, so it keeps that category's other
            // overrides. Writing it back is what puts the new halftone flag into effect on the
            // view.
            editableView.SetCategoryOverrides(category.Id, settings);
            return new ViewNormalizationRuleResult(
                Id, DisplayName, ViewNormalizationRuleStatus.Changed,
                $"Category '{category.Name}' changed to halftone={_halftone}.");
        }
        catch (Autodesk.Revit.Exceptions.ArgumentException ex)
        {
            // Revit argument or state errors mean the view or category can't take this override,
            // so they are reported as NotSupported rather than as a failure.
            return new ViewNormalizationRuleResult(Id, DisplayName,
                ViewNormalizationRuleStatus.NotSupported, ex.Message);
        }
        catch (Autodesk.Revit.Exceptions.InvalidOperationException ex)
        {
            return new ViewNormalizationRuleResult(Id, DisplayName,
                ViewNormalizationRuleStatus.NotSupported, ex.Message);
        }
        catch (Exception ex)
        {
            // Any other exception, including System.ArgumentException, which the Revit-specific
            // catch above does not match, is reported as Failed.
            return new ViewNormalizationRuleResult(Id, DisplayName,
                ViewNormalizationRuleStatus.Failed, ex.Message);
        }
    }

    private Category? ResolveCategory(Document document)
    {
        var parent = Category.GetCategory(document, _parentCategory);

        // A null, empty or whitespace subcategory name targets the parent category itself; a
        // missing parent returns null either way.
        if (parent == null || string.IsNullOrWhiteSpace(_subcategoryName))
            return parent;

        foreach (Category category in parent.SubCategories)
        {
            // Names match without regard to case, and the first match wins.
            if (string.Equals(category.Name, _subcategoryName,
                    StringComparison.OrdinalIgnoreCase))
                return category;
        }

        return null; // Sub-category not found → report as NotSupported
    }

    /// <summary>
    /// Example: a subcategory name of Hidden Lines gives " &gt; 'Hidden Lines'", appended after the
    /// parent category in the not-found message.
    /// </summary>
    private string FormatSubcategory() =>
        !string.IsNullOrWhiteSpace(_subcategoryName)
            ? $" > '{_subcategoryName}'"
            : string.Empty;
}
