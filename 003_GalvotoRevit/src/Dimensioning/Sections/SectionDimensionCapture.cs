/*
 * Gathers from the active section view the ducts, fittings, accessories and mechanical equipment
 * that are actually drawn, along with visible levels and existing level-to-element dimensions, and
 * packages them as section dimensioning input. Capture checks the view first, then reads its
 * coordinate frame once; levels, drawn segments, connectors, undersides and crop bounds are all
 * projected through that frame into one 2D drawing space. Each visible element gets an outline
 * from its drawn segments, its connectors, a kind, widened underside references and its connected
 * element ids. Elements without a usable outline or kind are dropped before anything else is read
 * from them. Selection comes either from explicit ids or from the requested type flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Galvoto.Compute.Dimensioning;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;
using Galvoto.Revit.Adapters.Geometry;
using Galvoto.Revit.Adapters.Views;
using Galvoto.Revit.Pipeline;
using Galvoto.Revit.Runtime;

namespace Galvoto.Revit.Dimensioning.Sections
{
    internal sealed class SectionDimensionCapture
    {
        /// <summary>
        /// Largest absolute Z of a duct's direction for it to count as horizontal. Above this, the
        /// duct yields no undersides.
        /// </summary>
        private const double FlatAxisTolerance = 0.01;
        /// <summary>
        /// Converts Revit's internal feet to millimetres.
        /// </summary>
        private const double FeetToMm = 304.8;
        /// <summary>
        /// Categories collected from the view. Connectors are read only for the fitting and
        /// accessory categories.
        /// </summary>
        private static readonly BuiltInCategory[] SectionCategories =
            [BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_DuctFitting, BuiltInCategory.OST_DuctAccessory, BuiltInCategory.OST_MechanicalEquipment];

        private readonly IRevitContextAccessor _contextAccessor;
        private readonly SectionRevitFanClassifier _fanClassifier;

        public SectionDimensionCapture(IRevitContextAccessor contextAccessor, SectionRevitFanClassifier fanClassifier)
        {
            _contextAccessor = contextAccessor ?? throw new ArgumentNullException(nameof(contextAccessor));
            _fanClassifier = fanClassifier ?? throw new ArgumentNullException(nameof(fanClassifier));
        }

        public SectionDimensionCaptureResult Capture(DimensionElementTypes types, ICollection<ElementId>? selection)
        {
            var revitContext = _contextAccessor.GetRequiredContext();
            var doc = revitContext.Document ?? throw new InvalidOperationException("SectionDimensionCapture: no active document.");
            // The cast gives null for non-section classes. The ViewType check then narrows the
            // view to true sections, and templates are rejected.
            var view = revitContext.UiDocument?.ActiveView as ViewSection;
            if (view is null || view.ViewType != ViewType.Section || view.IsTemplate)
                throw new InvalidOperationException("SectionDimensionCapture: the active view must be a section.");

            var frame = RevitViewContextReader.ReadCoordinateFrame(view);
            var levels = ReadLevels(doc, view, frame);

            // The collector is scoped to the view. Elements hidden in the view are then removed
            // again.
            var elements = new FilteredElementCollector(doc, view.Id)
                .WhereElementIsNotElementType()
                .WherePasses(new ElementMulticategoryFilter(SectionCategories))
                .ToElements()
                .Where(element => !element.IsHidden(view))
                .ToList();

            var ids = elements.Select(e => e.Id.GetIdValue()).ToArray();
            // Drawn segments for all collected ids are captured in one pass, without annotations.
            // TryOutline and the drawn lines below both read from this capture.
            var drawn = RevitDrawnViewBodyExporter.CaptureDrawnPoints(doc, view, ids, frame, includeAnnotations: false);

            var sectionElements = new List<SectionElement>(elements.Count);
            var selected = new HashSet<long>();
            // A null selection means the type flags decide. A non-null selection means only those
            // ids are selected and the flags are ignored, so an empty selection selects nothing.
            var selectedIds = selection is null ? null : new HashSet<long>(selection.Select(id => id.GetIdValue()));

            foreach (var element in elements)
            {
                var elementId = element.Id.GetIdValue();
                if (!TryOutline(drawn, elementId, out var outline))
                    continue;

                var connectors = ReadConnectors(element, frame);
                var kind = ClassifyKind(element, connectors);
                if (kind is null)
                    continue;

                // Indexing is safe here because TryOutline has already confirmed the key exists
                // and has segments.
                var lines = drawn.SegmentsByElementId[elementId]
                    .Select(segment => new SectionDrawnLine(segment.Start, segment.End))
                    .ToArray();
                // Each underside is widened against the element's own drawn lines and outline.
                var undersides = ExtractUndersides(element, kind.Value, connectors, view, frame, outline)
                    .Select(underside => SectionUndersideReach.Widen(underside, lines, outline))
                    .ToArray();
                var connectedElementIds = ExtractConnectedIds(element);
                // Centreline length is set only for ducts with a location curve. For example, a 10
                // ft curve gives 3048 mm; every other element gets null.
                var centerlineLengthMm = element is Duct duct_ && duct_.Location is LocationCurve curve && curve.Curve is { } c
                    ? c.Length * FeetToMm
                    : (double?)null;
                sectionElements.Add(new SectionElement(elementId, kind.Value, outline, undersides, connectedElementIds, lines, centerlineLengthMm));

                // Only equipment uses the Equipment flag. Ducts, fittings and accessories all use
                // the Ducts flag.
                var wants = kind.Value == SectionElementKind.Equipment
                    ? types.HasFlag(DimensionElementTypes.Equipment)
                    : types.HasFlag(DimensionElementTypes.Ducts);
                // Unselected elements are still added to sectionElements above, so they stay
                // available as context.
                if (selectedIds is null ? wants : selectedIds.Contains(elementId))
                    selected.Add(elementId);
            }

            var existingPairs = ReadDimensionedPairs(doc, view);

            Logger.Info($"SectionDimensionCapture: {sectionElements.Count} drawn elements ({selected.Count} selected), {levels.Count} levels, {existingPairs.Count} existing level–element pairs in view {view.Id.GetIdValue()}.");
            // Crop bounds are null when the view has no active crop box.
            return new SectionDimensionCaptureResult(
                new SectionDimensionInput(sectionElements, ReadOnlySetHelper.Create(selected), levels, existingPairs),
                frame,
                SectionCropBounds(view, frame),
                view.Scale);
        }

        /// <summary>
        /// Each level is projected at the view origin's plan position and its own elevation, and
        /// the projected Y is used as the level's height. Levels hidden individually or by category
        /// are skipped. The name and id tie-breaks keep the order stable when heights are equal.
        /// </summary>
        private static IReadOnlyList<SectionLevel> ReadLevels(Document document, ViewSection view, ViewCoordinateFrame frame)
        {
            var levels = new List<SectionLevel>();
            foreach (var level in new FilteredElementCollector(document, view.Id).OfClass(typeof(Level)).Cast<Level>())
            {
                if (level.IsHidden(view)) continue;
                var category = level.Category;
                if (category is not null && view.GetCategoryHidden(category.Id)) continue;
                var elevationInView = DrawingSpaceObstacleProjection.ProjectModelFeet(
                    new XYZ(view.Origin.X, view.Origin.Y, level.Elevation),
                    frame);
                levels.Add(new SectionLevel(level.Id.GetIdValue(), level.Name ?? string.Empty, elevationInView.Y));
            }

            return levels
                .OrderBy(level => level.HeightMm)
                .ThenBy(level => level.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(level => level.ElementId)
                .ToArray();
        }

        /// <summary>
        /// Builds the axis-aligned box around every segment end. It fails when the element has no
        /// segments or the box has zero width or height. For example, segments (0,0)-(10,0) and
        /// (10,0)-(10,5) give (0,0,10,5), while a lone horizontal segment fails because maxY equals
        /// minY.
        /// </summary>
        private static bool TryOutline(DrawnViewBodyCapture drawn, long elementId, out Rect2D outline)
        {
            outline = default;
            if (!drawn.SegmentsByElementId.TryGetValue(elementId, out var segments) || segments.Count == 0)
                return false;

            var minX = double.PositiveInfinity;
            var minY = double.PositiveInfinity;
            var maxX = double.NegativeInfinity;
            var maxY = double.NegativeInfinity;
            foreach (var segment in segments)
            {
                minX = Math.Min(minX, Math.Min(segment.Start.X, segment.End.X));
                minY = Math.Min(minY, Math.Min(segment.Start.Y, segment.End.Y));
                maxX = Math.Max(maxX, Math.Max(segment.Start.X, segment.End.X));
                maxY = Math.Max(maxY, Math.Max(segment.Start.Y, segment.End.Y));
            }

            if (maxX <= minX || maxY <= minY)
                return false;
            outline = new Rect2D(minX, minY, maxX, maxY);
            return true;
        }

        /// <summary>
        /// Ducts are checked first by type. Any other element must be a family instance with a
        /// category. Fittings get their kind from SectionUndersideRules using the part type and
        /// connectors, and a null result drops the element in Capture.
        /// </summary>
        private static SectionElementKind? ClassifyKind(Element element, IReadOnlyList<SectionConnector> connectors)
        {
            if (element is Duct)
                return SectionElementKind.Duct;
            if (element is not FamilyInstance instance || element.Category is not { } category)
                return null;

            switch (category.Id.GetIdValue())
            {
                case (long)BuiltInCategory.OST_DuctFitting:
                    return SectionUndersideRules.FittingKind(ReadPart(instance), connectors);
                case (long)BuiltInCategory.OST_DuctAccessory:
                    return SectionElementKind.OpenEndAccessory;
                case (long)BuiltInCategory.OST_MechanicalEquipment:
                    return SectionElementKind.Equipment;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Faces is passed as a delegate, so downward faces are resolved only by the rules that
        /// call it. Equipment calls it directly unless the fan classifier matches, in which case no
        /// undersides are produced.
        /// </summary>
        private IReadOnlyList<SectionUnderside> ExtractUndersides(
            Element element, SectionElementKind kind, IReadOnlyList<SectionConnector> connectors,
            ViewSection view, ViewCoordinateFrame frame, Rect2D outline)
        {
            IReadOnlyList<SectionFace> Faces() => SectionFaceResolver.DownwardFaces(element, view, frame)
                .Select(face => new SectionFace(face.LeftMm, face.RightMm, face.HeightMm))
                .ToArray();

            return kind switch
            {
                SectionElementKind.Duct when element is Duct duct => ExtractDuctUndersides(duct, frame, outline, Faces),
                SectionElementKind.Duct or SectionElementKind.Fitting => SectionUndersideRules.Fitting(ReadPart((FamilyInstance)element), connectors, Faces),
                SectionElementKind.OpenEndAccessory => SectionUndersideRules.OpenEndAccessory(connectors, Faces),
                SectionElementKind.Equipment => _fanClassifier.IsFan(element) ? [] : SectionUndersideRules.Equipment(Faces()),
                _ => [],
            };
        }

        /// <summary>
        /// Only straight, horizontal ducts produce undersides. A round duct yields one centreline
        /// reference spanning the outline's width. A rectangular duct defers to its downward faces,
        /// and any other shape yields nothing.
        /// </summary>
        private static IReadOnlyList<SectionUnderside> ExtractDuctUndersides(
            Duct duct, ViewCoordinateFrame frame, Rect2D outline, Func<IReadOnlyList<SectionFace>> faces)
        {
            if (duct.Location is not LocationCurve { Curve: Line line })
                return [];
            // For example, a direction Z of 0.005 passes, while 0.02 (about a 1.1° slope) is
            // rejected.
            if (Math.Abs(line.Direction.Z) > FlatAxisTolerance)
                return [];

            var shape = duct.DuctType?.Shape ?? ConnectorProfileType.Invalid;
            if (shape == ConnectorProfileType.Round)
            {
                // With normalized parameters, 0.5 is the midpoint of the line. Its projected Y
                // gives the centreline height.
                var middle = DrawingSpaceObstacleProjection.ProjectModelFeet(line.Evaluate(0.5, true), frame);
                return [new SectionUnderside(outline.MinX, outline.MaxX, middle.Y, SectionReferenceTarget.Centreline)];
            }
            if (shape != ConnectorProfileType.Rectangular)
                return [];

            return SectionUndersideRules.RectangularDuct(faces());
        }

        /// <summary>
        /// Sorts the fitting's numeric PartType into union, transition, branch or other. A fitting
        /// whose MEP model is not a MechanicalFitting reads as -1 and maps to Other.
        /// </summary>
        private static SectionFittingPart ReadPart(FamilyInstance fitting)
        {
            var part = (fitting.MEPModel as MechanicalFitting)?.PartType ?? (PartType)(-1);
            return part switch
            {
                (PartType)13 => SectionFittingPart.Union,
                (PartType)7 => SectionFittingPart.Transition,
                (PartType)6 or (PartType)8 or (PartType)10 or (PartType)11 or (PartType)21
                    or (PartType)22 or (PartType)24 or (PartType)25 or (PartType)26 => SectionFittingPart.Branch,
                _ => SectionFittingPart.Other,
            };
        }

        /// <summary>
        /// Only fitting and accessory family instances return connectors. Ducts and equipment get
        /// an empty list. Only End, Curve and MasterSurface connectors in the HVAC domain are kept,
        /// and any that fail to read are skipped.
        /// </summary>
        private static IReadOnlyList<SectionConnector> ReadConnectors(Element element, ViewCoordinateFrame frame)
        {
            var connectorManager = (element as FamilyInstance)?.MEPModel?.ConnectorManager;
            if (element.Category is not { } category || connectorManager is null)
                return [];
            var accessory = category.Id.GetIdValue() is (long)BuiltInCategory.OST_DuctAccessory or (long)BuiltInCategory.OST_DuctFitting;
            if (!accessory)
                return [];

            var connectors = new List<SectionConnector>();
            foreach (Connector connector in connectorManager.Connectors)
            {
                if (connector.ConnectorType is not (ConnectorType.End or ConnectorType.Curve or ConnectorType.MasterSurface))
                    continue;
                if (connector.Domain != Domain.DomainHvac)
                    continue;
                if (TryReadConnector(connector, frame, out var read))
                    connectors.Add(read!);
            }
            return connectors;
        }

        /// <summary>
        /// Sizes are converted to millimetres. |BasisZ.Z| records how vertically the connector
        /// faces: 1 when it points up or down, 0 when horizontal. The origin is lowered by the
        /// vertical half extent, so the projected point sits at the connector's bottom. A Revit
        /// InvalidOperationException from any property read makes this return false.
        /// </summary>
        private static bool TryReadConnector(Connector connector, ViewCoordinateFrame frame, out SectionConnector? result)
        {
            try
            {
                var cs = connector.CoordinateSystem;
                // Round profiles use the radius as their vertical half. Oval profiles are sized
                // like rectangles. Any other profile keeps a zero offset.
                var (shape, width, height, radius, verticalHalf) = connector.Shape switch
                {
                    ConnectorProfileType.Round => (SectionConnectorShape.Round, 0.0, 0.0, connector.Radius, connector.Radius),
                    ConnectorProfileType.Rectangular or ConnectorProfileType.Oval => (
                        connector.Shape == ConnectorProfileType.Oval ? SectionConnectorShape.Oval : SectionConnectorShape.Rectangular,
                        connector.Width, connector.Height, 0.0, VerticalHalfExtent(connector, cs)),
                    _ => (SectionConnectorShape.Other, 0.0, 0.0, 0.0, 0.0),
                };

                var originInModelSpace = new XYZ(connector.Origin.X, connector.Origin.Y, connector.Origin.Z - verticalHalf);
                result = new SectionConnector(
                    shape, width * FeetToMm, height * FeetToMm, radius * FeetToMm,
                    Math.Abs(cs.BasisZ.Z), connector.IsConnected,
                    DrawingSpaceObstacleProjection.ProjectModelFeet(originInModelSpace,frame));
                return true;
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                result = null;
                return false;
            }
        }

        /// <summary>
        /// Width runs along BasisX and height along BasisY, so each is weighted by how vertical its
        /// axis is. For example, with BasisY vertical and a height of 1 ft, the half extent is 0.5
        /// ft.
        /// </summary>
        private static double VerticalHalfExtent(Connector connector, Transform cs)
            => (Math.Abs(cs.BasisX.Z) * connector.Width + Math.Abs(cs.BasisY.Z) * connector.Height) / 2.0;

        /// <summary>
        /// Ducts use their own connector manager, and family instances use their MEP model's. The
        /// owners of every referenced connector are collected, excluding the element itself and
        /// non-positive ids. The set removes duplicates.
        /// </summary>
        private static IReadOnlyList<long> ExtractConnectedIds(Element element)
        {
            var connectorManager = element is MEPCurve curve
                ? curve.ConnectorManager
                : (element as FamilyInstance)?.MEPModel?.ConnectorManager;
            if (connectorManager is null)
                return [];

            var owner = element.Id.GetIdValue();
            var connected = new HashSet<long>();
            foreach (Connector connector in connectorManager.Connectors)
            {
                if (connector.ConnectorType is not (ConnectorType.End or ConnectorType.Curve or ConnectorType.MasterSurface))
                    continue;
                foreach (Connector reference in connector.AllRefs)
                {
                    var owner_ = reference.Owner?.Id.GetIdValue() ?? -1;
                    if (owner_ > 0 && owner_ != owner)
                        connected.Add(owner_);
                }
            }
            return connected.ToArray();
        }

        /// <summary>
        /// Each dimension's references are resolved to elements, and every level is paired with
        /// every non-level element. For example, a dimension referencing level 5 and elements 10
        /// and 11 adds (5,10) and (5,11). A dimension without a level adds nothing.
        /// </summary>
        private static IReadOnlySet<(long, long)> ReadDimensionedPairs(Document document, ViewSection view)
        {
            var pairs = new HashSet<(long, long)>();
            foreach (var dimension in DrawnViewDimensions.Read(document, view))
            {
                var references = dimension.Item2.Select(r => document.GetElement(r.ElementId)).ToArray();
                var levels = references.OfType<Level>().Select(l => l.Id.GetIdValue()).ToArray();
                // Unresolved references are null and are excluded here. OfType also skips them
                // above.
                var elements = references.Where(e => e is not null and not Level).Select(e => e.Id.GetIdValue()).ToArray();
                foreach (var level in levels)
                foreach (var element in elements)
                    pairs.Add((level, element));
            }
            return ReadOnlySetHelper.Create(pairs);
        }

        /// <summary>
        /// Takes the four corners of the crop box's Min.Z face and moves them into model space with
        /// the crop transform. It then projects them and returns their bounding rectangle in
        /// drawing space.
        /// </summary>
        private static Rect2D? SectionCropBounds(ViewSection view, ViewCoordinateFrame frame)
        {
            if (!view.CropBoxActive || view.CropBox is not { } crop)
                return null;

            var tf = crop.Transform;
            var firstCorner = tf.OfPoint(new XYZ(crop.Min.X, crop.Min.Y, crop.Min.Z));
            var secondCorner = tf.OfPoint(new XYZ(crop.Max.X, crop.Min.Y, crop.Min.Z));
            var thirdCorner = tf.OfPoint(new XYZ(crop.Max.X, crop.Max.Y, crop.Min.Z));
            var fourCorner = tf.OfPoint(new XYZ(crop.Min.X, crop.Max.Y, crop.Min.Z));
            var corners = new[] { firstCorner, secondCorner, thirdCorner, fourCorner };
            var projected = corners.Select(c => DrawingSpaceObstacleProjection.ProjectModelFeet(c,frame)).ToArray();
            return new Rect2D(projected.Min(p => p.X), projected.Min(p => p.Y), projected.Max(p => p.X), projected.Max(p => p.Y));
        }
    }
}
