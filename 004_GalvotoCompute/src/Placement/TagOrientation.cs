/*
 * Holds the value types and lookups used to orient and size tags. ResolvedTagOrientation pairs an
 * orientation with optional model-space axes. Horizontal and Vertical are mapped onto the screen
 * axes of an OverflowVisualFrame, and every other orientation keeps the zone frame. TagSizeMap
 * keeps measured profiles keyed by candidate id, plus lookup tables the host can replace. Its Try
 * methods return false, with a default or empty out value, when the id has no entry.
 */
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Overflow;

namespace Galvoto.Compute.Placement;

/// <summary>
/// Tag orientation with an optional explicit model-space frame. A zone frame
/// leaves both nullable axis members null.
/// </summary>
internal readonly record struct ResolvedTagOrientation(
    TagOrientation Orientation,
    Vector2D? ExplicitModelPrimaryAxis,
    Vector2D? ExplicitModelSecondaryAxis)
{
    internal static ResolvedTagOrientation ZoneFrame(TagOrientation orientation) =>
        new(orientation, null, null);

    /// <summary>
    /// Both screen-based cases are relabelled AnyModelDirection, so they count as model directions
    /// downstream. Vertical is a quarter turn of Horizontal. For example, with right (1,0) and up
    /// (0,1), Horizontal gives primary (1,0) and secondary (0,1), while Vertical gives primary
    /// (0,1) and secondary (-1,0).
    /// </summary>
    internal static ResolvedTagOrientation ForOrientation(
        TagOrientation orientation,
        OverflowVisualFrame visualFrame) =>
        orientation switch
        {
            TagOrientation.Horizontal => ExplicitModelFrame(
                TagOrientation.AnyModelDirection,
                visualFrame.ScreenRightAxis,
                visualFrame.ScreenUpAxis),
            TagOrientation.Vertical => ExplicitModelFrame(
                TagOrientation.AnyModelDirection,
                visualFrame.ScreenUpAxis,
                -visualFrame.ScreenRightAxis),
            _ => ZoneFrame(orientation)
        };

    internal static ResolvedTagOrientation ExplicitModelFrame(
        TagOrientation orientation,
        Vector2D primaryAxis,
        Vector2D secondaryAxis)
        => new(orientation, primaryAxis, secondaryAxis);
}

/// <summary>Candidate footprint geometry paired with its rotation.</summary>
internal readonly record struct TagPlacementGeometry(TagFootprint2D Footprint, double RotationRadians)
{
    /// <summary>
    /// The rectangle comes from the footprint's Envelope rather than from a separate rotated box.
    /// </summary>
    internal Rect2D TagRect => Footprint.Envelope;
}

public readonly record struct TagSize(double WidthMm, double HeightMm);

public static class TagOrientationExtensions
{
    public static bool IsModelDirection(this TagOrientation orientation)
    {
        // Only these two values match. Because ForOrientation rewrites Horizontal and Vertical to
        // AnyModelDirection, tags resolved through it also test true here.
        return orientation is TagOrientation.AlongDuctRun or TagOrientation.AnyModelDirection;
    }
}

public sealed class TagSizeMap(
    IReadOnlyDictionary<string, MeasuredTagProfile> profiles)
{
    /// <summary>
    /// The caller's dictionary is kept as given, not copied. The settable tables below start out
    /// empty.
    /// </summary>
    private readonly IReadOnlyDictionary<string, MeasuredTagProfile> _profiles = profiles;
    public IReadOnlyDictionary<string, string?> TagTexts { get; set; } =
        new Dictionary<string, string?>();

    public IReadOnlyDictionary<string, PipeLeaders.ReadingNoteSizeMm> ReadingNoteSizes { get; set; } =
        new Dictionary<string, PipeLeaders.ReadingNoteSizeMm>();

    /// <summary>Host-declared minimum arrow-leg length, in mm, keyed per candidate.</summary>
    public IReadOnlyDictionary<string, double> MinimumArrowLegsMm { get; set; } =
        new Dictionary<string, double>();

    public IReadOnlyDictionary<string, TagSize> ReadingFrameSizes { get; set; } =
        new Dictionary<string, TagSize>();

    public IReadOnlyDictionary<string, Rect2D> NativeLeaderBoxes { get; set; } =
        new Dictionary<string, Rect2D>();

    /// <summary>
    /// A missing id yields a zero-by-zero size and false.
    /// </summary>
    public bool TryGetSize(string candidateId, out TagSize size)
    {
        if (_profiles.TryGetValue(candidateId, out var profile))
        {
            size = profile.Size;
            return true;
        }

        size = default;
        return false;
    }

    /// <summary>
    /// A missing id yields a correction of 0 radians, meaning no rotation, and false.
    /// </summary>
    public bool TryGetRotationCorrection(string candidateId, out double rotationCorrectionRadians)
    {
        if (_profiles.TryGetValue(candidateId, out var profile))
        {
            rotationCorrectionRadians = profile.RotationCorrectionRadians;
            return true;
        }

        rotationCorrectionRadians = 0;
        return false;
    }

    public bool TryGetProfile(string candidateId, out MeasuredTagProfile profile)
    {
        return _profiles.TryGetValue(candidateId, out profile);
    }

    /// <summary>
    /// Exposes the same dictionary the lookups use, viewed as a plain sequence of pairs.
    /// </summary>
    public System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, MeasuredTagProfile>> Profiles => _profiles;

    /// <summary>
    /// A null id skips the lookup. A null id, a missing id or a stored null text all return false
    /// with an empty string.
    /// </summary>
    public bool TryGetText(string candidateId, out string text)
    {
        if (candidateId is not null
            && TagTexts.TryGetValue(candidateId, out var value)
            && value is not null)
        {
            text = value;
            return true;
        }

        text = string.Empty;
        return false;
    }

    /// <summary>
    /// A null id returns false and a default size without touching the table.
    /// </summary>
    public bool TryGetReadingFrameSize(string candidateId, out TagSize size)
    {
        if (candidateId is not null
            && ReadingFrameSizes.TryGetValue(candidateId, out size))
        {
            return true;
        }

        size = default;
        return false;
    }

    /// <summary>
    /// Counts measured profiles only, not entries in the text, note, leg, frame or leader tables.
    /// </summary>
    public int Count => _profiles.Count;
}
