using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Placement;

/// <summary>
/// Per-view placement input: the view's placement context and the
/// per-element view geometry used for placement.
/// </summary>
public sealed record ViewPlacementGeometryInput
{
    /// <summary>
    /// Starts as an empty map, so views with no recorded failures need no initializer.
    /// </summary>
    private readonly IReadOnlyDictionary<ElementKey, string> _extractionFailuresByElementId =
        new Dictionary<ElementKey, string>();

    /// <summary>
    /// Failures are not taken here; set them through the init accessor.
    /// </summary>
    public ViewPlacementGeometryInput(
        ViewPlacementContext context,
        IReadOnlyDictionary<ElementKey, ElementViewGeometry> elementGeometryById)
    {
        Context = context ?? throw new ArgumentNullException(nameof(context));
        ElementGeometryById = elementGeometryById ?? throw new ArgumentNullException(nameof(elementGeometryById));
    }

    public ViewPlacementContext Context { get; }
    public IReadOnlyDictionary<ElementKey, ElementViewGeometry> ElementGeometryById { get; }

    /// <summary>
    /// Per-element extraction failures collected without failing the
    /// containing view.
    /// </summary>
    public IReadOnlyDictionary<ElementKey, string> ExtractionFailuresByElementId
    {
        get => _extractionFailuresByElementId;
        init => _extractionFailuresByElementId = value;
    }
}
