/*
 * Checks or enforces whether one Revit category, or a named subcategory of it, is hidden in a
 * single view. Check and Apply both run Evaluate, which resolves the category and then applies a
 * chain of guards before it compares anything. The category must exist, must allow visibility
 * control in the view, and must be one the view can hide. Only after all three pass is the current
 * hidden state compared with the target, and only in apply mode is it changed. Each result or
 * exception is returned as a ViewNormalizationRuleResult, so one rule's problem does not stop the
 * others.
 */
using System;
using Autodesk.Revit.DB;

namespace Galvoto.Revit.ViewNormalization;

public sealed class CategoryVisibilityRule
{
    private readonly string _subcategoryName;
    /// <summary>
    /// Target state; the default false means the rule makes the category visible unless told
    /// otherwise.
    /// </summary>
    private readonly bool _hidden;

    public CategoryVisibilityRule(
        string id,
        string displayName,
        BuiltInCategory parentCategory,
        string subcategoryName = "",
        bool hidden = false)
    {
        Id = id;
        DisplayName = displayName;
        ParentCategory = parentCategory;
        _subcategoryName = subcategoryName;
        _hidden = hidden;
    }

    public string Id { get; }

    public string DisplayName { get; }

    public BuiltInCategory ParentCategory { get; }

    public ViewNormalizationRuleResult Check(Document document, View view)
    {
        // Read-only mode: every guard and comparison runs, but the method returns before
        // SetCategoryHidden.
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
            var category = ResolveCategory(document, editableView);
            if (category == null)
            {
                return new ViewNormalizationRuleResult(
                    Id,
                    DisplayName,
                    ViewNormalizationRuleStatus.NotSupported,
                    $"Category '{ParentCategory}'{FormatSubcategory()} was not found.");
            }

            // Checked before the hidden state is read, so a category whose visibility can't be
            // controlled in this view is reported as NotSupported rather than as AlreadyCorrect or
            // Changed.
            if (!category.get_AllowsVisibilityControl(editableView))
            {
                return new ViewNormalizationRuleResult(
                    Id,
                    DisplayName,
                    ViewNormalizationRuleStatus.NotSupported,
                    $"Category '{category.Name}' does not allow visibility control in '{editableView.Name}'.");
            }

            // A second, view-level guard. The category may allow visibility control in general and
            // still be one this view can't hide, so both checks are needed before the hidden state
            // is read or written.
            if (!editableView.CanCategoryBeHidden(category.Id))
            {
                return new ViewNormalizationRuleResult(
                    Id,
                    DisplayName,
                    ViewNormalizationRuleStatus.NotSupported,
                    $"Category '{category.Name}' cannot be hidden in '{editableView.Name}'.");
            }

            // Example: a rule built with hidden true, on a view where the category is already
            // hidden, returns AlreadyCorrect here and makes no change.
            if (editableView.GetCategoryHidden(category.Id) == _hidden)
            {
                return new ViewNormalizationRuleResult(
                    Id,
                    DisplayName,
                    ViewNormalizationRuleStatus.AlreadyCorrect,
                    $"Category '{category.Name}' already has hidden={_hidden}.");
            }

            // In check mode Changed reports that the view differs from the target; nothing has
            // been modified.
            if (!applyChange)
            {
                return new ViewNormalizationRuleResult(
                    Id,
                    DisplayName,
                    ViewNormalizationRuleStatus.Changed,
                    $"Category '{category.Name}' needs hidden={_hidden}.");
            }

            // The only write this rule makes, reached only in apply mode after all guards pass and
            // the state differs from the target.
            editableView.SetCategoryHidden(category.Id, _hidden);
            return new ViewNormalizationRuleResult(
                Id,
                DisplayName,
                ViewNormalizationRuleStatus.Changed,
                $"Category '{category.Name}' changed to hidden={_hidden}.");
        }
        catch (Autodesk.Revit.Exceptions.ArgumentException ex)
        {
            // Revit argument or state errors are treated as the view or category not supporting
            // the rule.
            return new ViewNormalizationRuleResult(
                Id,
                DisplayName,
                ViewNormalizationRuleStatus.NotSupported,
                ex.Message);
        }
        catch (Autodesk.Revit.Exceptions.InvalidOperationException ex)
        {
            return new ViewNormalizationRuleResult(
                Id,
                DisplayName,
                ViewNormalizationRuleStatus.NotSupported,
                ex.Message);
        }
        catch (Exception ex)
        {
            // Any exception not matched above, including System exceptions that share a name with
            // the Revit ones, is reported as Failed.
            return new ViewNormalizationRuleResult(
                Id,
                DisplayName,
                ViewNormalizationRuleStatus.Failed,
                ex.Message);
        }
    }

    private Category? ResolveCategory(Document document, View editableView)
    {
        // The parent is looked up by its built-in category in this document; if it is absent,
        // Evaluate reports NotSupported with the not-found message.
        var parent = Category.GetCategory(document, ParentCategory);

        // If no subcategory name, return parent category as-is
        if (parent == null || string.IsNullOrWhiteSpace(_subcategoryName))
        {
            return parent;
        }

        // If subcategory name specified, search within parent's subcategories
        foreach (Category category in parent.SubCategories)
        {
            // The comparison ignores case and returns the first subcategory whose name matches.
            if (string.Equals(category.Name, _subcategoryName,
                StringComparison.OrdinalIgnoreCase))
            {
                return category;
            }
        }

        return null; // Sub-category not found → report as NotSupported
    }

    /// <summary>
    /// Adds " &gt; 'name'" to the not-found message only when a subcategory name was given;
    /// otherwise it adds nothing.
    /// </summary>
    private string FormatSubcategory() =>
        !string.IsNullOrWhiteSpace(_subcategoryName)
            ? $" > '{_subcategoryName}'"
            : string.Empty;
}
