using Autodesk.Revit.DB;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Logging;
using Galvoto.Revit.Adapters.Families;
using Galvoto.Revit.Fabrication;
using Galvoto.Revit.Pipeline;
using Galvoto.Revit.Runtime;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;
using DrawingFrame = Galvoto.Revit.Pipeline.ViewVisuals.ViewVisualsFrame;
using PreviewFamilyDocument = Autodesk.Revit.DB.Document;

namespace Galvoto.Revit.UI.ConfigEditor.Previews;

/// <summary>
/// The in-Revit source of the previews shown on the Element Setup screen: a type's own picture,
/// how the active view draws a placed instance, and how a tag prints on a host in that view.
///
/// <para>• What an instance draws is read back from the view's stored drawing; when that holds
/// nothing usable, the instance's geometry in the view is drawn instead.</para>
/// <para>• A tag is placed for a moment inside a transaction, read back and rolled back, so the
/// model keeps no trace of it.</para>
/// </summary>
internal sealed partial class RevitElementSetupPreviewSource : IDisposable
{
    /// <summary>Stored drawings can be read from this Revit version on.</summary>
    private const int MinimumDrawingYear = 2022;

    /// <summary>
    /// This caps how many instances are ranked by distance from the view centre.
    /// </summary>
    private const int MaxCandidateInstances = 200;
    /// <summary>
    /// Stroke-point budget for one sketch.
    /// </summary>
    private const int MaxSketchPoints = 40_000;
    /// <summary>
    /// A tag is tried on at most this many hosts, each from a different family.
    /// </summary>
    private const int MaxTagHosts = 3;

    /// <summary>The exact same line on every tile, which is the whole point of the notice.</summary>
    private const string PlacementFailedMessage =
        "Tag previews are off: Revit did not undo a preview tag.";

    private const string UnreadableDrawingMessage = "Could not read how this view draws it.";

    private const string ConditionalOnlyMessage =
        "This symbol only shows in the Revit view. Switch to Picture to see the family.";

    private const int MaxDrawingAttempts = 3;

    private const string TransactionRefusedMessage =
        "Revit did not let a tag be placed to preview it.";

    /// <summary>Model points are snapped to 1/1024 of a model unit, so copies of one point that differ
    /// only by rounding noise share one key.</summary>
    private const double SketchBuilderScale = 1024.0;

    /// <summary>How an element's drawing is framed in its tile.</summary>
    private const double ElementMargin = 0.5;
    /// <summary>
    /// The smallest and largest span handed to PreviewFraming for an element's window.
    /// </summary>
    private const double ElementMinimumSpan = 12;

    private const double ElementMaximumSpan = 70;

    /// <summary>How a tag's drawing is framed in its tile.</summary>
    private const double TagMargin = 0.35;
    /// <summary>
    /// The smallest and largest span handed to PreviewFraming for a tag's window.
    /// </summary>
    private const double TagMinimumSpan = 15;

    private const double TagMaximumSpan = 60;

    private const double PictureMargin = 0.08;

    private readonly RevitCommandContext _context;
    private readonly IRevitContextScopeFactory _scopes;
    private readonly PreviewFamilyDocument _document;
    private readonly Autodesk.Revit.DB.View? _view;
    /// <summary>
    /// Set once a tag placement fails to roll back; it stays set for the session.
    /// </summary>
    private bool _placementFailed;

    /// <summary>Opened with the reader and kept for the session.</summary>
    private DrawingFrame? _frame;

    /// <summary>
    /// Opened lazily on first use, like the frame and the view centre below.
    /// </summary>
    private StoredDrawingReader? _reader;
    private string? _readerFailure;
    private PreviewPoint? _viewCenter;

    /// <summary>Per group: its loaded types and its instances in the view.</summary>
    private readonly Dictionary<ElementGroup, GroupIndex> _groups = [];

    /// <summary>
    /// Tag symbols per group, read once on first use.
    /// </summary>
    private readonly Dictionary<ElementGroup, Dictionary<Identity, ElementId>> _tagSymbols = [];
    private readonly Dictionary<PreviewFamilyDocument, FabricationPaletteButtons> _paletteButtons = [];

    public RevitElementSetupPreviewSource(RevitCommandContext context, IRevitContextScopeFactory scopes)
    {
        ArgumentNullException.ThrowIfNull(context);
        _context = context;
        _scopes = scopes ?? throw new ArgumentNullException(nameof(scopes));
        _document = context.Document ?? throw new InvalidOperationException("No document is open.");
        _view = context.ActiveView;

        // Worked out once, because the document and active view are fixed for the session.
        InViewUnavailableReason = WhyViewCannotBeRead(_document, _view);
    }

    /// <summary>The preview source, or null when none can be made for this session.</summary>
    public static RevitElementSetupPreviewSource? TryCreate(
        RevitCommandContext context,
        IRevitContextScopeFactory scopes)
    {
        // Only a missing document or a Revit exception turns previews off; other exceptions still
        // propagate.
        try
        {
            return new RevitElementSetupPreviewSource(context, scopes);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ApplicationException)
        {
            Logger.Warn(
                "[ConfigEditor.Previews] previews are off for this session: "
                + $"{ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>Why drawings from the view are not available, or null when they are.</summary>
    public string? InViewUnavailableReason { get; }

    /// <summary>
    /// Dispose only drops cached objects and leaves the document untouched.
    /// </summary>
    public void Dispose()
    {
        _groups.Clear();
        _tagSymbols.Clear();
        _paletteButtons.Clear();
        _reader = null;
        _frame = null;
    }

    public ImageSource? ReadRowPicture(ElementPreviewSubject subject, int pixelSize)
    {
        using var scope = _scopes.BeginScope(_context);
        var index = Index(subject.Group);
        var part = index.FabricationPartFor(subject);
        if (part is not null)
        {
            // The palette button's own picture first; the shaded picture when there is none.
            return PaletteButtonPicture(part) ?? ShadedPicture(part, pixelSize);
        }

        return FamilyPicture(index, subject, pixelSize);
    }

    public ImageSource? ReadPanePicture(ElementPreviewSubject subject, int pixelSize)
    {
        using var scope = _scopes.BeginScope(_context);
        var index = Index(subject.Group);
        var part = index.FabricationPartFor(subject);
        if (part is not null)
        {
            // The shaded picture first; the palette button's picture when none could be drawn.
            return ShadedPicture(part, pixelSize) ?? PaletteButtonPicture(part);
        }

        return FamilyPicture(index, subject, pixelSize);
    }

    private static ImageSource? FamilyPicture(GroupIndex index, ElementPreviewSubject subject, int pixelSize)
    {
        var elementType = index.TypeFor(subject);
        if (elementType is null)
        {
            return null;
        }

        // A square size is asked for; a type with no picture gives null.
        using var image = elementType.GetPreviewImage(new System.Drawing.Size(pixelSize, pixelSize));
        return image is null ? null : ToFrozenImage(image);
    }

    /// <summary>The palette's own button picture for the part, with the buttons read once per document.</summary>
    private ImageSource? PaletteButtonPicture(FabricationPart part)
    {
        var document = part.Document;
        if (!_paletteButtons.TryGetValue(document, out var buttons))
        {
            // One FabricationPaletteButtons is kept per document, so a linked model's buttons are
            // read once.
            _paletteButtons[document] = buttons = new FabricationPaletteButtons(document);
        }

        // The bitmap can be disposed here because ToFrozenImage copies its pixels.
        using var bitmap = buttons.ImageFor(part);
        return bitmap is null ? null : ToFrozenImage(bitmap);
    }

    /// <summary>The part's own mesh painted shaded from the front-top-right; null when it has none.</summary>
    private static ImageSource? ShadedPicture(FabricationPart part, int pixelSize)
    {
        var triangles = new MeshTriangles();
        triangles.Add(part.get_Geometry(new Autodesk.Revit.DB.Options { DetailLevel = ViewDetailLevel.Fine }));
        var picture = ShadedModelPicture.Paint(triangles.Points, triangles.Facets, pixelSize, PictureMargin);
        if (picture.IsEmpty)
        {
            return null;
        }

        using var bitmap = new Bitmap(pixelSize, pixelSize, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using (var graphics = Graphics.FromImage(bitmap))
        using (var outline = new System.Drawing.Pen(System.Drawing.Color.FromArgb(255, 60, 60, 60), 1f))
        {
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            foreach (var step in picture.Steps)
            {
                var shade = (int)Math.Round(255 * Math.Max(0, Math.Min(1, step.Facet.Brightness)));
                using var fill = new SolidBrush(System.Drawing.Color.FromArgb(255, shade, shade, shade));
                graphics.FillPolygon(fill, [ToPixel(step.Facet.A), ToPixel(step.Facet.B), ToPixel(step.Facet.C)]);
                foreach (var (start, end) in step.Edges)
                {
                    graphics.DrawLine(outline, ToPixel(start), ToPixel(end));
                }
            }
        }

        return ToFrozenImage(bitmap);
    }

    private static PointF ToPixel(PreviewPoint point) => new((float)point.X, (float)point.Y);

    public PreviewDrawing ReadElementInView(ElementPreviewSubject subject, double aspect)
    {
        using var scope = _scopes.BeginScope(_context);

        if (!TryOpenReader(out var reader, out var frame, out var unavailable))
        {
            return PreviewDrawing.None(unavailable);
        }

        var index = Index(subject.Group);
        var candidates = NearestFirst(index.InstancesInView(subject), frame);
        var sawNothing = false;

        // The element's own drawn symbol is the nearest instance's view drawing; only when THAT element
        // draws nothing in this view is the next one tried.
        foreach (var placed in candidates.Take(3))
        {
            // A fresh builder for each candidate means strokes from an instance that drew nothing
            // never carry over to the next one.
            var builder = new SketchBuilder(frame, _view!.ViewDirection);
            // No stored drawing is read for an element from a linked model, so such an element is
            // drawn from its geometry.
            var stored = placed.Link is null ? reader.ReadDrawing(_view, placed.Element.Id) : null;
            // Despite its name, this is true when there is no stored drawing, when the drawing has
            // any conditional node, or when the element is a fabrication part. In those cases the
            // element's own geometry is tried before the stored drawing.
            var allConditional = stored is null
                || stored.ConditionalNodes > 0
                || placed.Element is FabricationPart;

            if (!allConditional)
            {
                builder.AddDrawing(stored!, isTag: false);
            }

            if (builder.IsEmpty)
            {
                builder.AddGeometry(placed.GeometryInHost(_view));
            }

            // This is the last resort: a conditional stored drawing is used only when the geometry
            // drew nothing either.
            if (builder.IsEmpty && allConditional && stored is not null)
            {
                builder.AddDrawing(stored, isTag: false);
            }

            var bounds = builder.Bounds();
            if (bounds.IsEmpty)
            {
                // Remembers that at least one instance drew nothing because its drawing was
                // conditional, so the final message can say so.
                sawNothing |= stored is not null && stored.ConditionalNodes > 0;
                continue;
            }

            var window = PreviewFraming.Frame(
                bounds,
                aspect,
                ElementMargin,
                ElementMinimumSpan,
                ElementMaximumSpan
            );
            return PreviewDrawing.Of(builder.Build(window));
        }

        return PreviewDrawing.None(
            sawNothing ? ConditionalOnlyMessage : UnreadableDrawingMessage
        );
    }

    /// <summary>Places each tag on the nearest instance of its host family in the view, reads how the view
    /// draws it and rolls the placement back. A tag that draws nothing or shows '?' is tried again on the
    /// next host; a placement that does not roll back turns tag previews off for the rest of the session.</summary>
    public IReadOnlyList<PreviewDrawing> ReadTagPreviews(
        IReadOnlyList<TagPreviewSubject> tags,
        double aspect)
    {
        using var scope = _scopes.BeginScope(_context);

        // Results are in the same order as tags, and every slot is given a drawing or a reason
        // before returning.
        var results = new PreviewDrawing[tags.Count];

        if (!TryOpenReader(out var reader, out var frame, out var unavailable))
        {
            return Fill(results, PreviewDrawing.None(unavailable));
        }

        if (_document!.IsReadOnly)
        {
            return Fill(results, PreviewDrawing.None(
                "This model is read-only, so tags cannot be placed to preview them."));
        }

        if (_placementFailed)
        {
            return Fill(results, PreviewDrawing.None(PlacementFailedMessage));
        }

        var hostsPerFamily = new Dictionary<(ElementGroup Group, string Host), IReadOnlyList<Host>>();
        var pending = new List<Placement>();

        for (var index = 0; index < tags.Count; index++)
        {
            var tag = tags[index];
            var hostKey = (tag.Group, tag.HostFamilyName);
            if (!hostsPerFamily.TryGetValue(hostKey, out var hosts))
            {
                // Hosts are found once per (group, host family) for each call, so tags sharing a
                // host family share its host list.
                hostsPerFamily[hostKey] = hosts = FindHosts(tag, frame);
            }

            if (hosts.Count == 0)
            {
                results[index] = PreviewDrawing.None(
                    "Nothing in this view to place this tag on.");
                continue;
            }

            if (!TagSymbols(tag.Group).TryGetValue(
                new Identity(tag.TagFamilyName, tag.TagTypeName), out var symbolId))
            {
                results[index] = PreviewDrawing.None("This tag type is no longer loaded in the project.");
                continue;
            }

            // Attempt 0 is the nearest instance of the first-ranked family.
            pending.Add(new Placement(index, symbolId, hosts, 0));
        }

        // Each pass raises a retried placement's attempt by one and retries only while another
        // host remains. With at most MaxTagHosts (3) hosts per tag, this loop runs at most three
        // passes.
        while (pending.Count > 0)
        {
            pending = PlaceReadAndRollBack(pending, reader, frame, aspect, results);
        }

        return results;
    }

    private static PreviewDrawing[] Fill(PreviewDrawing[] results, PreviewDrawing drawing)
    {
        for (var index = 0; index < results.Length; index++)
        {
            results[index] = drawing;
        }

        return results;
    }

    /// <summary>Why drawings from the view cannot be read: too old a Revit, or no plan or section view open.</summary>
    private static string? WhyViewCannotBeRead(PreviewFamilyDocument document, Autodesk.Revit.DB.View? view)
    {
        // A version number that is not an integer counts as too old.
        if (!int.TryParse(document.Application.VersionNumber, out var year) || year < MinimumDrawingYear)
        {
            return "In this view previews need Revit 2022 or later.";
        }

        // Templates, and any view type outside these plan kinds and sections, get no in-view
        // drawings.
        if (view is null || view.IsTemplate || view.ViewType
            is not (ViewType.FloorPlan or ViewType.CeilingPlan or ViewType.EngineeringPlan or ViewType.AreaPlan or ViewType.Section))
        {
            return "In this view previews need an open plan or section view.";
        }

        return null;
    }

    private bool TryOpenReader(out StoredDrawingReader reader, out DrawingFrame frame, out string unavailable)
    {
        reader = null!;
        frame = null!;
        // The out value is set on every path; "" is used only when a later branch replaces it.
        unavailable = InViewUnavailableReason ?? "";

        if (InViewUnavailableReason is not null)
        {
            return false;
        }

        // The reader is opened at most once. After a failure, _readerFailure is set and no later
        // call tries again.
        if (_reader is null && _readerFailure is null)
        {
            _reader = StoredDrawingReader.TryOpen(_document!, out var why);
            if (_reader is null)
            {
                _readerFailure = "In this view previews are not available in this Revit build.";
                Logger.Warn($"Element Setup previews: stored drawings unavailable ({why}).");
            }
            else
            {
                // The frame is made only once the reader opens, so both are either set together or
                // both left null.
                _frame = new DrawingFrame(_view!);
            }
        }

        // A reader that could not be opened stays unavailable for the session.
        if (_reader is null || _frame is null)
        {
            unavailable = _readerFailure ?? "";
            return false;
        }

        reader = _reader;
        frame = _frame;
        return true;
    }

    /// <summary>
    /// Each group is indexed once and kept for the session; the view is fixed when the source is
    /// built.
    /// </summary>
    private GroupIndex Index(ElementGroup group) =>
        _groups.TryGetValue(group, out var index) ? index
        : _groups[group] = GroupIndex.Build(_document!, _view, group);

    /// <summary>The group's loaded tag types by (family, type); the first type of an identity keeps its id.</summary>
    private Dictionary<Identity, ElementId> TagSymbols(ElementGroup group)
    {
        if (_tagSymbols.TryGetValue(group, out var hit))
        {
            return hit;
        }

        var symbols = new Dictionary<Identity, ElementId>();
        var categories = RevitProjectTagTypeReader.GetTagCategories(group);

        if (categories.Count > 0)
        {
            foreach (var symbol in new FilteredElementCollector(_document)
                .OfClass(typeof(FamilySymbol))
                .WherePasses(new ElementMulticategoryFilter(categories.ToList()))
                .Cast<FamilySymbol>())
            {
                var identity = new Identity(symbol.FamilyName ?? "", symbol.Name ?? "");
                // When several loaded symbols share a family and type name, the first one found
                // keeps the slot.
                symbols.TryAdd(identity, symbol.Id);
            }
        }

        _tagSymbols[group] = symbols;
        return symbols;
    }

    /// <summary>The candidates ordered by their paper distance from the view's centre; a candidate with no
    /// bounding box is left out.</summary>
    private IEnumerable<Placed> NearestFirst(IReadOnlyList<Placed> candidates, DrawingFrame frame)
    {
        var center = ViewCenter(frame);
        var ranked = new List<(Placed Placed, double DistanceSquared)>();
        // The cap applies before ranking, so only the first 200 candidates, in collection order,
        // are compared by distance.
        foreach (var placed in candidates.Take(MaxCandidateInstances))
        {
            var point = placed.CenterInHost(_view!);
            if (point is null)
            {
                continue;
            }

            var (x, y) = frame.ToPaper(point);
            // The squared distance ranks the same as the true distance, so no square root is
            // taken.
            ranked.Add((placed, (x - center.X) * (x - center.X) + (y - center.Y) * (y - center.Y)));
        }

        return ranked.OrderBy(entry => entry.DistanceSquared).Select(entry => entry.Placed);
    }

    private PreviewPoint ViewCenter(DrawingFrame frame)
    {
        if (_viewCenter is { } known)
        {
            return known;
        }

        // With no active crop, or an unreadable crop, the centre is the paper origin. That
        // fallback is cached like a real centre.
        var center = new PreviewPoint(0, 0);
        try
        {
            if (_view!.CropBoxActive && _view.CropBox is { } crop)
            {
                // The crop box's midpoint is in the box's own space; its transform carries it into
                // model space.
                var modelCenter = crop.Transform.OfPoint((crop.Min + crop.Max) / 2);
                var (x, y) = frame.ToPaper(modelCenter);
                center = new PreviewPoint(x, y);
            }
        }
        catch (ApplicationException)
        {
        }

        _viewCenter = center;
        return center;
    }

    private IReadOnlyList<Host> FindHosts(TagPreviewSubject tag, DrawingFrame frame)
    {
        // Families are ordered with the tag's named host family first, then by the most instances,
        // then by name. Only the nearest instance of each family is taken, up to MaxTagHosts.
        var families = Index(tag.Group).InstancesByFamilyInView()
            .OrderByDescending(pair => string.Equals(pair.Key, tag.HostFamilyName, StringComparison.Ordinal))
            .ThenByDescending(pair => pair.Value.Count)
            .ThenBy(pair => pair.Key, StringComparer.Ordinal);

        var hosts = new List<Host>();
        foreach (var (_, instances) in families)
        {
            var nearest = NearestFirst(instances, frame).FirstOrDefault();
            if (nearest is not null)
            {
                hosts.Add(new Host(nearest, HostCaption(nearest)));
            }

            if (hosts.Count == MaxTagHosts)
            {
                break;
            }
        }

        return hosts;
    }

    private static string HostCaption(Placed placed)
    {
        var (family, type) = RevitTypeNames.Identity(placed.Type);
        // For family "F" and type "T" this gives "Placed on F: T"; with only one of the two, that
        // one alone. With neither, "Placed in this view" is used.
        var kind = type.Length == 0 ? family : family.Length == 0 ? type : $"{family}: {type}";
        var subject = kind.Length == 0 ? "Placed in this view" : "Placed on " + kind;

        // A host from a linked model is captioned as such.
        return placed.Link is null ? subject : subject + " in a linked model";
    }

    /// <summary>Places every pending tag in one transaction, regenerates, reads each placed tag's drawing
    /// and rolls the transaction back. A tag that draws nothing, or shows '?', on one host comes back to be
    /// tried on its next host in a later pass.</summary>
    private List<Placement> PlaceReadAndRollBack(
        List<Placement> placements,
        StoredDrawingReader reader,
        DrawingFrame frame,
        double aspect,
        PreviewDrawing[] results)
    {
        var retry = new List<Placement>();
        var placedIds = new ElementId?[placements.Count];
        var rolledBack = false;

        // The guard is declared before the transaction, so the transaction is disposed first and
        // the guard after it.
        using var guard = RolledBackWork.Begin(_document!);
        using var transaction = new Transaction(_document!, "GalvoTo tag preview");
        if (transaction.Start() != TransactionStatus.Started)
        {
            Logger.Warn("Element Setup previews: Revit did not start the tag preview transaction.");
            foreach (var placement in placements)
            {
                results[placement.ResultIndex] = PreviewDrawing.None(TransactionRefusedMessage);
            }

            // An empty list ends the caller's retry loop.
            return new List<Placement>();
        }

        try
        {
            var options = transaction.GetFailureHandlingOptions();
            // Failures that the preview tags post are cleared when the transaction rolls back.
            options.SetClearAfterRollback(true);
            transaction.SetFailureHandlingOptions(options);

            for (var index = 0; index < placements.Count; index++)
            {
                placedIds[index] = TryCreateTag(placements[index]);
                // A refused placement leaves its slot null; the read below then tries the next host.
            }

            // Placed tags draw only after a regeneration.
            _document!.Regenerate();

            for (var index = 0; index < placements.Count; index++)
            {
                var placement = placements[index];
                var placedId = placedIds[index];
                var stored = placedId is not null ? reader.ReadDrawing(_view!, placedId) : null;
                // Only visible text counts; a '?' anywhere in it marks the drawing as showing an
                // unknown value.
                var showsUnknown = stored is not null && stored.Texts.Any(text =>
                    !text.Unseen && text.Text.IndexOf('?') >= 0);

                var hasNextHost = placement.Attempt + 1 < placement.Hosts.Count;
                // A drawing that shows '?' is stored only while the slot is still empty, so it
                // stays as a fallback; a later clean drawing from another host replaces it, but a
                // later '?' drawing never replaces an earlier one.
                if (stored is not null && (results[placement.ResultIndex] is null || !showsUnknown))
                {
                    results[placement.ResultIndex] = Sketch(placement.Host, stored, showsUnknown, frame, aspect);
                }

                // Nothing read, or a '?', sends the tag on to its next host in a later pass.
                // Without a next host it keeps whatever the slot already holds.
                if (((stored is null) || showsUnknown) && hasNextHost)
                {
                    retry.Add(placement with { Attempt = placement.Attempt + 1 });
                    continue;
                }

                results[placement.ResultIndex] ??= PreviewDrawing.None(
                    "This tag could not be placed on the element in this view.");
            }
        }
        finally
        {
            // The rollback runs in the finally, so a placement or read that throws still undoes
            // every tag placed in this pass.
            rolledBack = guard.RolledBack(transaction.RollBack());
        }

        if (!rolledBack)
        {
            // This flag is never reset. From here on, every later call answers at once with
            // PlacementFailedMessage and places nothing.
            _placementFailed = true;
            Logger.Warn("Element Setup previews: a tag preview did not roll back; tag previews are off for this session.");

            foreach (var placement in placements)
            {
                results[placement.ResultIndex] = PreviewDrawing.None(PlacementFailedMessage);
            }

            return new List<Placement>();
        }

        return retry;
    }

    private ElementId? TryCreateTag(Placement placement)
    {
        try
        {
            var tag = IndependentTag.Create(
                _document!,
                placement.SymbolId,
                _view!.Id,
                placement.Host.Placed.Reference,
                addLeader: false,
                TagOrientation.Horizontal,
                placement.Host.Placed.TagPoint(_view!));
            return tag?.Id;
        }
        catch (ApplicationException)
        {
            // Revit refused the placement; no tag is read for this host.
            return null;
        }
        catch (ArgumentException)
        {
            // The host will not take this tag type; no tag is read for this host.
            return null;
        }
    }

    private PreviewDrawing Sketch(Host host, StoredDrawing tagDrawing, bool showsUnknown,
        DrawingFrame frame, double aspect)
    {
        var builder = new SketchBuilder(frame, _view!.ViewDirection);
        builder.AddDrawing(tagDrawing, isTag: true);

        var bounds = builder.Bounds();
        if (bounds.IsEmpty)
        {
            return PreviewDrawing.None("This tag draws nothing on the element in this view.");
        }

        var window = PreviewFraming.Frame(bounds, aspect, TagMargin, TagMinimumSpan, TagMaximumSpan);
        // Only a drawing that shows '?' gets the note that Revit marks missing values this way.
        var footnote = showsUnknown
            ? host.Caption + ". Revit shows ? where the element has no value."
            : host.Caption;
        return PreviewDrawing.Of(builder.Build(window), footnote);
    }

    /// <summary>Copies the bitmap into a frozen WPF image; a blank bitmap gives nothing.</summary>
    private static BitmapSource? ToFrozenImage(Bitmap bitmap)
    {
        var width = bitmap.Width;
        var height = bitmap.Height;
        if (width <= 0 || height <= 0)
        {
            return null;
        }

        var pixels = new int[width * height];
        var data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, width, height),
            ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        try
        {
            // Rows are copied in one block only when they carry no padding; otherwise they are
            // copied one by one at the stride.
            if (data.Stride == width * 4)
            {
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
            }
            else
            {
                for (var row = 0; row < height; row++)
                {
                    System.Runtime.InteropServices.Marshal.Copy(
                        data.Scan0 + row * data.Stride, pixels, row * width, width);
                }
            }
        }
        finally
        {
            bitmap.UnlockBits(data);
        }

        if (IsBlank(pixels))
        {
            return null;
        }

        // The pixel ints are passed in memory order as 32-bit BGRA at 96 DPI.
        var image = BitmapSource.Create(width, height, 96, 96,
            PixelFormats.Bgra32, null, pixels, width * 4);
        // Freezing makes the image read-only and usable from any thread.
        image.Freeze();
        return image;
    }

    /// <summary>Blank unless at least one pixel in 500 differs from the first pixel by more than 24
    /// summed over its four channels.</summary>
    private static bool IsBlank(int[] pixels)
    {
        // The first pixel is taken as the background. It exists because ToFrozenImage rejects
        // empty sizes first.
        var background = pixels[0];
        // For 64 by 64 pixels, 4096 / 500 gives 8, so eight pixels must differ. A bitmap under 500
        // pixels needs only one.
        var threshold = Math.Max(1, pixels.Length / 500);
        var inked = 0;
        foreach (var pixel in pixels)
        {
            if (ColourDistance(pixel, background) > 24 && ++inked >= threshold)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Sums the absolute differences of the four 8-bit channels, giving a value from 0 to 1020. For
    /// example, white against 0xFFF0F0F0 gives 0 + 15 + 15 + 15 = 45, which counts as ink.
    /// </summary>
    private static int ColourDistance(int a, int b) =>
        Math.Abs((a >> 24 & 0xFF) - (b >> 24 & 0xFF))
        + Math.Abs((a >> 16 & 0xFF) - (b >> 16 & 0xFF))
        + Math.Abs((a >> 8 & 0xFF) - (b >> 8 & 0xFF))
        + Math.Abs((a & 0xFF) - (b & 0xFF));

    private static MeshVector ToVector(Autodesk.Revit.DB.XYZ point) => new(point.X, point.Y, point.Z);

    private static readonly System.Drawing.Color PictureBody = System.Drawing.Color.FromArgb(196, 206, 218);
    private static readonly System.Drawing.Color PictureEdge = System.Drawing.Color.FromArgb(64, 64, 64);

    private readonly record struct Identity(string FamilyName, string TypeName);

    /// <summary>A model point snapped to <see cref="SketchBuilderScale"/>, so copies of one point
    /// compare equal.</summary>
    private readonly record struct Quantized(long X, long Y, long Z) : IComparable<Quantized>
    {
        /// <summary>
        /// Each coordinate is scaled by 1024 and rounded. For example, x = 1.0004 gives 1024.41,
        /// which rounds to 1024, the same key as x = 1.0.
        /// </summary>
        public static Quantized Of(Autodesk.Revit.DB.XYZ point) =>
            new(
                (long)Math.Round(point.X * SketchBuilderScale),
                (long)Math.Round(point.Y * SketchBuilderScale),
                (long)Math.Round(point.Z * SketchBuilderScale));

        /// <summary>
        /// Orders by X, then Y, then Z; JoinKey relies on this order to put an edge's ends in a
        /// fixed sequence.
        /// </summary>
        public int CompareTo(Quantized other) =>
            X.CompareTo(other.X) is var x and not 0 ? x
            : Y.CompareTo(other.Y) is var y and not 0 ? y
            : Z.CompareTo(other.Z);
    }

    /// <summary>An element in the view, with the link instance and linked view it comes through when it
    /// belongs to a linked model.</summary>
    private sealed record Placed(Autodesk.Revit.DB.Element Element, RevitLinkInstance? Link, Autodesk.Revit.DB.View? LinkedView)
    {
        /// <summary>
        /// The type is looked up in the element's own document, which for a linked element is the
        /// linked model.
        /// </summary>
        public ElementType? Type => Element.Document.GetElement(Element.GetTypeId()) as ElementType;

        /// <summary>A reference the host document can tag, through the link when there is one.</summary>
        public Reference Reference => Link is { } link
            ? new Reference(Element).CreateLinkReference(link)
            : new Reference(Element);

        public Autodesk.Revit.DB.XYZ? CenterInHost(Autodesk.Revit.DB.View hostView)
        {
            // A linked element's box comes from its linked view when there is one, otherwise from
            // its model box. Either way, the centre is then moved into host coordinates.
            var box = Link is null
                ? Element.get_BoundingBox(hostView)
                : (LinkedView is null ? null : Element.get_BoundingBox(LinkedView))
                    ?? Element.get_BoundingBox(null);
            return box is null ? null : ToHost(box.Transform.OfPoint((box.Min + box.Max) / 2));
        }

        /// <summary>The element's geometry as cut by its view, in host coordinates. A flex run in a view
        /// that is not at Coarse is read whole at the view's detail level instead.</summary>
        public Autodesk.Revit.DB.GeometryElement? GeometryInHost(Autodesk.Revit.DB.View hostView)
        {
            // An element from a linked model with no linked view has no view to cut by. It is read
            // at the host view's detail level instead.
            var cutView = Link is null ? hostView : LinkedView;
            var detail = cutView?.DetailLevel ?? hostView.DetailLevel;
            var flex = Element is Autodesk.Revit.DB.Mechanical.FlexDuct || Element is Autodesk.Revit.DB.Plumbing.FlexPipe;
            var wholeRun = flex && detail != Autodesk.Revit.DB.ViewDetailLevel.Coarse;
            var options = cutView is not null && !wholeRun
                ? new Autodesk.Revit.DB.Options { View = cutView }
                : new Autodesk.Revit.DB.Options { DetailLevel = detail };
            var geometry = Element.get_Geometry(options);
            // Linked geometry is moved through the link's total transform so it lines up with
            // host-view points.
            return Link is null ? geometry : geometry?.GetTransformed(Link.GetTotalTransform());
        }

        /// <summary>Where a tag is placed: the middle of a location curve, the location point, or else the
        /// centre of the bounding box.</summary>
        public Autodesk.Revit.DB.XYZ TagPoint(Autodesk.Revit.DB.View hostView)
        {
            var point = Element.Location switch
            {
                LocationCurve { Curve: { } curve } => ToHost(curve.Evaluate(0.5, normalized: true)),
                LocationPoint located when located.Point is { } location => ToHost(location),
                _ => CenterInHost(hostView) ?? Autodesk.Revit.DB.XYZ.Zero,
            };

            // On a plan the tag point drops the element's height.
            return hostView is Autodesk.Revit.DB.ViewPlan ? new Autodesk.Revit.DB.XYZ(point.X, point.Y, 0) : point;
        }

        private Autodesk.Revit.DB.XYZ ToHost(Autodesk.Revit.DB.XYZ point) =>
            Link is null ? point : Link.GetTotalTransform().OfPoint(point);
    }

    private sealed record Host(Placed Placed, string Caption);

    /// <summary>One pending tag placement: the host it is tried on is the one at its attempt index.</summary>
    private sealed record Placement(int ResultIndex, ElementId SymbolId, IReadOnlyList<Host> Hosts, int Attempt)
    {
        public Host Host => Hosts[Attempt];
    }

    /// <summary>The group's loaded types and its instances in the view, including instances from linked
    /// models when a linked plan view can be read. A type with no instance in this view has no drawing.</summary>
    private sealed class GroupIndex
    {
        /// <summary>The instances in the view of the subject's type, or of its whole family when it names
        /// no type.</summary>
        public IReadOnlyList<Placed> InstancesInView(ElementPreviewSubject subject)
        {
            if (subject.TypeName is { } typeName)
            {
                return Instances().TryGetValue(new Identity(subject.FamilyName, typeName), out var typed)
                    ? typed : [];
            }

            return InstancesByFamilyInView().TryGetValue(subject.FamilyName, out var family) ? family : [];
        }

        /// <summary>The instances in the view grouped by family name.</summary>
        public IReadOnlyDictionary<string, List<Placed>> InstancesByFamilyInView()
        {
            if (_instancesByFamily is not null)
            {
                return _instancesByFamily;
            }

            _instancesByFamily = new Dictionary<string, List<Placed>>(StringComparer.Ordinal);
            foreach (var (identity, instances) in Instances())
            {
                if (!_instancesByFamily.TryGetValue(identity.FamilyName, out var together))
                {
                    _instancesByFamily[identity.FamilyName] = together = [];
                }

                together.AddRange(instances);
            }

            return _instancesByFamily;
        }

        private readonly Dictionary<PreviewFamilyDocument, SourceTypes> _linkedTypes = [];
        private readonly Autodesk.Revit.DB.Document _host;
        private readonly Autodesk.Revit.DB.View? _view;
        private readonly ElementGroup _group;
        private readonly IReadOnlyList<BuiltInCategory> _categories;
        private readonly SourceTypes _hostTypes;
        private IReadOnlyList<PreviewFamilyDocument>? _linkedSources;
        private Dictionary<Identity, List<Placed>>? _instances;
        private Dictionary<string, List<Placed>>? _instancesByFamily;

        private GroupIndex(Autodesk.Revit.DB.Document host, Autodesk.Revit.DB.View? view, ElementGroup group)
        {
            _host = host;
            _view = view;
            _group = group;
            _categories = RevitProjectElementTypeReader.GetElementCategories(group);
            _hostTypes = SourceTypes.Read(host, group, _categories, isHost: true);
        }

        public static GroupIndex Build(Autodesk.Revit.DB.Document host, Autodesk.Revit.DB.View? view, ElementGroup group) =>
            new(host, view, group);

        public ElementType? TypeFor(ElementPreviewSubject subject)
        {
            // Host types win; otherwise linked models are searched in the order LinkedSources
            // lists them.
            if (_hostTypes.TypeIdFor(subject) is { } id
                && _host.GetElement(id) is ElementType hostType)
            {
                return hostType;
            }

            foreach (var linked in LinkedSources())
            {
                if (TypesOf(linked).TypeIdFor(subject) is not { } linkedId)
                {
                    continue;
                }

                if (linked.GetElement(linkedId) is ElementType linkedType)
                {
                    return linkedType;
                }
            }

            return null;
        }

        /// <summary>The registered fabrication part behind a subject, in the host or a linked model. A
        /// subject with no registered part gets none, and its picture falls back to the type's own.</summary>
        public FabricationPart? FabricationPartFor(ElementPreviewSubject subject)
        {
            if (!FabricationTypeNames.IsFabricationGroup(_group))
            {
                return null;
            }

            if (_hostTypes.PartFor(subject) is { } part)
            {
                return part;
            }

            foreach (var linked in LinkedSources())
            {
                if (TypesOf(linked).PartFor(subject) is { } linkedPart)
                {
                    return linkedPart;
                }
            }

            return null;
        }

        private SourceTypes TypesOf(PreviewFamilyDocument source) =>
            _linkedTypes.TryGetValue(source, out var id) ? id
            : _linkedTypes[source] = SourceTypes.Read(source, _group, _categories, isHost: false);

        private IReadOnlyList<PreviewFamilyDocument> LinkedSources()
        {
            if (_linkedSources is not null)
            {
                return _linkedSources;
            }

            _linkedSources = [];
            // Links are gathered only when some open document is a linked one. Unloaded links give
            // no document and drop out, and a model linked more than once is kept once.
            if (_categories.Count > 0 && _host.Application.Documents.Cast<PreviewFamilyDocument>().Any(document => document.IsLinked))
            {
                using var links = new FilteredElementCollector(_host).OfClass(typeof(RevitLinkInstance));
                _linkedSources = links.OfType<RevitLinkInstance>().Select(link => link.GetLinkDocument()).OfType<PreviewFamilyDocument>().Distinct().ToList();
            }

            return _linkedSources;
        }

        private Dictionary<Identity, List<Placed>> Instances()
        {
            if (_instances is not null)
            {
                return _instances;
            }

            _instances = [];
            // Without a view, or with no categories, the index has no instances.
            if (_view is not null && _categories.Count > 0)
            {
                var categories = new ElementMulticategoryFilter(_categories.ToList());
                using (var collector = new FilteredElementCollector(_host, _view.Id)
                           .WherePasses(categories)
                           .WhereElementIsNotElementType())
                {
                    foreach (var element in collector)
                    {
                        Add(_hostTypes.Identify(element), new Placed(element, null, null));
                    }
                }

                if (LinkedSources().Count > 0 && LinkedDuctPlan.SupportsHost(_view))
                {
                    using var links = new FilteredElementCollector(_host, _view.Id).OfClass(typeof(RevitLinkInstance));
                    foreach (var instance in links.OfType<RevitLinkInstance>())
                    {
                        if (!LinkedDuctPlan.TryRead(instance, _view, out var plan))
                        {
                            continue;
                        }

                        var linkedTypes = TypesOf(plan.Source);
                        using var collector = plan.Collect()
                            .WherePasses(categories)
                            .WhereElementIsNotElementType();
                        foreach (var element in collector)
                        {
                            // Elements hidden in their source are left out.
                            if (!plan.IsElementHiddenInSource(element))
                            {
                                Add(linkedTypes.Identify(element), new Placed(element, plan.Instance, plan.LinkedView));
                            }
                        }
                    }
                }
            }

            return _instances;
        }

        private void Add(Identity? identity, Placed placed)
        {
            // An element whose type or part is not indexed is dropped, so it is never a candidate.
            if (identity is not { } key)
            {
                return;
            }

            if (!_instances!.TryGetValue(key, out var list))
            {
                _instances[key] = list = [];
            }

            list.Add(placed);
        }
    }

    private sealed class SourceTypes
    {
        /// <summary>The group's loaded types in one document: fabrication parts for a fabrication group,
        /// otherwise the element types of the group's categories.</summary>
        public static SourceTypes Read(PreviewFamilyDocument document, ElementGroup group, IReadOnlyList<BuiltInCategory> categories, bool isHost)
        {
            var source = new SourceTypes();
            if (FabricationTypeNames.IsFabricationGroup(group))
            {
                source.IndexFabricationTypes(document, isHost);
            }
            else
            {
                source.IndexTypes(document, categories);
            }

            return source;
        }

        /// <summary>The type id of the subject's (family, type); a subject that names no type gets the
        /// first type of its family.</summary>
        public ElementId? TypeIdFor(ElementPreviewSubject subject)
        {
            if (subject.TypeName is { } typeName)
            {
                return _typeIds.TryGetValue(new Identity(subject.FamilyName, typeName), out var id) ? id : null;
            }

            foreach (var (identity, id) in _typeIds)
            {
                if (string.Equals(identity.FamilyName, subject.FamilyName, StringComparison.Ordinal))
                {
                    return id;
                }
            }

            return null;
        }

        public FabricationPart? PartFor(ElementPreviewSubject subject)
        {
            if (subject.TypeName is { } typeName)
            {
                return _partByIdentity.TryGetValue(new Identity(subject.FamilyName, typeName), out var part) ? part : null;
            }

            return _headerPartByFamily.TryGetValue(subject.FamilyName, out var header) ? header.Part : null;
        }

        /// <summary>The identity an element is indexed under in its own document: for fabrication, that of
        /// its registered part; otherwise that of its type. Anything not indexed identifies as nothing.</summary>
        public Identity? Identify(Autodesk.Revit.DB.Element element)
        {
            if (_fabrication is not null)
            {
                return _fabrication.TryGetRegisteredPart(element.Id, out var registered)
                    ? Identify(registered)
                    : null;
            }

            return _identityByTypeId.TryGetValue(element.GetTypeId(), out var identity) ? identity : null;
        }

        private readonly Dictionary<Identity, ElementId> _typeIds = [];
        private readonly Dictionary<ElementId, Identity> _identityByTypeId = [];
        private readonly Dictionary<Identity, FabricationPart> _partByIdentity = [];
        private readonly Dictionary<string, (FabricationPart Part, bool Straight)> _headerPartByFamily =
            new(StringComparer.Ordinal);
        private FabricationIdentityNameContext? _fabrication;

        private SourceTypes()
        {
        }

        private void IndexTypes(PreviewFamilyDocument document, IReadOnlyList<BuiltInCategory> categories)
        {
            if (categories.Count == 0)
            {
                return;
            }

            using var collector = new FilteredElementCollector(document)
                .WhereElementIsElementType()
                .WherePasses(new ElementMulticategoryFilter(categories.ToList()));
            foreach (var type in collector.OfType<ElementType>())
            {
                var (family, name) = RevitTypeNames.Identity(type);
                var identity = new Identity(family, name);
                // The first type of an identity keeps the lookup id. The reverse map below still
                // takes every type.
                if (!_typeIds.ContainsKey(identity))
                {
                    _typeIds[identity] = type.Id;
                }

                // Every type's id maps back to its identity.
                _identityByTypeId[type.Id] = identity;
            }
        }

        private void IndexFabricationTypes(PreviewFamilyDocument document, bool isHost)
        {
            // The host's census goes through the shared cache. A linked census is read fresh, then
            // kept per GroupIndex through _linkedTypes.
            _fabrication = isHost
                ? ProjectCensusCache.GetFabrication(document, () => FabricationCensus.Read(document)).Context
                : FabricationCensus.Read(document).Context;
            foreach (var registered in _fabrication.RegisteredParts)
            {
                if (Identify(registered) is not { } identity)
                {
                    continue;
                }

                // The first registered part for an identity keeps its type id and part.
                if (_typeIds.ContainsKey(identity))
                {
                    continue;
                }

                _typeIds[identity] = RevitApiCompatibilityExtensions.CreateElementId(registered.TypeId);
                _partByIdentity[identity] = registered.Part;
                // A family's header part is its first registered part until a straight one
                // appears; after that, the first straight one stays.
                if (!_headerPartByFamily.TryGetValue(identity.FamilyName, out var header)
                    || (!header.Straight && registered.IsStraight))
                {
                    _headerPartByFamily[identity.FamilyName] = (registered.Part, registered.IsStraight);
                }
            }
        }

        private Identity? Identify(RegisteredFabricationPart registered)
        {
            // A registered part is identified by its service and the type name the context resolves for it.
            if (_fabrication?.ResolveTypeName(registered) is { } typeName
                && registered.Service.Length > 0)
            {
                return new Identity(registered.Service, typeName);
            }

            return null;
        }
    }

    /// <summary>Triangles gathered from geometry, with coincident points merged into one index.</summary>
    private sealed class MeshTriangles
    {
        /// <summary>
        /// The facet cap is checked before each geometry item and each triangle, so very large
        /// geometry is cut short rather than read whole.
        /// </summary>
        private const int MaxFacets = 20_000;

        public List<Autodesk.Revit.DB.XYZ> Places { get; } = [];

        public List<MeshVector> Points { get; } = [];

        public List<MeshFacet> Facets { get; } = [];

        private bool IsFull => Facets.Count >= MaxFacets;

        private readonly Dictionary<Quantized, int> _indexByPlace = [];

        public void Add(Autodesk.Revit.DB.GeometryElement? geometry)
        {
            if (geometry is null)
            {
                return;
            }

            foreach (var element in geometry)
            {
                if (IsFull)
                {
                    return;
                }

                switch (element)
                {
                    case GeometryInstance instance:
                        Add(instance.GetInstanceGeometry());
                        break;
                    case Autodesk.Revit.DB.Mesh mesh:
                        Add(mesh);
                        break;
                    // Each face is triangulated on its own, and a face that fails leaves the rest
                    // of the solid drawn.
                    case Solid { Faces: not null } solid when solid.Faces.Size > 0:
                        foreach (Face face in solid.Faces)
                        {
                            try
                            {
                                if (face.Triangulate() is { } triangulated)
                                {
                                    Add(triangulated);
                                }
                            }
                            catch (ApplicationException)
                            {
                                // A face the tessellator cannot read is skipped; the drawing keeps the rest.
                            }
                        }

                        break;
                }
            }
        }

        public void Add(Autodesk.Revit.DB.Mesh mesh)
        {
            var vertices = mesh.Vertices;
            // Per-point normals are used only when there is exactly one for each vertex; otherwise
            // every facet carries null normals.
            var pointNormals = mesh.DistributionOfNormals == DistributionOfNormals.AtEachPoint
                && mesh.NumberOfNormals == vertices.Count;
            MeshVector? NormalAt(int vertex) =>
                pointNormals ? ToVector(mesh.GetNormal(vertex)) : null;
            for (var index = 0; index < mesh.NumTriangles && !IsFull; index++)
            {
                var triangle = mesh.get_Triangle(index);
                var first = (int)triangle.get_Index(0);
                var second = (int)triangle.get_Index(1);
                var third = (int)triangle.get_Index(2);
                Facets.Add(new MeshFacet(PlaceOf(vertices[first]), PlaceOf(vertices[second]), PlaceOf(vertices[third]),
                    NormalAt(first), NormalAt(second), NormalAt(third)));
            }
        }

        // Points that coincide once quantised share one index, so faces meeting there share their edges.
        private int PlaceOf(Autodesk.Revit.DB.XYZ point)
        {
            var key = Quantized.Of(point);
            if (!_indexByPlace.TryGetValue(key, out var index))
            {
                _indexByPlace[key] = index = Places.Count;
                Places.Add(point);
                Points.Add(ToVector(point));
            }

            return index;
        }
    }

    private sealed class SketchBuilder
    {
        /// <summary>Faces whose normals agree to at least this cosine meet in a smooth fold.</summary>
        private const double SmoothJoin = 0.985;

        /// <summary>A smooth fold is hidden only where its faces turn towards the viewer at least this much.</summary>
        private const double EdgeOn = 0.17;

        private readonly DrawingFrame _frame;
        private readonly Autodesk.Revit.DB.XYZ _viewDirection;
        private int _points;
        private readonly List<PreviewStroke> _strokes = [];
        private readonly List<PreviewLabel> _labels = [];

        public SketchBuilder(DrawingFrame frame, Autodesk.Revit.DB.XYZ viewDirection)
        {
            _frame = frame;
            // A unit view direction lets the dot products in IsHiddenJoin compare directly with
            // cosines.
            _viewDirection = viewDirection.Normalize();
        }

        /// <summary>
        /// The budget is checked before a stroke is added, so the last stroke may take the total
        /// past MaxSketchPoints.
        /// </summary>
        private bool IsFull => _points >= MaxSketchPoints;

        /// <summary>A stored view drawing: its texts become labels, its face loops are drawn edge by edge
        /// with shared edges once and hidden folds left out, and every other part is drawn whole.</summary>
        public void AddDrawing(StoredDrawing drawing, bool isTag)
        {
            var labels = new List<PreviewLabel>();
            foreach (var text in drawing.Texts)
            {
                // Hidden texts are left out, so neither their labels nor their masks count.
                if (!text.Unseen && Label(text.Text, text.Box, text.Font, text.Bold, text.Italic) is { } label)
                {
                    labels.Add(label);
                }
            }

            foreach (var text in drawing.PlainTexts)
            {
                // Plain texts carry no font, style or weight.
                if (!text.Unseen && Label(text.Text, text.Box, "", bold: false, italic: false) is { } plain)
                {
                    labels.Add(plain);
                }
            }

            // Body and outside parts are keyed together, so an edge shared between them is also
            // drawn only once.
            var parts = drawing.Body.Concat(drawing.Outside).ToList();
            var joins = FaceJoins.Of(parts);
            var drawnEdges = new HashSet<JoinKey>();
            foreach (var part in parts)
            {
                if (part.Kind != StoredDrawnPartKind.FaceEdge || part.EdgeStarts is not { Count: > 0 } edgeStarts)
                {
                    // A part that is not a face loop, or a loop with no edge starts, is stroked
                    // whole as one polyline.
                    AddStroke(part.Points);
                    continue;
                }

                // In a tag, a face that a label masks is left out.
                if (isTag)
                {
                    // Masking is decided on the face's paper bounds, before any of its edges is
                    // stroked.
                    var faceBounds = PaperBounds(part.Points);
                    if (labels.Any(label => PreviewTextMask.Hides(faceBounds, label.Bounds)))
                    {
                        continue;
                    }
                }

                for (var edge = 0; edge < edgeStarts.Count; edge++)
                {
                    var current = EdgePoints(part, edge);
                    if (current.Count < 2)
                    {
                        continue;
                    }

                    var key = JoinKey.Of(current);
                    // An edge shared by two faces is stroked once, on its first appearance.
                    if (!drawnEdges.Add(key))
                    {
                        continue;
                    }

                    // Only an edge met by exactly two face corners can be a hidden fold. An outer
                    // edge, or an edge where three or more faces meet, is always drawn.
                    if (!joins.TryGetValue(key, out var normals)
                        || normals.Count != 2
                        || !IsHiddenJoin(normals[0], normals[1]))
                    {
                        AddStroke(current);
                    }
                }
            }

            _labels.AddRange(labels);
        }

        /// <summary>The element's own geometry: solid edges and outlines, mesh outlines, curves and polylines.</summary>
        public void AddGeometry(Autodesk.Revit.DB.GeometryElement? geometry)
        {
            if (geometry is null)
            {
                return;
            }

            foreach (var element in geometry)
            {
                if (IsFull)
                {
                    return;
                }

                switch (element)
                {
                    case GeometryInstance instance:
                        AddGeometry(instance.GetInstanceGeometry());
                        break;
                    case Solid { Faces: not null } solid when solid.Faces.Size > 0:
                        AddSolid(solid);
                        break;
                    case Autodesk.Revit.DB.Mesh mesh:
                        AddMesh(mesh);
                        break;
                    case Autodesk.Revit.DB.Curve curve:
                        AddStroke(curve.Tessellate().ToList());
                        break;
                    case PolyLine polyLine:
                        AddStroke(polyLine.GetCoordinates().ToList());
                        break;
                }
            }
        }

        /// <summary>Whatever this builder drew, computed from the strokes and labels without building the
        /// sketch type a bounding rectangle is read from.</summary>
        public bool IsEmpty => Bounds().IsEmpty;

        /// <summary>
        /// Labels count towards the bounds too, so a drawing with text but no strokes is not empty.
        /// Each call builds a throwaway sketch.
        /// </summary>
        public PreviewRect Bounds() => new PreviewSketch(_strokes, _labels, PreviewRect.Empty).BoundsOf(PreviewInk.Subject);

        /// <summary>
        /// The lists are copied, so the sketch does not change if this builder is used again.
        /// </summary>
        public PreviewSketch Build(PreviewRect window) => new(_strokes.ToArray(), _labels.ToArray(), window);

        private void AddSolid(Solid solid)
        {
            // Every edge is drawn except a hidden fold between two readable faces.
            foreach (Edge edge in solid.Edges)
            {
                if (NormalBeside(edge, 0) is { } first
                    && NormalBeside(edge, 1) is { } second
                    && IsHiddenJoin(first, second))
                {
                    continue;
                }

                AddStroke(edge.Tessellate().ToList());
            }

            // Curved faces add the outline their triangles show against the view.
            var triangles = new MeshTriangles();
            foreach (Face face in solid.Faces)
            {
                // Planar faces are skipped because their straight edges are already stroked above,
                // and only curved faces show a silhouette.
                if (face is PlanarFace || IsFull)
                {
                    continue;
                }

                try
                {
                    if (face.Triangulate() is { } mesh)
                    {
                        triangles.Add(mesh);
                    }
                }
                catch (ApplicationException)
                {
                    // As above: an unreadable face is left out rather than failing the whole sketch.
                }
            }

            // A solid's curved faces are outlined as a smooth surface. A bare mesh (below) is not.
            AddOutline(triangles, smoothSurface: true);
        }

        /// <summary>The outline of a mesh as <see cref="MeshOutline"/> finds it against the view direction.</summary>
        private void AddOutline(MeshTriangles triangles, bool smoothSurface)
        {
            if (triangles.Facets.Count == 0)
            {
                return;
            }

            foreach (var (first, second) in MeshOutline.Edges(
                         triangles.Points,
                         triangles.Facets,
                         ToVector(_viewDirection),
                         smoothSurface))
            {
                AddStroke([triangles.Places[first], triangles.Places[second]]);
            }
        }

        /// <summary>Whether two faces meet in a smooth fold that faces the viewer, and so draw no edge.</summary>
        private bool IsHiddenJoin(Autodesk.Revit.DB.XYZ first, Autodesk.Revit.DB.XYZ second) =>
            Math.Abs(first.DotProduct(second)) > SmoothJoin
            && Math.Abs(first.DotProduct(_viewDirection)) > EdgeOn;

        private void AddMesh(Autodesk.Revit.DB.Mesh mesh)
        {
            var triangles = new MeshTriangles();
            triangles.Add(mesh);
            AddOutline(triangles, smoothSurface: false);
        }

        /// <summary>One face's normal across a shared edge, or nothing when Revit cannot read that side
        /// (the edge belongs to fewer faces than it reports, or the face has no readable surface).</summary>
        private static Autodesk.Revit.DB.XYZ? NormalBeside(Edge edge, int side)
        {
            try
            {
                // The face normal is taken at the middle of the edge, in that face's own
                // parameters.
                return edge.GetFace(side) is { } face
                    ? face.ComputeNormal(edge.EvaluateOnFace(0.5, face))
                    : null;
            }
            catch (ApplicationException)
            {
                return null;
            }
        }

        /// <summary>One polyline in paper coordinates and subject ink, until the point budget is spent.</summary>
        private void AddStroke(IReadOnlyList<Autodesk.Revit.DB.XYZ> modelPoints)
        {
            // A single point draws nothing and spends no budget.
            if (modelPoints.Count < 2 || IsFull)
            {
                return;
            }

            var points = new PreviewPoint[modelPoints.Count];
            for (var index = 0; index < points.Length; index++)
            {
                var (x, y) = _frame.ToPaper(modelPoints[index]);
                points[index] = new PreviewPoint(x, y);
            }

            _strokes.Add(new PreviewStroke(PreviewInk.Subject, points));
            _points += points.Length;
        }

        private PreviewRect PaperBounds(IReadOnlyList<Autodesk.Revit.DB.XYZ> modelPoints)
        {
            var bounds = PreviewRect.Empty;
            foreach (var point in modelPoints)
            {
                var (x, y) = _frame.ToPaper(point);
                bounds = bounds.Include(new PreviewPoint(x, y));
            }

            return bounds;
        }

        private PreviewLabel? Label(string text, IReadOnlyList<Autodesk.Revit.DB.XYZ> box, string font, bool bold, bool italic)
        {
            // A label needs four corners; only the first four are read.
            if (box.Count < 4)
            {
                return null;
            }

            var points = new PreviewPoint[4];
            for (var index = 0; index < points.Length; index++)
            {
                var (x, y) = _frame.ToPaper(box[index]);
                points[index] = new PreviewPoint(x, y);
            }

            return PreviewLabel.FromCorners(PreviewInk.Subject, text, points, font, bold, italic);
        }

        private static List<Autodesk.Revit.DB.XYZ> EdgePoints(StoredDrawnPart face, int edge)
        {
            var starts = face.EdgeStarts!;
            // An edge runs from its start to the next edge's start, or to the end of the points.
            // For example, starts [0, 3, 7] with 10 points make edge 2 points 7 to 9.
            var end = edge + 1 < starts.Count ? starts[edge + 1] : face.Points.Count;
            var points = new List<Autodesk.Revit.DB.XYZ>(end - starts[edge]);
            for (var index = starts[edge]; index < end; index++)
            {
                points.Add(face.Points[index]);
            }

            return points;
        }

        /// <summary>The face-loop edges of a drawing, each with the corner normals of the faces it bounds.</summary>
        private static class FaceJoins
        {
            public static Dictionary<JoinKey, List<Autodesk.Revit.DB.XYZ>> Of(IReadOnlyList<StoredDrawnPart> parts)
            {
                var joins = new Dictionary<JoinKey, List<Autodesk.Revit.DB.XYZ>>();
                foreach (var part in parts)
                {
                    if (part.Kind != StoredDrawnPartKind.FaceEdge || part.EdgeStarts is not { Count: > 0 } edgeStarts)
                    {
                        continue;
                    }

                    for (var edge = 0; edge < edgeStarts.Count; edge++)
                    {
                        var current = EdgePoints(part, edge);
                        // The last edge pairs with edge 0, which closes the loop, so every edge
                        // gets a corner normal.
                        var next = EdgePoints(part, (edge + 1) % edgeStarts.Count);
                        if (CornerNormal(current, next) is not { } corner)
                        {
                            continue;
                        }

                        var key = JoinKey.Of(current);
                        if (!joins.TryGetValue(key, out var normals))
                        {
                            joins[key] = normals = new List<Autodesk.Revit.DB.XYZ>(2);
                        }

                        normals.Add(corner);
                    }
                }

                return joins;
            }

            /// <summary>The bend normal at the corner after one edge and before the next, by their cross
            /// product. Collinear (or degenerate) pairs carry no turn and no normal.</summary>
            private static Autodesk.Revit.DB.XYZ? CornerNormal(
                List<Autodesk.Revit.DB.XYZ> edge,
                List<Autodesk.Revit.DB.XYZ> next)
            {
                if (LastDirection(edge) is not { } first || FirstDirection(next) is not { } second)
                {
                    return null;
                }

                var cross = first.CrossProduct(second);
                // For unit directions the cross product's length is the sine of the turn. Below
                // 0.01, which is about 0.57 degrees, the corner counts as straight.
                return cross.GetLength() < 0.01 ? null : cross.Normalize();
            }

            private static Autodesk.Revit.DB.XYZ? LastDirection(List<Autodesk.Revit.DB.XYZ> points)
            {
                for (var index = points.Count - 1; index > 0; index--)
                {
                    var direction = points[index] - points[index - 1];
                    // Repeated points give zero-length steps, which have no direction and are
                    // skipped.
                    if (direction.GetLength() > 1e-9)
                    {
                        return direction.Normalize();
                    }
                }

                return null;
            }

            private static Autodesk.Revit.DB.XYZ? FirstDirection(List<Autodesk.Revit.DB.XYZ> points)
            {
                for (var index = 1; index < points.Count; index++)
                {
                    var direction = points[index] - points[index - 1];
                    if (direction.GetLength() > 1e-9)
                    {
                        return direction.Normalize();
                    }
                }

                return null;
            }
        }
    }

    /// <summary>An edge's identity: its quantised ends in order and its quantised mean point, so the same
    /// edge read from either face keys the same.</summary>
    private readonly record struct JoinKey(Quantized A, Quantized B, Quantized Middle)
    {
        public static JoinKey Of(IReadOnlyList<Autodesk.Revit.DB.XYZ> points)
        {
            var first = Quantized.Of(points[0]);
            var last = Quantized.Of(points[^1]);
            var sum = Autodesk.Revit.DB.XYZ.Zero;
            foreach (var point in points)
            {
                sum += point;
            }

            // The mean point keeps two edges with the same ends apart, such as an arc and its
            // chord.
            var middle = Quantized.Of(sum / points.Count);
            // Ordering the ends makes an edge key the same whichever direction a face loop walks
            // it.
            return first.CompareTo(last) <= 0
                ? new JoinKey(first, last, middle)
                : new JoinKey(last, first, middle);
        }
    }
}
