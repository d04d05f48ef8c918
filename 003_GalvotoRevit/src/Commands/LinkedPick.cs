/*
 * Wraps one selected Revit link instance so dimensioning can work on elements inside the linked
 * model. TryRead builds the wrapper only when exactly one link is selected and LinkedDuctPlan
 * accepts it for the view. The wrapper reports which dimension types have candidates, lets the
 * user pick linked elements, or gathers all matching ones. Every query goes through the plan's
 * Collect and IsSelectableElement.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Galvoto.Compute.Dimensioning;
using Galvoto.Revit.Adapters.Families;
using Galvoto.Revit.Dimensioning;

namespace Galvoto.Revit.Commands;

internal sealed class LinkedPick
{
    private readonly LinkedDuctPlan _plan;

    private LinkedPick(LinkedDuctPlan plan) => _plan = plan;
    public long InstanceId => _plan.Instance.Id.GetIdValue();
    public string Name => _plan.Instance.Name;

    public static bool TryRead(
        UIDocument uiDocument,
        View view,
        out LinkedPick? pick,
        out string? problem)
    {
        pick = null;
        problem = null;

        var selected = uiDocument.Selection
            .GetElementIds()
            .Select(uiDocument.Document.GetElement)
            .OfType<RevitLinkInstance>()
            .ToList();

        // Returning true with pick still null means no link is involved, unlike the false results,
        // which always carry a problem message.
        if (selected.Count == 0)
        {
            return true;
        }

        if (selected.Count > 1)
        {
            problem = "Select one link, then start Auto Dimension again.";
            return false;
        }

        if (!LinkedDuctPlan.TryRead(selected[0], view, out var plan))
        {
            problem =
                $"Can't dimension in {selected[0].Name}. The link must be loaded, shown in this view, and not rotated out of plan.";
            return false;
        }

        pick = new LinkedPick(plan);
        return true;
    }

    /// <summary>
    /// The order is ducts, pipes, then a third type always reported empty. Ducts count only when
    /// the reader finds straight ones, while pipes need just one Pipe element. The second flag is
    /// false in all three.
    /// </summary>
    public (DimensionTypeState, DimensionTypeState, DimensionTypeState) TypeStates() =>
        (
            new DimensionTypeState(
                DimensionTypeStateReader.StraightDucts(_plan.Collect()).Any(), false
            ),
            State(typeof(Pipe)),
            new DimensionTypeState(false, false)
        );

    public IReadOnlyList<Element> Pick(UIDocument uiDocument, (BuiltInCategory[] Categories, string Label) types)
    {
        var filter = new Filter(_plan, types.Categories);
        var references = uiDocument.Selection.PickObjects(
            ObjectType.LinkedElement,
            filter,
            $"Select {types.Label} in {Name} to dimension. Press Finish when done, or Escape to cancel."
        );

        // Distinct by Id collapses several references to the same linked element, so picking one
        // duct twice yields one entry.
        return references is null
            ? Array.Empty<Element>()
            : references.Select(filter.Resolve)
                .OfType<Element>()
                .Distinct(new IdComparer())
                .ToArray();
    }

    public IReadOnlyList<Element> All(BuiltInCategory[] categories)
    {
        // Categories are matched as long ids because a built-in category's Category.Id value
        // equals its enum value.
        var wanted = new HashSet<long>(categories.Select(category => (long)category));

        return _plan.Collect()
            .WhereElementIsNotElementType()
            .ToElements()
            .Where(e => e.Category is { } category &&
                        wanted.Contains(category.Id.GetIdValue()) &&
                        _plan.IsSelectableElement(e))
            .ToArray();
    }

    private DimensionTypeState State(Type type)
    {
        var firstId = _plan.Collect().OfClass(type).FirstElementId();
        return new DimensionTypeState(firstId is not null && firstId != ElementId.InvalidElementId, false);
    }

    private sealed class Filter(LinkedDuctPlan plan, BuiltInCategory[] categories) : ISelectionFilter
    {
        /// <summary>
        /// Only the link instance itself passes here. The check on each element inside the link
        /// happens in AllowReference through Resolve.
        /// </summary>
        public bool AllowElement(Element element) => element.Id == plan.Instance.Id;

        public bool AllowReference(Reference reference, XYZ position) =>
            Resolve(reference) is not null;

        public Element? Resolve(Reference reference)
        {
            // References to another element, or to the link instance rather than an element inside
            // it, resolve to null.
            if (reference.ElementId != plan.Instance.Id ||
                reference.LinkedElementId == ElementId.InvalidElementId)
            {
                return null;
            }

            var linked = plan.Source.GetElement(reference.LinkedElementId);
            return linked?.Category is { } category &&
                   categories.Contains((BuiltInCategory)category.Id.GetIdValue()) &&
                   plan.IsSelectableElement(linked)
                ? linked
                : null;
        }
    }

    private sealed class IdComparer : IEqualityComparer<Element>
    {
        /// <summary>
        /// Elements are compared by Id only, and two nulls count as equal.
        /// </summary>
        public bool Equals(Element? x, Element? y) => x?.Id == y?.Id;
        public int GetHashCode(Element obj) => obj.Id.GetHashCode();
    }
}
