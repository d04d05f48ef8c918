// Stand-in for Revit's API: FilteredElementCollector and element filters. Collecting in a view keeps
// the elements the view shows: its own view-specific elements, and model elements inside its crop
// box (and view range) that are not hidden in it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public class FilteredElementCollector : IEnumerable<Element>, IDisposable
    {
        private readonly Document _doc;
        private IEnumerable<Element> _items;

        public FilteredElementCollector(Document document)
        {
            _doc = document;
            _items = document.AllElements.ToList();
        }

        public FilteredElementCollector(Document document, ElementId viewId)
        {
            _doc = document;
            var view = document.GetElement(viewId) as View ?? throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");
            _items = document.AllElements.Where(e => view.Shows(e)).ToList();
        }

        public FilteredElementCollector(Document document, ICollection<ElementId> elementIds)
        {
            _doc = document;
            // An empty id collection gives an empty collector in this stub, whereas Revit throws
            // an ArgumentException when the collection of ids is empty.
            _items = elementIds.Select(document.GetElement).Where(e => e != null).ToList();
        }

        public FilteredElementCollector(Document hostDocument, ElementId viewId, ElementId linkId)
        {
            var view = hostDocument.GetElement(viewId) as View ?? throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");
            var link = hostDocument.GetElement(linkId) as RevitLinkInstance ?? throw new Autodesk.Revit.Exceptions.ArgumentException("linkId is not a link instance.");
            _doc = link.GetLinkDocument() ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The link is not loaded.");
            var t = link.GetTotalTransform();
            _items = _doc.AllElements.Where(e => !e.ViewSpecific && view.ShowsModelElement(e, t)).ToList();
        }

        private FilteredElementCollector Apply(Func<Element, bool> predicate)
        {
            _items = _items.Where(predicate).ToList();
            return this;
        }

        public FilteredElementCollector OfClass(Type type) => Apply(e => type.IsInstanceOfType(e));
        public FilteredElementCollector OfCategory(BuiltInCategory category) => Apply(e => e.BuiltInCategoryValue == category);
        public FilteredElementCollector OfCategoryId(ElementId categoryId) => Apply(e => e.Category?.Id == categoryId);
        public FilteredElementCollector WhereElementIsElementType() => Apply(e => e is ElementType);
        public FilteredElementCollector WhereElementIsNotElementType() => Apply(e => !(e is ElementType));
        public FilteredElementCollector WhereElementIsViewIndependent() => Apply(e => !e.ViewSpecific);
        public FilteredElementCollector WherePasses(ElementFilter filter) => Apply(e => filter.Passes(e));
        public FilteredElementCollector Excluding(ICollection<ElementId> elementIds) => Apply(e => !elementIds.Contains(e.Id));

        /// <summary>
        /// This stub returns results even when no filter has been applied. Revit instead throws an
        /// InvalidOperationException when a collector with no filter is iterated or its elements
        /// are extracted.
        /// </summary>
        public Element FirstElement() => _items.FirstOrDefault();
        public ElementId FirstElementId() => _items.FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
        public int GetElementCount() => _items.Count();
        public ICollection<ElementId> ToElementIds() => _items.Select(e => e.Id).ToList();
        public IList<Element> ToElements() => _items.ToList();
        public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public abstract class ElementFilter : IDisposable
    {
        public bool Inverted { get; protected set; }
        internal abstract bool Test(Element e);
        internal bool Passes(Element e) => Test(e) != Inverted;
        public bool PassesFilter(Document document, ElementId id) => document.GetElement(id) is Element e && Passes(e);
        public bool PassesFilter(Element element) => Passes(element);
        public void Dispose() { }
    }

    public abstract class ElementQuickFilter : ElementFilter { }
    public abstract class ElementSlowFilter : ElementFilter { }

    public class ElementCategoryFilter : ElementQuickFilter
    {
        private readonly long _cat;
        public ElementCategoryFilter(BuiltInCategory category) : this(category, false) { }
        public ElementCategoryFilter(BuiltInCategory category, bool inverted) { _cat = (long)category; Inverted = inverted; }
        public ElementCategoryFilter(ElementId categoryId) { _cat = categoryId.Value; }
        internal override bool Test(Element e) => e.Category?.Id.Value == _cat;
    }

    public class ElementClassFilter : ElementQuickFilter
    {
        private readonly Type _type;
        public ElementClassFilter(Type type) : this(type, false) { }
        public ElementClassFilter(Type type, bool inverted) { _type = type; Inverted = inverted; }
        internal override bool Test(Element e) => _type.IsInstanceOfType(e);
    }

    public class ElementMulticategoryFilter : ElementQuickFilter
    {
        private readonly HashSet<long> _cats;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) : this(categories, false) { }
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories, bool inverted) { _cats = new HashSet<long>(categories.Select(c => (long)c)); Inverted = inverted; }
        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds) : this(categoryIds, false) { }
        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds, bool inverted) { _cats = new HashSet<long>(categoryIds.Select(c => c.Value)); Inverted = inverted; }
        internal override bool Test(Element e) => e.Category is Category c && _cats.Contains(c.Id.Value);
    }

    public class ElementIsElementTypeFilter : ElementQuickFilter
    {
        public ElementIsElementTypeFilter() { }
        public ElementIsElementTypeFilter(bool inverted) { Inverted = inverted; }
        internal override bool Test(Element e) => e is ElementType;
    }

    public class ElementOwnerViewFilter : ElementQuickFilter
    {
        private readonly ElementId _view;
        public ElementOwnerViewFilter(ElementId viewId) : this(viewId, false) { }
        public ElementOwnerViewFilter(ElementId viewId, bool inverted) { _view = viewId; Inverted = inverted; }
        internal override bool Test(Element e) => e.OwnerViewId == _view;
    }

    public class ElementWorksetFilter : ElementQuickFilter
    {
        private readonly WorksetId _ws;
        public ElementWorksetFilter(WorksetId worksetId) : this(worksetId, false) { }
        public ElementWorksetFilter(WorksetId worksetId, bool inverted) { _ws = worksetId; Inverted = inverted; }
        internal override bool Test(Element e) => e.WorksetId == _ws;
    }

    public class BoundingBoxIntersectsFilter : ElementQuickFilter
    {
        private readonly Outline _outline;
        private readonly double _tol;
        public BoundingBoxIntersectsFilter(Outline outline) : this(outline, 0, false) { }
        public BoundingBoxIntersectsFilter(Outline outline, bool inverted) : this(outline, 0, inverted) { }
        public BoundingBoxIntersectsFilter(Outline outline, double tolerance) : this(outline, tolerance, false) { }
        public BoundingBoxIntersectsFilter(Outline outline, double tolerance, bool inverted) { _outline = outline; _tol = tolerance; Inverted = inverted; }
        internal override bool Test(Element e)
        {
            if (e is ElementType || e.ViewSpecific) return false;
            var bb = e.get_BoundingBox(null);
            if (bb == null) return false;
            return _outline.Intersects(View.WorldBox(bb), _tol);
        }
    }

    public class BoundingBoxIsInsideFilter : ElementQuickFilter
    {
        private readonly Outline _outline;
        public BoundingBoxIsInsideFilter(Outline outline) { _outline = outline; }
        internal override bool Test(Element e)
        {
            var bb = e.get_BoundingBox(null);
            if (bb == null || e.ViewSpecific) return false;
            var o = View.WorldBox(bb);
            return o.MinimumPoint.X >= _outline.MinimumPoint.X && o.MinimumPoint.Y >= _outline.MinimumPoint.Y && o.MinimumPoint.Z >= _outline.MinimumPoint.Z
                && o.MaximumPoint.X <= _outline.MaximumPoint.X && o.MaximumPoint.Y <= _outline.MaximumPoint.Y && o.MaximumPoint.Z <= _outline.MaximumPoint.Z;
        }
    }

    public abstract class ElementLogicalFilter : ElementFilter
    {
        internal readonly List<ElementFilter> Filters;
        protected ElementLogicalFilter(IEnumerable<ElementFilter> filters) { Filters = filters.ToList(); }
        public IList<ElementFilter> GetFilters() => Filters.ToList();
    }

    public class LogicalOrFilter : ElementLogicalFilter
    {
        public LogicalOrFilter(ElementFilter filter1, ElementFilter filter2) : base(new[] { filter1, filter2 }) { }
        public LogicalOrFilter(IList<ElementFilter> filters) : base(filters) { }
        internal override bool Test(Element e) => Filters.Any(f => f.Passes(e));
    }

    public class LogicalAndFilter : ElementLogicalFilter
    {
        public LogicalAndFilter(ElementFilter filter1, ElementFilter filter2) : base(new[] { filter1, filter2 }) { }
        public LogicalAndFilter(IList<ElementFilter> filters) : base(filters) { }
        internal override bool Test(Element e) => Filters.All(f => f.Passes(e));
    }

    public class ElementParameterFilter : ElementSlowFilter
    {
        private readonly List<FilterRule> _rules;
        public ElementParameterFilter(FilterRule rule) : this(new List<FilterRule> { rule }) { }
        public ElementParameterFilter(IList<FilterRule> rules) { _rules = rules.ToList(); }
        public IList<FilterRule> GetRules() => _rules.ToList();
        internal override bool Test(Element e) => _rules.All(r => r.Evaluate(e));
    }

    // ---- filter rules (as stored on the model's ParameterFilterElements) ----
    public class FilterRule : IDisposable
    {
        internal ElementId ParameterId = ElementId.InvalidElementId;
        public ElementId GetRuleParameter() => ParameterId;
        internal virtual bool Evaluate(Element e) => true;
        internal Parameter ParameterOf(Element e) =>
            ParameterId.Value < 0 ? e.get_Parameter((BuiltInParameter)ParameterId.Value) : e.AllParameters().FirstOrDefault(p => p.Id == ParameterId);
        public void Dispose() { }

        internal static FilterRule FromJson(JObject r)
        {
            var op = J.Str(r, "op") ?? "equals";
            var pid = r["parameter"]?.Type == JTokenType.String && Enum.TryParse<BuiltInParameter>((string)r["parameter"], out var bip)
                ? new ElementId((long)bip) : new ElementId(J.Id(r, "parameter"));
            FilterRule rule;
            var v = r["value"];
            if (v == null || v.Type == JTokenType.String)
                rule = new FilterStringRule(new FilterStringRuleEvaluator(op), (string)v ?? "");
            else if (J.Str(r, "kind") == "elementId")
                rule = new FilterElementIdRule(new FilterNumericRuleEvaluator(op), new ElementId((long)v));
            else if (v.Type == JTokenType.Integer)
                rule = new FilterIntegerRule(new FilterNumericRuleEvaluator(op), (int)v);
            else
                rule = new FilterDoubleRule(new FilterNumericRuleEvaluator(op), (double)v, J.Dbl(r, "epsilon", 1e-6));
            rule.ParameterId = pid;
            return J.Bool(r, "inverse") ? new FilterInverseRule(rule) : rule;
        }
    }

    public class FilterInverseRule : FilterRule
    {
        private readonly FilterRule _inner;
        public FilterInverseRule(FilterRule innerRule) { _inner = innerRule; ParameterId = innerRule.ParameterId; }
        public FilterRule GetInnerRule() => _inner;
        internal override bool Evaluate(Element e) => !_inner.Evaluate(e);
    }

    public class FilterValueRule : FilterRule { }

    public class FilterNumericRuleEvaluator : IDisposable
    {
        internal readonly string Op;
        internal FilterNumericRuleEvaluator(string op) { Op = op; }
        /// <summary>
        /// Revit chooses the comparison through evaluator subclasses such as FilterNumericGreater,
        /// while this stub chooses it from an op string. Any string not listed here falls to the
        /// default case and tests equality within eps.
        /// </summary>
        internal bool Eval(double a, double b, double eps)
        {
            switch (Op)
            {
                case "greater": return a > b + eps;
                case "greaterOrEqual": return a >= b - eps;
                case "less": return a < b - eps;
                case "lessOrEqual": return a <= b + eps;
                case "notEquals": return Math.Abs(a - b) > eps;
                default: return Math.Abs(a - b) <= eps;
            }
        }
        public void Dispose() { }
    }

    public class FilterStringRuleEvaluator : IDisposable
    {
        internal readonly string Op;
        internal FilterStringRuleEvaluator(string op) { Op = op; }
        internal bool Eval(string a, string b)
        {
            a ??= ""; b ??= "";
            switch (Op)
            {
                case "contains": return a.IndexOf(b, StringComparison.OrdinalIgnoreCase) >= 0;
                case "beginsWith": return a.StartsWith(b, StringComparison.OrdinalIgnoreCase);
                case "endsWith": return a.EndsWith(b, StringComparison.OrdinalIgnoreCase);
                case "notEquals": return !string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
                default: return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
            }
        }
        public void Dispose() { }
    }

    public class FilterNumericValueRule : FilterValueRule
    {
        internal readonly FilterNumericRuleEvaluator Evaluator;
        internal FilterNumericValueRule(FilterNumericRuleEvaluator evaluator) { Evaluator = evaluator; }
        public FilterNumericRuleEvaluator GetEvaluator() => Evaluator;
    }

    public class FilterDoubleRule : FilterNumericValueRule
    {
        private readonly double _eps;
        public FilterDoubleRule(FilterNumericRuleEvaluator evaluator, double ruleValue, double epsilon) : base(evaluator) { RuleValue = ruleValue; _eps = epsilon; }
        public double RuleValue { get; }
        public double Epsilon => _eps;
        internal override bool Evaluate(Element e) => ParameterOf(e) is Parameter p && p.StorageType == StorageType.Double && Evaluator.Eval(p.AsDouble(), RuleValue, _eps);
    }

    public class FilterIntegerRule : FilterNumericValueRule
    {
        public FilterIntegerRule(FilterNumericRuleEvaluator evaluator, int ruleValue) : base(evaluator) { RuleValue = ruleValue; }
        public int RuleValue { get; }
        internal override bool Evaluate(Element e) => ParameterOf(e) is Parameter p && p.StorageType == StorageType.Integer && Evaluator.Eval(p.AsInteger(), RuleValue, 0);
    }

    public class FilterElementIdRule : FilterNumericValueRule
    {
        public FilterElementIdRule(FilterNumericRuleEvaluator evaluator, ElementId ruleValue) : base(evaluator) { RuleValue = ruleValue; }
        public ElementId RuleValue { get; }
        internal override bool Evaluate(Element e) => ParameterOf(e) is Parameter p && p.StorageType == StorageType.ElementId && Evaluator.Eval(p.AsElementId().Value, RuleValue.Value, 0);
    }

    public class FilterStringRule : FilterValueRule
    {
        private readonly FilterStringRuleEvaluator _evaluator;
        public FilterStringRule(FilterStringRuleEvaluator evaluator, string ruleString) { _evaluator = evaluator; RuleString = ruleString; }
        public string RuleString { get; }
        public FilterStringRuleEvaluator GetEvaluator() => _evaluator;
        internal override bool Evaluate(Element e) => ParameterOf(e) is Parameter p && _evaluator.Eval(p.StorageType == StorageType.String ? p.AsString() : p.AsValueString(), RuleString);
    }

    public class FilterElement : Element
    {
        internal FilterElement() { }
    }

    public class ParameterFilterElement : FilterElement
    {
        internal ParameterFilterElement() { }
        public ICollection<ElementId> GetCategories() =>
            (J.Arr(Data, "categories") ?? new JArray()).Select(t => t.Type == JTokenType.String && Enum.TryParse<BuiltInCategory>((string)t, out var b)
                ? new ElementId((long)b) : new ElementId((long)t)).ToList();
        public ElementFilter GetElementFilter()
        {
            var rules = (J.Arr(Data, "rules") ?? new JArray()).OfType<JObject>().Select(FilterRule.FromJson).ToList();
            return rules.Count == 0 ? null : new ElementParameterFilter(rules);
        }
        internal bool Matches(Element e) =>
            GetCategories().Contains(e.Category?.Id) && (GetElementFilter()?.Passes(e) ?? true);
    }
}
