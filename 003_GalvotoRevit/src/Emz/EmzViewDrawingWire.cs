/*
 * Flattens a view drawing for sending. One pass sizes the outputs. A second pass copies each
 * element's raw segment bytes end to end into a single buffer, collects its texts into one list,
 * and appends a fixed-width row of integers that points into both by start index and count. Layer,
 * category, kind and trade names go out as lookup lists, and the rows refer to layers and
 * categories by position. Bounds are gathered in anchor-relative coordinates from segment boxes
 * and text anchors, then shifted by the frame anchor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Galvoto.Compute.Emz;

namespace Galvoto.Revit.Emz;

/// <summary>
/// Packs an EMZ view drawing into one segment byte buffer and a flat element table
/// with a fixed number of values per element.
/// </summary>
internal static class EmzViewDrawingWire
{
    /// <summary>
    /// This value is reported with the buffer so the receiver can step through it. For example, 100
    /// segments take 2400 bytes.
    /// </summary>
    private const int BufferBytesPerSegment = 24;
    /// <summary>
    /// This must equal the number of values each element appends in the main loop.
    /// </summary>
    private const int ElementWidth = 11;

    public static EmzViewDrawingWirePack Pack(EmzViewDrawing drawing)
    {
        if (drawing is null)
            throw new ArgumentNullException(nameof(drawing));

        // The count is kept as a long so the byte product below is computed without wrapping and
        // can be compared against int.MaxValue.
        long totalSegments = 0;
        int totalTexts = 0;
        foreach (var element in drawing.Elements)
        {
            totalSegments += element.Visual.Segments.SegmentCount;
            totalTexts += element.Visual.Texts.Count;
        }

        long segmentByteLength = totalSegments * BufferBytesPerSegment;
        if (segmentByteLength > int.MaxValue)
            throw new EmzViewDrawingException(
                $"The view draws {totalSegments:N0} lines, more than EMZ can send.");

        byte[] buffer = new byte[segmentByteLength];
        var texts = new List<EmzViewText>(totalTexts);
        var elements = new List<long>(drawing.Elements.Count * ElementWidth);
        var layerIndex = new Dictionary<string, int>(StringComparer.Ordinal);
        var layers = new List<EmzViewLayer>(drawing.Layers.Count);
        foreach (var layer in drawing.Layers)
        {
            // If a LayerId repeats, the later position wins in the lookup, while both entries stay
            // in the list.
            layerIndex[layer.LayerId] = layers.Count;
            layers.Add(new EmzViewLayer(
                layer.LayerId, layer.Name, layer.IsLink, layer.IsHalftone));
        }

        var categories = new List<string>();
        var categoryIndex = new Dictionary<string, int>(StringComparer.Ordinal);
        var kinds = new List<string>(Enum.GetNames(
            typeof(Galvoto.Revit.Pipeline.ViewVisuals.ViewVisualKind)));
        var trades = new List<string>();
        foreach (EmzTrade t in Enum.GetValues(typeof(EmzTrade)))
            trades.Add(JsonNamingPolicy.KebabCaseLower.ConvertName(t.ToString()));

        double minX = double.PositiveInfinity;
        double minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity;
        double maxY = double.NegativeInfinity;
        int byteOffset = 0;
        int seg = 0;

        foreach (var element in drawing.Elements)
        {
            var visual = element.Visual;
            if (!layerIndex.TryGetValue(element.LayerId, out int layer))
                throw new EmzViewDrawingException(
                    $"Element {visual.ElementId} is on unknown layer '{element.LayerId}'.");

            // A null category shares the code of an empty one, and codes are handed out in order
            // of first appearance.
            string category = visual.CategoryName ?? "";
            if (!categoryIndex.TryGetValue(category, out int categoryCode))
            {
                categoryCode = categories.Count;
                categoryIndex[category] = categoryCode;
                categories.Add(category);
            }

            var b = visual.Segments;
            int elementSegmentCount = b.SegmentCount;
            if (elementSegmentCount > 0)
            {
                System.Buffer.BlockCopy(
                    b.RawBytes, 0, buffer, byteOffset, b.ByteLength);
                byteOffset += b.ByteLength;
                // An element without bounds still sends its bytes but leaves the extent unchanged.
                if (b.HasBounds)
                {
                    minX = Math.Min(minX, b.MinX);
                    minY = Math.Min(minY, b.MinY);
                    maxX = Math.Max(maxX, b.MaxX);
                    maxY = Math.Max(maxY, b.MaxY);
                }
            }

            int textIndex = texts.Count;
            foreach (var t in visual.Texts)
            {
                texts.Add(new EmzViewText(
                    t.X, t.Y, t.Text, t.HeightMm, t.AngleRad, t.Color,
                    t.UpAngleRad, t.HAlign, t.VAlign, t.WidthScale,
                    t.BoxWidthMm, t.BoxHeightMm, t.Font, t.Bold, t.Italic));

                // Texts widen the extent only by their anchor point, not by their size or
                // rotation.
                minX = Math.Min(minX, t.X);
                minY = Math.Min(minY, t.Y);
                maxX = Math.Max(maxX, t.X);
                maxY = Math.Max(maxY, t.Y);
            }

            elements.Add(visual.ElementId);
            elements.Add(visual.LinkInstanceId);
            elements.Add(layer);
            elements.Add(categoryCode);
            elements.Add((byte)visual.Kind);
            elements.Add((int)element.Trade);
            // Bit 0 marks halftone and bit 1 marks MayBlock, so an element with both set gets 3.
            elements.Add((element.IsHalftone ? 1 : 0) | (element.MayBlock ? 2 : 0));
            // This start is a segment index, not a byte offset. Multiply it by
            // BufferBytesPerSegment to reach the bytes.
            elements.Add(seg);
            elements.Add(elementSegmentCount);
            elements.Add(textIndex);
            elements.Add(visual.Texts.Count);
            seg += elementSegmentCount;
        }

        // Belt and braces: zero geometry must not produce sentinel-filled bounds.
        var frame = drawing.Frame;
        // minX stays infinite only when no segment bounds or text widened the extent, so the
        // bounds collapse to the anchor point.
        EmzRect drawingBounds = double.IsInfinity(minX)
            ? new EmzRect(frame.AnchorX, frame.AnchorY, frame.AnchorX, frame.AnchorY)
            : new EmzRect(minX + frame.AnchorX, minY + frame.AnchorY,
                          maxX + frame.AnchorX, maxY + frame.AnchorY);

        return new EmzViewDrawingWirePack(new EmzViewDrawingInfo(
            frame.AnchorX,
            frame.AnchorY,
            seg,
            BufferBytesPerSegment,
            drawingBounds,
            layers,
            categories,
            kinds,
            trades,
            ElementWidth,
            elements,
            texts),
            buffer);
    }
}
