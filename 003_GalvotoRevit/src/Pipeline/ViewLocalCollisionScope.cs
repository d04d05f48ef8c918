/*
 * Builds a conservative plan-space region around selected elements, linked host bounds or given
 * millimetre rectangles, and exposes it both as a Revit element filter and as an in-memory XY
 * overlap test for annotation boxes. Create pads each element box by a search-envelope margin.
 * That margin comes from the placement settings, the largest center-span factor in the tag mapping
 * and the thickest duct insulation found. It then stretches Z to a huge fixed range so only X and
 * Y decide a match. Each outline becomes one BoundingBoxIntersectsFilter, OR-ed together when
 * there are several. InLinkedPlan re-projects the same outlines into a linked model's coordinates.
 * Both factories return null rather than a partial scope when the bounds cannot be determined.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Placement;
using Galvoto.Revit.Adapters.Geometry;

namespace Galvoto.Revit.Pipeline;

using PlanRect2D = Galvoto.Compute.Placement.Math.Rect2D;

/// <summary>
/// A conservative, view/model plan-space collision scope.
/// </summary>
internal sealed class ViewLocalCollisionScope
{
    /// <summary>
    /// Revit works in feet; multiplying millimetres by this gives feet, and dividing feet by it
    /// gives millimetres (304.8 mm is one foot).
    /// </summary>
    private const double FeetPerMillimetre = 1.0 / 304.8;
    /// <summary>
    /// Half-height of every outline, so filters match elements at any elevation and behave as 2D
    /// plan tests.
    /// </summary>
    private const double UnboundedZFeet = 1_000_000.0;

    private readonly IReadOnlyList<Outline> _outlines;
    /// <summary>
    /// Parallel arrays where index i holds the extents of _outlines[i], so the overlap loop reads
    /// plain doubles instead of Outline points.
    /// </summary>
    private readonly double[] _minX;
    private readonly double[] _minY;
    private readonly double[] _maxX;
    private readonly double[] _maxY;

    private ViewLocalCollisionScope(ElementFilter filter, IReadOnlyList<Outline> outlines)
    {
        Filter = filter;
        _outlines = outlines;
        _minX = new double[outlines.Count];
        _minY = new double[outlines.Count];
        _maxX = new double[outlines.Count];
        _maxY = new double[outlines.Count];
        for (var index = 0; index < outlines.Count; index++)
        {
            var minimum = outlines[index].MinimumPoint;
            var maximum = outlines[index].MaximumPoint;
            _minX[index] = minimum.X;
            _minY[index] = minimum.Y;
            _maxX[index] = maximum.X;
            _maxY[index] = maximum.Y;
        }
    }

    public ElementFilter Filter { get; }

    public int OutlineCount => _outlines.Count;

    /// <summary>
    /// A box that cannot be tested is reported through unknownBounds and conservatively counted as
    /// intersecting. That covers null, non-finite, inverted, disabled, transformed, or zero width
    /// or height. Otherwise the method scans outlines with closed-interval checks on X then Y and
    /// returns at the first overlap.
    /// </summary>
    public bool IntersectsAnnotationBox(BoundingBoxXYZ? box, out bool unknownBounds)
    {
        unknownBounds = box is null || !IsUsableBoundingBox(box) || !box.Enabled ||
            !box.Transform.IsIdentity || box.Min.X == box.Max.X || box.Min.Y == box.Max.Y;
        if (unknownBounds)
        {
            return true;
        }

        var minimum = box!.Min;
        var maximum = box.Max;
        var minX = minimum.X;
        var minY = minimum.Y;
        var maxX = maximum.X;
        var maxY = maximum.Y;
        for (var index = 0; index < _minX.Length; index++)
        {
            // Touching edges count as overlap: box X 0..1 against outline X 1..2 gives 1 < 1 false
            // and 0 > 2 false, so X passes.
            if (maxX < _minX[index] || minX > _maxX[index])
            {
                continue;
            }
            if (maxY < _minY[index] || minY > _maxY[index])
            {
                continue;
            }
            return true;
        }

        return false;
    }

    /// <summary>
    /// Rotation turns a rectangle into a rotated one, so each outline's four plan corners are
    /// transformed and their axis-aligned hull is taken. For example, a 2 × 1 ft rectangle under a
    /// 90° rotation yields a 1 × 2 ft hull. Z is discarded and replaced by the unbounded range, so
    /// corners use Z 0.
    /// </summary>
    public ElementFilter InLinkedPlan(Transform hostToSource)
    {
        var filters = _outlines.Select(outline =>
        {
            var minimum = outline.MinimumPoint;
            var maximum = outline.MaximumPoint;
            var corners = new[]
            {
                new XYZ(minimum.X, minimum.Y, 0),
                new XYZ(minimum.X, maximum.Y, 0),
                new XYZ(maximum.X, minimum.Y, 0),
                new XYZ(maximum.X, maximum.Y, 0)
            }.Select(hostToSource.OfPoint).ToArray();
            var linkedOutline = new Outline(
                new XYZ(corners.Min(p => p.X), corners.Min(p => p.Y), -UnboundedZFeet),
                new XYZ(corners.Max(p => p.X), corners.Max(p => p.Y), UnboundedZFeet));
            return (ElementFilter)new BoundingBoxIntersectsFilter(linkedOutline);
        }).ToList();

        return filters.Count == 1
            ? filters[0]
            : new LogicalOrFilter(filters);
    }

    public static ViewLocalCollisionScope? Create(
        Document document,
        View view,
        IEnumerable<ElementId>? selectedElementIds,
        TagMappingConfiguration? tagMapping = null,
        IReadOnlyCollection<BoundingBoxXYZ>? linkedHostBounds = null,
        double linkedMaximumInsulationThicknessMm = 0)
    {
        // Only plan views get a scope, and a null selection means no scope is requested.
        if (selectedElementIds is null || view is not ViewPlan)
        {
            return null;
        }

        var placementSettings = GlobalPlacementSettings.FromConfig(
            tagMapping?.GlobalPlacementSettings,
            view.Scale);
        var maximumOutsideCenterSpanFactor = ResolveMaximumOutsideCenterSpanFactor(tagMapping);
        // Ids that no longer resolve to an element are dropped.
        var selectedElements = selectedElementIds
            .Select(document.GetElement)
            .Where(element => element is not null)
            .Select(element => element!)
            .ToList();
        // An empty selection is still valid when linked host bounds supply the region.
        if (selectedElements.Count == 0 &&
            (linkedHostBounds is null || linkedHostBounds.Count <= 0))
        {
            return null;
        }

        // One maximum thickness pads every box; a negative linked value is clamped to zero.
        var maximumInsulationThicknessMm = Math.Max(
            ResolveMaximumInsulationThicknessMm(document, selectedElements),
            Math.Max(0, linkedMaximumInsulationThicknessMm));

        // The view-specific box is preferred, then the model box; if both are null the whole scope
        // is abandoned below.
        var boxes = selectedElements
            .Select(element => element.get_BoundingBox(view) ?? element.get_BoundingBox(null))
            .Concat(linkedHostBounds ?? Array.Empty<BoundingBoxXYZ>())
            .ToList();
        // A single unusable box aborts the scope, since omitting it could hide a real collision.
        if (boxes.Any(box => box is null || !IsUsableBoundingBox(box)))
        {
            return null;
        }

        var strictOutlines = boxes
            .Select(box => TryExpand(
                box!,
                placementSettings,
                maximumOutsideCenterSpanFactor,
                maximumInsulationThicknessMm))
            .ToList();
        // Any box that cannot be expanded also abandons the scope instead of yielding fewer
        // outlines.
        if (strictOutlines.Any(outline => outline is null))
        {
            return null;
        }

        var filters = strictOutlines
            .Select(outline => (ElementFilter)new BoundingBoxIntersectsFilter(outline!))
            .ToList();
        return new ViewLocalCollisionScope(
            filters.Count == 1 ? filters[0] : new LogicalOrFilter(filters),
            strictOutlines.Select(outline => outline!).ToList());
    }

    /// <summary>
    /// Regions are model millimetres converted to feet, for example MinX 3048 mm becomes 10 ft.
    /// Null arguments throw, while an empty list or a non-plan view returns null.
    /// </summary>
    public static ViewLocalCollisionScope? FromPlanRegionsMm(
        View view,
        IReadOnlyCollection<PlanRect2D> regionsModelMm)
    {
        if (view is null)
        {
            throw new ArgumentNullException(nameof(view));
        }

        if (regionsModelMm is null)
        {
            throw new ArgumentNullException(nameof(regionsModelMm));
        }

        if (regionsModelMm.Count == 0 || view is not ViewPlan)
        {
            return null;
        }

        var outlines = regionsModelMm
            .Select(region => new Outline(
                new XYZ(
                    region.MinX * FeetPerMillimetre,
                    region.MinY * FeetPerMillimetre,
                    -UnboundedZFeet),
                new XYZ(
                    region.MaxX * FeetPerMillimetre,
                    region.MaxY * FeetPerMillimetre,
                    UnboundedZFeet)))
            .ToList();
        var filters = outlines
            .Select(outline => (ElementFilter)new BoundingBoxIntersectsFilter(outline))
            .ToList();
        return new ViewLocalCollisionScope(
            filters.Count == 1 ? filters[0] : new LogicalOrFilter(filters),
            outlines);
    }

    private static Outline? TryExpand(
        BoundingBoxXYZ box,
        GlobalPlacementSettings placementSettings,
        double maximumOutsideCenterSpanFactor,
        double maximumInsulationThicknessMm)
    {
        if (!IsUsableBoundingBox(box))
        {
            return null;
        }

        // Footprint is converted back to millimetres because the envelope padding is resolved in
        // millimetres.
        var footprintWidthMm = (box.Max.X - box.Min.X) / FeetPerMillimetre;
        var footprintHeightMm = (box.Max.Y - box.Min.Y) / FeetPerMillimetre;
        var paddingMm = PlacementSearchEnvelope.ResolveAxisAlignedPaddingMm(
            footprintWidthMm,
            footprintHeightMm,
            placementSettings,
            maximumOutsideCenterSpanFactor,
            1000,
            maximumInsulationThicknessMm);

        // The same padding is applied on all four sides; for instance 500 mm padding widens each
        // side by about 1.64 ft.
        var paddingFeet = paddingMm * FeetPerMillimetre;
        return new Outline(
            new XYZ(box.Min.X - paddingFeet, box.Min.Y - paddingFeet, -UnboundedZFeet),
            new XYZ(box.Max.X + paddingFeet, box.Max.Y + paddingFeet, UnboundedZFeet));
    }

    /// <summary>
    /// Rejects NaN or infinite coordinates and inverted boxes. Zero-size boxes pass here, although
    /// IntersectsAnnotationBox rejects zero width or height separately.
    /// </summary>
    private static bool IsUsableBoundingBox(BoundingBoxXYZ box) =>
        IsFinite(box.Min.X) && IsFinite(box.Min.Y) && IsFinite(box.Min.Z) &&
        IsFinite(box.Max.X) && IsFinite(box.Max.Y) && IsFinite(box.Max.Z) &&
        box.Min.X <= box.Max.X && box.Min.Y <= box.Max.Y && box.Min.Z <= box.Max.Z;

    /// <summary>
    /// Starts at 1.5 and keeps the largest factor over every instance and family selector in every
    /// group, so padding covers the widest convention. Null collections are treated as empty.
    /// </summary>
    private static double ResolveMaximumOutsideCenterSpanFactor(
        TagMappingConfiguration? tagMapping)
    {
        var factor = 1.5;
        if (tagMapping is null)
        {
            return factor;
        }

        foreach (var group in tagMapping.Groups ?? Array.Empty<GroupMapping>())
        {
            foreach (var instance in group.Instances ?? Array.Empty<InstanceMapping>())
            {
                factor = Math.Max(factor, ResolveMaximumOutsideCenterSpanFactor(instance.PlacementConventions));
                foreach (var selector in instance.ElementFamilySelectors ?? Array.Empty<ElementFamilySelector>())
                {
                    factor = Math.Max(
                        factor,
                        ResolveMaximumOutsideCenterSpanFactor(selector.PlacementConventions));
                }
            }
        }

        return factor;
    }

    /// <summary>
    /// Zone factors count only when finite and positive, and the 1.5 floor means smaller values
    /// never lower it. Zones 0.8 and 2.0 give 2.0, while zone 0.8 alone gives 1.5.
    /// </summary>
    private static double ResolveMaximumOutsideCenterSpanFactor(
        IReadOnlyList<PlacementConventionJson>? conventions)
    {
        var factor = 1.5;
        foreach (var convention in conventions ?? Array.Empty<PlacementConventionJson>())
        {
            foreach (var zone in convention.Zones ?? Array.Empty<ZoneReferenceJson>())
            {
                if (zone.CenterSpanFactor is { } centerSpanFactor &&
                    IsFinite(centerSpanFactor) && centerSpanFactor > 0)
                {
                    factor = Math.Max(factor, centerSpanFactor);
                }
            }
        }

        return factor;
    }

    /// <summary>
    /// Returns the thickest duct insulation, in millimetres, on selected elements of native
    /// insulation host categories, or 0 when none is found.
    /// </summary>
    private static double ResolveMaximumInsulationThicknessMm(
        Document document,
        IEnumerable<Element> selectedElements)
    {
        var maximum = 0.0;
        foreach (var element in selectedElements)
        {
            if (element.Category is null ||
                !DuctInsulationHostCategories.IsNativeHostCategory((BuiltInCategory)element.Category.Id.GetIdValue()))
            {
                continue;
            }

            ICollection<ElementId> insulationIds;
            try
            {
                insulationIds = InsulationLiningBase.GetInsulationIds(document, element.Id);
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
                continue;
            }

            foreach (var insulationId in insulationIds)
            {
                // Ids that do not resolve to duct insulation are ignored.
                if (document.GetElement(insulationId) is not DuctInsulation insulation)
                {
                    continue;
                }

                var millimetres = RevitUnitConverter.ToMm(insulation.Thickness);
                // A non-finite converted thickness is ignored so it cannot poison the padding.
                if (IsFinite(millimetres) && millimetres > maximum)
                {
                    maximum = millimetres;
                }
            }
        }

        return maximum;
    }

    /// <summary>
    /// Used to reject NaN and infinities from Revit geometry and configuration values.
    /// </summary>
    private static bool IsFinite(double value) =>
        !double.IsNaN(value) && !double.IsInfinity(value);
}
