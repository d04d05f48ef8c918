/*
 * Defines the fixed set of review reasons, each pairing a finding kind with the sentence shown to
 * the user. It also has factories that put tag family and type names into setup messages, and a
 * mapping from projection failures to view-limitation reasons. The kind is one of the values the
 * review panel sorts its sections by.
 */
using Galvoto.Compute.Placement;

namespace Galvoto.Compute.Review;

/// <summary>A finding's named reason: what its owning group covers and the plain sentence shown after it.</summary>
public sealed record TaggingReviewReason(TaggingReviewFindingKind Kind, string Message);

/// <summary>
/// Reasons are records, so two built separately with the same kind and message compare equal.
/// </summary>
public static class TaggingReviewReasons
{
    /// <summary>
    /// ForViewGeometryFailure returns this for NoVisibleOccupiedBody.
    /// </summary>
    public static readonly TaggingReviewReason NotDrawnInView = new(
        TaggingReviewFindingKind.ViewLimitation,
        "This element isn't visible in this view: it's outside the crop region or beyond the far clip depth.");

    /// <summary>
    /// ForViewGeometryFailure returns this for GeometryExtractionFailed.
    /// </summary>
    public static readonly TaggingReviewReason PartlyInSection = new(
        TaggingReviewFindingKind.ViewLimitation,
        "Only part of this element is inside the section, and Auto-Tag couldn't work out its visible shape. Adjust the crop or far clip depth, or tag it manually.");

    /// <summary>
    /// ForViewGeometryFailure returns this for EndOnElement.
    /// </summary>
    public static readonly TaggingReviewReason PointsIntoView = new(
        TaggingReviewFindingKind.ViewLimitation,
        "This element points straight into the view, so there's no length to place a tag along.");

    /// <summary>
    /// Four fitting-related projection failures share this reason: missing connector geometry, an
    /// oblique elbow plane, unavailable bend geometry and a connector outside the visible body.
    /// </summary>
    public static readonly TaggingReviewReason FittingAngleUnsupported = new(
        TaggingReviewFindingKind.ViewLimitation,
        "Auto-Tag can't tag this fitting at this angle in a section yet. Tag it manually.");

    public static readonly TaggingReviewReason ElementUnsupportedInSection = new(
        TaggingReviewFindingKind.ViewLimitation,
        "Auto-Tag can't tag this kind of element in a section yet. Tag it manually.");

    /// <summary>
    /// ForViewGeometryFailure falls back to this for any failure value it does not match.
    /// </summary>
    public static readonly TaggingReviewReason ShapeUnreadable = new(
        TaggingReviewFindingKind.ViewLimitation,
        "Auto-Tag couldn't read this element's shape in this view.");

    public static readonly TaggingReviewReason PipesUnsupportedInSection = new(
        TaggingReviewFindingKind.ViewLimitation,
        "Pipe tags aren't supported in section views yet.");

    /// <summary>
    /// Its own kind puts it in the only panel group that starts collapsed.
    /// </summary>
    public static readonly TaggingReviewReason StackedCopy = new(
        TaggingReviewFindingKind.StackedCopy,
        "An identical element sits exactly on top of this one in this view, usually the same run on another floor. Only the one nearest the cut plane is tagged.");

    /// <summary>
    /// Filed under creation or save failures, so it is listed under "Couldn't create or save tags".
    /// </summary>
    public static readonly TaggingReviewReason TagNotMeasured = new(
        TaggingReviewFindingKind.TagCreationOrSaveFailure,
        "Auto-Tag couldn't measure this tag, so it couldn't place it.");

    public static readonly TaggingReviewReason NoFreeSpace = new(
        TaggingReviewFindingKind.NoPlacementSpace,
        "There's no free space near this element for the tag without overlapping something.");

    public static readonly TaggingReviewReason NoRoomBesidePipeRun = new(
        TaggingReviewFindingKind.NoPlacementSpace,
        "There's no room beside this pipe run for its tags.");

    /// <summary>
    /// Filed as a view limitation, unlike NoRoomBesidePipeRun, which is filed as a lack of
    /// placement space.
    /// </summary>
    public static readonly TaggingReviewReason PipeHasNoLengthInView = new(
        TaggingReviewFindingKind.ViewLimitation,
        "This pipe has no length in this view to place its tags beside.");

    public static readonly TaggingReviewReason NoTagTypeChosen = new(
        TaggingReviewFindingKind.TagTypeSetup,
        "No tag type is chosen for this tag. Pick one in Configure Auto-Tag.");

    public static readonly TaggingReviewReason ElementChangedDuringRun = new(
        TaggingReviewFindingKind.TagCreationOrSaveFailure,
        "This element was deleted or changed while Auto-Tag was running. Run Auto-Tag again.");

    public static readonly TaggingReviewReason TagNotCreated = new(
        TaggingReviewFindingKind.TagCreationOrSaveFailure,
        "Revit couldn't create this tag.");

    public static readonly TaggingReviewReason TagNotSaved = new(
        TaggingReviewFindingKind.TagCreationOrSaveFailure,
        "Auto-Tag placed this tag but couldn't save it. Run Auto-Tag again.");

    public static readonly TaggingReviewReason TagGroupNotSaved = new(
        TaggingReviewFindingKind.TagCreationOrSaveFailure,
        "This group of tags couldn't be saved, so it was removed. Run Auto-Tag again.");

    /// <summary>
    /// Only findings of this kind are merged by leader owner in the panel.
    /// </summary>
    public static readonly TaggingReviewReason LeaderCrossesTag = new(
        TaggingReviewFindingKind.LeaderCrossing,
        "This tag's leader crosses another tag's text or leader. Needs manual review.");

    public static readonly TaggingReviewReason MissingValues = new(
        TaggingReviewFindingKind.MissingTagValues,
        "This tag rendered blank or showed a missing value. Check the tag's values in Revit, then run Auto-Tag again.");

    /// <summary>
    /// Unlike the other reasons, the message here is just the section title text.
    /// </summary>
    public static readonly TaggingReviewReason UnplacedInEmz = new(
        TaggingReviewFindingKind.LeftUnplacedInEmz, "Left unplaced in EMZ");

    /// <summary>
    /// Names are put in as given, and a null name renders as empty. For example, ("Pipe Tag", null)
    /// gives 'Pipe Tag : '.
    /// </summary>
    public static TaggingReviewReason TagTypeNotLoaded(string? familyName, string? typeName)
        => new(
            TaggingReviewFindingKind.TagTypeSetup,
            $"The tag type '{familyName} : {typeName}' isn't loaded in this project. " +
            "Load it, or pick another in Configure Auto-Tag.");

    /// <summary>
    /// If either name is null, the generic sentence is used. Empty strings still use the named
    /// form.
    /// </summary>
    public static TaggingReviewReason TagTypeNotActivated(string? familyName, string? typeName)
        => new(
            TaggingReviewFindingKind.TagTypeSetup,
            familyName == null || typeName == null
                ? "Revit couldn't load this tag type."
                : $"Revit couldn't load the tag type '{familyName} : {typeName}'.");

    /// <summary>One view-limitation reason for a geometry-extraction failure.</summary>
    public static TaggingReviewReason ForViewGeometryFailure(ViewElementPlacementProjectionFailure failure)
        => failure switch
        {
            ViewElementPlacementProjectionFailure.GeometryExtractionFailed => PartlyInSection,
            ViewElementPlacementProjectionFailure.NoVisibleOccupiedBody => NotDrawnInView,
            ViewElementPlacementProjectionFailure.EndOnElement => PointsIntoView,
            ViewElementPlacementProjectionFailure.MissingConnectorGeometry or
                ViewElementPlacementProjectionFailure.ObliqueElbowPlane or
                ViewElementPlacementProjectionFailure.BendGeometryUnavailable or
                ViewElementPlacementProjectionFailure.ConnectorOutsideVisibleBody => FittingAngleUnsupported,
            ViewElementPlacementProjectionFailure.UnsupportedElement => ElementUnsupportedInSection,
            _ => ShapeUnreadable
        };
}
