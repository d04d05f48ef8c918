namespace Galvoto.Compute.Placement;

public enum SpatialEntryKind
{
    Geometry,
    HostBody,
    HostFeature,
    OpeningCutout,
    Tag,
    TagCandidate,
    Leader,
    Text,
    GeneralAnnotation,
}
