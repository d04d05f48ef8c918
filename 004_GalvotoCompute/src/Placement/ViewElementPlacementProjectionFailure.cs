namespace Galvoto.Compute.Placement;

public enum ViewElementPlacementProjectionFailure
{
    None,
    UnsupportedElement,
    ElementIdMismatch,
    GeometryExtractionFailed,
    MissingModelAxis,
    MissingConnectorGeometry,
    NoVisibleOccupiedBody,
    InvalidOccupiedFace,
    ConnectorOutsideVisibleBody,
    EndOnElement,
    BendGeometryUnavailable,
    ObliqueElbowPlane,
    ElbowPlanSingularity,
    ElbowOutsideView,
}
