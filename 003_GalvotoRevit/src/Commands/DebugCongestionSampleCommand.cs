/*
 * Lets a developer drag a crossing box in a plan view, label that area as congested or fine, and
 * save a JSON snapshot of the tags and elements that touch it. Execute opens a scoped Revit
 * context and checks that the view is a ViewPlan. It then turns the picked box into view-aligned
 * millimetre bounds through ViewFrame and only afterwards asks for the label. BuildReport keeps
 * tags whose body, leader or host touches the selection, then elements whose boxes touch it, plus
 * the hosts of kept tags, and WriteReport saves the result to a timestamped file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;
using Galvoto.Revit.Pipeline;
using Galvoto.Revit.Runtime;

namespace Galvoto.Revit.Commands;

/// <summary>
/// Development-only congestion case recorder.
///
/// Captures the active plan view, the tags and the elements inside a selected
/// area, and writes them as a labelled JSON sample.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class DebugCongestionSampleCommand : IExternalCommand
{
  /// <summary>
  /// Revit's internal length unit is the foot, so model coordinates are multiplied by this to reach
  /// millimetres; for example, 10 ft becomes 3048 mm.
  /// </summary>
  private const double MillimetresPerFoot = 304.8;

  public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
  {
    try
    {
      var services = GalvotoApplication.EnsureServices();
      var scopeFactory = services.GetRequiredService<IRevitContextScopeFactory>();
      var contextAccessor = services.GetRequiredService<IRevitContextAccessor>();
      // The context is read inside this using block, which opened the scope for this command's
      // application, so the document and view come from the current Revit session.
      using (scopeFactory.BeginScope(new RevitCommandContext(commandData.Application)))
      {
        var context = contextAccessor.GetRequiredContext();
        Document document = context.Document
                        ?? throw new InvalidOperationException("DebugCongestionSampleCommand: no active document.");
        UIDocument uiDocument = context.UiDocument
                         ?? throw new InvalidOperationException("DebugCongestionSampleCommand: no active UI document.");
        View view = uiDocument.ActiveView
             ?? throw new InvalidOperationException("DebugCongestionSampleCommand: no active view.");
        // Any view that is not a ViewPlan ends with Cancelled rather than Failed, after a message
        // explaining which views are accepted.
        if (view is not ViewPlan)
        {
          TaskDialog.Show(
            "Galvoto Congestion Sample",
            "This command only works in a floor plan or ceiling plan view.");
          return Result.Cancelled;
        }

        // If the user presses Escape during the pick, Revit throws its OperationCanceledException,
        // which the first catch below turns into Cancelled.
        PickedBox selection = uiDocument.Selection.PickBox(
          PickBoxStyle.Crossing,
          "Drag around one area, including the nearby free space you want assessed.");
        var frame = ViewFrame.Create(view);
        // The two picked corners are projected into view axes and passed through Bounds.Covering,
        // so the drag direction does not matter. Width and Height are rounded to three decimals,
        // so a box dragged with no extent gives 0 and is rejected.
        Bounds selectedBounds = frame.BoundsFromModelPoints(selection.Min, selection.Max);
        if (selectedBounds.Width <= 0 || selectedBounds.Height <= 0)
        {
          TaskDialog.Show("Galvoto Congestion Sample", "The selected area has no usable size.");
          return Result.Cancelled;
        }
        // The label is requested only after the area is known to be usable; a null label means the
        // dialog was dismissed without a choice.
        string? label = AskForLabel();
        if (label is null) return Result.Cancelled;

        CongestionSampleReport report = BuildReport(document, view, frame, selectedBounds, label);
        // The view id becomes part of the file name, so samples from different views stay
        // distinguishable.
        string outputPath = WriteReport(report, label, view.Id.GetIdValue());
        TaskDialog.Show(
          "Galvoto Congestion Sample",
          $"Saved a {label} sample.\n\n" +
          $"Tags: {report.Tags.Count}\n" +
          $"Visible elements: {report.Elements.Count}\n\n" +
          outputPath);
        return Result.Succeeded;
      }
    }
    catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
    catch (Exception ex)
    {
      // Any other failure is logged in full, copied into Revit's message out-parameter and shown,
      // so the command reports Failed instead of throwing into Revit.
      Logger.Error($"Debug Congestion Sample: {ex}");
      message = "Debug Congestion Sample failed: " + ex.Message;
      TaskDialog.Show("Galvoto", message);
      return Result.Failed;
    }
  }

  /// <summary>
  /// Maps the two command links to the lowercase strings "congested" and "fine"; closing or
  /// cancelling the dialog gives null.
  /// </summary>
  private static string? AskForLabel()
  {
    var dialog = new TaskDialog("Galvoto Congestion Sample")
    {
      MainInstruction = "How should this selected area be labelled?",
      MainContent = "Choose based on the finished drawing, before looking at any measurements.",
      AllowCancellation = true
    };
    dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Congested",
      "This area should use coordinated outside placement.");
    dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Fine",
      "The current local placement is acceptable here.");
    return dialog.Show() switch
    {
      TaskDialogResult.CommandLink1 => "congested",
      TaskDialogResult.CommandLink2 => "fine",
      _ => null
    };
  }

  /// <summary>
  /// Builds the sample in two passes. Tags are filtered first, so their host ids are known before
  /// elements are scanned and can set IsTagHost and pull in off-selection hosts.
  /// </summary>
  private static CongestionSampleReport BuildReport(
    Document document, View view, ViewFrame frame, Bounds selection, string label)
  {
    var tags = new FilteredElementCollector(document, view.Id)
      .OfClass(typeof(IndependentTag))
      .WhereElementIsNotElementType()
      .Cast<IndependentTag>()
      .ToList();
    // ToDictionary throws if two obstacles share a TagElementId; such an exception reaches the
    // general catch in Execute and fails the whole command.
    var collectedObstacles = PreExistingTagObstacleCollector.Collect(document, view, null, null);
    var obstaclesByTagId = collectedObstacles.ToDictionary(obstacle => obstacle.TagElementId);
    var tagRows = new List<TagRow>();
    var tagHostIds = new HashSet<long>();

    foreach (IndependentTag tag in tags)
    {
      var hostIds = ReadHostIds(tag);
      Bounds? labelBounds = TryReadElementBounds(tag, view, frame);
      // A host counts only if it still resolves to an element and has a readable bounding box that
      // overlaps the selection.
      bool hostIntersects = hostIds.Any(hostId =>
      {
        Element? host = document.GetElement(RevitApiCompatibilityExtensions.CreateElementId(hostId));
        Bounds? bounds = host is null ? null : TryReadElementBounds(host, view, frame);
        return bounds is not null && bounds.Intersects(selection);
      });
      // When no obstacle matches this tag, obstacle stays null and the tag falls back to its
      // active-view bounding box for its body.
      obstaclesByTagId.TryGetValue(ElementKey.Host(tag.Id.GetIdValue()), out var obstacle);
      Coordinate[] bodyCorners = obstacle is null
        ? Array.Empty<Coordinate>()
        : obstacle.Footprint.Corners.Select(frame.FromModelMillimetres).ToArray();
      // Exported footprint corners are preferred because they exclude the leader. With no corners,
      // the label's view bounding box is used, and that box may include the leader.
      Bounds? bodyBounds = bodyCorners.Length == 0 ? labelBounds : Bounds.Covering(bodyCorners);
      List<Segment> leaderSegments = obstacle?.LeaderSegments.Select(segment =>
          new Segment(frame.FromModelMillimetres(segment.Start), frame.FromModelMillimetres(segment.End)))
        .ToList() ?? new List<Segment>();
      bool leaderIntersects = leaderSegments.Any(segment => SegmentIntersectsBounds(segment, selection));
      // A tag is kept if its body, any leader segment or any host touches the selection, so a tag
      // sitting outside the box is still captured when its host is inside.
      bool intersects = (bodyBounds is not null && bodyBounds.Intersects(selection))
        || leaderIntersects || hostIntersects;
      if (!intersects) continue;
      // Host ids are collected only from kept tags; the element passes below rely on this set.
      foreach (long hostId in hostIds) tagHostIds.Add(hostId);
      Element? type = SafeGetElement(document, tag.GetTypeId());
      // Paper size is model millimetres divided by the view scale; for example, a 2500 mm wide
      // body at scale 100 is 25 mm on the sheet.
      Size? size = bodyBounds is null
        ? null
        : new Size(bodyBounds.Width, bodyBounds.Height,
            bodyBounds.Width / view.Scale, bodyBounds.Height / view.Scale);
      tagRows.Add(new TagRow
      {
        Id = tag.Id.GetIdValue(),
        Category = Safe(() => tag.Category?.Name)!,
        Type = Safe(() => type?.Name)!,
        Text = Safe(() => tag.TagText)!,
        HostIds = hostIds,
        HasLeader = Safe(() => tag.HasLeader, false),
        HeadMm = Safe(() => frame.FromModelPoint(tag.TagHeadPosition)),
        RotationRadians = Safe(() => tag.GetRotationAngleOrAxis(), 0d),
        BodyMeasurement = obstacle is null
          ? "active-view bounding box; may include leader"
          : "leader-hidden exported footprint",
        BodyBoundsMm = bodyBounds,
        BodyCornersMm = bodyCorners,
        Size = size,
        LeaderSegmentsMm = leaderSegments
      });
    }

    // Keyed by element id, so a host reached by both the selection scan and the host pass below
    // appears once.
    var elements = new Dictionary<long, ElementRow>();
    foreach (Element element in new FilteredElementCollector(document, view.Id)
      .WhereElementIsNotElementType().ToElements())
    {
      // Tags are already reported in the tag rows, so they are left out of the element list.
      if (element is IndependentTag) continue;
      Bounds? bounds = TryReadElementBounds(element, view, frame);
      if (bounds is null || !bounds.Intersects(selection)) continue;
      ElementRow row = BuildElementRow(document, element, bounds, tagHostIds);
      elements[row.Id] = row;
    }

    // Adds hosts of kept tags whose own bounds lie outside the selection, provided they resolve
    // and have bounds. This way each such host appears among the elements.
    foreach (long hostId in tagHostIds)
    {
      if (elements.ContainsKey(hostId)) continue;
      Element? element = SafeGetElement(document, RevitApiCompatibilityExtensions.CreateElementId(hostId));
      if (element is null) continue;
      Bounds? bounds = TryReadElementBounds(element, view, frame);
      if (bounds is not null) elements[hostId] = BuildElementRow(document, element, bounds, tagHostIds);
    }

    // The capture time uses local time with no offset, in line with the CapturedAtLocal name.
    return new CongestionSampleReport
    {
      SchemaVersion = 1,
      Label = label,
      CapturedAtLocal = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss"),
      DocumentTitle = document.Title,
      DocumentPath = document.PathName,
      RevitVersion = document.Application.VersionNumber,
      View = new ViewRow
      {
        Id = view.Id.GetIdValue(), Name = view.Name, Type = view.ViewType.ToString(),
        Scale = view.Scale,
        RightDirectionModelXy = new Coordinate(Round(frame.RightX), Round(frame.RightY)),
        UpDirectionModelXy = new Coordinate(Round(frame.UpX), Round(frame.UpY))
      },
      Selection = new SelectionRow
      {
        BoundsMm = selection,
        WidthPaperMm = Round(selection.Width / view.Scale),
        HeightPaperMm = Round(selection.Height / view.Scale)
      },
      Tags = [.. tagRows.OrderBy(tag => tag.Id)],
      Elements = [.. elements.Values.OrderBy(element => element.Id)]
    };
  }

  /// <summary>
  /// Type data comes from the element's type id. SafeGetElement returns null for an invalid id, so
  /// elements without a type get null family and type names.
  /// </summary>
  private static ElementRow BuildElementRow(
    Document document, Element element, Bounds bounds, ISet<long> hostIds)
  {
    ElementType? type = SafeGetElement(document, element.GetTypeId()) as ElementType;
    return new ElementRow
    {
      Id = element.Id.GetIdValue(),
      RuntimeType = element.GetType().Name,
      Category = Safe(() => element.Category?.Name)!,
      CategoryType = Safe(() => element.Category?.CategoryType.ToString())!,
      Family = Safe(() => type?.FamilyName)!,
      Type = Safe(() => type?.Name)!,
      IsViewSpecific = Safe(() => element.ViewSpecific, false),
      IsTagHost = hostIds.Contains(element.Id.GetIdValue()),
      BoundsMm = bounds,
      WidthPaperMm = Round(bounds.Width / document.ActiveView.Scale),
      HeightPaperMm = Round(bounds.Height / document.ActiveView.Scale)
    };
  }

  /// <summary>
  /// Keeps only positive ids, removes duplicates and sorts them. Any exception gives an empty list,
  /// so that tag can then be kept only through its body or leader.
  /// </summary>
  private static IReadOnlyList<long> ReadHostIds(IndependentTag tag)
  {
    try
    {
      return tag.GetTaggedLocalElementIdsCompat()
        .Select(id => id.GetIdValue())
        .Where(id => id > 0)
        .Distinct()
        .OrderBy(id => id)
        .ToList();
    }
    catch { return Array.Empty<long>(); }
  }

  /// <summary>
  /// The view-specific box is tried first, so the size reflects what the view shows; the model box
  /// is the fallback. A null box or any exception returns null, and the caller then skips the
  /// element.
  /// </summary>
  private static Bounds? TryReadElementBounds(Element element, View view, ViewFrame frame)
  {
    try
    {
      BoundingBoxXYZ? box = element.get_BoundingBox(view);
      box ??= element.get_BoundingBox(null);
      if (box is null) return null;
      return frame.BoundsFromBoundingBox(box);
    }
    catch { return null; }
  }

  /// <summary>
  /// Samples go to a congestion-samples folder under the app data directory, which is created if
  /// missing. Millisecond precision in the timestamp keeps two saves in the same second apart.
  /// </summary>
  private static string WriteReport(CongestionSampleReport report, string label, long viewId)
  {
    string directory = Path.Combine(TrailPaths.AppDataDirectory, "congestion-samples");
    Directory.CreateDirectory(directory);
    string fileName = $"{DateTime.Now:yyyyMMdd-HHmmss-fff}-{label}-view-{viewId}.json";
    string path = Path.Combine(directory, fileName);
    File.WriteAllText(path, JsonSerializer.Serialize(report, JsonOptions));
    return path;
  }

  private static Element? SafeGetElement(Document document, ElementId id)
  {
    // An invalid id returns null without calling GetElement, and any lookup exception also gives
    // null.
    try { return id == ElementId.InvalidElementId ? null : document.GetElement(id); }
    catch { return null; }
  }

  /// <summary>Reads a development diagnostic field without allowing one Revit
  /// implementation detail for one element type to abort the whole sample.</summary>
  private static T? Safe<T>(Func<T?> read) where T : class
  {
    try { return read(); }
    catch { return null; }
  }

  private static T Safe<T>(Func<T> read, T fallback) where T : struct
  {
    // This is the value-type counterpart of the helper above. Since a struct cannot be null, the
    // caller supplies the fallback; for example, HasLeader becomes false.
    try { return read(); }
    catch { return fallback; }
  }

  /// <summary>
  /// A segment that has an endpoint inside the box counts immediately, which also covers segments
  /// lying wholly inside. Otherwise the segment must cross one of the four box edges, taken in
  /// turn.
  /// </summary>
  private static bool SegmentIntersectsBounds(Segment segment, Bounds bounds)
  {
    if (bounds.Contains(segment.Start) || bounds.Contains(segment.End)) return true;
    return LinesIntersect(segment.Start, segment.End, new Coordinate(bounds.MinU, bounds.MinV), new Coordinate(bounds.MaxU, bounds.MinV))
      || LinesIntersect(segment.Start, segment.End, new Coordinate(bounds.MaxU, bounds.MinV), new Coordinate(bounds.MaxU, bounds.MaxV))
      || LinesIntersect(segment.Start, segment.End, new Coordinate(bounds.MaxU, bounds.MaxV), new Coordinate(bounds.MinU, bounds.MaxV))
      || LinesIntersect(segment.Start, segment.End, new Coordinate(bounds.MinU, bounds.MaxV), new Coordinate(bounds.MinU, bounds.MinV));
  }

  /// <summary>
  /// This is an orientation test. Each product is at most zero when one segment's endpoints lie on
  /// opposite sides of, or on, the other's line. For a=(0,0), b=(2,2), c=(0,2), d=(2,0), d1=4 and
  /// d2=-4, and d3=-4 and d4=4, so both products are -16 and the result is true.
  /// </summary>
  private static bool LinesIntersect(Coordinate a, Coordinate b, Coordinate c, Coordinate d)
  {
    static double Cross(Coordinate p, Coordinate q, Coordinate r) =>
      ((q.U - p.U) * (r.V - p.V)) - ((q.V - p.V) * (r.U - p.U));
    double d1 = Cross(a, b, c), d2 = Cross(a, b, d), d3 = Cross(c, d, a), d4 = Cross(c, d, b);
    return d1 * d2 <= 0 && d3 * d4 <= 0;
  }

  /// <summary>
  /// Three decimals of a millimetre is the precision used for every coordinate and size in the
  /// sample.
  /// </summary>
  private static double Round(double value) => Math.Round(value, 3);

  /// <summary>
  /// Holds the view's right and up directions projected onto the model XY plane and scaled to unit
  /// length. Model millimetres then become view-axis coordinates by dot products.
  /// </summary>
  private sealed class ViewFrame
  {
    private ViewFrame(double rightX, double rightY, double upX, double upY)
    {
      RightX = rightX; RightY = rightY; UpX = upX; UpY = upY;
    }

    public double RightX { get; }
    public double RightY { get; }
    public double UpX { get; }
    public double UpY { get; }

    public static ViewFrame Create(View view)
    {
      // The Z components are dropped before normalising. A direction with no XY component cannot
      // form a plan frame, so it throws, and Execute reports the command as failed.
      double rightLength = Math.Sqrt((view.RightDirection.X * view.RightDirection.X) +
                                     (view.RightDirection.Y * view.RightDirection.Y));
      double upLength = Math.Sqrt((view.UpDirection.X * view.UpDirection.X) +
                                  (view.UpDirection.Y * view.UpDirection.Y));
      if (rightLength <= 0 || upLength <= 0)
        throw new InvalidOperationException("The active view has no usable 2D coordinate frame.");
      return new ViewFrame(
        view.RightDirection.X / rightLength,
        view.RightDirection.Y / rightLength,
        view.UpDirection.X / upLength,
        view.UpDirection.Y / upLength);
    }

    public Coordinate FromModelPoint(XYZ point)
    {
      // Keep coordinates in the same unit as selection bounds and exported
      // geometry. Direct Revit units are imperial feet.
      double x = point.X * MillimetresPerFoot;
      double y = point.Y * MillimetresPerFoot;
      return FromModelMillimetres(x, y);
    }

    public Coordinate FromModelMillimetres(Point2D point) =>
      FromModelMillimetres(point.X, point.Y);

    /// <summary>
    /// U is the dot product with the right direction and V with the up direction. For right=(0,1)
    /// and up=(-1,0), the model point (1000, 500) mm maps to U=500 and V=-1000.
    /// </summary>
    private Coordinate FromModelMillimetres(double xMm, double yMm) => new(
      Round((xMm * RightX) + (yMm * RightY)),
      Round((xMm * UpX) + (yMm * UpY)));

    public Bounds BoundsFromModelPoints(XYZ first, XYZ second) =>
      Bounds.Covering([FromModelPoint(first), FromModelPoint(second)]);

    /// <summary>
    /// All eight corners are passed through the box's transform before projection. This way a box
    /// in a rotated local frame still yields bounds that cover it in view axes.
    /// </summary>
    public Bounds BoundsFromBoundingBox(BoundingBoxXYZ box)
    {
      var corners = new List<Coordinate>(8);
      foreach (double x in new[] { box.Min.X, box.Max.X })
        foreach (double y in new[] { box.Min.Y, box.Max.Y })
          foreach (double z in new[] { box.Min.Z, box.Max.Z })
            corners.Add(FromModelPoint(box.Transform.OfPoint(new XYZ(x, y, z))));
      return Bounds.Covering(corners);
    }
  }

  /// <summary>
  /// Root object of the sample; JsonOptions writes its property names in camelCase.
  /// </summary>
  private sealed class CongestionSampleReport
  {
    public int SchemaVersion { get; init; }
    public string Label { get; init; } = "";
    public string CapturedAtLocal { get; init; } = "";
    public string DocumentTitle { get; init; } = "";
    public string DocumentPath { get; init; } = "";
    public string RevitVersion { get; init; } = "";
    public ViewRow View { get; init; } = new();
    public SelectionRow Selection { get; init; } = new();
    public IReadOnlyList<TagRow> Tags { get; init; } = [];
    public IReadOnlyList<ElementRow> Elements { get; init; } = [];
  }

  private sealed class ViewRow
  {
    public long Id { get; init; }
    public string Name { get; init; } = "";
    public string Type { get; init; } = "";
    public int Scale { get; init; }
    public Coordinate RightDirectionModelXy { get; init; } = new(0, 0);
    public Coordinate UpDirectionModelXy { get; init; } = new(0, 0);
  }

  private sealed class SelectionRow
  {
    public Bounds BoundsMm { get; init; } = new(0, 0, 0, 0);
    public double WidthPaperMm { get; init; }
    public double HeightPaperMm { get; init; }
  }

  private sealed class TagRow
  {
    public long Id { get; init; }
    public string? Category { get; init; }
    public string? Type { get; init; }
    public string? Text { get; init; }
    public IReadOnlyList<long> HostIds { get; init; } = [];
    public bool HasLeader { get; init; }
    public Coordinate? HeadMm { get; init; }
    public double RotationRadians { get; init; }
    public string BodyMeasurement { get; init; } = "";
    public Bounds? BodyBoundsMm { get; init; }
    public Size? Size { get; init; }
    public IReadOnlyList<Coordinate> BodyCornersMm { get; init; } = [];
    public IReadOnlyList<Segment> LeaderSegmentsMm { get; init; } = [];
  }

  private sealed class ElementRow
  {
    public long Id { get; init; }
    public string RuntimeType { get; init; } = "";
    public string? Category { get; init; }
    public string? CategoryType { get; init; }
    public string? Family { get; init; }
    public string? Type { get; init; }
    public bool IsViewSpecific { get; init; }
    public bool IsTagHost { get; init; }
    public Bounds BoundsMm { get; init; } = new(0, 0, 0, 0);
    public double WidthPaperMm { get; init; }
    public double HeightPaperMm { get; init; }
  }

  private sealed record Coordinate(double U, double V);

  private sealed record Segment(Coordinate Start, Coordinate End);

  private sealed record Size(
    double WidthModelMm,
    double HeightModelMm,
    double WidthPaperMm,
    double HeightPaperMm);

  /// <summary>
  /// Stored in view-axis millimetres, with Min values at or below Max values when built by
  /// Covering.
  /// </summary>
  private sealed record Bounds(double MinU, double MinV, double MaxU, double MaxV)
  {
    public double Width => Round(MaxU - MinU);
    public double Height => Round(MaxV - MinV);

    /// <summary>
    /// Edges are inclusive, so two boxes that only touch along a side still intersect.
    /// </summary>
    public bool Intersects(Bounds other) =>
      MinU <= other.MaxU && MaxU >= other.MinU &&
      MinV <= other.MaxV && MaxV >= other.MinV;

    public bool Contains(Coordinate point) =>
      point.U >= MinU && point.U <= MaxU && point.V >= MinV && point.V <= MaxV;

    /// <summary>
    /// Every corner is rounded to three decimals, and an empty input throws instead of producing a
    /// meaningless box.
    /// </summary>
    public static Bounds Covering(IEnumerable<Coordinate> coordinates)
    {
      var value = coordinates.ToList();
      if (value.Count == 0) throw new ArgumentException("At least one point is required.", nameof(coordinates));
      return new(
        Round(value.Min(point => point.U)), Round(value.Min(point => point.V)),
        Round(value.Max(point => point.U)), Round(value.Max(point => point.V)));
    }
  }

  /// <summary>
  /// Indented camelCase output keeps the saved samples readable by hand.
  /// </summary>
  private static readonly JsonSerializerOptions JsonOptions = new()
  {
    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    WriteIndented = true
  };
}
