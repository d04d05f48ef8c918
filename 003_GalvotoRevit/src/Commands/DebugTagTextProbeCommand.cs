/*
 * Lets a developer pick one IndependentTag in a plan view and draws coloured detail lines that
 * compare the tag's Revit bounding box with where its exported text actually sits. Execute
 * resolves the document and view, selects the tag and reads its view bounding box. It then runs a
 * 2D CustomExporter whose context keeps only TextNode output that belongs to that tag. From each
 * captured node two rectangles are built: one from the node's width, height and alignment, and one
 * shrunk to the WPF glyph outline. Everything is drawn in one transaction at a single Z, and a
 * dialog reports sizes, counts and per-node diagnostics.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Compute.Logging;
using Galvoto.Revit.Runtime;
using Color = Autodesk.Revit.DB.Color;
using LineSegment = Autodesk.Revit.DB.LineSegment;
using FormattedText = System.Windows.Media.FormattedText;
using Tf = System.Windows.Media.Typeface;

namespace Galvoto.Revit.Commands
{
    /// <summary>
    /// Dev-only probe that shows why tag layout can disagree with the IndependentTag bounding box:
    /// it exports the selected tag through CustomExporter (2d) and compares the Revit bbox against
    /// the text-node rectangles and glyph-outline AABB reconstructed from those exported node records.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class DebugTagTextProbeCommand : IExternalCommand
    {
        /// <summary>
        /// Each colour matches the legend written at the end of BuildDialogMessage, so changing one
        /// means changing that legend too.
        /// </summary>
        private static readonly Color TagBoundingBoxColor = new(77, 163, 255);
        private static readonly Color TextNodeRectColor = new(34, 204, 102);
        private static readonly Color TextUnionAabbColor = new(255, 154, 31);
        private static readonly Color GlyphOutlineRectColor = new(255, 48, 48);
        /// <summary>
        /// Uses the same green as the text-node rectangles, so each anchor cross reads as part of
        /// its own rectangle.
        /// </summary>
        private static readonly Color TextAnchorColor = new(34, 204, 102);
        private static readonly Color TagHeadColor = new(208, 64, 255);
        /// <summary>
        /// Exact inches-per-foot factor (12 × 25.4); Revit internal lengths are in feet, so every
        /// millimetre value shown or drawn goes through this.
        /// </summary>
        private const double MmPerFoot = 304.8;
        /// <summary>
        /// Half the arm length of the marker cross: 12 mm becomes about 0.0394 ft, so each arm of
        /// the cross is 24 mm long.
        /// </summary>
        private const double MarkerHalfSizeMm = 12.0;

        /// <summary>
        /// Restricts interactive picking to IndependentTag elements; references are not filtered
        /// further once the element passes.
        /// </summary>
        private sealed class IndependentTagSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem) => elem is IndependentTag;
            public bool AllowReference(Reference reference, XYZ position) => true;
        }

        /// <summary>
        /// Export context that ignores everything except text belonging to one tag; results
        /// accumulate in Capture, which the command reads after Export returns.
        /// </summary>
        private sealed class SelectedTagTextExportContext : IExportContext2D
        {
            private readonly ElementId _targetTagId;
            /// <summary>
            /// Counts how deeply the exporter is currently nested inside the target tag's element;
            /// OnText only records while this is above zero.
            /// </summary>
            private int _targetElementDepth;

            public TextExportCapture Capture { get; } = new();

            public SelectedTagTextExportContext(ElementId targetTagId)
            {
                _targetTagId = targetTagId;
            }

            public bool Start() => true;

            public void Finish()
            {
            }

            public bool IsCanceled() => false;

            public RenderNodeAction OnViewBegin(ViewNode node) => RenderNodeAction.Proceed;

            public void OnViewEnd(ElementId elementId)
            {
            }

            public RenderNodeAction OnElementBegin(ElementId elementId) => RenderNodeAction.Proceed;

            public void OnElementEnd(ElementId elementId)
            {
            }

            /// <summary>
            /// Non-target elements return Skip, so the exporter does not descend into them and
            /// their text never reaches OnText; a repeated begin for the same id just deepens the
            /// count.
            /// </summary>
            public RenderNodeAction OnElementBegin2D(ElementNode node)
            {
                if (node.ElementId == _targetTagId)
                {
                    _targetElementDepth++;
                    Capture.MatchedElementBeginCount++;
                    return RenderNodeAction.Proceed;
                }

                return RenderNodeAction.Skip;
            }

            /// <summary>
            /// The depth &gt; 0 guard keeps an unmatched end call from driving the counter
            /// negative, which would otherwise block text from later matching begins.
            /// </summary>
            public void OnElementEnd2D(ElementNode node)
            {
                if (node.ElementId == _targetTagId && _targetElementDepth > 0)
                {
                    _targetElementDepth--;
                }
            }

            /// <summary>
            /// Faces, edges, silhouettes, curves and polylines are all skipped, so only text nodes
            /// contribute to the capture.
            /// </summary>
            public RenderNodeAction OnFaceBegin(FaceNode node) => RenderNodeAction.Skip;

            public void OnFaceEnd(FaceNode node)
            {
            }

            public RenderNodeAction OnFaceEdge2D(FaceEdgeNode node) => RenderNodeAction.Skip;

            public RenderNodeAction OnFaceSilhouette2D(FaceSilhouetteNode node) => RenderNodeAction.Skip;

            /// <summary>
            /// Instances and links are walked into so that any text nested under them can still
            /// reach OnElementBegin2D.
            /// </summary>
            public RenderNodeAction OnInstanceBegin(InstanceNode node) => RenderNodeAction.Proceed;

            public void OnInstanceEnd(InstanceNode node)
            {
            }

            public void OnLight(LightNode node)
            {
            }

            public void OnLineSegment(LineSegment segment)
            {
            }

            public RenderNodeAction OnLinkBegin(LinkNode node) => RenderNodeAction.Proceed;

            public void OnLinkEnd(LinkNode node)
            {
            }

            public void OnMaterial(MaterialNode node)
            {
            }

            public RenderNodeAction OnCurve(CurveNode node) => RenderNodeAction.Skip;

            public RenderNodeAction OnPolyline(PolylineNode node) => RenderNodeAction.Skip;

            public void OnPolylineSegments(PolylineSegments segments)
            {
            }

            public void OnPolymesh(PolymeshTopology node)
            {
            }

            public void OnRPC(RPCNode node)
            {
            }

            /// <summary>
            /// Records one exported TextNode of the target tag: its text always, then a node
            /// rectangle and a glyph-outline rectangle when they can be built, plus one diagnostic
            /// line per node.
            /// </summary>
            public void OnText(TextNode node)
            {
                if (_targetElementDepth <= 0)
                {
                    return;
                }

                Capture.TextNodeCount++;
                // The text is stored before the size check, so Texts and TextNodeCount include
                // zero-size nodes that produce no rectangles.
                var text = string.IsNullOrWhiteSpace(node.Text) ? "(empty)" : node.Text;
                Capture.Texts.Add(text);

                var nodeWidthMm = FeetToMm(node.Width);
                var nodeHeightMm = FeetToMm(node.Height);
                var fontHeightMm = FeetToMm(node.FontHeight);
                // A node with no width or height cannot define a rectangle, so only a diagnostic
                // is kept and neither rectangle list grows.
                if (node.Width <= 0.0 || node.Height <= 0.0)
                {
                    Capture.GlyphDiagnostics.Add(
                        $"text='{text}' skipped: zero-size node {nodeWidthMm:F3}x{nodeHeightMm:F3} mm, " +
                        $"fontHeight={fontHeightMm:F3} mm, font='{node.FontName}'");
                    return;
                }

                // From returns null when base or up direction has zero length; in that case only
                // the glyph path may still add a rectangle.
                var directRectangle = ExportedTextRectangle.From(node);
                if (directRectangle is not null)
                {
                    Capture.TextRectangles.Add(directRectangle);
                }

                // The diagnostic is added whether or not the glyph rectangle succeeded, so
                // failures are visible in the dialog.
                if (ExportedTextRectangle.TryFromGlyphOutline(node, out var glyphRectangle, out var diagnostic) &&
                    glyphRectangle is not null)
                {
                    Capture.GlyphOutlineRectangles.Add(glyphRectangle);
                }

                Capture.GlyphDiagnostics.Add(diagnostic);
            }
        }

        /// <summary>
        /// Mutable accumulator filled by the export context; the rectangle lists drive both drawing
        /// and the dialog's union sizes.
        /// </summary>
        private sealed class TextExportCapture
        {
            public List<ExportedTextRectangle> TextRectangles { get; } = new();
            public List<ExportedTextRectangle> GlyphOutlineRectangles { get; } = new();
            public List<string> Texts { get; } = new();
            public List<string> GlyphDiagnostics { get; } = new();
            public int TextNodeCount { get; set; }
            public int MatchedElementBeginCount { get; set; }

            /// <summary>
            /// Union of the node rectangles (drawn in orange); the glyph variant below is only
            /// reported as a size in the dialog.
            /// </summary>
            public bool TryGetUnionAabb(out Bounds2D bounds)
            {
                return TryGetUnionAabb(TextRectangles, out bounds);
            }

            public bool TryGetGlyphUnionAabb(out Bounds2D bounds)
            {
                return TryGetUnionAabb(GlyphOutlineRectangles, out bounds);
            }

            /// <summary>
            /// Takes X and Y of every corner and ignores Z, producing an axis-aligned plan box;
            /// returns false on an empty list so callers can print "none" instead of infinite
            /// bounds.
            /// </summary>
            private static bool TryGetUnionAabb(
                IReadOnlyList<ExportedTextRectangle> rectangles,
                out Bounds2D bounds)
            {
                bounds = default;
                if (rectangles.Count == 0)
                {
                    return false;
                }

                // Starting at opposite infinities lets the first corner set all four values; with
                // at least one rectangle they are always finite afterwards.
                var minX = double.PositiveInfinity;
                var minY = double.PositiveInfinity;
                var maxX = double.NegativeInfinity;
                var maxY = double.NegativeInfinity;

                foreach (var rectangle in rectangles)
                {
                    foreach (var corner in rectangle.Corners)
                    {
                        minX = Math.Min(minX, corner.X);
                        minY = Math.Min(minY, corner.Y);
                        maxX = Math.Max(maxX, corner.X);
                        maxY = Math.Max(maxY, corner.Y);
                    }
                }

                bounds = new Bounds2D(minX, minY, maxX, maxY);
                return true;
            }
        }

        /// <summary>
        /// A text rectangle in model coordinates: Anchor is the node's insertion position and
        /// Corners are four points in order around the rectangle.
        /// </summary>
        private sealed class ExportedTextRectangle
        {
            private ExportedTextRectangle(XYZ anchor, IReadOnlyList<XYZ> corners)
            {
                Anchor = anchor;
                Corners = corners;
            }

            public XYZ Anchor { get; }
            public IReadOnlyList<XYZ> Corners { get; }

            /// <summary>
            /// Builds the full node box: alignment decides where the insertion point sits inside
            /// it. Example: Center width 2 and Top height 0.5 give base -1..1 and up -0.5..0, so
            /// corners run bottom-left, bottom-right, top-right, top-left.
            /// </summary>
            public static ExportedTextRectangle? From(TextNode node)
            {
                var baseDirection = Normalize(node.BaseDirection);
                var upDirection = Normalize(node.UpDirection);
                if (baseDirection is null || upDirection is null)
                {
                    return null;
                }

                // Width and Height are used unscaled, in the same feet units as Position, so the
                // corners are model coordinates.
                var (minBase, maxBase) = ResolveHorizontalExtents(node.HorizontalAlignment, node.Width);
                var (minUp, maxUp) = ResolveVerticalExtents(node.VerticalAlignment, node.Height);
                var origin = node.Position;

                var corners = new List<XYZ>(4)
                {
                    Offset(origin, baseDirection, upDirection, minBase, minUp),
                    Offset(origin, baseDirection, upDirection, maxBase, minUp),
                    Offset(origin, baseDirection, upDirection, maxBase, maxUp),
                    Offset(origin, baseDirection, upDirection, minBase, maxUp),
                };

                return new ExportedTextRectangle(origin, corners);
            }

            /// <summary>
            /// Shrinks the node box to the inked glyphs: WPF lays the text out, the outline bounds
            /// are expressed as fractions of the layout box, and those fractions are mapped onto
            /// the node's own extents.
            /// </summary>
            public static bool TryFromGlyphOutline(
                TextNode node,
                out ExportedTextRectangle? rectangle,
                out string diagnostic)
            {
                rectangle = null;

                // This repeats the caller's size check and also rejects blank text, which would
                // give no outline geometry to measure.
                if (string.IsNullOrWhiteSpace(node.Text) || node.Width <= 0.0 || node.Height <= 0.0)
                {
                    diagnostic =
                        $"text='{node.Text}' skipped: missing text or non-positive node width/height.";
                    return false;
                }

                var baseDirection = Normalize(node.BaseDirection);
                var upDirection = Normalize(node.UpDirection);
                if (baseDirection is null || upDirection is null)
                {
                    diagnostic = $"text='{node.Text}' skipped: invalid base/up direction.";
                    return false;
                }

                // The typeface comes only from font name, bold and italic; stretch is always
                // normal.
                var typeface = BuildTypeface(node);
                if (!TryBuildOutlineBounds(
                        node,
                        typeface,
                        out var outlineBounds,
                        out var highlightBounds,
                        out diagnostic))
                {
                    return false;
                }

                // The Width and Height of the layout box are divisors below, so a near-zero box is
                // refused instead of producing infinite fractions.
                if (highlightBounds.Width <= 1e-9 || highlightBounds.Height <= 1e-9)
                {
                    diagnostic = $"text='{node.Text}' failed: layout bounds were empty.";
                    return false;
                }

                // Fractions of the layout box; WPF Y grows downward, so MinY is the top of the
                // ink. Example: outline 0.1..0.9 wide in a layout 1.0 wide gives 0.1 and 0.9.
                var normalizedMinX = (outlineBounds.Left - highlightBounds.Left) / highlightBounds.Width;
                var normalizedMaxX = (outlineBounds.Right - highlightBounds.Left) / highlightBounds.Width;
                var normalizedMinY = (outlineBounds.Top - highlightBounds.Top) / highlightBounds.Height;
                var normalizedMaxY = (outlineBounds.Bottom - highlightBounds.Top) / highlightBounds.Height;

                // Clamping keeps the glyph box inside the node box even when glyphs overhang the
                // layout box, such as italic tails or descenders below it.
                normalizedMinX = Clamp01(normalizedMinX);
                normalizedMaxX = Clamp01(normalizedMaxX);
                normalizedMinY = Clamp01(normalizedMinY);
                normalizedMaxY = Clamp01(normalizedMaxY);

                // The same alignment extents as From, so both rectangles share one frame around
                // the insertion point.
                var (nodeMinBase, nodeMaxBase) = ResolveHorizontalExtents(node.HorizontalAlignment, node.Width);
                var (nodeMinUp, nodeMaxUp) = ResolveVerticalExtents(node.VerticalAlignment, node.Height);

                var nodeBaseSpan = nodeMaxBase - nodeMinBase;
                var nodeUpSpan = nodeMaxUp - nodeMinUp;
                // Continuing the example with a left-aligned node 2.0 wide: base runs from 0.2 to
                // 1.8.
                var projectedMinBase = nodeMinBase + (normalizedMinX * nodeBaseSpan);
                var projectedMaxBase = nodeMinBase + (normalizedMaxX * nodeBaseSpan);
                // Y is flipped here because up is positive in Revit. For a top-aligned node of
                // height 1 with ink from 0.2 to 0.8 down, projectedMinUp is -0.2 (the top) and
                // projectedMaxUp is -0.8 (the bottom).
                var projectedMinUp = nodeMaxUp - (normalizedMinY * nodeUpSpan);
                var projectedMaxUp = nodeMaxUp - (normalizedMaxY * nodeUpSpan);

                var origin = node.Position;
                // Corner order is bottom-left, bottom-right, top-right, top-left, matching From,
                // because projectedMaxUp holds the lower edge.
                var corners = new List<XYZ>(4)
                {
                    Offset(origin, baseDirection, upDirection, projectedMinBase, projectedMaxUp),
                    Offset(origin, baseDirection, upDirection, projectedMaxBase, projectedMaxUp),
                    Offset(origin, baseDirection, upDirection, projectedMaxBase, projectedMinUp),
                    Offset(origin, baseDirection, upDirection, projectedMinBase, projectedMinUp),
                };

                rectangle = new ExportedTextRectangle(origin, corners);
                // The glyph height is written as projectedMinUp minus projectedMaxUp because,
                // after the flip, the first is the upper edge.
                diagnostic =
                    $"text='{node.Text}' ok: font='{node.FontName}', node={FeetToMm(node.Width):F1}x{FeetToMm(node.Height):F1} mm, " +
                    $"glyphAabb={FeetToMm(projectedMaxBase - projectedMinBase):F1}x{FeetToMm(projectedMinUp - projectedMaxUp):F1} mm.";
                return true;
            }

            /// <summary>
            /// Returns null for vectors shorter than 1e-9 so that callers reject degenerate
            /// directions instead of dividing by zero.
            /// </summary>
            private static XYZ? Normalize(XYZ vector)
            {
                var length = vector.GetLength();
                if (length <= 1e-9)
                {
                    return null;
                }

                return new XYZ(vector.X / length, vector.Y / length, vector.Z / length);
            }

            /// <summary>
            /// Moves origin by baseOffset along the text baseline and upOffset along the text up
            /// vector; both directions are unit length here.
            /// </summary>
            private static XYZ Offset(
                XYZ origin,
                XYZ baseDirection,
                XYZ upDirection,
                double baseOffset,
                double upOffset)
            {
                return origin
                    .Add(baseDirection.Multiply(baseOffset))
                    .Add(upDirection.Multiply(upOffset));
            }

            /// <summary>
            /// Builds a WPF Typeface from the node's font name, italic and bold flags, with stretch
            /// fixed at normal.
            /// </summary>
            private static Tf BuildTypeface(TextNode node)
            {
                var family = new FontFamily(node.FontName);
                var fontStyle = node.IsItalic ? FontStyles.Italic : FontStyles.Normal;
                var fontWeight = node.IsBold ? FontWeights.Bold : FontWeights.Normal;
                var fontStretch = FontStretches.Normal;

                return new Tf(family, fontStyle, fontWeight, fontStretch);
            }

            /// <summary>
            /// Lays the text out with WPF and returns two rectangles in the same layout
            /// coordinates: the ink outline and the box it is measured against. Exceptions become a
            /// diagnostic and false, so one bad font does not abort the export.
            /// </summary>
            private static bool TryBuildOutlineBounds(
                TextNode node,
                Tf typeface,
                out Rect outlineBounds,
                out Rect highlightBounds,
                out string diagnostic)
            {
                outlineBounds = default;
                highlightBounds = default;
                diagnostic = string.Empty;

                try
                {
                    // hasGlyphTypeface decides whether cap-height metrics are available for
                    // sizing; without them ResolveEmSize falls back to raw heights.
                    var hasGlyphTypeface = typeface.TryGetGlyphTypeface(out var glyphTypeface);
                    // The em size is in feet, like the node, but only the ratios between the two
                    // rectangles are used afterwards, so the absolute scale does not carry into
                    // the result.
                    var emSize = ResolveEmSize(node, glyphTypeface, hasGlyphTypeface);
                    if (emSize <= 0.0)
                    {
                        diagnostic = $"text='{node.Text}' failed: emSize <= 0 for font '{node.FontName}'.";
                        return false;
                    }

                    var formattedText = new FormattedText(
                        node.Text,
                        CultureInfo.InvariantCulture,
                        FlowDirection.LeftToRight,
                        typeface,
                        emSize,
                        Brushes.Black,
                        1.0);
                    // An underline adds to the outline geometry, so it is applied when the node is
                    // underlined to keep the ink box comparable.
                    if (node.IsUnderlined)
                    {
                        formattedText.SetTextDecorations(TextDecorations.Underline);
                    }

                    // Both geometries are built at the same origin (0,0), which the normalisation
                    // in TryFromGlyphOutline relies on.
                    var outlineGeometry = formattedText.BuildGeometry(new System.Windows.Point(0d, 0d));
                    var highlightGeometry = formattedText.BuildHighlightGeometry(new System.Windows.Point(0d, 0d));
                    outlineBounds = outlineGeometry.Bounds;
                    if (outlineBounds.IsEmpty || outlineBounds.Width <= 0.0 || outlineBounds.Height <= 0.0)
                    {
                        diagnostic =
                            $"text='{node.Text}' failed: outline bounds empty for font '{node.FontName}', hasGlyphTypeface={hasGlyphTypeface}, emSize={emSize:F4}.";
                        return false;
                    }

                    // The highlight box is preferred as the reference frame; the plain layout box
                    // from CreateFormattedTextLayoutBounds is used only when the highlight
                    // geometry is missing or has no area.
                    if (highlightGeometry is not null)
                    {
                        highlightBounds = highlightGeometry.Bounds;
                        if (!highlightBounds.IsEmpty && highlightBounds.Width > 0.0 && highlightBounds.Height > 0.0)
                        {
                            diagnostic =
                                $"text='{node.Text}' used highlight geometry: font='{node.FontName}', hasGlyphTypeface={hasGlyphTypeface}, emSize={emSize:F4}.";
                            return true;
                        }
                    }

                    // On this path the diagnostic records that the fallback box was used, so the
                    // dialog shows which reference each node got.
                    highlightBounds = CreateFormattedTextLayoutBounds(formattedText);
                    if (highlightBounds.Width <= 0.0 || highlightBounds.Height <= 0.0)
                    {
                        diagnostic =
                            $"text='{node.Text}' failed: highlight geometry missing and formatted-text layout bounds empty for font '{node.FontName}', emSize={emSize:F4}.";
                        return false;
                    }

                    diagnostic =
                        $"text='{node.Text}' used formatted-text layout fallback: font='{node.FontName}', hasGlyphTypeface={hasGlyphTypeface}, emSize={emSize:F4}.";
                    return true;
                }
                catch (Exception ex)
                {
                    // Only the exception type and message are kept; they reach the user through
                    // GlyphDiagnostics.
                    diagnostic = $"text='{node.Text}' failed: {ex.GetType().Name}: {ex.Message}";
                    return false;
                }
            }

            /// <summary>
            /// Layout box at the origin, sized from the FormattedText metrics instead of from
            /// geometry.
            /// </summary>
            private static Rect CreateFormattedTextLayoutBounds(FormattedText formattedText)
            {
                // Trailing spaces count toward the width when present; the plain Width is used
                // only if this is not positive.
                var width = formattedText.WidthIncludingTrailingWhitespace;
                if (width <= 0.0)
                {
                    width = formattedText.Width;
                }

                var height = formattedText.Height;
                if (width <= 0.0 || height <= 0.0)
                {
                    // Rect.Empty has negative-infinity width and height, so the caller's <= 0
                    // checks reject it.
                    return Rect.Empty;
                }

                return new Rect(0.0, 0.0, width, height);
            }

            /// <summary>
            /// Picks the em size so that capital letters come out at the node's FontHeight.
            /// Example: FontHeight 0.01 ft with CapsHeight 0.7 gives an em size of about 0.01429.
            /// </summary>
            private static double ResolveEmSize(
                TextNode node,
                GlyphTypeface glyphTypeface,
                bool hasGlyphTypeface)
            {
                if (hasGlyphTypeface && glyphTypeface.CapsHeight > 1e-9)
                {
                    return node.FontHeight / glyphTypeface.CapsHeight;
                }

                // Without usable cap-height metrics the font height is taken as the em size
                // directly.
                if (node.FontHeight > 1e-9)
                {
                    return node.FontHeight;
                }

                // Last resort when FontHeight is also zero; a zero node height here makes the
                // caller report emSize <= 0.
                return node.Height;
            }

            /// <summary>
            /// Limits a normalised fraction to the range 0..1.
            /// </summary>
            private static double Clamp01(double value)
            {
                if (value < 0.0)
                {
                    return 0.0;
                }

                if (value > 1.0)
                {
                    return 1.0;
                }

                return value;
            }
            /// <summary>
            /// Offsets along the baseline relative to the insertion point: Left runs 0..width,
            /// Right -width..0, Center is split evenly; any other value is treated as Left.
            /// </summary>
            private static (double MinBase, double MaxBase) ResolveHorizontalExtents(
                HorizontalTextAlignment alignment,
                double width)
            {
                return alignment switch
                {
                    HorizontalTextAlignment.Left => (0.0, width),
                    HorizontalTextAlignment.Right => (-width, 0.0),
                    HorizontalTextAlignment.Center => (-width / 2.0, width / 2.0),
                    _ => (0.0, width),
                };
            }

            /// <summary>
            /// Offsets along the up direction: the insertion point is on the top edge for Top
            /// (-height..0) and on the bottom edge for Bottom; any other value is treated as Top.
            /// </summary>
            private static (double MinUp, double MaxUp) ResolveVerticalExtents(
                VerticalTextAlignment alignment,
                double height)
            {
                return alignment switch
                {
                    VerticalTextAlignment.Top => (-height, 0.0),
                    VerticalTextAlignment.Bottom => (0.0, height),
                    VerticalTextAlignment.Middle => (-height / 2.0, height / 2.0),
                    _ => (-height, 0.0),
                };
            }
        }

        /// <summary>
        /// Plan-only box in feet; Z is dropped because all drawing happens on one plane.
        /// </summary>
        private readonly record struct Bounds2D(double MinX, double MinY, double MaxX, double MaxY)
        {
            public double Width => MaxX - MinX;
            public double Height => MaxY - MinY;

            /// <summary>
            /// Takes Min and Max as stored; they are not transformed, even if the BoundingBoxXYZ
            /// carries a transform.
            /// </summary>
            public static Bounds2D FromBoundingBox(BoundingBoxXYZ bbox) =>
                new(bbox.Min.X, bbox.Min.Y, bbox.Max.X, bbox.Max.Y);
        }

        /// <summary>
        /// Entry point called by Revit. It cancels for a non-plan view or a user cancel, and logs
        /// and fails on any other exception.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                var provider = GalvotoApplication.EnsureServices();
                var scopeFactory = provider.GetRequiredService<IRevitContextScopeFactory>();
                var contextAccessor = provider.GetRequiredService<IRevitContextAccessor>();

                // The scope must stay open for the whole command, because GetRequiredContext reads
                // the context this scope supplies.
                using var scope = scopeFactory.BeginScope(new RevitCommandContext(commandData.Application));
                var context = contextAccessor.GetRequiredContext();
                var doc = context.Document ?? throw new InvalidOperationException("DebugTagTextProbeCommand: no active document.");
                var view = context.UiDocument?.ActiveView
                    ?? throw new InvalidOperationException("DebugTagTextProbeCommand: no active view.");

                // Only ViewPlan views pass, and the message names floor and ceiling plans.
                if (view is not ViewPlan)
                {
                    TaskDialog.Show(
                        "Galvoto Debug Tag Text Probe",
                        "This command only works in Floor Plan or Ceiling Plan views.");
                    return Result.Cancelled;
                }

                IndependentTag tag;
                try
                {
                    var uidoc = context.UiDocument ?? throw new InvalidOperationException("No active UI document.");
                    var selectedIds = uidoc.Selection.GetElementIds().ToList();
                    // Exactly one preselected element that is a tag is used directly; any other
                    // selection, including several tags, falls through to an interactive pick.
                    if (selectedIds.Count == 1 && doc.GetElement(selectedIds[0]) is IndependentTag singleSelectedTag)
                    {
                        tag = singleSelectedTag;
                    }
                    else
                    {
                        // The filter only allows tags to be picked, which keeps the cast below
                        // from failing.
                        var pickedRef = uidoc.Selection.PickObject(
                            ObjectType.Element,
                            new IndependentTagSelectionFilter(),
                            "Select an IndependentTag to compare Revit bbox vs exported text bounds.");

                        tag = (IndependentTag)(doc.GetElement(pickedRef.ElementId)
                            ?? throw new InvalidOperationException("Selected tag was not found."));
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Pressing Escape during the pick ends the command quietly as Cancelled
                    // instead of reporting a failure.
                    return Result.Cancelled;
                }

                // The box is queried for the active view; a null result stops the command before
                // anything is exported or drawn.
                var bbox = tag.get_BoundingBox(view);
                if (bbox is null)
                {
                    TaskDialog.Show(
                        "Galvoto Debug Tag Text Probe",
                        "The selected tag returned no bounding box in the active view.");
                    return Result.Cancelled;
                }

                // The export runs before the transaction starts, so it sees the view as it was
                // before any debug lines were added.
                var capture = CaptureTagTextGeometry(doc, view, tag.Id);
                // Every drawn point is projected to this Z: the view's associated level elevation,
                // or 0 when there is none.
                var bboxMinZ = view.GenLevel?.Elevation ?? 0.0;

                // One transaction holds every debug line, so a single undo removes the whole
                // overlay.
                using var txn = new Transaction(doc, "Galvoto - Debug Tag Text Probe");
                txn.Start();

                DrawBoundingBox(doc, view, bbox, bboxMinZ, TagBoundingBoxColor);
                // Only X and Y of the tag head are used; Z is replaced by the common drawing
                // elevation.
                DrawMarker(doc, view, new XYZ(tag.TagHeadPosition.X, tag.TagHeadPosition.Y, bboxMinZ), TagHeadColor);

                foreach (var rectangle in capture.TextRectangles)
                {
                    DrawOrientedRectangle(doc, view, rectangle.Corners, bboxMinZ, TextNodeRectColor);
                    DrawMarker(doc, view, new XYZ(rectangle.Anchor.X, rectangle.Anchor.Y, bboxMinZ), TextAnchorColor);
                }

                foreach (var rectangle in capture.GlyphOutlineRectangles)
                {
                    DrawOrientedRectangle(doc, view, rectangle.Corners, bboxMinZ, GlyphOutlineRectColor);
                }

                // Only the node-rectangle union is drawn; the glyph union appears solely as a size
                // in the dialog.
                if (capture.TryGetUnionAabb(out var unionBounds))
                {
                    DrawBoundingBox(doc, view, unionBounds, bboxMinZ, TextUnionAabbColor);
                }

                txn.Commit();

                // The dialog reports the Revit box from the same bbox that was drawn in blue.
                var tagBoundingBox = Bounds2D.FromBoundingBox(bbox);
                var dialogMessage = BuildDialogMessage(tag, tagBoundingBox, capture);
                TaskDialog.Show("Galvoto Debug Tag Text Probe", dialogMessage);
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                Logger.Error("Debug Tag Text Probe: " + ex.Message);
                message = "Debug Tag Text Probe failed: " + ex.Message;
                TaskDialog.Show(GalvotoApplication.CommandTitle, message);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Runs a CustomExporter over the whole view with the filtering context and returns what
        /// the context captured.
        /// </summary>
        private static TextExportCapture CaptureTagTextGeometry(
            Document doc,
            View view,
            ElementId tagId)
        {
            var context = new SelectedTagTextExportContext(tagId);
            // Annotation objects must be included, or the tag's text would not be exported;
            // geometric objects are switched off, and the export carries on past errors.
            var exporter = new CustomExporter(doc, context)
            {
                Export2DIncludingAnnotationObjects = true,
                IncludeGeometricObjects = false,
                ShouldStopOnError = false,
            };

            // Export runs synchronously, so Capture is complete when this call returns.
            exporter.Export(view);
            return context.Capture;
        }

        /// <summary>
        /// Builds the multi-line dialog text: tag identity, the three box sizes in millimetres,
        /// capture counts, captured texts, diagnostics and a colour legend.
        /// </summary>
        private static string BuildDialogMessage(
            IndependentTag tag,
            Bounds2D tagBoundingBox,
            TextExportCapture exportCapture)
        {
            string tagText;
            // Reading TagText can throw for some tags, so any failure turns into a placeholder
            // instead of aborting the report.
            try
            {
                tagText = string.IsNullOrWhiteSpace(tag.TagText) ? "(empty)" : tag.TagText;
            }
            catch
            {
                tagText = "(TagText unavailable)";
            }

            // Widths and heights are converted from feet to millimetres with one decimal place.
            var lines = new List<string>
            {
                $"Tag Id: {tag.Id.GetIdValue()}",
                $"Tag text: {tagText}",
                $"Revit bbox: {FeetToMm(tagBoundingBox.Width):F1} x {FeetToMm(tagBoundingBox.Height):F1} mm",
            };

            // "none" is printed when no node rectangle was captured, instead of infinite sizes.
            if (exportCapture.TryGetUnionAabb(out var unionBounds))
            {
                lines.Add(
                    $"Exported text union AABB: {FeetToMm(unionBounds.Width):F1} x {FeetToMm(unionBounds.Height):F1} mm");
            }
            else
            {
                lines.Add("Exported text union AABB: none");
            }

            if (exportCapture.TryGetGlyphUnionAabb(out var glyphBounds))
            {
                    lines.Add(
                        $"Glyph outline union AABB: {FeetToMm(glyphBounds.Width):F1} x {FeetToMm(glyphBounds.Height):F1} mm");
            }
            else
            {
                lines.Add("Glyph outline union AABB: none");
            }
            lines.Add($"Exported TextNode rectangles: {exportCapture.TextRectangles.Count}");
            lines.Add($"Glyph outline rectangles: {exportCapture.GlyphOutlineRectangles.Count}");
            lines.Add($"Matched OnText calls: {exportCapture.TextNodeCount}");
            lines.Add($"Matched element begin calls: {exportCapture.MatchedElementBeginCount}");

            // A blank entry in the list becomes an empty line in the dialog, separating the
            // sections.
            if (exportCapture.Texts.Count > 0)
            {
                lines.Add(string.Empty);
                lines.Add("Captured TextNode text:");
                lines.Add(string.Join("\n", exportCapture.Texts.Select(text => "- " + text)));
            }
            else
            {
                lines.Add(string.Empty);
                lines.Add("No TextNode output was captured for the selected tag.");
            }

            // The diagnostics section is left out completely when no target text node reached
            // OnText.
            if (exportCapture.GlyphDiagnostics.Count > 0)
            {
                lines.Add(string.Empty);
                lines.Add("Glyph diagnostics:");
                lines.Add(string.Join("\n", exportCapture.GlyphDiagnostics.Select(text => "- " + text)));
            }

            // The legend text must stay in step with the colour fields at the top of the class.
            lines.Add(string.Empty);
            lines.Add("Blue = current IndependentTag bounding box");
            lines.Add("Green = per-TextNode content rectangles");
            lines.Add("Orange = union AABB of exported text rectangles");
            lines.Add("Red = per-TextNode glyph outline rectangles");
            lines.Add("Purple = tag head");

            return string.Join("\n", lines);
        }

        /// <summary>
        /// Overload for Revit boxes; it converts the box to a Bounds2D and draws through the
        /// Bounds2D overload.
        /// </summary>
        private static void DrawBoundingBox(
            Document doc,
            View view,
            BoundingBoxXYZ bbox,
            double zFeet,
            Color color)
        {
            DrawBoundingBox(doc, view, Bounds2D.FromBoundingBox(bbox), zFeet, color);
        }

        /// <summary>
        /// Draws the axis-aligned box as four detail lines, corner to corner counter-clockwise, all
        /// at zFeet.
        /// </summary>
        private static void DrawBoundingBox(
            Document doc,
            View view,
            Bounds2D bbox,
            double zFeet,
            Color color)
        {
            var p1 = new XYZ(bbox.MinX, bbox.MinY, zFeet);
            var p2 = new XYZ(bbox.MaxX, bbox.MinY, zFeet);
            var p3 = new XYZ(bbox.MaxX, bbox.MaxY, zFeet);
            var p4 = new XYZ(bbox.MinX, bbox.MaxY, zFeet);

            TryCreateDetailLine(doc, view, p1, p2, color);
            TryCreateDetailLine(doc, view, p2, p3, color);
            TryCreateDetailLine(doc, view, p3, p4, color);
            TryCreateDetailLine(doc, view, p4, p1, color);
        }

        /// <summary>
        /// Draws a closed polygon through the given corners at zFeet; fewer than four corners draws
        /// nothing.
        /// </summary>
        private static void DrawOrientedRectangle(
            Document doc,
            View view,
            IReadOnlyList<XYZ> corners,
            double zFeet,
            Color color)
        {
            if (corners.Count < 4)
            {
                return;
            }

            // The modulo closes the loop: with four corners the last pass joins corner 3 back to
            // corner 0.
            for (var i = 0; i < corners.Count; i++)
            {
                var start = new XYZ(corners[i].X, corners[i].Y, zFeet);
                var end = new XYZ(corners[(i + 1) % corners.Count].X, corners[(i + 1) % corners.Count].Y, zFeet);
                TryCreateDetailLine(doc, view, start, end, color);
            }
        }

        /// <summary>
        /// Draws a plus-shaped cross centred on center, using the center's own Z.
        /// </summary>
        private static void DrawMarker(
            Document doc,
            View view,
            XYZ center,
            Color color)
        {
            // The marker has a fixed model length, so its apparent size on screen changes with
            // view scale and zoom.
            var markerHalf = MmToFeet(MarkerHalfSizeMm);
            var start = new XYZ(center.X - markerHalf, center.Y, center.Z);
            var end = new XYZ(center.X + markerHalf, center.Y, center.Z);
            var startVertical = new XYZ(center.X, center.Y - markerHalf, center.Z);
            var endVertical = new XYZ(center.X, center.Y + markerHalf, center.Z);

            TryCreateDetailLine(doc, view, start, end, color);
            TryCreateDetailLine(doc, view, startVertical, endVertical, color);
        }

        /// <summary>
        /// Creates one coloured detail line in the view. It is a no-op when the two points are too
        /// close together, which covers zero-width boxes.
        /// </summary>
        private static void TryCreateDetailLine(
            Document doc,
            View view,
            XYZ start,
            XYZ end,
            Color color)
        {
            var dx = end.X - start.X;
            var dy = end.Y - start.Y;
            var dz = end.Z - start.Z;
            // A squared length below 1e-6 means a length below 0.001 ft (about 0.3 mm), which is
            // treated as degenerate and skipped.
            if (dx * dx + dy * dy + dz * dz < 1e-6)
            {
                return;
            }

            try
            {
                var curve = doc.Create.NewDetailCurve(view, Line.CreateBound(start, end));
                // The colour is applied as a per-element view override on the new detail curve,
                // not through a line style.
                var overrides = new OverrideGraphicSettings();
                overrides.SetProjectionLineColor(color);
                view.SetElementOverrides(curve.Id, overrides);
            }
            catch
            {
                // Keep visual debug drawing best-effort.
            }
        }

        /// <summary>
        /// Conversions between millimetres and Revit's internal feet, using the exact 304.8 factor.
        /// </summary>
        private static double MmToFeet(double mm) => mm / MmPerFoot;
        private static double FeetToMm(double feet) => feet * MmPerFoot;
    }
}
