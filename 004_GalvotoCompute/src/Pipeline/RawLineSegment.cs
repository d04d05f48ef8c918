/*
 * Plain records for plan-view symbolic graphics: line segments with a stroke thickness, and filled
 * polygons given as vertex lists.
 */
namespace Galvoto.Compute.Pipeline;

// ThicknessMm 表示線條寬度。
public record RawLineSegment(RawPoint Start, RawPoint End, double ThicknessMm);

public record RawPlanFill(IReadOnlyList<RawPoint> Vertices);

// 平面視圖的 2D 線稿與填色
public record RawSymbolicGraphics(
    IReadOnlyList<RawLineSegment> Lines,
    IReadOnlyList<RawPlanFill> Fills);
