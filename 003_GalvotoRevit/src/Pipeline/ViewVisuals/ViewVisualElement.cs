using System.Collections.Generic;

namespace Galvoto.Revit.Pipeline.ViewVisuals;

/// <summary>
/// Export 2D của MỘT element. Giữ id gốc — tầng compute phải biết geometry thuộc
/// đâu để gom/khử trùng, và merge từng phần làm mất id đó.
/// </summary>
internal sealed class ViewVisualElement
{
    public ViewVisualElement(long elementId, long linkInstanceId,
                             long categoryId, string categoryName,
                             ViewVisualKind kind)
    {
        ElementId = elementId;
        LinkInstanceId = linkInstanceId;
        CategoryId = categoryId;
        CategoryName = categoryName;
        Kind = kind;
    }

    public long ElementId { get; }
    public long LinkInstanceId { get; }
    public long CategoryId { get; }
    public string CategoryName { get; }
    /// <summary>Timing của CHÍNH element này.</summary>
    public long Ticks { get; set; }

    /// <summary>
    /// EmptyCopy carries this over, unlike the counters.
    /// </summary>
    public long CacheLinkKey { get; set; }

    public ViewVisualKind Kind { get; }

    public int FilledPolylines { get; set; }
    public int Skipped { get; set; }
    public int RefinedCurves { get; set; }
    public int FaceSegments { get; set; }

    public ViewVisualSegmentBuffer Segments { get; } = new(16);
    public List<ViewVisualText> Texts { get; } = new();

    /// <summary>
    /// Counters are ignored; only segments or texts count as output.
    /// </summary>
    public bool HasAny => Segments.SegmentCount > 0 || Texts.Count > 0;
    /// <summary>
    /// Keeps identity and CacheLinkKey. Counters, ticks, segments and texts start empty.
    /// </summary>
    public ViewVisualElement EmptyCopy() => new(
        ElementId, LinkInstanceId, CategoryId, CategoryName, Kind)
        { CacheLinkKey = CacheLinkKey };

    public bool IsAnnotation => Kind is ViewVisualKind.Annotation or ViewVisualKind.LinkedAnnotation;
    /// <summary>
    /// Pairs the link instance with the element id, so equal ids from different links stay
    /// distinct.
    /// </summary>
    public (long, long) Key => (LinkInstanceId, ElementId);
}
