namespace Galvoto.Compute.Review;

public enum TaggingReviewFindingKind
{
    Unspecified,
    NoPlacementSpace,
    MissingTagValues,
    TagTypeSetup,
    ViewLimitation,
    LeaderCrossing,
    StackedCopy,
    LeftUnplacedInEmz,
    TagCreationOrSaveFailure,
}
