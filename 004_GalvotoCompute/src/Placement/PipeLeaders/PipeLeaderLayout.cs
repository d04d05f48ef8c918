/*
 * Checks candidate pipe leader layouts for collisions and keeps a record of the ones already
 * placed. A layout stores its boxes in (right, up) millimetres from an origin, and ToPlan maps
 * them to plan coordinates along the view's right direction. PipeLeaderObstacles turns text boxes,
 * leader segments and the oval into oriented boxes, grown by a clearance. It tests them against a
 * SpatialIndex and against the placed combs. PlacedComb freezes a layout's boxes at zero clearance
 * under one bounding envelope. PipeLeaderPlacedCombs holds those records, so a comb only blocks
 * later layouts once it has been added.
 */
namespace Galvoto.Compute.Placement.PipeLeaders;

using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement.Math;

/// <summary>一つの牽引線群について、引出線と文字の箱を並べたレイアウト。</summary>
public sealed record PipeLeaderLayout(
    bool Succeeded,
    string FailureReason,
    PipeLeaderSide Side,
    PipeLeaderShape Shape,
    double LegSpacingUsedMm,
    IReadOnlyList<PipeLeader> Leaders,
    PipeLeaderBox TagBlockBox,
    PipeLeaderBox TotalBox,
    Vector2D ViewRightDirection,
    Point2D OriginMm)
{
    /// <summary>この形について、認められた横ずらしの上限 (mm)。</summary>
    public double MaxAlongShiftMm { get; set; }

    /// <summary>引出線のずらし量。</summary>
    public PipeLeaderOffsets Offsets { get; set; } = PipeLeaderOffsets.None;

    /// <summary>この枝から入る向き。</summary>
    public PipeLeaderDeparture Departure { get; set; } = PipeLeaderDeparture.Perpendicular;

    /// <summary>配管芯を囲む楕円。</summary>
    public PipeLeaderOval? Oval { get; set; }

    /// <summary>読み方だけの助記の書き入れ、なければ null。</summary>
    public PipeLeaderReadingNote? ReadingNote { get; set; }

    /// <summary>番号を省いた枝の、行を共有する文字列の箱。</summary>
    public IReadOnlyList<PipeLeaderSharedRowBox> SharedRowBoxes { get; set; } = [];

    /// <summary>原点から数えた (right, up) mm を平面座標へ。</summary>
    public Point2D ToPlan(double rightMm, double upMm) =>
        OriginMm + ViewRightDirection * rightMm
        + ViewRightDirection.Rotate90CCW() * upMm;
}

/// <summary>枝の引出線・助記を障害物に対して判定する。</summary>
internal static class PipeLeaderObstacles
{
    /// <summary>文字の箱 (ラベル・共有行・助記) のどれかが、図の要素や
    /// これまでに置いた牽引線群に掛かるか。</summary>
    public static bool AnyTagBlocked(
        PipeLeaderLayout layout, SpatialIndex index, PipeLeaderPlacedCombs combs,
        double clearanceMm)
    {
        // Boxes are checked in this order: leader tag boxes, then shared-row boxes, then the
        // reading note. The first blocked box ends the search, so a layout with no text boxes is
        // never reported as blocked.
        foreach (var box in TextBoxes(layout))
        {
            var envelope = ToObb(layout, box, clearanceMm);
            // Any drawing element blocks a text box, not only annotations. Leader bodies below are
            // stricter about which elements count.
            if (FirstHit(envelope, index) is not null)
            {
                return true;
            }
            if (combs.AnyOverlap(envelope))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>最初に当たった要素を表す識別子。</summary>
    internal static string? FirstTagBlockerDescription(
        PipeLeaderLayout layout, SpatialIndex index,
        PipeLeaderPlacedCombs combs, double clearanceMm)
    {
        foreach (var box in TextBoxes(layout))
        {
            var envelope = ToObb(layout, box, clearanceMm);
            // For the same box, a drawing element is reported before a placed comb. Only the first
            // matching index entry is used, so the text depends on the order the index returns
            // entries, e.g. "view-element:{id}:{kind}".
            if (FirstHit(envelope, index) is { } hit)
            {
                return $"view-element:{hit.ElementId}:{hit.Kind}";
            }
            var neighbour = combs.Overlapping(envelope).FirstOrDefault();
            if (neighbour is not null)
            {
                return $"placed-comb:{neighbour.Key}";
            }
        }
        return null;
    }

    /// <summary>
    /// Yields lazily in the same order the blocking checks rely on: each leader's tag box, then
    /// shared-row boxes, then the optional reading note.
    /// </summary>
    private static IEnumerable<PipeLeaderBox> TextBoxes(PipeLeaderLayout layout)
    {
        foreach (var leader in layout.Leaders)
        {
            yield return leader.TagBox;
        }
        foreach (var box in layout.SharedRowBoxes)
        {
            yield return box.Box;
        }
        if (layout.ReadingNote is { } note)
        {
            yield return note.Box;
        }
    }

    /// <summary>引出線 (楕円を含む) の本体が、文字の箱・他の牽引線群に掛かるか。</summary>
    public static bool AnyLeaderHitsTextOrLeader(
        PipeLeaderLayout layout, SpatialIndex index,
        PipeLeaderPlacedCombs combs, double clearanceMm)
    {
        foreach (var swept in SweptBoxes(layout, clearanceMm))
        {
            foreach (var hit in Hits(swept, index))
            {
                // Only annotation elements block a leader body here. Other elements the leader
                // passes over are counted by the crossing methods instead.
                if (hit.IsAnnotation)
                {
                    return true;
                }
            }
            if (combs.AnyOverlap(swept))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>引出線の本体に最初に当たった文字や牽引線群を表す識別子。</summary>
    internal static string? FirstLeaderBlockerDescription(
        PipeLeaderLayout layout, SpatialIndex index,
        PipeLeaderPlacedCombs combs, double clearanceMm)
    {
        foreach (var swept in SweptBoxes(layout, clearanceMm))
        {
            foreach (var hit in Hits(swept, index))
            {
                if (hit.IsAnnotation)
                {
                    return $"view-element:{hit.ElementId}:{hit.Kind}";
                }
            }
            var neighbour = combs.Overlapping(swept).FirstOrDefault();
            if (neighbour is not null)
            {
                return $"placed-comb:{neighbour.Key}";
            }
        }
        return null;
    }

    /// <summary>引出線の本体が横切る図形の一覧。文字の箱は入らない。</summary>
    public static IReadOnlyList<PipeLeaderCrossing> ElementCrossings(
        PipeLeaderLayout layout, SpatialIndex index,
        ISet<ElementKey> ownElementIds, double clearanceMm)
    {
        var crossings = new List<PipeLeaderCrossing>();
        CollectElementCrossings(layout, index, ownElementIds, clearanceMm, crossings);
        return crossings;
    }

    /// <summary>引出線の本体が横切る図形の数。文字の箱は入らない。</summary>
    public static int CountElementCrossings(
        PipeLeaderLayout layout, SpatialIndex index,
        ISet<ElementKey> ownElementIds, double clearanceMm) =>
        CollectElementCrossings(layout, index, ownElementIds, clearanceMm, null);

    /// <summary>
    /// Annotations and the branch's own elements are skipped. The seen set counts an element once
    /// even when several segments or the oval hit it: a pipe crossed by both segments of one leader
    /// gives 1. With crossings null, only the count is produced.
    /// </summary>
    private static int CollectElementCrossings(
        PipeLeaderLayout layout, SpatialIndex index,
        ISet<ElementKey> ownElementIds, double clearanceMm,
        ICollection<PipeLeaderCrossing>? crossings)
    {
        var count = 0;
        var seen = new HashSet<ElementKey>();
        foreach (var swept in SweptBoxes(layout, clearanceMm))
        {
            foreach (var hit in Hits(swept, index))
            {
                if (hit.IsAnnotation || ownElementIds.Contains(hit.ElementId))
                {
                    continue;
                }
                if (seen.Add(hit.ElementId))
                {
                    count++;
                    crossings?.Add(new PipeLeaderCrossing(hit.ElementId));
                }
            }
        }
        return count;
    }

    /// <summary>
    /// Returns the first clearance in ladderMm order at which the grown tag block box hits no
    /// drawing element and no placed comb. With a ladder of [3, 2, 1] where only 1 is free, it
    /// returns 1. A null TagBlockBox, an empty ladder or no fitting value gives 0.
    /// </summary>
    public static double ClearRoomMm(
        PipeLeaderLayout layout, SpatialIndex index, PipeLeaderPlacedCombs combs,
        IReadOnlyList<double> ladderMm)
    {
        var box = layout.TagBlockBox;
        if (box is null)
        {
            return 0.0;
        }
        foreach (var clearanceMm in ladderMm)
        {
            var envelope = ToObb(layout, box, clearanceMm);
            if (FirstHit(envelope, index) is null && !combs.AnyOverlap(envelope))
            {
                return clearanceMm;
            }
        }
        return 0.0;
    }

    /// <summary>引出線の各線分と楕円を、余白の分だけ太らせた箱。</summary>
    private static IEnumerable<OBB> SweptBoxes(PipeLeaderLayout layout, double clearanceMm)
    {
        foreach (var (from, to) in Segments(layout))
        {
            yield return Thicken(from, to, clearanceMm);
        }
        // The oval is tested as the rectangle around it, so its corners outside the ellipse also
        // count as hits.
        if (layout.Oval is { } oval)
        {
            yield return ToObb(oval, clearanceMm);
        }
    }

    /// <summary>配管芯を囲む楕円を、余白の分だけ広げた箱にする。</summary>
    public static OBB ToObb(PipeLeaderOval oval, double clearanceMm) => new(
        oval.CentreMm,
        oval.AcrossDirection,
        oval.AcrossDirection.Rotate90CCW(),
        oval.AcrossRadiusMm + clearanceMm,
        oval.AlongRadiusMm + clearanceMm);

    /// <summary>各引出線の付け根から屈曲点、屈曲点から終点への線分。
    /// 屈曲点がなければ終点を使う。</summary>
    private static IEnumerable<(Point2D From, Point2D To)> Segments(
        PipeLeaderLayout layout)
    {
        foreach (var leader in layout.Leaders)
        {
            var end = leader.DrawnEndPoint;
            // With no elbow the corner equals the end, so the second segment has zero length and
            // is handled by the short-segment case in Thicken.
            var corner = leader.ElbowPoint ?? end;
            yield return (leader.AttachPoint, corner);
            yield return (corner, end);
        }
    }

    /// <summary>線分を余白の二倍の幅で太らせた箱。短すぎる線分は横向きの箱にする。</summary>
    public static OBB Thicken(Point2D from, Point2D to, double clearanceMm)
    {
        // The width is twice the clearance but at least 1 mm: clearance 0.3 gives 1.0 mm and
        // clearance 2 gives 4 mm.
        var widthMm = System.Math.Max(1.0, clearanceMm * 2.0);
        var d = to - from;
        // Segments of 1 mm or less become a box from the start point to one millimetre along plan
        // +X, so even a point still occupies area.
        var direction = d.Length > 1.0 ? to : from + new Vector2D(1.0, 0.0);
        return OBB.FromLineAndWidth(from, direction, widthMm);
    }

    private static SpatialEntry? FirstHit(OBB box, SpatialIndex index)
    {
        foreach (var hit in Hits(box, index))
        {
            return hit;
        }
        return null;
    }

    private static IEnumerable<SpatialEntry> Hits(OBB box, SpatialIndex index)
    {
        foreach (var entry in index.Query(box.ToAABB()))
        {
            // This is the exact test after the AABB query. It prefers the entry's oriented box,
            // then a non-empty convex polygon, and falls back to the axis-aligned bounding box.
            var hit = entry.OrientedBox is { } oriented
                ? CollisionMath.IntersectsWithMTV(box, oriented).Item1
                : entry.ConvexPolygon is { Length: > 0 } polygon
                    ? CollisionMath.IntersectsWithMTV(box, polygon).Item1
                    : CollisionMath.Intersects(entry.BoundingBox, box);
            if (hit)
            {
                yield return entry;
            }
        }
    }

    /// <summary>レイアウト上の箱を、検知に使う傾いた OBB へ。</summary>
    public static OBB ToObb(PipeLeaderLayout layout, PipeLeaderBox box, double clearanceMm)
    {
        var right = layout.ViewRightDirection;
        var up = right.Rotate90CCW();
        // The centre is the midpoint of the box's ranges. A box spanning right 10..30 and up 0..4
        // is centred at ToPlan(20, 2).
        var center = layout.ToPlan(
            (box.RightMinMm + box.RightMaxMm) / 2.0,
            (box.UpMinMm + box.UpMaxMm) / 2.0);
        // Half-extents are grown by the clearance on every side, so the box stays aligned with the
        // view's right and up directions.
        return new OBB(center, right, up, box.WidthMm / 2.0 + clearanceMm, box.HeightMm / 2.0 + clearanceMm);
    }
}

/// <summary>一つの牽引線群の配置後の記録。</summary>
public sealed class PlacedComb
{
    public PlacedComb(int key, PipeLeaderLayout layout, double leaderWidthMm)
    {
        Key = key;
        Layout = layout;
        var boxes = new List<OBB>(layout.Leaders.Count);
        var runs = new List<OBB>(layout.Leaders.Count * 2);
        foreach (var leader in layout.Leaders)
        {
            // Stored boxes carry no clearance. A later layout's check adds its own clearance to
            // its own envelope.
            boxes.Add(PipeLeaderObstacles.ToObb(layout, leader.TagBox, 0.0));
            var end = leader.DrawnEndPoint;
            var corner = leader.ElbowPoint ?? end;
            AddRun(runs, leader.AttachPoint, corner, leaderWidthMm);
            AddRun(runs, corner, end, leaderWidthMm);
        }
        foreach (var box in layout.SharedRowBoxes)
        {
            boxes.Add(PipeLeaderObstacles.ToObb(layout, box.Box, 0.0));
        }
        if (layout.ReadingNote is { } note)
        {
            boxes.Add(PipeLeaderObstacles.ToObb(layout, note.Box, 0.0));
        }
        if (layout.Oval is { } oval)
        {
            runs.Add(PipeLeaderObstacles.ToObb(oval, 0.0));
        }
        TagBoxes = boxes;
        LeaderRuns = runs;
        // The envelope lets Overlapping skip a comb with one rectangle test before checking its
        // boxes one by one.
        Envelope = Envelope2D.Around(boxes.Concat(runs));
    }

    public int Key { get; }

    public PipeLeaderLayout Layout { get; }

    /// <summary>ラベル・共有行・助記の箱。</summary>
    public IReadOnlyList<OBB> TagBoxes { get; }

    /// <summary>引出線を線幅で太らせた箱と、楕円の箱。</summary>
    public IReadOnlyList<OBB> LeaderRuns { get; }

    public Rect2D Envelope { get; }

    private static void AddRun(List<OBB> runs, Point2D from, Point2D to, double widthMm)
    {
        // Runs of 1 mm or less are dropped rather than widened as Thicken does, so a leader
        // without an elbow records only its first run.
        if ((to - from).Length <= 1.0)
        {
            return;
        }
        runs.Add(OBB.FromLineAndWidth(from, to, System.Math.Max(1.0, widthMm)));
    }
}

/// <summary>既に引出線を確定した牽引線群の集合。</summary>
public sealed class PipeLeaderPlacedCombs
{
    /// <summary>
    /// Combs are kept in insertion order. Add does not reject a key that is already present.
    /// </summary>
    private readonly List<PlacedComb> _combs = new();

    public IReadOnlyList<PlacedComb> All => _combs;

    public int Count => _combs.Count;

    public void Add(PlacedComb comb) => _combs.Add(comb);

    /// <summary>
    /// Removes every comb with this key and reports whether at least one was removed.
    /// </summary>
    public bool Remove(int key) => _combs.RemoveAll(comb => comb.Key == key) > 0;

    public PlacedComb? Find(int key) => _combs.FirstOrDefault(comb => comb.Key == key);

    public bool AnyOverlap(OBB box)
    {
        foreach (var _ in Overlapping(box))
        {
            return true;
        }
        return false;
    }

    /// <summary>箱が交わる牽引線群をすべて列挙する。</summary>
    public IEnumerable<PlacedComb> Overlapping(OBB box)
    {
        // Overlapping is lazy, so AnyOverlap stops at the first match and callers taking
        // FirstOrDefault get the earliest added comb.
        var envelope = box.ToAABB();
        foreach (var comb in _combs)
        {
            // Cheap rejection: a comb whose envelope misses the box's AABB cannot overlap, so its
            // boxes are not tested.
            if (!comb.Envelope.Intersects(envelope))
            {
                continue;
            }
            if (Hits(box, comb.TagBoxes) || Hits(box, comb.LeaderRuns))
            {
                yield return comb;
            }
        }
    }

    private static bool Hits(OBB box, IReadOnlyList<OBB> boxes)
    {
        foreach (var other in boxes)
        {
            if (CollisionMath.IntersectsWithMTV(box, other).Item1)
            {
                return true;
            }
        }
        return false;
    }
}

/// <summary>箱の群を囲む軸平行の矩形。箱がなければ零の矩形。</summary>
internal static class Envelope2D
{
    public static Rect2D Around(IEnumerable<OBB> boxes)
    {
        var minX = double.MaxValue; var minY = double.MaxValue;
        var maxX = double.MinValue; var maxY = double.MinValue;
        foreach (var box in boxes)
        {
            var envelope = box.ToAABB();
            if (envelope.MinX < minX) { minX = envelope.MinX; }
            if (envelope.MinY < minY) { minY = envelope.MinY; }
            if (envelope.MaxX > maxX) { maxX = envelope.MaxX; }
            if (envelope.MaxY > maxY) { maxY = envelope.MaxY; }
        }
        // With no boxes, min stays at MaxValue and max at MinValue, so minX > maxX and the zero
        // rectangle is returned.
        return minX > maxX
            ? new Rect2D(0.0, 0.0, 0.0, 0.0)
            : new Rect2D(minX, minY, maxX, maxY);
    }
}
